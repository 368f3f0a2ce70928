/*
 * Applies one full, deduplicated snapshot of every table behind a set of authorized views to the
 * local cache, then drops cache grants the snapshot no longer covers. ApplySnapshotSetAsync orders
 * tables by dependency and downloads them. Small tables go together in batch requests and the rest
 * page by page. Each page is cached through ApplyRowsAsync, and its record ids are gathered per
 * table. Once every table passes the completeness check, each table's grants are reconciled
 * against those ids, ungranted records go to orphan deletion, and view cursors are advanced and
 * saved. The static checks throw on empty, stalled or short responses, so a failure stops the run
 * before cursors move.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CharitySync.Services;

public sealed partial class FirebaseIncrementalSyncService : IFirebaseIncrementalSyncService
{
    /// <summary>
    /// Rejects a blank response before parsing, then hands the root's schemaVersion and
    /// minimumClientVersion to FirebaseSyncContract.EnsureReadable. Malformed JSON makes
    /// JsonDocument.Parse throw instead.
    /// </summary>
    internal static void EnsureCompatibleResponse(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            throw new InvalidOperationException("The Firebase sync response was empty.");
        }

        using var document = JsonDocument.Parse(responseJson);
        // A missing schemaVersion, or a number that doesn't fit Int32 such as 3.5, is read as 3. A
        // missing minimumClientVersion is read as "1.0.0".
        var schemaVersion = document.RootElement.TryGetProperty("schemaVersion", out var version) &&
                            version.TryGetInt32(out var parsedVersion)
            ? parsedVersion
            : 3;
        var minimumClientVersion = document.RootElement.TryGetProperty("minimumClientVersion", out var minimum)
            ? minimum.GetString()
            : "1.0.0";

        FirebaseSyncContract.EnsureReadable(schemaVersion, minimumClientVersion);
    }

    /// <summary>
    /// Returns the names of tables whose cache changed, compared case-insensitively. With no
    /// snapshot endpoint configured or no states, it returns an empty set at once and leaves every
    /// cursor untouched.
    /// </summary>
    private async Task<IReadOnlySet<string>> ApplySnapshotSetAsync(
        CharitySyncDbContext db,
        string organizationId,
        IReadOnlyList<ViewSyncState> states,
        IReadOnlyDictionary<string, Dictionary<string, long>> recordCountsByView,
        string? token,
        string syncSessionId,
        bool supportsBatchedSnapshots,
        int serverMaximumTablesPerBatch,
        PullCircuitBreaker pullBudget,
        CancellationToken cancellationToken)
    {
        var changedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var orphanCandidates = new List<(string TableName, string RecordId)>();
        if (string.IsNullOrWhiteSpace(_options.SyncSnapshotEndpoint) || states.Count == 0)
        {
            return changedTables;
        }

        // ToDictionary throws if two states share a view name ignoring case. viewsByTable maps
        // each table to the distinct views that need it. For example, views A {T1, T2} and B {T2}
        // give T1:[A] and T2:[A, B], so T2 is fetched only once.
        var statesByView = states.ToDictionary(state => state.ViewName, StringComparer.OrdinalIgnoreCase);
        var viewsByTable = states
            .SelectMany(state => state.SnapshotTables.Select(tableName => (TableName: tableName, ViewName: state.ViewName)))
            .GroupBy(item => item.TableName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Select(item => item.ViewName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                StringComparer.OrdinalIgnoreCase);
        logger.LogInformation(
            "Applying one deduplicated snapshot for {TableCount} tables across {ViewCount} authorized views in organization {OrganizationId}.",
            viewsByTable.Count,
            states.Count,
            organizationId);

        // Upper tables are fetched and flushed before lower tables. This keeps UI queries from
        // observing a child row before its parent snapshot exists; the final grant pass below
        // removes any record that the server no longer authorized.
        var workItems = OrderTablesByDependencies(db.Model, viewsByTable.Keys)
            .Select(tableName => new SnapshotTableWork(
                tableName,
                SelectDeterministicSource(tableName, viewsByTable[tableName], statesByView),
                viewsByTable[tableName],
                ExpectedSnapshotRows(tableName, viewsByTable[tableName], statesByView, recordCountsByView),
                "full_snapshot"))
            .ToArray();
        // One accumulator per table gathers record ids and applied-row counts across all of that
        // table's pages. Table keys are already unique here because they come from viewsByTable.
        var accumulators = workItems.ToDictionary(item => item.TableName, _ => new SnapshotTableAccumulator(), StringComparer.OrdinalIgnoreCase);
        // A server limit of 0 or less becomes 1. A limit above MaximumSnapshotTablesPerBatch is
        // cut down to that constant.
        var maximumBatchSize = Math.Clamp(serverMaximumTablesPerBatch, 1, MaximumSnapshotTablesPerBatch);

        // Caches one page of a table under the scope of its source view and counts its rows.
        async Task ApplySnapshotTablePageAsync(
            CharitySyncDbContext db,
            SnapshotTableWork work,
            SnapshotTablePage page,
            SnapshotTableAccumulator accumulator,
            CancellationToken cancellationToken,
            string? requestedCursor = null)
        {
            // requestedCursor is null for a first page, so only later pages are compared against
            // the cursor that produced them.
            EnsureSnapshotPageProgress(work.TableName, page.HasMore, page.NextRecordId, requestedCursor, page.Rows.Count);
            // ToDictionary throws if one page repeats a record id, ignoring case, so duplicates
            // inside a page fail too.
            var rows = page.Rows.ToDictionary(row => row.RecordId, row => row.Record, StringComparer.OrdinalIgnoreCase);
            // Ids already seen on an earlier page of the same table mean the server's paging
            // overlapped. The run stops before that page's rows are cached.
            if (accumulator.RecordIds.Overlaps(rows.Keys))
                throw new InvalidOperationException($"Firebase snapshot for {work.TableName} repeated records from an earlier page. The existing cache was retained.");
            accumulator.RecordIds.UnionWith(rows.Keys);
            // Rows from the Global view are cached under GlobalScope rather than the organization,
            // matching the scope used for reconciliation below.
            var rowScope = work.SourceView.Equals("Global", StringComparison.OrdinalIgnoreCase) ? GlobalScope : organizationId;
            accumulator.AppliedCount += await ApplyRowsAsync(db, work.TableName, rows, rowScope, work.GrantViews, cancellationToken)
                .ConfigureAwait(false);
        }

        // Downloads and caches the later pages of one table, from the cursor its last page gave.
        async Task ContinueBatchedSnapshotAsync(SnapshotTableWork work, string? afterRecordId, int initialPageNumber)
        {
            // Page numbers start at 2 here because page 1 came from either the single-table or the
            // batch request.
            var pageNumber = initialPageNumber;
            while (!string.IsNullOrWhiteSpace(afterRecordId))
            {
                var download = await DownloadSnapshotPageAsync(
                    organizationId, work, token, syncSessionId, afterRecordId, pageNumber, pullBudget, cancellationToken).ConfigureAwait(false);
                syncMetrics.RecordResponse(download.Page.Rows.Count, download.ResponseKeyBytes, snapshot: true);
                await ApplySnapshotTablePageAsync(db, work, download.Page, accumulators[work.TableName], cancellationToken, afterRecordId)
                    .ConfigureAwait(false);
                // Paging ends when HasMore is false. EnsureSnapshotPageProgress has already thrown
                // if HasMore came with a blank or repeated cursor, so this loop can't spin on one
                // cursor.
                afterRecordId = download.Page.HasMore ? download.Page.NextRecordId : null;
                pageNumber++;
            }
        }

        // index moves forward by the batch size after a batch, or by one after a single-table
        // download.
        for (var index = 0; index < workItems.Length;)
        {
            var work = workItems[index];
            var batch = new List<SnapshotTableWork>();
            var batchRows = 0L;
            // A batch is formed only when the server supports batches and the current table is
            // small. The loop's first candidate is the current table itself.
            if (supportsBatchedSnapshots && IsSmallSnapshotTable(work.ExpectedRows))
            {
                // Keep a hard 200-row cap across a request while still including every small table that fits.
                while (index + batch.Count < workItems.Length &&
                       batch.Count < maximumBatchSize)
                {
                    // The batch stops at the first large table or the first table that would push
                    // the total past 200 rows. For example, expected rows 120, 60 and 30 give
                    // 120+60=180, then 180+30=210, so the batch holds two tables.
                    var candidate = workItems[index + batch.Count];
                    if (!IsSmallSnapshotTable(candidate.ExpectedRows) ||
                        batchRows + candidate.ExpectedRows > 200L)
                    {
                        break;
                    }

                    batch.Add(candidate);
                    batchRows += candidate.ExpectedRows;
                }
            }

            // A batch of one table falls through to the single-table path below, so batch requests
            // always carry at least two tables.
            if (batch.Count > 1)
            {
                var batchDownload = await DownloadSnapshotBatchAsync(
                    organizationId,
                    batch,
                    token,
                    syncSessionId,
                    pullBudget,
                    cancellationToken).ConfigureAwait(false);
                var currentBatch = batchDownload.Page;
                var responseKeyBytes = batchDownload.ResponseKeyBytes;
                var expectedTables = batch.Select(item => item.TableName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var receivedTables = currentBatch.Tables?
                    .Select(page => page.TableName)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();
                // The response must list exactly the requested tables with none repeated. For
                // example, T1 returned twice gives Count 2 but a set of 1 and throws, and a
                // missing table fails SetEquals.
                if (currentBatch.Tables is null ||
                    currentBatch.Tables.Count != receivedTables.Count ||
                    !receivedTables.SetEquals(expectedTables))
                {
                    throw new InvalidOperationException("The Firebase snapshot batch response did not contain each requested table exactly once.");
                }
                syncMetrics.RecordResponse(
                    currentBatch.Tables.Sum(page => page.Rows.Count),
                    responseKeyBytes,
                    snapshot: true);

                foreach (var tablePage in currentBatch.Tables)
                {
                    // First can't fail here, since the set check above proved that every returned
                    // table name was requested.
                    var batchWork = batch.First(item => item.TableName.Equals(tablePage.TableName, StringComparison.OrdinalIgnoreCase));
                    await ApplySnapshotTablePageAsync(
                            db,
                            batchWork,
                            tablePage,
                            accumulators[batchWork.TableName],
                            cancellationToken)
                        .ConfigureAwait(false);
                    // A batched table with more rows finishes all its remaining pages through
                    // single-table requests before the next table in the batch is applied.
                    if (tablePage.HasMore)
                    {
                        await ContinueBatchedSnapshotAsync(
                                batchWork,
                                tablePage.NextRecordId,
                                initialPageNumber: 2)
                            .ConfigureAwait(false);
                    }
                }

                index += batch.Count;
                continue;
            }

            // Single-table path: the first request carries no cursor and page number 1.
            var firstDownload = await DownloadSnapshotPageAsync(
                organizationId,
                work,
                token,
                syncSessionId,
                null,
                1,
                pullBudget,
                cancellationToken).ConfigureAwait(false);
            var firstPage = firstDownload.Page;
            syncMetrics.RecordResponse(
                firstPage.Rows.Count,
                firstDownload.ResponseKeyBytes,
                snapshot: true);
            await ApplySnapshotTablePageAsync(
                    db,
                    work,
                    firstPage,
                    accumulators[work.TableName],
                    cancellationToken)
                .ConfigureAwait(false);
            if (firstPage.HasMore)
            {
                await ContinueBatchedSnapshotAsync(
                        work,
                        firstPage.NextRecordId,
                        initialPageNumber: 2)
                    .ConfigureAwait(false);
            }
            index++;
        }

        // Every table is checked for completeness before any grant is removed. A short table
        // throws here, leaving grants, orphans and view cursors as they were.
        foreach (var work in workItems)
        {
            EnsureSnapshotComplete(work.TableName, work.ExpectedRows, accumulators[work.TableName].RecordIds.Count);
        }

        foreach (var work in workItems)
        {
            var accumulator = accumulators[work.TableName];
            // Global-source tables reconcile grants under GlobalScope, the same scope their rows
            // were cached with.
            var reconciliationOrganization = work.SourceView.Equals("Global", StringComparison.OrdinalIgnoreCase)
                ? GlobalScope
                : organizationId;
            var orphans = await ReconcileSnapshotGrantsAsync(
                    db,
                    reconciliationOrganization,
                    work.GrantViews,
                    work.TableName,
                    accumulator.RecordIds,
                    cancellationToken)
                .ConfigureAwait(false);
            // Orphans from all tables are gathered first and deleted in one call after every
            // table's grants are reconciled.
            orphanCandidates.AddRange(orphans);
            if (orphans.Count > 0)
            {
                syncMetrics.RecordCacheReconciliation(
                    orphans.Count,
                    0,
                    "snapshot reconciliation for " + reconciliationOrganization + "/" + work.TableName);
            }

            // A table counts as changed if any page applied rows or any grant was removed, even
            // when its rows were unchanged.
            if (accumulator.AppliedCount > 0 || orphans.Count > 0)
            {
                changedTables.Add(work.TableName);
            }
        }
        // The returned count is recorded separately from the grant removals counted per table
        // above.
        var deletedOrphans = await DeleteOrphanedCachedRecordsAsync(db, orphanCandidates, cancellationToken).ConfigureAwait(false);
        if (deletedOrphans > 0)
        {
            syncMetrics.RecordCacheReconciliation(
                0,
                deletedOrphans,
                "snapshot records no longer authorized by any cached view");
        }

        // Every state gets the same timestamp. Its signal and integrity cursors become the
        // last-seen cursors, and RequiresSnapshot is cleared, all within the single save below.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var state in states)
        {
            state.Cursor.LastCursor = state.SignalCursor;
            state.Cursor.LastIntegrityCheckCursor = state.IntegrityCursor;
            state.Cursor.RequiresSnapshot = false;
            state.Cursor.LastSyncedUtc = now;
        }

        await SaveWithoutAuditAsync(db, cancellationToken).ConfigureAwait(false);
        return changedTables;
    }

    /// <summary>
    /// A negative expectedRows skips the check, and receiving more rows than expected is accepted.
    /// For example, expected 40 with 39 received throws.
    /// </summary>
    internal static void EnsureSnapshotComplete(string tableName, long expectedRows, int receivedRows)
    {
        if (expectedRows >= 0 && receivedRows < expectedRows)
        {
            throw new InvalidOperationException(
                $"Firebase snapshot for {tableName} is incomplete: received {receivedRows} rows, expected at least {expectedRows}. The existing cache and synchronization cursor were retained; retry synchronization.");
        }
    }

    /// <summary>
    /// Only pages that claim more rows are checked. Zero rows, a blank next cursor, or a next
    /// cursor equal to the requested one (ordinal comparison) would make the caller request the
    /// same page again, so each throws. A final page is never checked.
    /// </summary>
    internal static void EnsureSnapshotPageProgress(
        string tableName,
        bool hasMore,
        string? nextCursor,
        string? requestedCursor,
        int receivedRows)
    {
        if (hasMore &&
            (receivedRows == 0 ||
             string.IsNullOrWhiteSpace(nextCursor) ||
             string.Equals(nextCursor, requestedCursor, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                "Firebase snapshot for " + tableName +
                " has an invalid continuation cursor. The existing cache was retained; retry synchronization.");
        }
    }

    /// <summary>
    /// Downloads one page of up to 500 rows for one table. The Global source view sends a null
    /// organizationId. One request is reserved from the pull budget before posting, and the body is
    /// read under that same budget.
    /// </summary>
    private async Task<(SnapshotTablePage Page, long ResponseKeyBytes)> DownloadSnapshotPageAsync(
        string organizationId,
        SnapshotTableWork work,
        string? token,
        string syncSessionId,
        string? afterRecordId,
        int pageNumber,
        PullCircuitBreaker pullBudget,
        CancellationToken cancellationToken)
    {
        var organizationScope = work.SourceView.Equals("Global", StringComparison.OrdinalIgnoreCase)
            ? null
            : organizationId;
        pullBudget.ReserveRequest();
        using var response = await PostAsync(
            _options.SyncSnapshotEndpoint,
            token,
            new
            {
                schemaVersion = 3,
                minimumSchemaVersion = 2,
                clientVersion = FirebaseSyncContract.CurrentClientVersion,
                clientMode = FirebaseSyncContract.ClientMode,
                organizationId = organizationScope,
                viewName = work.SourceView,
                tableName = work.TableName,
                afterRecordId,
                batchSize = 500,
                syncSessionId,
                reason = work.Reason,
                grantViews = work.GrantViews,
                pageNumber,
            },
            cancellationToken).ConfigureAwait(false);
        // Runs before EnsureSuccessStatusCode, so the rate-limit check sees the response before
        // any generic status failure.
        ThrowIfRateLimited(response);
        response.EnsureSuccessStatusCode();
        var (data, responseKeyBytes) = await ReadBudgetedJsonAsync<SnapshotPage>(response, pullBudget, cancellationToken).ConfigureAwait(false);
        // Each page is checked against the version contract on its own, so a contract change
        // between pages stops the run.
        FirebaseSyncContract.EnsureReadable(data.SchemaVersion, data.MinimumClientVersion);
        syncMetrics.RecordCompatibility(data.MinimumClientVersion, data.RecommendedClientVersion);
        // The table name and source view come from the work item, not from the response, so
        // applied rows keep the scope the caller requested.
        return (
            new SnapshotTablePage(work.TableName, work.SourceView, data.Rows, data.NextRecordId, data.HasMore),
            responseKeyBytes);
    }

    /// <summary>
    /// Requests page 1 of several tables in one POST, reserving a single budget request for the
    /// whole batch. organizationId is sent as null only when every table comes from the Global
    /// view.
    /// </summary>
    private async Task<(SnapshotBatchPage Page, long ResponseKeyBytes)> DownloadSnapshotBatchAsync(
        string organizationId,
        IReadOnlyList<SnapshotTableWork> workItems,
        string? token,
        string syncSessionId,
        PullCircuitBreaker pullBudget,
        CancellationToken cancellationToken)
    {
        var allGlobal = workItems.All(item => item.SourceView.Equals("Global", StringComparison.OrdinalIgnoreCase));
        pullBudget.ReserveRequest();

        using var response = await PostAsync(
            _options.SyncSnapshotEndpoint,
            token,
            new
            {
                schemaVersion = 3,
                minimumSchemaVersion = 2,
                clientVersion = FirebaseSyncContract.CurrentClientVersion,
                clientMode = FirebaseSyncContract.ClientMode,
                organizationId = allGlobal ? null : organizationId,
                syncSessionId,
                tables = workItems.Select(item => new
                {
                    viewName = item.SourceView,
                    tableName = item.TableName,
                    afterRecordId = (string?)null,
                    batchSize = Math.Clamp(item.ExpectedRows + 1, 1, 51),
                    reason = item.Reason,
                    grantViews = item.GrantViews,
                    pageNumber = 1,
                }).ToArray(),
            },
            cancellationToken).ConfigureAwait(false);
        ThrowIfRateLimited(response);
        response.EnsureSuccessStatusCode();

        var (data, batchResponseKeyBytes) = await ReadBudgetedJsonAsync<SnapshotBatchPage>(response, pullBudget, cancellationToken).ConfigureAwait(false);
        FirebaseSyncContract.EnsureReadable(data.SchemaVersion, data.MinimumClientVersion);
        syncMetrics.RecordCompatibility(data.MinimumClientVersion, data.RecommendedClientVersion);
        // Returns the batch unchanged; the caller checks that each requested table is present
        // exactly once.
        return (data, batchResponseKeyBytes);
    }

    /// <summary>
    /// Removes this table's grants in the given organization and views whose record ids are neither
    /// in the snapshot nor waiting in the outbox. Returns the affected table/record pairs and saves
    /// at once. A blank organization or table, an empty view list, or no matching grants returns an
    /// empty list without saving.
    /// </summary>
    internal static async Task<IReadOnlyList<(string TableName, string RecordId)>> ReconcileSnapshotGrantsAsync(
        CharitySyncDbContext db,
        string organizationId,
        IReadOnlyCollection<string> viewNames,
        string tableName,
        IReadOnlySet<string> snapshotRecordIds,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(organizationId) || viewNames.Count == 0 || string.IsNullOrWhiteSpace(tableName))
        {
            return Array.Empty<(string TableName, string RecordId)>();
        }

        var existingGrants = await db.SyncCacheGrants
            .Where(grant => grant.OrganizationId == organizationId &&
                            grant.TableName == tableName &&
                            viewNames.Contains(grant.ViewName))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (existingGrants.Count == 0)
        {
            return Array.Empty<(string TableName, string RecordId)>();
        }

        // A locally created or edited row can exist before its change is uploaded. Never treat
        // a record with an undelivered outbox message as an orphan.
        var pendingRecordIds = (await db.SyncOutboxMessages
            .AsNoTracking()
            .Where(message => message.ProcessedUtc == null &&
                              message.TableName == tableName &&
                              message.RecordId != null)
            .Select(message => message.RecordId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // pendingRecordIds ignores case. Membership in snapshotRecordIds follows the comparer of
        // the set the caller passed, which ApplySnapshotSetAsync builds with OrdinalIgnoreCase.
        var orphanedGrants = existingGrants
            .Where(grant => !snapshotRecordIds.Contains(grant.RecordId) &&
                            !pendingRecordIds.Contains(grant.RecordId))
            .ToList();
        if (orphanedGrants.Count == 0)
        {
            return Array.Empty<(string TableName, string RecordId)>();
        }

        // One record can hold grants under several views. Record R granted under views A and B
        // loses both grants but is returned only once.
        var affected = orphanedGrants
            .Select(grant => (grant.TableName, grant.RecordId))
            .Distinct()
            .ToList();
        db.SyncCacheGrants.RemoveRange(orphanedGrants);
        await SaveWithoutAuditAsync(db, cancellationToken).ConfigureAwait(false);
        return affected;
    }

    /// <summary>
    /// Removes every grant of one view in an organization whose table is not in authorizedTables,
    /// compared ignoring case. An empty list removes all of that view's grants. Saves only when
    /// something was revoked, and returns the distinct table/record pairs affected.
    /// </summary>
    internal static async Task<IReadOnlyList<(string TableName, string RecordId)>> ReconcileManifestTableGrantsAsync(
        CharitySyncDbContext db,
        string organizationId,
        string viewName,
        IReadOnlyCollection<string> authorizedTables,
        CancellationToken cancellationToken = default)
    {
        var authorized = authorizedTables.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var existingGrants = await db.SyncCacheGrants
            .Where(grant => grant.OrganizationId == organizationId && grant.ViewName == viewName)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var revoked = existingGrants.Where(grant => !authorized.Contains(grant.TableName)).ToArray();
        if (revoked.Length == 0)
        {
            return Array.Empty<(string TableName, string RecordId)>();
        }

        db.SyncCacheGrants.RemoveRange(revoked);
        await SaveWithoutAuditAsync(db, cancellationToken).ConfigureAwait(false);
        return revoked.Select(grant => (grant.TableName, grant.RecordId)).Distinct().ToArray();
    }
}
