/*
 * Locates the active database file and its encryption key through a short-lived data session, then
 * manages the "Backups" folder next to that file. LoadAsync takes the newest .db3 files up to the
 * catalog limit. It inspects each one with the key, reads the reason from an optional JSON sidecar
 * file, and builds catalog items plus summary counts and the restore status. CreateManualAsync has
 * the verified backup service write a backup, saves a sidecar with the reason and app version,
 * then reloads the catalog to return the new entry. Restore staging and cancellation pass the same
 * database path to DatabaseRestoreCoordinator.
 */
using System.Data.Common;
using System.Text.Json;

using CharitySync.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace CharitySync.Services;

/// <summary>
/// Administrative view and rescue operations for protected application data sets.
/// </summary>
public sealed class AdminBackupCatalogService : IAdminBackupCatalogService
{
    /// <summary>
    /// Writing and reading sidecars both use these web defaults, so camelCase property names
    /// round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// LoadAsync shows at most this many entries and reads one extra file to tell whether the list
    /// was cut short.
    /// </summary>
    public const int MaximumCatalogEntries = 100;

    private readonly IApplicationDataSessionFactory _sessions;
    private readonly IDatabaseEncryptionKeyProvider _encryptionKeys;
    private readonly IVerifiedDatabaseBackupService _verifiedBackups;

    public AdminBackupCatalogService(
        IApplicationDataSessionFactory sessions,
        IDatabaseEncryptionKeyProvider encryptionKeys,
        IVerifiedDatabaseBackupService verifiedBackups)
    {
        _sessions = sessions;
        _encryptionKeys = encryptionKeys;
        _verifiedBackups = verifiedBackups;
    }

    public async Task<AdminBackupCatalogSnapshot> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        // LoadAsync needs the key so each backup file can be inspected.
        var (databasePath, key) = await GetDatabaseAndKeyAsync(cancellationToken)
            .ConfigureAwait(false);
        // The backup folder sits beside the database file: a database at /data/app.db3 gives
        // /data/Backups.
        var backupDirectory = Path.Combine(Path.GetDirectoryName(databasePath)!, "Backups");

        // If the folder is missing, the snapshot is empty with zero counts, but it still carries
        // the current restore status.
        if (!Directory.Exists(backupDirectory))
        {
            return new AdminBackupCatalogSnapshot(
                [],
                backupDirectory,
                0,
                0,
                0,
                false,
                DatabaseRestoreCoordinator.ReadStatus(databasePath).Message);
        }

        // Taking 101 of the newest files shows whether there are more than 100: with 150 files,
        // 101 are taken, limited becomes true and 100 are shown.
        var files = Directory.EnumerateFiles(backupDirectory, "*.db3", SearchOption.TopDirectoryOnly)
            .Select(static path => new FileInfo(path))
            .OrderByDescending(static file => file.LastWriteTimeUtc)
            .Take(MaximumCatalogEntries + 1)
            .ToList();
        var limited = files.Count > MaximumCatalogEntries;
        var items = new List<AdminBackupCatalogItem>();

        foreach (var file in files.Take(MaximumCatalogEntries))
        {
            // Inspect runs synchronously, so cancellation is checked between files.
            cancellationToken.ThrowIfCancellationRequested();

            var inspection = DatabaseBackupService.Inspect(file.FullName, key);
            var source = await ReadSourceAsync(file.FullName, cancellationToken).ConfigureAwait(false);

            // Each item gets the current UTC time, so retention is judged against the moment of
            // loading.
            items.Add(AdminBackupCatalogBuilder.Build(
                new BackupFileFacts(
                    file.FullName,
                    new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero),
                    file.Length,
                    source,
                    inspection.EncryptedAndVerified,
                    inspection.UnencryptedAndVerified,
                    inspection.ContainsRetiredCredentials),
                DateTimeOffset.UtcNow));
        }

        // The third count includes every item whose retention status is anything other than the
        // exact string "Current".
        return new AdminBackupCatalogSnapshot(
            items,
            backupDirectory,
            items.Count(static item => item.IsVerified),
            items.Count(static item => item.NeedsAttention),
            items.Count(static item => item.RetentionStatus != "Current"),
            limited,
            DatabaseRestoreCoordinator.ReadStatus(databasePath).Message);
    }

    public async Task<AdminBackupCatalogItem> CreateManualAsync(
        string reason,
        CancellationToken cancellationToken = default)
    {
        // A blank reason becomes the default text. Any other reason is trimmed and cut to 160
        // characters.
        var normalizedReason = string.IsNullOrWhiteSpace(reason)
            ? "Manual administrator backup"
            : reason.Trim();

        if (normalizedReason.Length > 160)
        {
            normalizedReason = normalizedReason[..160];
        }

        // The backup is created before its sidecar. A failed sidecar write is ignored, so the
        // backup stays and later shows the fallback source text.
        var path = await _verifiedBackups.CreateAsync(cancellationToken).ConfigureAwait(false);
        var metadata = new BackupMetadata(
            DateTimeOffset.UtcNow,
            normalizedReason,
            Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString);

        try
        {
            await File.WriteAllTextAsync(
                    MetadataPath(path),
                    JsonSerializer.Serialize(metadata, JsonOptions),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // The whole catalog is reloaded, and the new backup is found by a path match that ignores
        // case. If it is not among the loaded entries, an exception is thrown.
        return (await LoadAsync(cancellationToken).ConfigureAwait(false)).Backups
                   .FirstOrDefault(item => string.Equals(
                       item.FullPath,
                       path,
                       StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException(
                   "The verified backup was created but could not be loaded into the catalog.");
    }

    public async Task PrepareRestoreAsync(
        string backupPath,
        CancellationToken cancellationToken = default)
    {
        var (databasePath, key) = await GetDatabaseAndKeyAsync(cancellationToken)
            .ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        // Staging receives the active database path, its key and the chosen backup path.
        DatabaseRestoreCoordinator.Stage(databasePath, key, backupPath);
    }

    public async Task<bool> CancelPendingRestoreAsync(CancellationToken cancellationToken = default)
    {
        var (databasePath, _) = await GetDatabaseAndKeyAsync(cancellationToken).ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();
        return DatabaseRestoreCoordinator.CancelPendingRestore(databasePath);
    }

    private async Task<(string DatabasePath, string Key)> GetDatabaseAndKeyAsync(
        CancellationToken cancellationToken)
    {
        CharitySyncDbContext database;
        string? databasePath;
        // The session is opened only to read the connection's data source. It is disposed before
        // the key is requested.
        await using (database = await _sessions.OpenAsync(cancellationToken).ConfigureAwait(false))
        {
            databasePath = database.Database.GetDbConnection().DataSource;
        }

        // If the data source is empty or whitespace, this throws instead of asking for a key.
        return string.IsNullOrWhiteSpace(databasePath)
            ? throw new InvalidOperationException("The active database path could not be determined.")
            : (databasePath, await _encryptionKeys.GetKeyAsync(databasePath, cancellationToken)
                .ConfigureAwait(false));
    }

    /// <summary>
    /// With no sidecar, or JSON whose reason is null, this returns the plain default. If reading
    /// fails with an IO or access error, or the JSON is malformed, it returns the "metadata
    /// unavailable" text.
    /// </summary>
    private static async Task<string> ReadSourceAsync(
        string backupPath,
        CancellationToken cancellationToken)
    {
        try
        {
            var sidecar = MetadataPath(backupPath);

            if (!File.Exists(sidecar))
            {
                return "Verified application backup";
            }

            var json = await File.ReadAllTextAsync(sidecar, cancellationToken).ConfigureAwait(false);
            // JSON consisting only of the literal null deserializes to null, which falls back to
            // the default.
            var metadata = JsonSerializer.Deserialize<BackupMetadata>(json, JsonOptions);

            return metadata?.Reason ?? "Verified application backup";
        }
        catch (IOException)
        {
            return "Verified application backup; metadata unavailable";
        }
        catch (UnauthorizedAccessException)
        {
            return "Verified application backup; metadata unavailable";
        }
        catch (JsonException)
        {
            return "Verified application backup; metadata unavailable";
        }
    }

    /// <summary>
    /// app.db3 becomes app.db3.metadata.json, and the *.db3 search in LoadAsync does not match that
    /// name.
    /// </summary>
    private static string MetadataPath(string backupPath)
    {
        return backupPath + ".metadata.json";
    }

    /// <summary>
    /// This is the sidecar shape, serialized with the web-default options.
    /// </summary>
    private sealed record BackupMetadata(
        DateTimeOffset CreatedAtUtc,
        string Reason,
        string ApplicationVersion);
}
