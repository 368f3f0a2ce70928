/*
 * Prepares the encrypted local database cache once and runs the follow-up work after sign-in.
 * EnsureDatabaseReadyAsync keeps one shared initialization task under a lock. It starts a new task
 * only when none exists, or when the last one faulted or was canceled. InitializeDatabaseAsync
 * gets the key and applies any pending restore. It then converts or quarantines a file the key
 * cannot open, backs up before migrating, migrates, checks that nothing is still pending and
 * rekeys legacy backups. RunPostLoginTasksAsync awaits that same task. It then resolves optional
 * services from a new scope to purge revoked caches and to run an incremental sync only when
 * change detection asks for one.
 */
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CharitySync.Services;

/// <summary>
/// Runs once for database initialization and optional post-login work in a scoped DI container.
/// </summary>
public sealed class AppInitializationService : IAppInitializationService
{
    private readonly IDbContextFactory<CharitySyncDbContext> _factory;
    private readonly IDatabaseEncryptionKeyProvider _keyProvider;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AppInitializationService> _logger;
    private readonly string _dbPath;
    /// <summary>
    /// _initTask holds the latest initialization attempt. It is read and replaced only inside this
    /// lock, so concurrent callers share a single attempt.
    /// </summary>
    private readonly object _initLock = new();
    private Task? _initTask;

    public AppInitializationService(
        IDbContextFactory<CharitySyncDbContext> factory,
        IDatabaseEncryptionKeyProvider keyProvider,
        IServiceScopeFactory scopeFactory,
        ILogger<AppInitializationService> logger)
    {
        _factory = factory;
        _keyProvider = keyProvider;
        _scopeFactory = scopeFactory;
        _logger = logger;
        // The path is resolved once here and reused by every initialization attempt and every log
        // message.
        _dbPath = DatabasePathResolver.Resolve();
    }

    /// <inheritdoc />
    public Task EnsureDatabaseReadyAsync(CancellationToken cancellationToken = default)
    {
        lock (_initLock)
        {
            // A running or completed task is handed back again, so a successful initialization
            // runs only once. A faulted or canceled task is replaced, which lets a later caller
            // retry. The new attempt observes the cancellation token of the caller that started
            // it.
            _initTask = _initTask == null || _initTask.IsFaulted || _initTask.IsCanceled
                ? InitializeDatabaseAsync(cancellationToken)
                : _initTask;

            return _initTask;
        }
    }

    /// <inheritdoc />
    public async Task RunPostLoginTasksAsync(string memberId, string organizationId, CancellationToken cancellationToken = default)
    {
        // Blank member or organization ids make the call a silent no-op, before the database is
        // touched.
        if (string.IsNullOrWhiteSpace(memberId) || string.IsNullOrWhiteSpace(organizationId)) return;

        try
        {
            // Awaiting the shared task first means cleanup and sync never run against an
            // unmigrated schema. An initialization failure surfaces in the catch below.
            await EnsureDatabaseReadyAsync(cancellationToken).ConfigureAwait(false);

            // Each service is resolved with GetService, so any of them may be absent. The scope is
            // disposed only when the method returns, after all awaited work.
            using var scope = _scopeFactory.CreateScope();
            var incrementalSync = scope.ServiceProvider.GetService<IFirebaseIncrementalSyncService>();
            var changeProbe = scope.ServiceProvider.GetService<IFirebaseSyncChangeProbe>();
            var syncOptions = scope.ServiceProvider.GetService<Microsoft.Extensions.Options.IOptions<FirebaseSyncOptions>>()?.Value;
            var cleanupService = scope.ServiceProvider.GetService<ILocalDataCleanupService>();
            // Revoked-organization caches are purged before any sync, whether or not incremental
            // sync is enabled.
            if (cleanupService is not null)
            {
                await cleanupService.PurgeRevokedOrganizationCachesAsync(memberId, cancellationToken).ConfigureAwait(false);
            }

            // Sync needs both the option set to true and a registered service. A missing options
            // object counts as disabled and takes the error branch.
            if (syncOptions?.IncrementalSyncEnabled == true && incrementalSync is not null)
            {
                incrementalSync.SetActiveOrganization(organizationId);
                // Without a probe the result is forced to Synchronize, so a missing probe always
                // leads to a sync rather than a skip.
                var change = changeProbe is null
                    ? FirebaseSyncChangeProbeResult.Synchronize("change detection is unavailable")
                    : await changeProbe.CheckAsync(organizationId, includeGlobal: true, cancellationToken).ConfigureAwait(false);

                // When the probe reports no change, the method returns with only an info log and
                // does not acknowledge the cursor.
                if (!change.ShouldSynchronize)
                {
                    _logger.LogInformation("Post-login delta skipped: {Reason}.", change.Reason);
                    return;
                }

                _logger.LogInformation("Post-login delta requested: {Reason}.", change.Reason);
                await incrementalSync.SynchronizeActiveOrganizationAsync(
                    includeGlobal: true,
                    cancellationToken).ConfigureAwait(false);

                // The cursor is acknowledged only after the sync call returns without throwing, so
                // a failed sync never acknowledges it.
                if (changeProbe is not null)
                {
                    // An acknowledgement failure is logged as a warning and swallowed, because the
                    // sync itself has already finished.
                    try
                    {
                        await changeProbe.AcknowledgeCurrentAsync(
                            organizationId,
                            includeGlobal: true,
                            cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception cursorException)
                    {
                        _logger.LogWarning(
                            cursorException,
                            "Startup synchronization completed, but its notification cursor could not be acknowledged locally.");
                    }
                }
            }
            else
            {
                // Production must never fall back to a full-cache download.
                // A missing configuration/registration is surfaced rather than
                // silently creating an outage or re-downloading all data.
                _logger.LogError(
                    "Post-login synchronization was not started because scoped incremental sync is unavailable. The legacy all-organization download is intentionally disabled.");
            }
        }
        catch (Exception exception)
        {
            // The member id is logged only through DiagnosticPrivacy.Reference. The exception is
            // then rethrown so callers still see the failure.
            _logger.LogWarning(
                exception,
                "Post-login startup tasks failed for member reference {MemberReference}.",
                DiagnosticPrivacy.Reference(memberId));
            throw;
        }
    }

    private async Task InitializeDatabaseAsync(CancellationToken cancellationToken)
    {
        try
        {
            // backupPath records the first backup or quarantine copy made. A non-null value also
            // suppresses the later pre-migration backup.
            string? backupPath = null;
            _logger.LogInformation("Preparing the local offline database cache at {DatabasePath}.", _dbPath);
            // The key is fetched before any file work, because the restore, the encryption checks,
            // the backups and the backup rekeying all take it.
            var encryptionKey = await _keyProvider.GetKeyAsync(_dbPath, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("The local database encryption key is available.");

            // A pending restore is applied before the existence and encryption checks, so those
            // checks see the restored file. A failed restore only logs a warning, and startup goes
            // on with the file that is present.
            var restoreResult = DatabaseRestoreCoordinator.TryApplyPendingRestore(_dbPath, encryptionKey);
            if (restoreResult.WasRequested)
            {
                if (restoreResult.Succeeded)
                {
                    _logger.LogInformation(
                        "{RestoreMessage} Preserved backup: {BackupPath}.",
                        restoreResult.Message,
                        restoreResult.PreservedBackupPath);
                }
                else
                {
                    _logger.LogWarning(
                        "{RestoreMessage} Preserved backup: {BackupPath}.",
                        restoreResult.Message,
                        restoreResult.PreservedBackupPath);
                }
            }

            // A zero-length file counts as absent. It is neither converted nor backed up and is
            // migrated as a new database.
            var databaseExisted = File.Exists(_dbPath) && new FileInfo(_dbPath).Length > 0;
            // Conversion or quarantine happens only when encryption is enabled and the current key
            // fails to open an existing non-empty file.
            if (databaseExisted &&
                DatabaseSecurityOptions.EnableDatabaseEncryption &&
                !DatabaseSecurityOptions.CanOpenDatabase(_dbPath, encryptionKey))
            {
                // Preserve and convert the legacy plaintext cache.
                // This must not delete offline operational data.
                if (DatabaseSecurityOptions.CanOpenUnencryptedDatabase(_dbPath))
                {
                    // The backup is taken before encryption is tried. If
                    // TryEncryptExistingDatabase returns false, the thrown exception names this
                    // backup path.
                    backupPath = Data.DatabaseBackupService.CreateVerifiedBackup(_dbPath, encryptionKey);
                    _logger.LogInformation("Created verified database backup at {BackupPath}.", backupPath);

                    if (!DatabaseSecurityOptions.TryEncryptExistingDatabase(_dbPath, encryptionKey))
                    {
                        throw new InvalidOperationException(
                            $"The existing database could not be encrypted. The original was preserved and a verified backup is available at {backupPath}.");
                    }

                    _logger.LogInformation(
                        "Converted the existing plaintext database to encrypted format. Pre-conversion backup: {BackupPath}.",
                        backupPath);
                }
                else
                {
                    // The file exists but is neither the legacy plaintext
                    // database nor opened by the managed key. Quarantine it,
                    // then create a fresh cache for the next bootstrap.
                    backupPath = UnreadableDatabaseRecovery.Quarantine(_dbPath);
                    // Clearing the flag makes the rest of initialization treat this as a new
                    // database, so no pre-migration backup is attempted.
                    databaseExisted = false;
                    _logger.LogWarning(
                        "The local database could not be opened with the current encryption key. It was preserved at {RecoveryPath}; a new local cache will be synchronized from Firebase after login.",
                        backupPath);
                }
            }

            // The context is created only after any restore, conversion or quarantine, so it opens
            // the final file. await using disposes it on every exit path.
            await using var database = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("The local database context was created; checking migrations.");
            // Pending migrations are read once here, and that list drives the backup,
            // lock-recovery and migrate decisions below.
            var pendingBeforeUpgrade = await database.Database.GetPendingMigrationsAsync(cancellationToken).ConfigureAwait(false);

            // A schema upgrade always gets a verified backup before the first
            // structural change is committed.
            if (databaseExisted && backupPath is null && pendingBeforeUpgrade.Any())
            {
                // For example, an existing database with two pending migrations and no earlier
                // backup gets one here. After a plaintext conversion backupPath is already set, so
                // no second backup is made.
                backupPath = Data.DatabaseBackupService.CreateVerifiedBackup(_dbPath, encryptionKey);
                _logger.LogInformation("Created verified pre-migration database backup at {BackupPath}.", backupPath);
            }

            // Short-circuit evaluation means ClearAbandonedLockAsync runs only on Android and only
            // when migrations are pending.
            var recoveredLock = OperatingSystem.IsAndroid() &&
                pendingBeforeUpgrade.Any() &&
                await SqliteMigrationLockRecovery.ClearAbandonedLockAsync(database, cancellationToken).ConfigureAwait(false);
            if (recoveredLock)
            {
                _logger.LogWarning("Cleared an abandoned SQLite migration lock before applying pending migrations.");
            }

            // This guard runs on every attempt, even when nothing is pending. An exception from it
            // aborts initialization before any migration.
            await DatabaseMigrationGuard.RejectUntrackedPopulatedDatabaseAsync(database, cancellationToken).ConfigureAwait(false);

            var applyPending = pendingBeforeUpgrade.Count();
            if (applyPending > 0)
            {
                _logger.LogInformation(
                    "The local migration guard completed; applying {PendingMigrationCount} pending migrations.",
                    applyPending);
                // MigrateAsync applies all pending migrations. applyPending only feeds the log
                // message.
                await database.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _logger.LogInformation("The local database schema is current; migration execution was skipped.");
            }

            // Column repair runs after the migration step whether or not any migrations were
            // pending. The returned list names the columns that were added and is empty when none
            // were missing.
            var repairedColumns = await DatabaseMigrationGuard.EnsureEventRecurrenceColumnsAsync(database, cancellationToken).ConfigureAwait(false);
            if (repairedColumns.Count > 0)
            {
                _logger.LogWarning(
                    "Repaired missing additive event recurrence columns in the local cache: {Columns}.",
                    string.Join(", ", repairedColumns));
            }

            // Re-querying confirms the schema reached the latest migration. Any leftovers fail
            // this attempt with their names, and the next EnsureDatabaseReadyAsync call then
            // starts a fresh attempt.
            var pendingAfterUpgrade = await database.Database.GetPendingMigrationsAsync(cancellationToken).ConfigureAwait(false);
            if (pendingAfterUpgrade.Any())
            {
                throw new InvalidOperationException(
                    $"Database migration did not complete. Pending migrations: {string.Join(", ", pendingAfterUpgrade)}");
            }

            // Rekey legacy backups to the current key and retire
            // credential-bearing ones.
            var securityResult = Data.DatabaseBackupService.SecureLegacyBackups(
                _dbPath,
                encryptionKey,
                "LEGACY_DATABASE_KEY_PLACEHOLDER");
            // The audit summary is logged only when at least one backup was rekeyed, retired or
            // found unreadable.
            if (securityResult.Rekeyed > 0 || securityResult.Retired > 0 || securityResult.Unreadable > 0)
            {
                _logger.LogInformation(
                    "Database backup security audit completed. Rekeyed: {Rekeyed}; retired credential-bearing backups: {Retired}; unreadable files retained for review: {Unreadable}.",
                    securityResult.Rekeyed,
                    securityResult.Retired,
                    securityResult.Unreadable);
            }

            // backupPath is still null when no conversion, quarantine or pre-migration backup
            // happened, for example for a new file or an existing one with no pending migrations.
            _logger.LogInformation(
                "Database migrations applied successfully. Backup: {BackupPath}.",
                backupPath ?? "not required for a new database");
        }
        catch (Exception exception)
        {
            // Every failure is logged once here and rethrown. The cached task therefore faults,
            // and the next EnsureDatabaseReadyAsync call retries.
            _logger.LogError(exception, "Preparing the local offline database cache failed.");
            throw;
        }
    }
}
