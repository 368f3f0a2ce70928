/*
 * Pushes the local charity database to Firebase table by table, subject to configuration flags, an
 * approved-organization scope and a security policy on table names. Each public entry point runs
 * its core method through a sync coordinator. The core methods open a fresh DbContext, load the
 * per-table SyncTableStates timestamps, keep the tables whose local and remote timestamps differ,
 * and pass each one to SyncEntityTypeAsync. SyncEntityTypeAsync builds a scoped payload and may
 * read, filter and apply remote records locally. When backend generation publishing is on, the
 * chosen entity types go to PublishScopedGenerationsAsync, which builds global and
 * per-organization snapshots and sends them under a single-entry lock. Helpers near the end
 * serialize, hash, compare and merge JSON payloads against a remote snapshot using update
 * timestamps and the conflict policy.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

public sealed class FirebaseSyncService : IFirebaseSyncService
{
    /// <summary>
    /// Property holding a record's last-update value as a long. Local objects match it by
    /// reflection ignoring case; remote JSON elements must match it exactly.
    /// </summary>
    private const string UpdatedAtUtcPropertyName = "UpdatedAtUtc";
    /// <summary>
    /// Name of the table that stores per-table sync timestamps. The background path removes it from
    /// its candidate list so the bookkeeping table is never synced as data.
    /// </summary>
    private const string SyncTableStatesNodeName = "SyncTableStates";
    /// <summary>
    /// Shared serializer settings: compact output, property names kept exactly as declared, and
    /// nulls written rather than dropped. Hashing and record comparison only line up when both
    /// sides use these same settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };
    /// <summary>
    /// CLR type EF Core uses for shared-type property-bag entities. Every entity-type query here
    /// excludes it.
    /// </summary>
    private static readonly Type SharedTypeClrType = typeof(Dictionary<string, object>);

    private readonly IDbContextFactory<CharitySyncDbContext> _dbFactory;
    private readonly FirebaseSyncOptions _options;
    private readonly ILogger<FirebaseSyncService> _logger;
    private readonly IFirebaseRestClient _restClient;
    private readonly ISyncConflictPolicy _conflictPolicy;
    private readonly ISyncOutboxService _outbox;
    private readonly SyncTableDomainRegistry _domainRegistry;
    private readonly IFirebaseSyncScopeProvider _syncScopeProvider;
    private readonly IFirebaseScopedPayloadBuilder _payloadBuilder;
    private readonly IFirebaseRemoteSnapshotService _remoteSnapshots;
    private readonly IFirebaseScopedGenerationReader _scopedGenerationReader;
    private readonly IFirebaseGenerationPublisher _generationPublisher;
    private readonly IFirebaseSyncCoordinator _syncCoordinator;
    /// <summary>
    /// Lets only one generation publish run at a time within this instance. It is held across the
    /// whole build-and-publish step.
    /// </summary>
    private readonly SemaphoreSlim _generationPublishLock = new(1, 1);
    /// <summary>
    /// The scoped-generation reader and the coordinator are optional. A missing coordinator is
    /// replaced with a new FirebaseSyncCoordinator. A missing reader stays null and only causes an
    /// exception in SyncEntityTypeAsync when merge or verify is enabled.
    /// </summary>
    public FirebaseSyncService(IDbContextFactory<CharitySyncDbContext> dbFactory,
        IOptions<FirebaseSyncOptions> options,
        ILogger<FirebaseSyncService> logger,
        IFirebaseRestClient restClient,
        ISyncConflictPolicy conflictPolicy,
        ISyncOutboxService outbox,
        SyncTableDomainRegistry domainRegistry,
        IFirebaseSyncScopeProvider syncScopeProvider,
        IFirebaseScopedPayloadBuilder payloadBuilder,
        IFirebaseRemoteSnapshotService remoteSnapshots,
        IFirebaseGenerationPublisher generationPublisher,
        IFirebaseScopedGenerationReader? scopedGenerationReader = null,
        IFirebaseSyncCoordinator? syncCoordinator = null)
    {
        _dbFactory = dbFactory;
        // A null options value is rejected here so the flag checks in the core methods can read
        // _options directly.
        _options = options.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger;
        _restClient = restClient;
        _conflictPolicy = conflictPolicy;
        _outbox = outbox;
        _domainRegistry = domainRegistry;
        _syncScopeProvider = syncScopeProvider;
        _payloadBuilder = payloadBuilder;
        _remoteSnapshots = remoteSnapshots;
        _scopedGenerationReader = scopedGenerationReader!;
        _syncCoordinator = syncCoordinator ?? new FirebaseSyncCoordinator();
        // The generation publisher is mandatory because every publishing path calls it without a
        // null check.
        _generationPublisher = generationPublisher ?? throw new ArgumentNullException(nameof(generationPublisher));

        // BaseUrl is checked even when sync is disabled, so a blank URL fails construction
        // regardless of the Enabled flag.
        if (string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            throw new ArgumentException("Firebase base URL must be configured", nameof(options));
        }
    }

    /// <summary>
    /// The core method is passed as a lambda, so it only starts when the coordinator invokes it;
    /// the same token goes to both.
    /// </summary>
    public Task SyncChangedTablesAsync(CancellationToken cancellationToken = default)
        => _syncCoordinator.ExecuteAsync(() => SyncChangedTablesCoreAsync(cancellationToken), cancellationToken);

    public Task SyncOrganizationsAndMembersAsync(CancellationToken cancellationToken = default)
        => _syncCoordinator.ExecuteAsync(() => SyncOrganizationsAndMembersCoreAsync(cancellationToken), cancellationToken);

    public Task SyncTablesAsync(IEnumerable<string> tableNames, CancellationToken cancellationToken = default)
        => _syncCoordinator.ExecuteAsync(() => SyncTablesCoreAsync(tableNames, cancellationToken), cancellationToken);

    public Task SyncFullDatabaseAsync(CancellationToken cancellationToken = default)
        => _syncCoordinator.ExecuteAsync(() => SyncFullDatabaseCoreAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// Background sync driven by timestamps and the outbox. It clears forbidden and recoverable
    /// dead letters, captures pending messages, syncs each changed table separately, and settles
    /// each table's messages by its outcome. All per-table errors are gathered and rethrown
    /// together at the end.
    /// </summary>
    private async Task SyncChangedTablesCoreAsync(CancellationToken cancellationToken)
    {
        // Both the master switch and the background switch must be on; either being off is a quiet
        // no-op, not an error.
        if (!_options.Enabled || !_options.BackgroundSyncEnabled)
        {
            _logger.LogInformation("Firebase background sync skipped (disabled).");
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The scope is built here only to check approval. SyncTablesAsync later builds its own
        // scope for the actual work.
        if (!(await _syncScopeProvider.BuildCurrentAsync(db, cancellationToken).ConfigureAwait(false)).HasApprovedOrganization)
        {
            _logger.LogWarning("Firebase background sync denied: the logged-in member has no approved organization scope.");
            return;
        }

        // Runs before the batch is captured, so any dead letter it requeues has already been
        // requeued when the pending batch is taken.
        await RecoverLegacyOutboxFailuresAsync(cancellationToken).ConfigureAwait(false);

        var localSyncStates = await LoadLocalSyncTableStatesAsync(db, cancellationToken).ConfigureAwait(false);
        var remoteSyncStates = await LoadRemoteSyncTableStatesAsync(cancellationToken).ConfigureAwait(false);
        // Caps the captured batch at 250 messages.
        var outboxBatch = await _outbox.CapturePendingBatchAsync(maximumMessages: 250, cancellationToken).ConfigureAwait(false);
        // Messages for tables the security policy forbids are split off and marked processed, so
        // they are settled rather than retried. The batch is then rebuilt with only the allowed
        // tables.
        var excludedMessages = new SyncOutboxBatch(outboxBatch.Messages
            .Where(message => !SyncSecurityPolicy.CanSynchronize(message.TableName))
            .ToArray());
        if (excludedMessages.Messages.Count > 0)
        {
            await _outbox.MarkProcessedAsync(excludedMessages, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Discarded {Count} device-local messages from the Firebase outbox.", excludedMessages.Messages.Count);
            outboxBatch = new SyncOutboxBatch(outboxBatch.Messages
                .Where(message => SyncSecurityPolicy.CanSynchronize(message.TableName))
                .ToArray());
        }
        var outboxTables = outboxBatch.TableNames;
        // Candidates are the case-insensitive union of tables with local state, remote state and
        // pending messages. Example: local {Members}, remote {}, outbox {members, Donations} gives
        // {Members, Donations}. Blank names, SyncTableStates and forbidden tables are then
        // removed, and ShouldSyncTable keeps only tables whose timestamps differ or are missing.
        var tableNamesToSync = localSyncStates.Keys
            .Union(remoteSyncStates.Keys, StringComparer.OrdinalIgnoreCase)
            .Union(outboxTables, StringComparer.OrdinalIgnoreCase)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Where(name => !string.Equals(name, SyncTableStatesNodeName, StringComparison.OrdinalIgnoreCase))
            .Where(SyncSecurityPolicy.CanSynchronize)
            .Where(name => ShouldSyncTable(name, localSyncStates, remoteSyncStates))
            .ToList();

        if (tableNamesToSync.Count == 0)
        {
            _logger.LogInformation("Firebase background sync found no remote changes.");
            return;
        }

        var failures = new List<Exception>();
        foreach (var tableName in tableNamesToSync)
        {
            // This table's slice of the batch. It is marked processed only after the sync call
            // returns; on any exception the failure is recorded against these same messages.
            var tableBatch = outboxBatch.ForTables([tableName]);
            try
            {
                // Calls the public SyncTablesAsync, so each table runs as its own coordinator
                // operation inside this one.
                await SyncTablesAsync([tableName], cancellationToken).ConfigureAwait(false);
                await _outbox.MarkProcessedAsync(tableBatch, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Records the deepest cause, because SyncTablesCoreAsync wraps table errors in
                // AggregateException and InvalidOperationException layers.
                var rootError = GetInnermostException(ex);
                await _outbox.RecordFailureAsync(tableBatch, rootError, cancellationToken).ConfigureAwait(false);
                failures.Add(new InvalidOperationException($"Firebase synchronization failed for table '{tableName}'.", rootError));
            }
        }

        if (failures.Count > 0)
        {
            // Thrown only after every table has been tried and its messages settled.
            throw new AggregateException("One or more Firebase tables failed to synchronize.", failures);
        }
    }

    /// <summary>
    /// Reviews every dead-lettered outbox message. Messages for forbidden tables are marked
    /// processed. Messages whose last error contains the pending-batch phrase and whose table has a
    /// registered sync domain are requeued. All other dead letters are left as they are. The phrase
    /// matched also appears in the AggregateException message thrown by SyncTablesCoreAsync.
    /// </summary>
    private async Task RecoverLegacyOutboxFailuresAsync(CancellationToken cancellationToken)
    {
        var deadLetters = await _outbox.GetDeadLettersAsync(cancellationToken).ConfigureAwait(false);
        foreach (var deadLetter in deadLetters)
        {
            if (!SyncSecurityPolicy.CanSynchronize(deadLetter.TableName))
            {
                // A one-message batch, so only this dead letter is settled.
                await _outbox.MarkProcessedAsync(new SyncOutboxBatch(
                        [new SyncOutboxBatchMessage(deadLetter.MessageId, deadLetter.TableName)]),
                    cancellationToken).ConfigureAwait(false);
            }
            else if (deadLetter.LastError?.Contains("outbox batch remains pending", StringComparison.OrdinalIgnoreCase) == true &&
                     _domainRegistry.Resolve(deadLetter.TableName).HasValue)
            {
                await _outbox.RequeueAsync(deadLetter.MessageId, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation(
                    "Recovered legacy Firebase outbox message {MessageId} for {Table}.",
                    deadLetter.MessageId,
                    deadLetter.TableName);
            }
        }
    }

    /// <summary>
    /// Walks an exception chain to its deepest cause. An AggregateException with exactly one inner
    /// exception is stepped through InnerExceptions. With several, it follows InnerException, which
    /// is the first of them. Example: AggregateException wrapping InvalidOperationException
    /// wrapping HttpRequestException returns the HttpRequestException.
    /// </summary>
    private static Exception GetInnermostException(Exception exception)
    {
        var current = exception;
        while (true)
        {
            if (current is AggregateException { InnerExceptions.Count: 1 } aggregate)
            {
                current = aggregate.InnerExceptions[0];
                continue;
            }

            if (current.InnerException is null)
            {
                return current;
            }

            current = current.InnerException;
        }
    }

    /// <summary>
    /// Runs the change-driven sync over every eligible entity table rather than a fixed set. It
    /// then optionally publishes generations for all syncable tables that have a registered domain.
    /// </summary>
    private async Task SyncOrganizationsAndMembersCoreAsync(CancellationToken cancellationToken)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("Firebase sync skipped (disabled).");
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var localSyncStates = await LoadLocalSyncTableStatesAsync(db, cancellationToken).ConfigureAwait(false);
        var remoteSyncStates = await LoadRemoteSyncTableStatesAsync(cancellationToken).ConfigureAwait(false);

        // Unlike the background path, local and remote states are loaded before the approval
        // check, so they are read even when sync is then denied.
        var syncScope = await _syncScopeProvider.BuildCurrentAsync(db, cancellationToken).ConfigureAwait(false);
        if (!syncScope.HasApprovedOrganization)
        {
            _logger.LogWarning("Firebase sync denied: the logged-in member has no approved organization scope.");
            return;
        }

        var syncResults = new List<TableSyncResult>();

        // SyncRemainingTablesAsync logs and swallows per-table failures. This path therefore
        // continues to publishing even when some tables failed, unlike SyncTablesCoreAsync.
        var remainingResults = await SyncRemainingTablesAsync(db, localSyncStates, remoteSyncStates, syncScope, cancellationToken).ConfigureAwait(false);
        syncResults.AddRange(remainingResults);

        if (_options.BackendGenerationPublishingEnabled)
        {
            // Publishes every entity type from GetGenerationEntityTypes, not only the tables
            // synced above.
            await PublishScopedGenerationsAsync(db, GetGenerationEntityTypes(db), syncScope, cancellationToken).ConfigureAwait(false);
        }
        // The count covers only tables that produced a result; skipped and failed tables are not
        // included.
        _logger.LogInformation("Firebase scoped-generation sync completed for {TableCount} tables.", syncResults.Count);
    }

    /// <summary>
    /// Syncs a caller-chosen set of tables. Names are normalized and forbidden ones dropped. Each
    /// matching entity type is synced, and every failure is collected and thrown before any
    /// publishing.
    /// </summary>
    private async Task SyncTablesCoreAsync(IEnumerable<string>? tableNames, CancellationToken cancellationToken)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("Firebase table sync skipped (disabled).");
            return;
        }

        if (tableNames is null)
        {
            _logger.LogWarning("Firebase table sync skipped (no tables specified).");
            return;
        }

        // Names are trimmed and then deduplicated case-insensitively. Example: [" Members",
        // "members", "", null] becomes ["Members"].
        var requested = tableNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Forbidden names are only logged and then dropped; they are not reported as failures.
        var forbidden = requested.Where(name => !SyncSecurityPolicy.CanSynchronize(name)).ToList();
        if (forbidden.Count > 0)
        {
            _logger.LogWarning(
                "Firebase rejected security-sensitive sync tables: {Tables}.",
                string.Join(", ", forbidden));
        }
        requested = requested.Where(SyncSecurityPolicy.CanSynchronize).ToList();
        // Also reached when every supplied name was blank or forbidden.
        if (requested.Count == 0)
        {
            _logger.LogWarning("Firebase table sync skipped (no valid table names).");
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var localSyncStates = await LoadLocalSyncTableStatesAsync(db, cancellationToken).ConfigureAwait(false);
        var remoteSyncStates = await LoadRemoteSyncTableStatesAsync(cancellationToken).ConfigureAwait(false);

        var syncScope = await _syncScopeProvider.BuildCurrentAsync(db, cancellationToken).ConfigureAwait(false);
        if (!syncScope.HasApprovedOrganization)
        {
            _logger.LogWarning("Firebase table sync denied: the logged-in member has no approved organization scope.");
            return;
        }
        var requestedSet = new HashSet<string>(requested, StringComparer.OrdinalIgnoreCase);

        // Excludes owned, keyless and property-bag types and the two sync bookkeeping entities,
        // then keeps only types whose mapped table name was requested.
        var entityTypes = db.Model.GetEntityTypes()
            .Where(entityType => !entityType.IsOwned())
            .Where(entityType => entityType.FindPrimaryKey() is not null)
            .Where(entityType => entityType.ClrType != SharedTypeClrType)
            .Where(entityType => entityType.ClrType != typeof(SyncTableStateEntity))
            .Where(entityType => entityType.ClrType != typeof(SyncOutboxMessageEntity))
            .Where(entityType =>
            {
                var tableName = entityType.GetTableName();
                return !string.IsNullOrWhiteSpace(tableName) && requestedSet.Contains(tableName);
            })
            .ToList();

        var results = new List<TableSyncResult>();
        var syncedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var failures = new List<Exception>();

        foreach (var entityType in entityTypes)
        {
            try
            {
                var tableName = entityType.GetTableName();
                // Tables whose local and remote UpdatedUtc agree are skipped. With no remote
                // states loaded, every allowed table passes this check.
                if (tableName is null || !ShouldSyncTable(tableName, localSyncStates, remoteSyncStates))
                {
                    _logger.LogInformation("Firebase table sync skipped {Table} (no changes detected).", tableName ?? "(unknown)");
                    continue;
                }

                var result = await SyncEntityTypeAsync(
                    db,
                    entityType,
                    syncScope,
                    localSyncStates,
                    remoteSyncStates,
                    cancellationToken).ConfigureAwait(false);
                // A null result means no table name, matching states, no CLR type or no key. Such
                // tables are neither counted nor marked synced.
                if (result is not null)
                {
                    results.Add(result);
                    syncedTables.Add(result.TableName);
                    _logger.LogInformation(
                        "Firebase table sync uploaded {Count} rows for {Table} (skipped {Skipped}, verified: {Verified}).",
                        result.RowCount,
                        result.TableName,
                        result.SkippedCount,
                        result.Verified);
                }
            }
            catch (Exception ex)
            {
                var tableName = entityType.GetTableName();
                _logger.LogError(ex, "Firebase table sync failed for table {Table}.", tableName);
                // The loop continues to the next table; failures are collected and thrown after
                // all tables have been tried.
                failures.Add(new InvalidOperationException($"Sync failed for table '{tableName ?? "(unknown)"}'.", ex));
            }
        }

        // Any requested name without a result is reported here. That includes tables skipped as
        // unchanged or failed, not only names that match no entity.
        var missing = requested.Where(name => !syncedTables.Contains(name)).ToList();
        if (missing.Count > 0)
        {
            _logger.LogWarning("Firebase table sync skipped unknown tables: {Tables}.", string.Join(", ", missing));
        }

        _logger.LogInformation("Firebase table sync completed for {TableCount} requested tables.", results.Count);
        // Throwing before publishing means nothing is published for a request in which any table
        // failed.
        if (failures.Count > 0)
        {
            throw new AggregateException("One or more tables failed to synchronize; the outbox batch remains pending.", failures);
        }

        if (_options.BackendGenerationPublishingEnabled)
        {
            // Publishes only the entity types selected for this request.
            await PublishScopedGenerationsAsync(db, entityTypes, syncScope, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds a payload for every syncable table, publishes them as generations, then stamps each
    /// table's SyncTableStates row with a new revision. It refuses to run unless backend publishing
    /// is on. It throws, rather than returning quietly, when the member has no approved
    /// organization.
    /// </summary>
    private async Task SyncFullDatabaseCoreAsync(CancellationToken cancellationToken)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("Firebase full sync skipped (disabled).");
            return;
        }
        if (!_options.BackendGenerationPublishingEnabled)
        {
            throw new InvalidOperationException("Legacy full-database replacement is disabled. Use incremental synchronization instead.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var syncScope = await _syncScopeProvider.BuildCurrentAsync(db, cancellationToken).ConfigureAwait(false);
        if (!syncScope.HasApprovedOrganization)
        {
            throw new InvalidOperationException("Firebase full sync requires at least one approved organization.");
        }
        // Same filters as the per-request list, plus no view-mapped types and only tables the
        // security policy allows.
        var entityTypes = db.Model.GetEntityTypes()
            .Where(entityType => !entityType.IsOwned())
            .Where(entityType => entityType.FindPrimaryKey() is not null)
            .Where(entityType => entityType.ClrType != SharedTypeClrType)
            .Where(entityType => entityType.ClrType != typeof(SyncTableStateEntity))
            .Where(entityType => entityType.ClrType != typeof(SyncOutboxMessageEntity))
            .Where(entityType => entityType.GetViewName() is null)
            .Where(entityType => SyncSecurityPolicy.CanSynchronize(entityType.GetTableName()))
            .ToList();

        var results = new List<TableSyncResult>();
        var failures = new List<Exception>();

        foreach (var entityType in entityTypes)
        {
            var tableName = entityType.GetTableName();
            if (string.IsNullOrWhiteSpace(tableName))
            {
                continue;
            }

            try
            {
                // Payloads are built here to count rows and surface per-table errors before
                // anything is published. PublishScopedGenerationsThroughBackendAsync builds its
                // own payloads again.
                var result = await _payloadBuilder.BuildAsync(db, entityType, syncScope, cancellationToken)
                    .ConfigureAwait(false);
                // Marked verified without any remote check. HasChanges is true only when the table
                // produced at least one row.
                results.Add(new TableSyncResult(tableName, result.Count, true, SkippedCount: 0, result.Count > 0));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Firebase full sync failed for table {Table}.", tableName);
                failures.Add(new InvalidOperationException($"Full sync failed for table '{tableName}'.", ex));
            }
        }

        // Any failure aborts before publishing and before any state row is touched.
        if (failures.Count > 0)
        {
            throw new AggregateException("One or more tables failed during Firebase full synchronization.", failures);
        }

        // Receives all filtered types. Those without a registered domain are skipped inside the
        // backend publish step.
        await PublishScopedGenerationsAsync(db, entityTypes, syncScope, cancellationToken).ConfigureAwait(false);

        if (results.Count == 0)
        {
            _logger.LogInformation("Firebase full sync completed with no tables.");
            return;
        }

        // One revision, in Unix milliseconds, is shared by every table stamped in this run.
        var revision = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var result in results)
        {
            var state = await db.SyncTableStates
                .FirstOrDefaultAsync(s => s.TableName == result.TableName, cancellationToken)
                .ConfigureAwait(false);
            if (state is null)
            {
                // New rows get the revision as their creation time.
                state = new SyncTableStateEntity { TableName = result.TableName, CreatedUtc = revision };
                db.SyncTableStates.Add(state);
            }

            // Existing rows whose CreatedUtc is 0 get the revision filled in.
            if (state.CreatedUtc == 0)
            {
                state.CreatedUtc = revision;
            }
            // Keeps UpdatedUtc strictly increasing even if the stored value is at or ahead of the
            // clock. Example: revision 1000 with stored 1500 gives 1501; with stored 400 it gives
            // 1000.
            state.UpdatedUtc = Math.Max(revision, state.UpdatedUtc + 1);
        }
        // A single save commits the state rows for all tables together.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Firebase full sync completed for {TableCount} tables.", results.Count);
    }

    /// <summary>
    /// Syncs every eligible entity type in model order and returns the results that were produced.
    /// Forbidden tables are still excluded because ShouldSyncTable checks the security policy
    /// first. Exceptions are logged per table and not rethrown, so the caller only sees successful
    /// results.
    /// </summary>
    private async Task<List<TableSyncResult>> SyncRemainingTablesAsync(
        CharitySyncDbContext db,
        IReadOnlyDictionary<string, SyncTableStateSnapshot> localSyncStates,
        IReadOnlyDictionary<string, SyncTableStateSnapshot> remoteSyncStates,
        FirebaseSyncScope syncScope,
        CancellationToken cancellationToken)
    {
        var results = new List<TableSyncResult>();

        var excludedTypes = new HashSet<Type>
        {
            typeof(SyncTableStateEntity),
            typeof(SyncOutboxMessageEntity)
        };

        // A deferred query, evaluated once by the foreach below.
        var entityTypes = db.Model.GetEntityTypes()
            .Where(entityType => !entityType.IsOwned())
            .Where(entityType => entityType.GetTableName() is not null)
            .Where(entityType => entityType.FindPrimaryKey() is not null)
            .Where(entityType => entityType.ClrType != SharedTypeClrType)
            .Where(entityType => !excludedTypes.Contains(entityType.ClrType));

        foreach (var entityType in entityTypes)
        {
            try
            {
                var tableName = entityType.GetTableName();
                if (tableName is null || !ShouldSyncTable(tableName, localSyncStates, remoteSyncStates))
                {
                    _logger.LogInformation("Firebase sync skipped {Table} (no changes detected).", tableName ?? "(unknown)");
                    continue;
                }

                var result = await SyncEntityTypeAsync(
                    db,
                    entityType,
                    syncScope,
                    localSyncStates,
                    remoteSyncStates,
                    cancellationToken).ConfigureAwait(false);
                if (result is not null)
                {
                    results.Add(result);
                    _logger.LogInformation(
                        "Firebase sync uploaded {Count} rows for {Table} (skipped {Skipped}, verified: {Verified}).",
                        result.RowCount,
                        result.TableName,
                        result.SkippedCount,
                        result.Verified);
                }
            }
            catch (Exception ex)
            {
                // The table name is read again because the one from the try block is out of scope
                // here.
                var tableName = entityType.GetTableName();
                _logger.LogError(ex, "Firebase sync failed for table {Table}.", tableName);
            }
        }

        return results;
    }

    /// <summary>
    /// Per-table outcome: rows sent, whether verification passed, how many local records the merge
    /// held back, and whether anything was written.
    /// </summary>
    private sealed record TableSyncResult(
        string TableName,
        int RowCount,
        bool Verified,
        int SkippedCount,
        bool HasChanges);

    /// <summary>
    /// Output of BuildUploadPlan: the records to send, whether the node is overwritten whole or
    /// written key by key, and how many local records were held back.
    /// </summary>
    private sealed record UploadPlan<T>(
        IReadOnlyDictionary<string, T> Payload,
        bool IsFullReplace,
        int SkippedCount);

    /// <summary>
    /// Shape written to the SyncMetadata node by UpdateSyncMetadataAsync: the sync time, the table
    /// count, and each table's row count and verification flag.
    /// </summary>
    private sealed class FirebaseSyncMetadata
    {
        public DateTime LastSyncedUtc { get; set; }

        public int TableCount { get; set; }

        public Dictionary<string, TableState> Tables { get; set; } = new();

        public sealed class TableState
        {
            public int RowCount { get; set; }

            public bool Verified { get; set; }
        }
    }

    private sealed class FirebaseOrganizationDto
    {
        public string OrganizationId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string? City { get; set; }

        public string? State { get; set; }

        public string? Description { get; set; }
    }

    private sealed class FirebaseMemberDto
    {
        public string MemberId { get; set; } = string.Empty;

        public string FirstName { get; set; } = string.Empty;

        public string LastName { get; set; } = string.Empty;

        public string? PhoneNumber { get; set; }

        public string? Address1 { get; set; }

        public string? Address2 { get; set; }

        public string? City { get; set; }

        public string? State { get; set; }

        public string? Zip { get; set; }

        public DateTime? DateCreated { get; set; }

        public string? MembershipDefinitionId { get; set; }
    }

    /// <summary>
    /// Forbidden tables never sync. A table missing from either state map, or lacking a timestamp
    /// on either side, always syncs. Otherwise it syncs only when the two UpdatedUtc values differ.
    /// Example: local 1700 and remote 1700 gives false. Local 1700 and remote 1650 gives true, and
    /// so does the reverse, because direction is not considered.
    /// </summary>
    private static bool ShouldSyncTable(
        string tableName,
        IReadOnlyDictionary<string, SyncTableStateSnapshot> localStates,
        IReadOnlyDictionary<string, SyncTableStateSnapshot> remoteStates)
    {
        if (!SyncSecurityPolicy.CanSynchronize(tableName))
        {
            return false;
        }

        var hasLocal = localStates.TryGetValue(tableName, out var localState);
        var hasRemote = remoteStates.TryGetValue(tableName, out var remoteState);

        if (!hasLocal && !hasRemote)
        {
            return true;
        }

        // State on only one side counts as changed.
        if (!hasLocal || !hasRemote)
        {
            return true;
        }

        if (!localState!.UpdatedUtc.HasValue || !remoteState!.UpdatedUtc.HasValue)
        {
            return true;
        }

        return localState.UpdatedUtc.Value != remoteState.UpdatedUtc.Value;
    }

    /// <summary>
    /// Like ShouldSyncTable without the security check. Returns true only when both sides have an
    /// UpdatedUtc and the values are equal. The out values are set whenever both states exist, even
    /// if one is null, so the caller can log the matched timestamp.
    /// </summary>
    private static bool IsTableStateUnchanged(
        string tableName,
        IReadOnlyDictionary<string, SyncTableStateSnapshot> localStates,
        IReadOnlyDictionary<string, SyncTableStateSnapshot> remoteStates,
        out long? localUpdatedUtc,
        out long? remoteUpdatedUtc)
    {
        localUpdatedUtc = null;
        remoteUpdatedUtc = null;

        if (!localStates.TryGetValue(tableName, out var localState) ||
            !remoteStates.TryGetValue(tableName, out var remoteState))
        {
            return false;
        }

        localUpdatedUtc = localState.UpdatedUtc;
        remoteUpdatedUtc = remoteState.UpdatedUtc;

        if (!localUpdatedUtc.HasValue || !remoteUpdatedUtc.HasValue)
        {
            return false;
        }

        return localUpdatedUtc.Value == remoteUpdatedUtc.Value;
    }

    /// <summary>
    /// Remote records flow into the local database when a state or timestamp is missing on either
    /// side, or when remote is strictly newer. Example: remote 2000 over local 1500 applies; equal
    /// values or a newer local do not.
    /// </summary>
    private static bool ShouldApplyRemoteUpdates(
        string tableName,
        IReadOnlyDictionary<string, SyncTableStateSnapshot> localStates,
        IReadOnlyDictionary<string, SyncTableStateSnapshot> remoteStates)
    {
        if (!localStates.TryGetValue(tableName, out var localState) ||
            !remoteStates.TryGetValue(tableName, out var remoteState))
        {
            return true;
        }

        if (!localState.UpdatedUtc.HasValue || !remoteState.UpdatedUtc.HasValue)
        {
            return true;
        }

        return remoteState.UpdatedUtc.Value > localState.UpdatedUtc.Value;
    }

    /// <summary>
    /// Reads all SyncTableStates rows without tracking and keys them by table name
    /// case-insensitively, dropping blank names. Any failure is logged and treated as having no
    /// local state, which makes every allowed table look changed. Two names that differ only in
    /// case make ToDictionary throw and land in that same fallback.
    /// </summary>
    private async Task<Dictionary<string, SyncTableStateSnapshot>> LoadLocalSyncTableStatesAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
    {
        try
        {
            var states = await db.SyncTableStates
                .AsNoTracking()
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            return states
                .Where(s => !string.IsNullOrWhiteSpace(s.TableName))
                .ToDictionary(
                    s => s.TableName!,
                    s => new SyncTableStateSnapshot(s.CreatedUtc, s.UpdatedUtc, s.UpdatedBy),
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Firebase sync could not read local SyncTableStates.");
            return new Dictionary<string, SyncTableStateSnapshot>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Returns an empty case-insensitive map without any remote call, and discards the token. As a
    /// result, every allowed table counts as having no remote state: ShouldSyncTable and
    /// ShouldApplyRemoteUpdates return true, and IsTableStateUnchanged returns false.
    /// </summary>
    private static Task<Dictionary<string, SyncTableStateSnapshot>> LoadRemoteSyncTableStatesAsync(CancellationToken cancellationToken)
    {
        _ = cancellationToken;
        return Task.FromResult(new Dictionary<string, SyncTableStateSnapshot>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the table's scoped payload. When merge or verify is on, it reads remote records for
    /// the member's organizations and filters them to the scope. With merge on and remote newer, it
    /// applies them locally. Nothing is uploaded here; the result reports the payload row count as
    /// verified and changed. Returns null when the table has no name, its states match, or it lacks
    /// a CLR type or key.
    /// </summary>
    private async Task<TableSyncResult?> SyncEntityTypeAsync(
        CharitySyncDbContext db,
        IEntityType entityType,
        FirebaseSyncScope syncScope,
        IReadOnlyDictionary<string, SyncTableStateSnapshot> localSyncStates,
        IReadOnlyDictionary<string, SyncTableStateSnapshot> remoteSyncStates,
        CancellationToken cancellationToken)
    {
        var tableName = entityType.GetTableName();
        if (string.IsNullOrWhiteSpace(tableName))
        {
            return null;
        }

        if (IsTableStateUnchanged(tableName, localSyncStates, remoteSyncStates, out var localUpdatedUtc,
                out _))
        {
            _logger.LogInformation("Firebase sync skipped {Table} (SyncTableStates match at {UpdatedUtc}).", tableName,
                localUpdatedUtc);
            return null;
        }

        if (entityType.ClrType is null)
        {
            _logger.LogWarning("Firebase sync skipped table {Table}: CLR type unavailable.", tableName);
            return null;
        }

        var key = entityType.FindPrimaryKey();
        if (key is null)
        {
            _logger.LogWarning("Firebase sync skipped table {Table}: primary key metadata missing.", tableName);
            return null;
        }

        var payload = await _payloadBuilder.BuildAsync(db, entityType, syncScope, cancellationToken).ConfigureAwait(false);

        Dictionary<string, JsonElement>? remoteSnapshot = null;
        if (_options.MergeByLatestUpdate || _options.VerifyAfterUpload)
        {
            // The reader is optional in the constructor, so its absence is only detected here, and
            // only when merge or verify is on.
            if (_scopedGenerationReader is null)
            {
                throw new InvalidOperationException("Firebase scoped-generation reader is not registered.");
            }
            var readScopes = new List<KeyValuePair<string, JsonElement>>();
            readScopes.AddRange(await _scopedGenerationReader.ReadTableAsync(
                tableName,
                syncScope.OrganizationIds,
                cancellationToken).ConfigureAwait(false));
            // Records from all organizations go into one case-insensitive map. ToDictionary throws
            // if a key repeats, including across organizations or by case alone.
            remoteSnapshot = readScopes.ToDictionary(
                record => record.Key,
                record => record.Value,
                StringComparer.OrdinalIgnoreCase);
        }

        if (remoteSnapshot is not null)
        {
            remoteSnapshot = _remoteSnapshots.Filter(tableName, remoteSnapshot, syncScope, entityType);
        }

        // Remote records are applied only when merge is on and ShouldApplyRemoteUpdates agrees. A
        // verify-only run reads and filters the snapshot but does not apply it.
        if (remoteSnapshot is not null &&
            _options.MergeByLatestUpdate &&
            ShouldApplyRemoteUpdates(tableName, localSyncStates, remoteSyncStates))
        {
            await _remoteSnapshots.ApplyAsync(
                db,
                entityType,
                key,
                payload,
                remoteSnapshot,
                cancellationToken).ConfigureAwait(false);
        }

        return new TableSyncResult(tableName, payload.Count, Verified: true, SkippedCount: 0, HasChanges: true);
    }

    /// <summary>
    /// Validates the scope and delegates to the backend publish step while holding the lock. A
    /// failed check still releases the lock through finally.
    /// </summary>
    private async Task PublishScopedGenerationsAsync(
        CharitySyncDbContext db,
        IReadOnlyCollection<IEntityType> entityTypes,
        FirebaseSyncScope combinedScope,
        CancellationToken cancellationToken)
    {
        await _generationPublishLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A member id is required because each organization's scope is built from it.
            if (!combinedScope.HasApprovedOrganization || string.IsNullOrWhiteSpace(combinedScope.MemberId))
            {
                throw new InvalidOperationException("Scoped Firebase generation publishing requires an approved member scope.");
            }
            await PublishScopedGenerationsThroughBackendAsync(db, entityTypes, combinedScope, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _generationPublishLock.Release();
        }
    }

    /// <summary>
    /// Builds one publish request. Tables whose domain is Global get a single payload under the
    /// combined scope. Every other table with a registered domain gets one payload per approved
    /// organization, built under that organization's own scope. Organizations with no tables are
    /// left out, and if nothing was built at all, nothing is published.
    /// </summary>
    private async Task PublishScopedGenerationsThroughBackendAsync(
        CharitySyncDbContext db,
        IReadOnlyCollection<IEntityType> entityTypes,
        FirebaseSyncScope combinedScope,
        CancellationToken cancellationToken)
    {
        var globalTables = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entityType in entityTypes)
        {
            var tableName = entityType.GetTableName();
            if (!string.IsNullOrWhiteSpace(tableName) &&
                _domainRegistry.Resolve(tableName) is SyncScopeKind.Global)
            {
                globalTables[tableName] = await _payloadBuilder.BuildAsync(
                        db,
                        entityType,
                        combinedScope,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        var organizations = new Dictionary<string, FirebaseOrganizationTablePublish>(StringComparer.Ordinal);
        // Visits organizations in ordinal id order, so payloads are built in the same sequence on
        // every run.
        foreach (var organizationId in combinedScope.OrganizationIds.OrderBy(id => id, StringComparer.Ordinal))
        {
            var organizationScope = await _syncScopeProvider
                .BuildOrganizationAsync(db, combinedScope.MemberId!, organizationId, cancellationToken)
                .ConfigureAwait(false);
            var tables = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entityType in entityTypes)
            {
                var tableName = entityType.GetTableName();
                var scope = string.IsNullOrWhiteSpace(tableName) ? null : _domainRegistry.Resolve(tableName);
                // Tables with no registered domain are skipped, as are global ones already built
                // above.
                if (string.IsNullOrWhiteSpace(tableName) || scope is null || scope == SyncScopeKind.Global)
                {
                    continue;
                }
                tables[tableName] = await _payloadBuilder.BuildAsync(
                        db,
                        entityType,
                        organizationScope,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            if (tables.Count > 0)
            {
                organizations[organizationId] = new FirebaseOrganizationTablePublish(tables);
            }
        }

        if (globalTables.Count == 0 && organizations.Count == 0)
        {
            return;
        }

        await _generationPublisher.PublishAsync(
                new FirebaseGenerationPublishRequest(globalTables, organizations),
                cancellationToken)
            .ConfigureAwait(false);
        // Example: 2 global tables and 3 organizations with 4 tables each logs 14 tables across 3
        // organizations.
        _logger.LogInformation(
            "Backend authorized {TableCount} Firebase table snapshots across {OrganizationCount} organizations.",
            globalTables.Count + organizations.Values.Sum(item => item.Tables.Count),
            organizations.Count);
    }

    /// <summary>
    /// Same filters as the full-sync list, plus a registered-domain requirement. Used for
    /// publishing after the organizations-and-members sync.
    /// </summary>
    private IReadOnlyList<IEntityType> GetGenerationEntityTypes(CharitySyncDbContext db) => db.Model.GetEntityTypes()
        .Where(entityType => !entityType.IsOwned())
        .Where(entityType => entityType.FindPrimaryKey() is not null)
        .Where(entityType => entityType.ClrType != SharedTypeClrType)
        .Where(entityType => entityType.ClrType != typeof(SyncTableStateEntity))
        .Where(entityType => entityType.ClrType != typeof(SyncOutboxMessageEntity))
        .Where(entityType => entityType.GetViewName() is null)
        .Where(entityType => SyncSecurityPolicy.CanSynchronize(entityType.GetTableName()))
        .Where(entityType =>
        {
            var tableName = entityType.GetTableName();
            return !string.IsNullOrWhiteSpace(tableName) && _domainRegistry.Resolve(tableName) is not null;
        })
        .ToList();

    /// <summary>
    /// A record counts as active unless it is a JSON object whose IsDeleted is literally true.
    /// Non-objects, a missing flag, false, or the string "true" all count as active.
    /// </summary>
    private static bool IsActiveRemoteRecord(JsonElement element) =>
        element.ValueKind != JsonValueKind.Object ||
        !element.TryGetProperty("IsDeleted", out var isDeleted) ||
        isDeleted.ValueKind != JsonValueKind.True;

    private static string SerializePayload<T>(IReadOnlyDictionary<string, T> data)
        => JsonSerializer.Serialize(data, JsonOptions);

    /// <summary>
    /// Serializes with the shared options and writes to the node path through the REST client; the
    /// boolean argument is always true here.
    /// </summary>
    private async Task PutNodeAsync<T>(string nodeName, T payload, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        await _restClient.PutJsonAsync(nodeName, json, true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Hashes the normalized JSON with SHA-256 and returns uppercase hex. Null, blank and "null"
    /// all hash like "{}", so an absent remote node equals an empty local payload.
    /// </summary>
    private static string ComputeHash(string? json)
    {
        var normalized = NormalizeJson(json);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Reparsing and reserializing removes whitespace differences only. Property order and key case
    /// are kept, so reordered objects still hash differently. Invalid JSON makes Parse throw.
    /// </summary>
    private static string NormalizeJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json) || string.Equals(json.Trim(), "null", StringComparison.OrdinalIgnoreCase))
        {
            return "{}";
        }

        using var doc = JsonDocument.Parse(json);
        return JsonSerializer.Serialize(doc.RootElement, JsonOptions);
    }

    /// <summary>
    /// Writes a summary of the results to the SyncMetadata node and does nothing for an empty list.
    /// Table names become ordinal dictionary keys, so a repeated name makes ToDictionary throw.
    /// </summary>
    private async Task UpdateSyncMetadataAsync(IReadOnlyCollection<TableSyncResult> results, CancellationToken cancellationToken)
    {
        if (results.Count == 0)
        {
            return;
        }

        var metadata = new FirebaseSyncMetadata
        {
            LastSyncedUtc = DateTime.UtcNow,
            TableCount = results.Count,
            Tables = results.ToDictionary(r => r.TableName, r => new FirebaseSyncMetadata.TableState
            {
                RowCount = r.RowCount,
                Verified = r.Verified
            })
        };

        await this.PutNodeAsync("SyncMetadata", metadata, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads the node, hashes both sides with the same normalization, and returns whether they
    /// match; a mismatch is logged with both hashes.
    /// </summary>
    private async Task<bool> VerifyNodeMatchesLocalAsync(string nodeName, string localJson, CancellationToken cancellationToken)
    {
        var remoteJson = await DownloadNodeJsonAsync(nodeName, cancellationToken).ConfigureAwait(false);
        var remoteHash = ComputeHash(remoteJson);
        var localHash = ComputeHash(localJson);
        var verified = string.Equals(localHash, remoteHash, StringComparison.Ordinal);
        if (!verified)
        {
            _logger.LogWarning(
                "Firebase verification mismatch for {NodeName}. Local hash {LocalHash}, remote {RemoteHash}.",
                nodeName,
                localHash,
                remoteHash);
        }

        return verified;
    }

    /// <summary>
    /// Writes a node whole or key by key. Replace mode sends the full dictionary in one PUT, and
    /// empty data writes an empty object to clear the node. Merge mode writes each record to
    /// nodeName/key, leaving other remote children alone, and empty data writes nothing. Example:
    /// keys a and b in merge mode issue PUTs to Members/a and Members/b.
    /// </summary>
    private async Task UploadNodeDataAsync<T>(
        string nodeName,
        IReadOnlyDictionary<string, T> data,
        CancellationToken cancellationToken,
        bool replaceExisting)
    {
        if (data.Count == 0)
        {
            if (replaceExisting)
            {
                await this.PutNodeAsync(nodeName, new Dictionary<string, T>(), cancellationToken).ConfigureAwait(false);
            }

            return;
        }

        if (replaceExisting)
        {
            await this.PutNodeAsync(nodeName, data, cancellationToken).ConfigureAwait(false);
            return;
        }

        foreach (var (key, value) in data)
        {
            await this.PutNodeAsync($"{nodeName}/{key}", value, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<string> DownloadNodeJsonAsync(string nodeName, CancellationToken cancellationToken)
    {
        return await _restClient.GetJsonAsync(nodeName, cancellationToken).ConfigureAwait(false);
    }

    private Task<TableSyncResult> UploadAsync<T>(string nodeName, IReadOnlyDictionary<string, T> data, CancellationToken cancellationToken)
        => UploadAsync(nodeName, data, cancellationToken, null);

    /// <summary>
    /// Uploads one table node. It hashes the local payload, downloads a snapshot when none was
    /// given and merge or verify is on, builds an upload plan and writes it. In replace mode it
    /// then verifies by downloading the node again and comparing hashes. The returned row count is
    /// the number of records actually sent, not the local total.
    /// </summary>
    private async Task<TableSyncResult> UploadAsync<T>(
        string nodeName,
        IReadOnlyDictionary<string, T> data,
        CancellationToken cancellationToken,
        Dictionary<string, JsonElement>? remoteSnapshot)
    {
        var localJson = SerializePayload(data);
        var localHash = ComputeHash(localJson);

        if (remoteSnapshot is null && (_options.MergeByLatestUpdate || _options.VerifyAfterUpload))
        {
            var remoteJson = await DownloadNodeJsonAsync(nodeName, cancellationToken).ConfigureAwait(false);
            remoteSnapshot = ParseRemoteSnapshot(remoteJson);
        }

        var uploadPlan = this.BuildUploadPlan(nodeName, data, remoteSnapshot);
        if (_options.VerifyAfterUpload)
        {
            // The remote hash comes from the reserialized snapshot in remote key order, so it can
            // differ from the local hash by order alone. The drift warning is only logged in
            // full-replace mode, where the remote node is overwritten anyway.
            var remoteHash = ComputeHash(remoteSnapshot is null ? null : JsonSerializer.Serialize(remoteSnapshot, JsonOptions));
            if (!string.Equals(localHash, remoteHash, StringComparison.Ordinal) && uploadPlan.IsFullReplace)
            {
                _logger.LogWarning(
                    "Firebase detected drift for {NodeName}. Remote hash {RemoteHash} differs from local {LocalHash}. Overwriting remote.",
                    nodeName,
                    remoteHash,
                    localHash);
            }
        }

        await this.UploadNodeDataAsync(nodeName, uploadPlan.Payload, cancellationToken, uploadPlan.IsFullReplace)
            .ConfigureAwait(false);

        var verified = true;
        // Only a full replace can be checked by hash, because after a key-by-key write the node
        // can hold remote-only records that were not sent.
        if (_options.VerifyAfterUpload && uploadPlan.IsFullReplace)
        {
            verified = await VerifyNodeMatchesLocalAsync(nodeName, localJson, cancellationToken).ConfigureAwait(false);
            if (!verified)
            {
                _logger.LogError("Firebase verification failed for node {NodeName}.", nodeName);
            }
        }
        else if (_options.VerifyAfterUpload && !uploadPlan.IsFullReplace)
        {
            _logger.LogInformation(
                "Firebase verification skipped for {NodeName} because merge mode only updated {UploadedCount} records.",
                nodeName,
                uploadPlan.Payload.Count);
        }

        // A full replace always counts as a change, even with no rows, because it rewrites the
        // whole remote node.
        var hasChanges = uploadPlan.Payload.Count > 0 || uploadPlan.IsFullReplace;

        return new TableSyncResult(
            nodeName,
            uploadPlan.Payload.Count,
            verified,
            uploadPlan.SkippedCount,
            hasChanges);
    }

    /// <summary>
    /// Without merge, or with no remote records, every local record is sent and
    /// ReplaceExistingNodes sets the mode. Otherwise writes are key by key. Local records missing
    /// remotely are sent. For keys on both sides, the conflict policy decides using each side's
    /// UpdatedAtUtc and whether the JSON already matches. Example: local {a,b,c}, remote {b,c,d}: a
    /// is sent, b is sent if local is kept, c is skipped if not, d is untouched.
    /// </summary>
    private UploadPlan<T> BuildUploadPlan<T>(
        string nodeName,
        IReadOnlyDictionary<string, T> data,
        Dictionary<string, JsonElement>? remoteSnapshot)
    {
        if (!_options.MergeByLatestUpdate || remoteSnapshot is null || remoteSnapshot.Count == 0)
        {
            return new UploadPlan<T>(data, _options.ReplaceExistingNodes, 0);
        }

        // Case-insensitive keys, so local keys that differ only by case collapse, with the later
        // one winning.
        var merged = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        var skipped = 0;
        foreach (var kvp in data)
        {
            if (!remoteSnapshot.TryGetValue(kvp.Key, out var remoteElement))
            {
                merged[kvp.Key] = kvp.Value;
                continue;
            }

            var localUpdated = TryGetUpdatedUtc(kvp.Value);
            var remoteUpdated = TryGetUpdatedUtc(remoteElement);

            var resolution = _conflictPolicy.Resolve(localUpdated, remoteUpdated, RemoteMatchesLocal(remoteElement, kvp.Value));
            if (resolution == SyncConflictDecision.KeepLocal)
            {
                merged[kvp.Key] = kvp.Value;
                // Logged when neither side has a timestamp, so the policy could not decide by
                // time.
                if (!localUpdated.HasValue && !remoteUpdated.HasValue)
                {
                    _logger.LogInformation(
                        "Firebase merge updated {NodeName}/{Key} because records differ without update timestamps.",
                        nodeName,
                        kvp.Key);
                }
            }
            else
            {
                skipped++;
            }
        }

        return new UploadPlan<T>(merged, false, skipped);
    }

    /// <summary>
    /// Turns the remote node into a case-insensitive map of its top-level properties. Null, blank,
    /// "null" or a non-object root gives null. Values are cloned because the JsonDocument is
    /// disposed on return, which would invalidate uncloned elements.
    /// </summary>
    private static Dictionary<string, JsonElement>? ParseRemoteSnapshot(string? json)
    {
        if (string.IsNullOrWhiteSpace(json) || string.Equals(json.Trim(), "null", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            result[property.Name] = property.Value.Clone();
        }

        return result;
    }

    /// <summary>
    /// Reads UpdatedAtUtc by reflection, ignoring case. It accepts a long, an int or an invariant
    /// integer string; anything else, such as a DateTime or a missing property, yields null.
    /// </summary>
    private static long? TryGetUpdatedUtc(object? instance)
    {
        if (instance is null)
        {
            return null;
        }

        var prop = instance.GetType().GetProperty(UpdatedAtUtcPropertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (prop is null)
        {
            return null;
        }

        var value = prop.GetValue(instance);
        return value switch
        {
            long l => l,
            int i => i,
            string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>
    /// Exact-case lookup that accepts a number fitting in a long or a numeric string. Example:
    /// 1700000000000 and "1700000000000" both give that value, while 1.5 and true give null.
    /// </summary>
    private static long? TryGetUpdatedUtc(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!element.TryGetProperty(UpdatedAtUtcPropertyName, out var property))
        {
            return null;
        }

        if (property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out var numeric))
        {
            return numeric;
        }

        if (property.ValueKind == JsonValueKind.String &&
            long.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Compares serialized text, so identical content in a different property order or number
    /// format counts as different, and the conflict policy sees a mismatch.
    /// </summary>
    private static bool RemoteMatchesLocal<T>(JsonElement remoteValue, T localValue)
    {
        var remoteJson = JsonSerializer.Serialize(remoteValue, JsonOptions);
        var localJson = JsonSerializer.Serialize(localValue, JsonOptions);
        return string.Equals(remoteJson, localJson, StringComparison.Ordinal);
    }

    /// <summary>
    /// Timestamps from one SyncTableStates row. The comparison helpers use only UpdatedUtc;
    /// CreatedUtc and UpdatedBy are carried along but never compared.
    /// </summary>
    private sealed record SyncTableStateSnapshot(long? CreatedUtc, long? UpdatedUtc, string? UpdatedBy);
}
