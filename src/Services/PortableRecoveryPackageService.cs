/*
 * Builds and restores password-protected recovery packages for the active database. CreateAsync
 * first takes a verified backup. It then passes that backup, the active database's key and the
 * password to PortableRecoveryPackageCodec, which writes to a fresh sensitive-export path.
 * ImportAsync copies the incoming stream to a staged file under a size cap, has the codec write a
 * new database into a Backups folder beside the active one, and then adds a metadata sidecar. Both
 * methods find the database path through a short-lived session, and both remove their own partial
 * output when a step throws.
 */
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed class PortableRecoveryPackageService(IApplicationDataSessionFactory sessions, Data.IDatabaseEncryptionKeyProvider encryptionKeys, IVerifiedDatabaseBackupService verifiedBackups) : IPortableRecoveryPackageService
{
    public async Task<string> CreateAsync(string recoveryPassword, CancellationToken cancellationToken = default)
    {
        // The password is checked before the backup is made, so a rejected password costs no
        // backup work.
        PortableRecoveryPackageCodec.ValidateRecoveryPassword(recoveryPassword);
        var backupPath = await verifiedBackups.CreateAsync(cancellationToken).ConfigureAwait(false);
        var databasePath = await GetDatabasePathAsync(cancellationToken).ConfigureAwait(false);
        var key = await encryptionKeys.GetKeyAsync(databasePath, cancellationToken).ConfigureAwait(false);
        var packagePath = SensitiveExportStorage.CreatePath("CharitySync-Recovery", "csrecovery");
        try
        {
            PortableRecoveryPackageCodec.Create(packagePath, backupPath, key, recoveryPassword, AppInfo.Current.VersionString, cancellationToken);
            return packagePath;
        }
        catch
        {
            // Removes a partly written package so a failed run leaves no package file behind, then
            // rethrows the original exception.
            SensitiveExportStorage.TryDelete(packagePath);
            throw;
        }
    }

    public async Task<string> ImportAsync(Stream package, string recoveryPassword, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        PortableRecoveryPackageCodec.ValidateRecoveryPassword(recoveryPassword);
        var packagePath = SensitiveExportStorage.CreatePath("CharitySync-Recovery-Import", "csrecovery");
        // Stays null until the target path is chosen, which tells the catch block whether there is
        // a database to remove.
        string? importedPath = null;
        try
        {
            // The cap is 512 × 1024 × 1024 = 536,870,912 bytes.
            await CopyBoundedAsync(package, packagePath, 512L * 1024 * 1024, cancellationToken).ConfigureAwait(false);
            var databasePath = await GetDatabasePathAsync(cancellationToken).ConfigureAwait(false);
            var currentKey = await encryptionKeys.GetKeyAsync(databasePath, cancellationToken).ConfigureAwait(false);
            var directory = Path.Combine(Path.GetDirectoryName(databasePath)!, "Backups");
            Directory.CreateDirectory(directory);
            // A UTC timestamp down to the millisecond gives each import its own file name.
            importedPath = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(databasePath)}-portable-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}.db3");
            PortableRecoveryPackageCodec.Import(packagePath, importedPath, currentKey, recoveryPassword, cancellationToken);
            await WriteMetadataAsync(importedPath, cancellationToken).ConfigureAwait(false);
            return importedPath;
        }
        catch
        {
            // A failure before the target path is set has nothing to remove. After that point, the
            // partial database and its sidecar files are deleted.
            if (!string.IsNullOrWhiteSpace(importedPath))
                Data.DatabaseBackupService.SecurelyDeleteDatabaseAndSidecars(importedPath);
            throw;
        }
        finally
        {
            // The staged package copy is deleted on success and on failure alike.
            SensitiveExportStorage.TryDelete(packagePath);
        }
    }

    private async Task<string> GetDatabasePathAsync(CancellationToken cancellationToken)
    {
        await using var db = await sessions.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Reads the open connection's DataSource. The session is disposed on return, so only the
        // path string outlives it.
        var path = db.Database.GetDbConnection().DataSource;
        return string.IsNullOrWhiteSpace(path) ? throw new InvalidOperationException("The active database path could not be determined.") : path;
    }

    private static async Task CopyBoundedAsync(Stream source, string destination, long maximumBytes, CancellationToken cancellationToken)
    {
        // CreateNew throws if the file already exists, so an existing file is never overwritten.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true);
        var buffer = new byte[65536];
        long total = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            total += read;
            // The total is checked before the chunk is written, so the chunk that crosses the cap
            // is never written. A stream of exactly 536,870,912 bytes is accepted.
            if (total > maximumBytes) throw new InvalidOperationException("The recovery package exceeds the supported size limit.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteMetadataAsync(string backupPath, CancellationToken cancellationToken)
    {
        var metadata = System.Text.Json.JsonSerializer.Serialize(new { CreatedUtc = DateTimeOffset.UtcNow, Reason = "Imported portable recovery package", App = AppInfo.Current.VersionString }, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true });
        try { await File.WriteAllTextAsync(backupPath + ".metadata.json", metadata, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _ = ex; }
    }
}
