/*
 * Downloads paged snapshot tables from Firebase for the views that need a snapshot and caches
 * their rows locally, returning one accumulator per table with its seen record ids and applied row
 * count. Tables named by several views are merged case-insensitively. Each table becomes one work
 * item with a source view, the views that require it, an expected count and the joined reasons.
 * Tables are handled one at a time: page 1 is fetched without a cursor, and later pages follow the
 * returned cursor until HasMore is false. Each page is recorded in metrics and checked for
 * progress and repeated ids before its rows are applied.
 */
using System.Text.Json;
using CharitySync.Data;
using Microsoft.Extensions.Logging;

namespace CharitySync.Services;

public sealed partial class FirebaseIncrementalSyncService : IFirebaseIncrementalSyncService
{
    private async Task<Dictionary<string, SnapshotTableAccumulator>> DownloadSnapshotTablesAsync(
        CharitySyncDbContext db,
        string organizationId,
        Dictionary<string, ViewSyncState> statesByView,
        IReadOnlyDictionary<string, Dictionary<string, long>>? recordCountsByView,
        string token,
        string syncSessionId,
        PullCircuitBreaker pullBudget,
        CancellationToken cancellationToken)
    {
        // Only views with NeedsSnapshot contribute, and a table listed as "Donors" by one view and
        // "donors" by another appears once.
        string[] snapshotTables = [.. statesByView.Values
            .Where(state => state.NeedsSnapshot)
            .SelectMany(state => state.SnapshotTables)
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        var accumulators = snapshotTables
            .ToDictionary(name => name, _ => new SnapshotTableAccumulator(), StringComparer.OrdinalIgnoreCase);
        // Uses the same NeedsSnapshot filter as snapshotTables, so every table name there has a
        // key here and the lookup in MakeSnapshotTableWork cannot miss.
        Dictionary<string, string[]> viewsByTable = statesByView
            .Where(state => state.Value.NeedsSnapshot)
            .SelectMany(state => state.Value.SnapshotTables.Select(table => (Table: table, View: state.Key)))
            .GroupBy(candidate => candidate.Table, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Select(candidate => candidate.View).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                StringComparer.OrdinalIgnoreCase);

        SnapshotTableWork MakeSnapshotTableWork(string tableName)
        {
            string[] requiredViews = viewsByTable[tableName];
            // The first view under SnapshotSourceOrder becomes the download source, and it also
            // decides the row scope when pages are applied.
            string sourceView = requiredViews.OrderBy(SnapshotSourceOrder).First();
            // Takes the largest known count among the required views, or -1 when none is known;
            // counts of 40, missing and 55 give 55.
            long expectedRecordCount = requiredViews
                .Select(view => recordCountsByView?.GetValueOrDefault(view)?.GetValueOrDefault(tableName) ?? -1L)
                .DefaultIfEmpty(-1L)
                .Max();
            string snapshotReasons = string.Join("; ", requiredViews
                .Select(view => statesByView[view].SnapshotReason)
                .Where(reason => !string.IsNullOrWhiteSpace(reason))
                .Distinct(StringComparer.OrdinalIgnoreCase));
            return new SnapshotTableWork(tableName, sourceView, requiredViews, expectedRecordCount, snapshotReasons);
        }

        async Task ApplySnapshotPageAsync(SnapshotTableWork work, SnapshotTablePage page, string? requestedCursor = null)
        {
            // Validates the page against the cursor it was requested with before any rows are
            // touched.
            EnsureSnapshotPageProgress(work.TableName, page.HasMore, page.NextRecordId, requestedCursor, page.Rows.Count);
            SnapshotTableAccumulator table = accumulators[work.TableName];
            // ToDictionary throws if one page repeats a record id, compared case-insensitively.
            Dictionary<string, JsonElement> rows = page.Rows.ToDictionary(row => row.RecordId, row => row.Record, StringComparer.OrdinalIgnoreCase);
            // Runs before UnionWith, so a page that repeats ids from an earlier page of this table
            // is rejected without its ids being recorded.
            if (table.RecordIds.Overlaps(rows.Keys)) throw new InvalidOperationException($"Firebase snapshot for {work.TableName} repeated records from an earlier page. The existing cache was retained.");
            table.RecordIds.UnionWith(rows.Keys);
            // Rows from the global source view are stored under GlobalScope, and rows from any
            // other view under the organization id.
            string rowScope = work.SourceView.Equals(GlobalScope, StringComparison.OrdinalIgnoreCase) ? GlobalScope : organizationId;
            try
            {
                int applied = await ApplyRowsAsync(db, work.TableName, rows, rowScope, work.GrantViews, cancellationToken).ConfigureAwait(false);
                table.AppliedCount += applied;
                logger.LogInformation(
                    "Cached {AppliedRowCount} of {RowCount} authorized Firebase rows for table {TableName}.",
                    applied,
                    rows.Count,
                    work.TableName);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Cancellation skips this handler; any other failure is logged with its table,
                // view and organization and then rethrown, which stops the remaining tables.
                logger.LogError(
                    exception,
                    "Failed applying Firebase snapshot table {TableName} from view {ViewName} for organization {OrganizationId}.",
                    work.TableName,
                    work.SourceView,
                    organizationId);
                throw;
            }
        }

        async Task DownloadAndApplySnapshotPagesAsync(SnapshotTableWork work, string? afterRecordId, int startingPageNumber)
        {
            var currentAfterRecordId = afterRecordId;
            var pageNumber = startingPageNumber;
            // A null or blank cursor ends the loop, so when the first page has no more rows, no
            // further pages are requested.
            while (!string.IsNullOrWhiteSpace(currentAfterRecordId))
            {
                var (page, quotaCost) = await DownloadSnapshotPageAsync(
                    organizationId,
                    work,
                    token,
                    syncSessionId,
                    currentAfterRecordId,
                    pageNumber,
                    pullBudget,
                    cancellationToken).ConfigureAwait(false);
                syncMetrics.RecordResponse(page.Rows.Count, quotaCost, snapshot: true);
                await ApplySnapshotPageAsync(work, page, currentAfterRecordId).ConfigureAwait(false);
                // The cursor advances only while HasMore is true; otherwise null ends the loop.
                currentAfterRecordId = page.HasMore ? page.NextRecordId : null;
                pageNumber++;
            }
        }

        // Tables are downloaded one after another, sharing the same context, budget and
        // accumulators.
        foreach (string tableName in snapshotTables)
        {
            SnapshotTableWork work = MakeSnapshotTableWork(tableName);
            var (firstPage, firstQuotaCost) = await DownloadSnapshotPageAsync(
                organizationId,
                work,
                token,
                syncSessionId,
                null,
                1,
                pullBudget,
                cancellationToken).ConfigureAwait(false);
            syncMetrics.RecordResponse(firstPage.Rows.Count, firstQuotaCost, snapshot: true);
            await ApplySnapshotPageAsync(work, firstPage).ConfigureAwait(false);
            // Numbering continues at page 2 because page 1 was fetched above.
            await DownloadAndApplySnapshotPagesAsync(work, firstPage.HasMore ? firstPage.NextRecordId : null, 2).ConfigureAwait(false);
        }

        // The result holds an entry for every snapshot table, including tables whose pages
        // returned no rows.
        return accumulators;
    }
}
