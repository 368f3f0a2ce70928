using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace CharitySync.Data;

internal static class UnreadableDatabaseRecovery
{
    /// <summary>
    /// Moves an unreadable local database, including its WAL sidecars, to a restricted recovery area.
    /// The caller must hold the database creation lock before invoking this method.
    /// </summary>
    internal static string Quarantine(string dbPath)
    {
        // An absent or zero-length file is refused, because moving it would preserve nothing and
        // still leave the app without a database.
        if (!File.Exists(dbPath) || new FileInfo(dbPath).Length == 0)
        {
            throw new InvalidOperationException("The unreadable local database does not contain data to preserve.");
        }

        // Pooled connections can keep the files open, which would make the moves below fail.
        SqliteConnection.ClearAllPools();
        var recoveryDirectory = Path.Combine(Path.GetDirectoryName(dbPath)!, "Recovery");
        Directory.CreateDirectory(recoveryDirectory);
        // Millisecond time plus a GUID keeps names unique even when two quarantines land in the
        // same millisecond, e.g. "app-unreadable-20240101-120000123-<guid>.db".
        var stamp = $"{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}";
        var destinationPath = Path.Combine(
            recoveryDirectory,
            Path.GetFileNameWithoutExtension(dbPath) + "-unreadable-" + stamp + Path.GetExtension(dbPath));
        var files = new[]
        {
            (Source: dbPath, Destination: destinationPath),
            (Source: dbPath + "-wal", Destination: destinationPath + "-wal"),
            (Source: dbPath + "-shm", Destination: destinationPath + "-shm")
        };
        var moved = new List<(string Source, string Destination)>();

        try
        {
            // The main file moves first and sidecars follow; missing -wal or -shm files are
            // skipped.
            foreach (var file in files.Where(static file => File.Exists(file.Source)))
            {
                var sourceHash = ComputeHash(file.Source);
                File.Move(file.Source, file.Destination);
                moved.Add(file);
                // The destination is rehashed after the move so a cross-volume copy that altered
                // bytes is caught before the original is treated as gone.
                var destinationHash = ComputeHash(file.Destination);
                if (!sourceHash.AsSpan().SequenceEqual(destinationHash.AsSpan()))
                {
                    throw new IOException("The recovered copy of '" + Path.GetFileName(file.Source) + "' failed checksum verification.");
                }
            }

            return destinationPath;
        }
        catch
        {
            // Rollback runs newest first and only moves a file back when its original slot is
            // empty, so it never overwrites a file recreated at the source.
            foreach (var file in moved.AsEnumerable().Reverse())
            {
                try
                {
                    if (!File.Exists(file.Source) && File.Exists(file.Destination))
                    {
                        File.Move(file.Destination, file.Source);
                    }
                }
                catch
                {
                    // Preserve the original failure. An operator can recover from the recovery directory.
                }
            }

            // The original exception is rethrown even if some rollback moves failed.
            throw;
        }
    }

    private static byte[] ComputeHash(string path)
    {
        using var stream = File.OpenRead(path);
        return SHA256.HashData(stream);
    }
}
