/*
 * Prepares, reports, cancels and applies a restore of the local database from a .db3 file in the
 * Backups folder beside it. Stage validates a backup and records its path, SHA-256 hash, size and
 * time in Recovery/pending-restore.json. The request stays on disk until startup calls
 * TryApplyPendingRestore, which repeats every check, keeps a verified copy of the current
 * database, swaps the backup in and rolls back on failure. Finished or cancelled requests are
 * replaced by Recovery/last-restore.json, which ReadStatus reports while nothing is pending, and
 * all JSON is written through a temporary file and a rename.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace CharitySync.Data;

internal static class DatabaseRestoreCoordinator
{
    /// <summary>
    /// Request files must be between 1 and 16,384 bytes; any other size is rejected before parsing.
    /// </summary>
    private const int MaximumRequestBytes = 16 * 1024;
    /// <summary>
    /// The same web defaults are used to write and read both records, so the camel-case property
    /// names match in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    internal static void Stage(string dbPath, string encryptionKey, string backupPath)
    {
        var fullDbPath = Path.GetFullPath(dbPath);
        var fullBackupPath = Path.GetFullPath(backupPath);
        // Example: for a database at data/CharitySync.db3, only .db3 files under data/Backups or
        // its subfolders pass.
        var backupDirectory = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fullDbPath)!, "Backups"));
        if (!IsWithinDirectory(fullBackupPath, backupDirectory) ||
            !string.Equals(Path.GetExtension(fullBackupPath), ".db3", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Only a cataloged local database backup can be prepared for restore.");
        }

        // Checked here so an ineligible backup is refused at once; the same checks run again at
        // startup.
        var inspection = DatabaseBackupService.Inspect(fullBackupPath, encryptionKey);
        if (!inspection.EncryptedAndVerified || inspection.ContainsRetiredCredentials)
        {
            throw new InvalidOperationException("The selected recovery point is not eligible for restore.");
        }

        // Hash and size pin the exact bytes chosen now, so ValidateRequest can refuse a backup
        // that was altered or replaced before startup.
        var request = new RestoreRequest(
            fullBackupPath,
            ComputeSha256(fullBackupPath),
            new FileInfo(fullBackupPath).Length,
            DateTimeOffset.UtcNow);
        WriteJsonAtomically(RequestPath(fullDbPath), request);
    }

    internal static DatabaseRestoreStatus ReadStatus(string dbPath)
    {
        // A pending request takes priority over any recorded outcome.
        if (File.Exists(RequestPath(dbPath)))
        {
            return new DatabaseRestoreStatus(true, "A verified restore is prepared and will run the next time CharitySync starts.");
        }

        try
        {
            var outcomePath = OutcomePath(dbPath);
            if (!File.Exists(outcomePath))
            {
                return new DatabaseRestoreStatus(false, "No restore is currently prepared.");
            }

            var json = File.ReadAllText(outcomePath);
            var outcome = JsonSerializer.Deserialize<RestoreOutcome>(json, JsonOptions);
            return new DatabaseRestoreStatus(false, outcome?.Message ?? "The last recovery result is unavailable.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Read or parse failures become a status message instead of an exception.
            return new DatabaseRestoreStatus(false, "The last recovery result could not be read.");
        }
    }

    internal static bool CancelPendingRestore(string dbPath)
    {
        var requestPath = RequestPath(dbPath);
        if (!File.Exists(requestPath))
        {
            return false;
        }

        // If this delete throws, the exception reaches the caller and no outcome is written.
        File.Delete(requestPath);
        WriteJsonAtomically(OutcomePath(dbPath), new RestoreOutcome(
            false,
            "The prepared local restore was cancelled before startup changed the database.",
            DateTimeOffset.UtcNow));
        return true;
    }

    /// <summary>
    /// The result's first flag is false only when no request file exists. Otherwise the request is
    /// completed and its removal attempted before returning or throwing. Failures before the live
    /// file changes, or after a verified rollback, return a failed result. A failure after the swap
    /// without a verified rollback is rethrown so startup stops.
    /// </summary>
    internal static DatabaseRestoreAttemptResult TryApplyPendingRestore(string dbPath, string encryptionKey)
    {
        var requestPath = RequestPath(dbPath);
        if (!File.Exists(requestPath))
        {
            return new DatabaseRestoreAttemptResult(false, false, "No restore was requested.", null);
        }

        string? priorBackupPath = null;
        string? stagedPath = null;
        var activeDatabaseChanged = false;
        try
        {
            var request = ReadRequest(requestPath);
            // Re-validated because the backup file may have changed since Stage.
            ValidateRequest(dbPath, encryptionKey, request);

            // A verified pre-restore copy is created whether the restore succeeds or fails.
            if (File.Exists(dbPath) && new FileInfo(dbPath).Length > 0)
            {
                // A missing or empty database gets no prior backup, so a failure after the swap
                // cannot roll back and ends in the rethrow below.
                priorBackupPath = DatabaseBackupService.CreateVerifiedBackup(dbPath, encryptionKey);
            }

            // The staged copy sits in the database's own directory, so the later File.Move is a
            // rename within one folder.
            stagedPath = dbPath + ".restore-staged-" + Guid.NewGuid().ToString("N");
            File.Copy(request.BackupPath, stagedPath);
            // The copy itself is inspected, so a bad copy is caught before the live file is
            // deleted.
            var stagedInspection = DatabaseBackupService.Inspect(stagedPath, encryptionKey);
            if (!stagedInspection.EncryptedAndVerified || stagedInspection.ContainsRetiredCredentials)
            {
                throw new InvalidOperationException("The staged recovery copy failed verification.");
            }

            // Pooled connections may hold the database file open; clearing them lets the delete
            // and move succeed.
            SqliteConnection.ClearAllPools();
            DeleteDatabaseAndSidecars(dbPath);
            // From here on a failure may leave no usable live database, so the catch block must
            // attempt rollback.
            activeDatabaseChanged = true;
            File.Move(stagedPath, dbPath);
            // Cleared so the finally block does not delete what is now the live database.
            stagedPath = null;

            var finalInspection = DatabaseBackupService.Inspect(dbPath, encryptionKey);
            if (!finalInspection.EncryptedAndVerified || finalInspection.ContainsRetiredCredentials)
            {
                throw new InvalidOperationException("The restored database failed its final verification.");
            }

            var message = "The prepared local restore completed successfully. The previous database was preserved as a verified backup.";
            CompleteRequest(dbPath, requestPath, new RestoreOutcome(true, message, DateTimeOffset.UtcNow));
            return new DatabaseRestoreAttemptResult(true, true, message, priorBackupPath);
        }
        catch (Exception ex)
        {
            var rolledBack = false;
            // Rollback needs both a changed database and a prior backup still on disk; otherwise
            // the live file is left as it is.
            if (activeDatabaseChanged && !string.IsNullOrWhiteSpace(priorBackupPath) && File.Exists(priorBackupPath))
            {
                try
                {
                    SqliteConnection.ClearAllPools();
                    DeleteDatabaseAndSidecars(dbPath);
                    File.Copy(priorBackupPath, dbPath);
                    rolledBack = DatabaseBackupService.Inspect(dbPath, encryptionKey).EncryptedAndVerified;
                }
                catch
                {
                    rolledBack = false;
                }
            }

            // Three outcomes: rolled back, changed without a verified rollback, or rejected before
            // any change.
            var message = rolledBack
                ? "The prepared restore failed verification. The previous database was restored automatically from its verified backup."
                : activeDatabaseChanged
                    ? "The prepared restore failed and automatic rollback could not be verified. Startup was stopped to protect the recovery files."
                    : "The prepared restore was rejected before the active database was changed.";
            // Recorded and removed before any rethrow, so the same request is not run again on the
            // next start.
            CompleteRequest(dbPath, requestPath, new RestoreOutcome(false, message, DateTimeOffset.UtcNow));
            if (activeDatabaseChanged && !rolledBack)
            {
                throw new InvalidOperationException(message, ex);
            }

            return new DatabaseRestoreAttemptResult(true, false, message, priorBackupPath);
        }
        finally
        {
            // Removes the staged file and any sidecar files when a failure happened between the
            // copy and the move.
            if (!string.IsNullOrWhiteSpace(stagedPath))
            {
                DeleteDatabaseAndSidecars(stagedPath);
            }
        }
    }

    private static RestoreRequest ReadRequest(string requestPath)
    {
        var info = new FileInfo(requestPath);
        // The size is checked before reading, so an oversized file is never loaded; a JSON null
        // also counts as invalid.
        if (info.Length <= 0 || info.Length > MaximumRequestBytes)
        {
            throw new InvalidOperationException("The prepared restore request is invalid.");
        }

        var json = File.ReadAllText(requestPath);
        return JsonSerializer.Deserialize<RestoreRequest>(json, JsonOptions)
            ?? throw new InvalidOperationException("The prepared restore request is invalid.");
    }

    private static void ValidateRequest(string dbPath, string encryptionKey, RestoreRequest request)
    {
        var backupDirectory = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(dbPath))!,
            "Backups"));
        // The stored path is normalised again and checked against the directory derived from the
        // current dbPath, not taken as written.
        var backupPath = Path.GetFullPath(request.BackupPath);
        if (!IsWithinDirectory(backupPath, backupDirectory) || !File.Exists(backupPath))
        {
            throw new InvalidOperationException("The prepared recovery point is missing or outside the backup catalog.");
        }

        var info = new FileInfo(backupPath);
        if (info.Length != request.SizeBytes ||
            !string.Equals(ComputeSha256(backupPath), request.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The prepared recovery point changed after it was selected.");
        }

        var inspection = DatabaseBackupService.Inspect(backupPath, encryptionKey);
        if (!inspection.EncryptedAndVerified || inspection.ContainsRetiredCredentials)
        {
            throw new InvalidOperationException("The prepared recovery point is not eligible for restore.");
        }
    }

    private static void CompleteRequest(string dbPath, string requestPath, RestoreOutcome outcome)
    {
        try
        {
            WriteJsonAtomically(OutcomePath(dbPath), outcome);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Never keep retrying the same potentially destructive request because
            // the UI cannot be notified. The request is removed in the finally block.
        }
        finally
        {
            // Deletion runs whether or not the outcome was written; TryDelete ignores its own
            // failures.
            TryDelete(requestPath);
        }
    }

    private static void WriteJsonAtomically<T>(string destination, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The unique temporary file beside the target lets the final move replace the target in
        // one rename, so readers see either the old JSON or the new JSON.
        var temporaryPath = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(value, JsonOptions));
            File.Move(temporaryPath, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only cleans up after a
            // failure.
            TryDelete(temporaryPath);
        }
    }

    private static string ComputeSha256(string path)
    {
        // FileShare.Read lets other readers open the file while it is being hashed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static bool IsWithinDirectory(string path, string directory)
    {
        // With directory data/Backups, data/Backups/a.db3 gives a.db3 and passes. data/Other/a.db3
        // gives ../Other/a.db3 and fails. A path on another drive comes back rooted and fails.
        var relative = Path.GetRelativePath(directory, path);
        return !Path.IsPathRooted(relative) &&
               !string.Equals(relative, "..", StringComparison.Ordinal) &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    private static string RequestPath(string dbPath)
        => Path.Combine(Path.GetDirectoryName(dbPath)!, "Recovery", "pending-restore.json");

    private static string OutcomePath(string dbPath)
        => Path.Combine(Path.GetDirectoryName(dbPath)!, "Recovery", "last-restore.json");

    /// <summary>
    /// WAL and shared-memory files are removed with the main file, so a leftover log is not paired
    /// with a different database file.
    /// </summary>
    private static void DeleteDatabaseAndSidecars(string path)
    {
        TryDelete(path);
        TryDelete(path + "-wal");
        TryDelete(path + "-shm");
    }

    /// <summary>
    /// Failures are ignored, so callers cannot assume the file is gone afterwards.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Written to pending-restore.json by Stage and read back by ReadRequest.
    /// </summary>
    private sealed record RestoreRequest(string BackupPath, string Sha256, long SizeBytes, DateTimeOffset RequestedAtUtc);
    /// <summary>
    /// Written to last-restore.json; ReadStatus reads back only Message.
    /// </summary>
    private sealed record RestoreOutcome(bool Succeeded, string Message, DateTimeOffset CompletedAtUtc);
}
