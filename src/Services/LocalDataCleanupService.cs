/*
 * Clears locally cached data for members who lose access to organizations, and wipes the local
 * database on logout. For revoked access, it compares the local organizations with the member's
 * authorized ones and adds a pending cleanup job for each organization that should go. It then
 * runs every unprocessed job for that member, deleting that organization's rows table by table,
 * and marks each job Completed or Failed. Logout cleanup empties every user table except three
 * command tables, inside one transaction. Two helpers change only entities in a context the caller
 * passes in and never save, so the caller must call SaveChanges afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using CharitySync.Data;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public sealed class LocalDataCleanupService : ILocalDataCleanupService
{
    private readonly IDbContextFactory<CharitySyncDbContext> _factory;
    /// <summary>
    /// Optional; when null, no cache reconciliation metrics are recorded.
    /// </summary>
    private readonly IFirebaseSyncMetricsService? _syncMetrics;
    /// <summary>
    /// Preferences key read to find the signed-in member.
    /// </summary>
    private const string MemberIdKey = "AuthMemberId";

    public LocalDataCleanupService(
        IDbContextFactory<CharitySyncDbContext> factory,
        IFirebaseSyncMetricsService? syncMetrics = null)
    {
        _factory = factory;
        _syncMetrics = syncMetrics;
    }

    /// <summary>
    /// Picks outbox messages that are unprocessed, have used up ISyncOutboxService.MaximumAttempts
    /// and whose last error contains "organization_suspended", and resets their AttemptCount to 0.
    /// The change stays on tracked entities until the caller saves.
    /// </summary>
    public async Task RequeueRetryableLocalWorkAsync(CharitySyncDbContext db, CancellationToken cancellationToken = default)
    {
        foreach (var message in await db.SyncOutboxMessages
                     .Where(message => message.ProcessedUtc == null && message.AttemptCount >= ISyncOutboxService.MaximumAttempts
                         && message.LastError != null && message.LastError.Contains("organization_suspended"))
                     .ToListAsync(cancellationToken).ConfigureAwait(false))
            message.AttemptCount = 0;
    }

    /// <summary>
    /// Only unprocessed messages in the Unchanged state get the note. The ??= keeps any existing
    /// LastError, so the text, such as "code: message", is written only once. Nothing is queried or
    /// saved here.
    /// </summary>
    public Task DeferAttemptAsync(CharitySyncDbContext db, string reasonCode, string message, CancellationToken cancellationToken = default)
    {
        foreach (var entry in db.ChangeTracker.Entries<SyncOutboxMessageEntity>()
                     .Where(entry => entry.Entity.ProcessedUtc == null && entry.State == EntityState.Unchanged))
            entry.Entity.LastError ??= $"{reasonCode}: {message}";
        return Task.CompletedTask;
    }

    public async Task PurgeRevokedOrganizationCachesForCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        var memberId = Microsoft.Maui.Storage.Preferences.Default.Get<string?>(MemberIdKey, null);
        // No stored member means nobody is signed in, so nothing is purged.
        if (string.IsNullOrWhiteSpace(memberId))
        {
            return;
        }

        await PurgeRevokedOrganizationCachesAsync(memberId, cancellationToken).ConfigureAwait(false);
    }

    public async Task PurgeRevokedOrganizationCachesAsync(string memberId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(memberId))
        {
            return;
        }

        // Uses its own context, disposed when the method ends, unlike the helpers above.
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var allowedOrgIds = await FirebaseSyncScopeProvider.GetAuthorizedOrganizationIdsAsync(db, memberId, cancellationToken).ConfigureAwait(false);
        var localOrgIds = await db.Organizations
            .AsNoTracking()
            .Select(o => o.OrganizationId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Blank ids are skipped and matching ignores case. Example: local {A, b, C} and allowed
        // {a, B} leave only C to remove.
        var orgsToRemove = localOrgIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Except(allowedOrgIds, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (orgsToRemove.Count > 0)
        {
            // Existing unprocessed jobs are read so that an organization that already has one does
            // not get a second.
            var pendingJobs = await db.LocalCleanupJobs
                .AsNoTracking()
                .Where(j => j.MemberId == memberId && j.ProcessedUtc == null)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            foreach (var orgId in orgsToRemove)
            {
                if (!pendingJobs.Any(j => string.Equals(j.OrganizationId, orgId, StringComparison.OrdinalIgnoreCase)))
                {
                    db.LocalCleanupJobs.Add(new LocalCleanupJobEntity
                    {
                        MemberId = memberId,
                        OrganizationId = orgId,
                        CreatedUtc = now,
                        Status = LocalCleanupJobStatus.Pending
                    });
                }
            }

            // Saves the new jobs so the query below picks them up together with jobs left
            // unprocessed by earlier calls.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // Loaded with tracking so the status changes made in the loop are written by the final
        // save.
        var jobs = await db.LocalCleanupJobs
            .Where(j => j.MemberId == memberId && j.ProcessedUtc == null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var job in jobs)
        {
            // A failure for one organization does not stop the others. A failed job still gets
            // ProcessedUtc set, so the query above no longer selects it.
            try
            {
                var removed = await RemoveOrganizationScopedDataAsync(db, job.OrganizationId, cancellationToken).ConfigureAwait(false);
                // Reports zero rows added and the number of rows removed.
                _syncMetrics?.RecordCacheReconciliation(0, removed, $"access revoked for organization {job.OrganizationId}");
                job.ProcessedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                job.Status = LocalCleanupJobStatus.Completed;
                job.Notes = null;
            }
            catch (Exception ex)
            {
                job.ProcessedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                job.Status = LocalCleanupJobStatus.Failed;
                job.Notes = ex.Message;
            }
        }

        // A single save writes all job outcomes. If it is cancelled first, the jobs stay
        // unprocessed and run again on the next call.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearLocalCacheForLogoutAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Migrating first makes sure the tables listed below exist.
        await db.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);

        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Foreign keys are checked at commit instead of per statement, so tables can be emptied in
        // any order.
        await db.Database.ExecuteSqlRawAsync("PRAGMA defer_foreign_keys = ON;", cancellationToken).ConfigureAwait(false);

        // Lists table names from sqlite_master. SQLite internal tables, EF tables and the three
        // named command tables are excluded, and the rows of those tables are kept.
        var tableNames = await db.Database
            .SqlQueryRaw<string>(
                """
                SELECT name AS Value
                FROM sqlite_master
                WHERE type = 'table'
                  AND name NOT LIKE 'sqlite_%'
                  AND name NOT LIKE '__EF%'
                  AND name NOT IN ('OrganizationLicenseCommands', 'CommerceSetupCommands', 'PeopleIntakeCommands')
                """)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var tableName in tableNames)
        {
            // Doubles any embedded quote so the name is a valid quoted SQLite identifier.
            var quoted = "\"" + tableName.Replace("\"", "\"\"") + "\"";
            var sql = $"DELETE FROM {quoted};";
            await db.Database.ExecuteSqlRawAsync(sql, cancellationToken).ConfigureAwait(false);
        }

        // If an exception occurs before this line, disposing the uncommitted transaction rolls the
        // deletes back.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the total number of rows deleted; a blank id deletes nothing and returns 0.
    /// </summary>
    private static async Task<int> RemoveOrganizationScopedDataAsync(CharitySyncDbContext db, string organizationId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            return 0;
        }

        // Keeps table-mapped entity types that have a key and an OrganizationId property, apart
        // from the sync and command types. The deepest dependents come first, so child rows are
        // deleted before their principals.
        var entityTypes = db.Model.GetEntityTypes()
            .Where(entityType => !entityType.IsOwned())
            .Where(entityType => entityType.FindPrimaryKey() is not null)
            .Where(entityType => entityType.GetViewName() is null)
            .Where(entityType => entityType.FindProperty("OrganizationId") is not null)
            .Where(entityType => entityType.ClrType != typeof(LocalCleanupJobEntity))
            .Where(entityType => entityType.ClrType != typeof(SyncTableStateEntity))
            .Where(entityType => entityType.ClrType != typeof(SyncOutboxMessageEntity))
            .Where(entityType => entityType.ClrType != typeof(OrganizationLicenseCommandEntity))
            .Where(entityType => entityType.ClrType != typeof(PeopleIntakeCommandEntity))
            .OrderByDescending(entityType => DependencyDepth(entityType, new HashSet<IEntityType>()))
            .ToList();

        // Outbox messages are deleted here directly with an exact-match query, outside the loop
        // below.
        var totalRemoved = await db.SyncOutboxMessages
            .Where(message => message.OrganizationId == organizationId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var entityType in entityTypes)
        {
            var tableName = entityType.GetTableName();
            if (string.IsNullOrWhiteSpace(tableName))
            {
                continue;
            }

            // The table name is formatted into quotes, and {{0}} becomes the {0} placeholder that
            // carries organizationId as a parameter. Example: DELETE FROM "Donations" WHERE
            // OrganizationId = {0}.
            const string sql = "DELETE FROM \"{0}\" WHERE OrganizationId = {{0}}";
            totalRemoved += await db.Database.ExecuteSqlRawAsync(
                    string.Format(sql, tableName),
                    new object[] { organizationId },
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return totalRemoved;
    }

    /// <summary>
    /// Returns the longest chain of foreign keys from this type up to its principals, ignoring
    /// self-references. Example: Gift→Donation→Organization gives Gift 2, Donation 1 and
    /// Organization 0.
    /// </summary>
    private static int DependencyDepth(IEntityType entityType, HashSet<IEntityType> visiting)
    {
        // A type already on the current path indicates a cycle and counts as 0.
        if (!visiting.Add(entityType))
        {
            return 0;
        }

        var principalDepth = entityType.GetForeignKeys()
            .Where(foreignKey => foreignKey.PrincipalEntityType != entityType)
            .Select(foreignKey => 1 + DependencyDepth(foreignKey.PrincipalEntityType, visiting))
            .DefaultIfEmpty(0)
            .Max();

        // Removed after the search so other paths can visit this type again; only cycles on the
        // current path are cut.
        visiting.Remove(entityType);
        return principalDepth;
    }
}
