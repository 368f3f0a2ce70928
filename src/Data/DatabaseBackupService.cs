using Microsoft.Data.Sqlite;
using System.IO;
using CharitySync;

namespace CharitySync.Data;

internal static class DatabaseBackupService
{
    internal static string CreateVerifiedBackup(string dbPath, string encryptionKey)
    {
        if (!File.Exists(dbPath))
        {
            throw new FileNotFoundException("The database to back up does not exist.", dbPath);
        }

        // The encrypted open is tried first; the unencrypted probe only runs when the key does not
        // open the file.
        var openedEncrypted = DatabaseSecurityOptions.CanOpenDatabase(dbPath, encryptionKey);
        if (!openedEncrypted && !DatabaseSecurityOptions.CanOpenUnencryptedDatabase(dbPath))
        {
            throw new InvalidOperationException("The existing database cannot be opened, so a verified backup cannot be created.");
        }

        var directory = Path.Combine(Path.GetDirectoryName(dbPath)!, "Backups");
        Directory.CreateDirectory(directory);
        // Milliseconds keep names unique for backups taken in the same second, for example
        // "store-20240101-093015123.db3". The fixed-width UTC stamp also sorts in time order.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff");
        var backupPath = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(dbPath)}-{stamp}.db3");

        // Source and copy use the same mode, so an unencrypted store yields an unencrypted backup
        // and an encrypted one stays under the same key.
        using (var source = openedEncrypted
            ? DatabaseSecurityOptions.CreateConnection(dbPath, encryptionKey)
            : DatabaseSecurityOptions.CreateUnencryptedConnection(dbPath))
        using (var destination = openedEncrypted
            ? DatabaseSecurityOptions.CreateConnection(backupPath, encryptionKey)
            : DatabaseSecurityOptions.CreateUnencryptedConnection(backupPath))
        {
            source.Open();
            destination.Open();
            source.BackupDatabase(destination);
        }

        // A torn or undersized copy must be worse than no copy: verify the
        // backup opens and reports integrity "ok" before returning it.
        if (!VerifyIntegrity(backupPath, openedEncrypted, encryptionKey))
        {
            File.Delete(backupPath);
            throw new InvalidOperationException("The database backup failed its integrity check; startup was stopped without modifying the original.");
        }

        return backupPath;
    }

    private static bool VerifyIntegrity(string dbPath, bool encrypted, string encryptionKey)
    {
        try
        {
            using var connection = encrypted
                ? DatabaseSecurityOptions.CreateConnection(dbPath, encryptionKey)
                : DatabaseSecurityOptions.CreateUnencryptedConnection(dbPath);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            // Any reply other than a single "ok", including null or a list of problems, counts as
            // failure.
            return string.Equals(command.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    internal sealed record BackupSecurityResult(int Rekeyed, int Retired, int Unreadable);

    /// <summary>
    /// Brings existing backups onto the current credential: backups encrypted
    /// with the legacy credential are re-keyed, unencrypted backups are
    /// encrypted in place, and backups that still hold the UserKeys table are
    /// overwritten and deleted together with their sidecar files.
    /// </summary>
    internal static BackupSecurityResult SecureLegacyBackups(string dbPath, string currentKey, string legacyKey)
    {
        var directory = Path.Combine(Path.GetDirectoryName(dbPath)!, "Backups");
        if (!Directory.Exists(directory))
        {
            // No Backups folder means nothing to migrate, so all three counts are zero.
            return new BackupSecurityResult(0, 0, 0);
        }

        var rekeyed = 0;
        var retired = 0;
        var unreadable = 0;

        // Only .db3 files directly in Backups are examined; subfolders and sidecar files are not
        // enumerated.
        foreach (var backupPath in Directory.EnumerateFiles(directory, "*.db3", SearchOption.TopDirectoryOnly))
        {
            var openedCurrent = DatabaseSecurityOptions.CanOpenDatabase(backupPath, currentKey);

            // A backup that opens under the current key skips both migration branches and goes
            // straight to the UserKeys check.
            if (!openedCurrent && DatabaseSecurityOptions.CanOpenDatabase(backupPath, legacyKey))
            {
                // Encrypted under the retiring credential only: move it onto the
                // new key.
                openedCurrent = DatabaseSecurityOptions.TryRekeyDatabase(backupPath, legacyKey, currentKey);
                if (openedCurrent)
                {
                    ++rekeyed;
                }
            }
            else if (!openedCurrent && DatabaseSecurityOptions.CanOpenUnencryptedDatabase(backupPath))
            {
                // Never encrypted: encrypt it in place under the current credential.
                openedCurrent = DatabaseSecurityOptions.TryEncryptExistingDatabase(backupPath, currentKey);
                if (openedCurrent)
                {
                    ++rekeyed;
                }
            }

            if (!openedCurrent)
            {
                // Neither credential opened it, or migrating it failed.
                ++unreadable;
            }
            else if (ContainsTable(backupPath, currentKey, "UserKeys"))
            {
                try
                {
                    // A backup is rekeyed first and then retired in the same pass, so one file can
                    // add to both the rekeyed and retired counts.
                    SecurelyDeleteDatabaseAndSidecars(backupPath);
                    ++retired;
                }
                catch
                {
                    // Report through the unreadable count so the operator sees it.
                    ++unreadable;
                }
            }
        }

        return new BackupSecurityResult(rekeyed, retired, unreadable);
    }

    private static bool ContainsTable(string dbPath, string encryptionKey, string tableName)
    {
        try
        {
            using var connection = DatabaseSecurityOptions.CreateConnection(dbPath, encryptionKey);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name;";
            command.Parameters.AddWithValue("$name", tableName);
            return Convert.ToInt64(command.ExecuteScalar()) > 0;
        }
        catch
        {
            return false;
        }
    }

    internal sealed record BackupInspectionResult(
        bool EncryptedAndVerified,
        bool UnencryptedAndVerified,
        bool ContainsRetiredCredentials);

    /// <summary>
    /// Determines whether a user-selected .db3 backup is a <em>verified</em> database
    /// at all before it is opened in place as the application's store. A renamed
    /// text file, a file of a different format, or a truncated copy must not be
    /// accepted as a real backup.
    /// </summary>
    /// <returns>
    /// Whether the file opens as a database under the build's encryption key or as an
    /// unencrypted library database, and whether it still holds the UserKeys table.
    /// </returns>
    internal static BackupInspectionResult Inspect(string backupPath, string encryptionKey)
    {
        if (!File.Exists(backupPath))
        {
            // A missing file gives all-false, the same as an unreadable one.
            return new BackupInspectionResult(false, false, false);
        }

        // Either mode is acceptable here: this gate only establishes that the file
        // is a genuine verified database.
        var encryptedAndVerified = DatabaseSecurityOptions.CanOpenDatabase(backupPath, encryptionKey);
        // Only probed when the key fails, so at most one of the two flags is true; both false
        // means the file is not an openable database.
        var unencryptedAndVerified = !encryptedAndVerified && DatabaseSecurityOptions.CanOpenUnencryptedDatabase(backupPath);

        // Only checked on a database opened under the current encryption key.
        var containsRetiredCredentials = encryptedAndVerified
            && ContainsTable(backupPath, encryptionKey, "UserKeys");

        return new BackupInspectionResult(
            encryptedAndVerified,
            unencryptedAndVerified,
            containsRetiredCredentials);
    }

    /// <summary>
    /// Overwrites the file in place with zeros before unlinking it, together
    /// with its -wal and -shm sidecar files.
    /// </summary>
    internal static void SecurelyDeleteDatabaseAndSidecars(string dbPath)
    {
        // Release pooled connections before the files are overwritten and deleted.
        SqliteConnection.ClearAllPools();
        // The main file goes first; if it throws, the -wal and -shm files are not reached.
        OverwriteAndDelete(dbPath);
        OverwriteAndDelete(dbPath + "-wal");
        OverwriteAndDelete(dbPath + "-shm");
    }

    private static void OverwriteAndDelete(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var length = new FileInfo(path).Length;
            // FileShare.None makes the overwrite fail while any other handle is open. WriteThrough
            // and Flush(true) push the zeros to disk before the delete.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
            {
                // Zeros are written in 64 KiB chunks; a 150,000-byte file takes two full chunks
                // and a final chunk of 18,928 bytes, so the file is never lengthened.
                var zeros = new byte[64 * 1024];
                long written = 0;
                while (written < length)
                {
                    var chunk = (int)Math.Min(zeros.Length, length - written);
                    stream.Write(zeros, 0, chunk);
                    written += chunk;
                }
                stream.Flush(true);
            }
        }
        finally
        {
            // Runs even when overwriting throws, so the file is still unlinked; the overwrite
            // exception then propagates to the caller after the delete.
            File.Delete(path);
        }
    }
}
