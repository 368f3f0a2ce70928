/*
 * Helpers for an incremental sync from Firebase: reading size-budgeted JSON responses, checking
 * delta envelopes against the licensed table manifest, resolving and comparing cursors, and
 * deciding when a view needs a full or partial snapshot instead of a delta. ValidateDeltaEnvelope
 * checks the shape and manifest of every view, then hands each view's cursors to
 * ValidateLicensedDeltaContinuation. The synthetic cursors made by ResolveSignalCursor and
 * ResolveViewCursor ("snapshot-…" and "__empty__") are the ones that continuation check exempts
 * from ordering. Most members are pure static functions; the only shared state touched is the
 * context's SuppressAuditInfo flag, which is restored after each save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FirebaseIncrementalSyncService : IFirebaseIncrementalSyncService
{
    /// <summary>
    /// The declared Content-Length is checked against the budget before the body is read, so an
    /// oversized declared response fails without being downloaded. The actual byte count is then
    /// recorded, because the header can be absent. A body that deserializes to null throws instead
    /// of returning a default value.
    /// </summary>
    private static async Task<(T Value, long ResponseBytes)> ReadBudgetedJsonAsync<T>(
        HttpResponseMessage response,
        PullCircuitBreaker pullBudget,
        CancellationToken cancellationToken)
    {
        pullBudget.CheckDeclaredResponseSize(response.Content.Headers.ContentLength);
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        pullBudget.RecordResponse(bytes.Length);
        var value = JsonSerializer.Deserialize<T>(bytes, JsonOptions)
            ?? throw new InvalidOperationException("The Firebase sync response was empty.");
        return (value, bytes.Length);
    }

    /// <summary>
    /// Builds a stable text form of a cursor set by sorting keys without regard to case. For
    /// example {"b":"2","A":null} becomes "A=&lt;null&gt;|b=2", so null cursors stay distinct from
    /// missing views.
    /// </summary>
    internal static string BuildCursorState(IReadOnlyDictionary<string, string?> cursors)
        => string.Join('|', cursors.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => $"{pair.Key}={pair.Value ?? "<null>"}"));

    /// <summary>
    /// True only when this view has a recorded settled signal that matches signalCursor exactly
    /// (ordinal). A view with no entry is never treated as settled.
    /// </summary>
    internal static bool IsSnapshotAlreadySettled(
        IReadOnlyDictionary<string, string> settledSnapshotSignals,
        string viewName,
        string signalCursor)
        => settledSnapshotSignals.TryGetValue(viewName, out var settled)
            && string.Equals(settled, signalCursor, StringComparison.Ordinal);

    /// <summary>
    /// The flag is set synchronously, before the save starts. The previous value is passed along,
    /// so nested callers that already suppress auditing keep their setting.
    /// </summary>
    private static Task SaveWithoutAuditAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
    {
        var previous = db.SuppressAuditInfo;
        db.SuppressAuditInfo = true;
        return SaveAndRestoreAsync(db, previous, cancellationToken);
    }

    private static async Task SaveAndRestoreAsync(CharitySyncDbContext db, bool previous, CancellationToken cancellationToken)
    {
        try
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The restore runs in finally, so a failed or cancelled save still leaves the
            // context's audit behaviour as it was.
            db.SuppressAuditInfo = previous;
        }
    }

    /// <summary>
    /// Tries each property name in order and returns the first value that is not blank. Later names
    /// are fallbacks only.
    /// </summary>
    private static string? FirstString(JsonElement root, params string[] names)
        => names.Select(name => GetString(root, name)).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Returns null when the root is not an object, when the property is missing, or when its value
    /// is JSON null. Values that are not strings come back as their JSON text.
    /// </summary>
    private static string? GetString(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value)
            || value.ValueKind == JsonValueKind.Null)
            return null;

        return value.ToString();
    }

    /// <summary>
    /// Strings longer than MaximumSnapshotTablesPerBatch characters are cut down to their trailing
    /// characters of that length.
    /// </summary>
    private static string ShortScope(string value) => value.Length <= MaximumSnapshotTablesPerBatch
        ? value
        : value[^MaximumSnapshotTablesPerBatch..];

    /// <summary>
    /// Composite key "org:view:table:record". CountGrantsIncludingPendingDeltaAsync rebuilds it to
    /// exclude the pending grant from its own count.
    /// </summary>
    private static string GrantId(string organizationId, string viewName, string tableName, string recordId)
        => $"{organizationId}:{viewName}:{tableName}:{recordId}";

    /// <summary>
    /// Only "Global" (in any case) sorts first; every other view shares rank 1.
    /// </summary>
    private static int ViewOrder(string viewName) => viewName.Equals("Global", StringComparison.OrdinalIgnoreCase) ? 0 : 1;

    /// <summary>
    /// Unlike ViewOrder, this switch is case-sensitive. Unknown views rank 10, between MemberView
    /// and AdminDataExplorerView, so the explorer view is taken last.
    /// </summary>
    private static int SnapshotSourceOrder(string viewName) => viewName switch
    {
        "Global" => 0,
        "MemberView" => 1,
        "AdminDataExplorerView" => 100,
        _ => 10
    };

    /// <summary>
    /// A snapshot is needed when there is no local cursor, when local state asks for one, or when
    /// the signal moved and either the server demands a snapshot or no delta is available. Example:
    /// last "c5", signal "c7", remote false, changes present gives false, so the delta is used.
    /// </summary>
    internal static bool ShouldApplySnapshot(
        string? lastCursor,
        bool localRequiresSnapshot,
        string? signalCursor,
        bool remoteRequiresSnapshot,
        bool hasChanges = false)
        => string.IsNullOrWhiteSpace(lastCursor)
            || localRequiresSnapshot
            || (!string.Equals(lastCursor, signalCursor, StringComparison.Ordinal)
                && (remoteRequiresSnapshot || !hasChanges));

    /// <summary>
    /// Uses the same conditions as ShouldApplySnapshot, plus cache repair, to produce a readable
    /// reason. More than one reason can apply; they are joined with commas. When none apply, the
    /// generic text is returned.
    /// </summary>
    internal static string DescribeSnapshotReason(
        string? lastCursor,
        bool localRequiresSnapshot,
        string? signalCursor,
        bool remoteRequiresSnapshot,
        bool hasChanges,
        bool cacheRepairNeeded)
    {
        var reasons = new List<string>();
        if (string.IsNullOrWhiteSpace(lastCursor))
            reasons.Add("no local cursor");
        if (localRequiresSnapshot)
            reasons.Add("local cursor requested a snapshot");
        if (!string.Equals(lastCursor, signalCursor, StringComparison.Ordinal) && remoteRequiresSnapshot)
            reasons.Add("server requested a snapshot for a newer signal");
        if (!string.Equals(lastCursor, signalCursor, StringComparison.Ordinal) && !hasChanges)
            reasons.Add("server signal changed without a usable delta");
        if (cacheRepairNeeded)
            reasons.Add("authorized cache repair");

        return reasons.Count == 0 ? "snapshot policy" : string.Join(", ", reasons);
    }

    /// <summary>
    /// A real cursor wins. Otherwise a positive timestamp gives a synthetic cursor such as
    /// "snapshot-1700", and a zero or negative timestamp gives null.
    /// </summary>
    internal static string? ResolveSignalCursor(string? currentCursor, long updatedAtUtc)
    {
        if (!string.IsNullOrWhiteSpace(currentCursor))
            return currentCursor;

        return updatedAtUtc <= 0 ? null : $"snapshot-{updatedAtUtc}";
    }

    /// <summary>
    /// A view with no cursor and no tables gets the "__empty__" sentinel instead of null. A view
    /// with tables but no cursor still returns null.
    /// </summary>
    internal static string? ResolveViewCursor(string? currentCursor, long updatedAtUtc, bool hasTables)
    {
        var cursor = ResolveSignalCursor(currentCursor, updatedAtUtc);
        if (cursor is null && !hasTables)
            return "__empty__";
        return cursor;
    }

    /// <summary>
    /// Keeps paging only while the last page carried changes and the cursor has not yet reached the
    /// signal. An empty page stops the loop even if the cursors still differ.
    /// </summary>
    internal static bool ShouldRequestAnotherDeltaPage(string? lastCursor, string? signalCursor, int pageChangeCount)
        => pageChangeCount > 0
            && !string.Equals(lastCursor, signalCursor, StringComparison.Ordinal);

    /// <summary>
    /// An explicit hasMore flag from the server overrides the cursor heuristic. The heuristic is
    /// used only when the flag is null.
    /// </summary>
    internal static bool ShouldRequestAnotherLicensedDeltaPage(
        bool? rawPageHasMore,
        string? lastCursor,
        string? signalCursor,
        int visibleChangeCount)
        => rawPageHasMore ?? ShouldRequestAnotherDeltaPage(lastCursor, signalCursor, visibleChangeCount);

    /// <summary>
    /// Prefers the server's raw next cursor, then the cursor of the last visible change. If neither
    /// exists, the position stays at the requested cursor.
    /// </summary>
    internal static string ResolveDeltaCursor(string? rawCursor, string? visibleLastCursor, string requestedCursor)
        => rawCursor ?? visibleLastCursor ?? requestedCursor;

    /// <summary>
    /// Progress means a non-blank raw cursor that differs from the one requested. An equal cursor
    /// would request the same page again.
    /// </summary>
    internal static bool HasRawDeltaProgress(string requestedCursor, string? rawCursor)
        => !string.IsNullOrWhiteSpace(rawCursor)
            && !string.Equals(requestedCursor, rawCursor, StringComparison.Ordinal);

    /// <summary>
    /// The license revision becomes part of the prefix only for license-aware responses with a
    /// positive revision. For example, revision 3 gives "{PayloadIntegrityVersion}:license-3:",
    /// while revision 0 gives "{PayloadIntegrityVersion}:".
    /// </summary>
    internal static string LicenseIntegrityPrefix(bool licenseAwareResponse, long licenseRevision)
        => licenseAwareResponse && licenseRevision > 0
            ? $"{PayloadIntegrityVersion}:license-{licenseRevision}:"
            : $"{PayloadIntegrityVersion}:";

    private static void ValidateDeltaEnvelope(
        ChangesEnvelope envelope,
        string organizationId,
        IReadOnlyDictionary<string, string?> cursors)
    {
        // Structural checks: the three core maps are required and revisions must not be negative.
        // A supplied organization id must match. There can be at most 100 views. NextCursors and
        // HasMoreByView must both be present or both absent, and a license-restricted response
        // must carry both.
        if (envelope.Signals is null || envelope.ChangesByView is null || envelope.TablesByView is null
            || envelope.LicenseRevision < 0 || envelope.AuthorizationRevision is < 0
            || envelope.OrganizationId is not null && envelope.OrganizationId != organizationId
            || envelope.TablesByView.Count > 100
            || (envelope.NextCursors is null) != (envelope.HasMoreByView is null)
            || (envelope.LicenseRestricted && (envelope.NextCursors is null || envelope.HasMoreByView is null)))
            throw new InvalidOperationException("The licensed delta response is incomplete. Existing cache and cursors were retained.");

        // The view set is built without regard to case. A count mismatch means two keys differ
        // only by case. Every other per-view map may name only views from TablesByView.
        var views = envelope.TablesByView.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (views.Count != envelope.TablesByView.Count
            || envelope.ChangesByView.Keys.Any(view => !views.Contains(view))
            || (envelope.NextCursors?.Keys.Any(view => !views.Contains(view)) ?? false)
            || (envelope.HasMoreByView?.Keys.Any(view => !views.Contains(view)) ?? false)
            || (envelope.TableRecordCountsByView?.Keys.Any(view => !views.Contains(view)) ?? false)
            || envelope.Signals.Keys.Any(view => !views.Contains(view)))
            throw new InvalidOperationException("The licensed delta response contains an unauthorized view. Existing cache and cursors were retained.");

        foreach (var (viewName, tables) in envelope.TablesByView)
        {
            // HasMoreByView?.ContainsKey(...) == false fails only when the map exists and lacks
            // the view; a null map passes. Each table must be a safe identity that the sync policy
            // allows, with no duplicates ignoring case.
            if (!AccountOnboardingGateway.SafeIdentity(viewName) || tables is null || tables.Count > 256
                || envelope.HasMoreByView?.ContainsKey(viewName) == false
                || tables.Distinct(StringComparer.OrdinalIgnoreCase).Count() != tables.Count
                || tables.Any(table => !AccountOnboardingGateway.SafeIdentity(table) || !SyncSecurityPolicy.CanSynchronize(table)))
                throw new InvalidOperationException("The licensed table manifest is invalid. Existing cache and cursors were retained.");

            var allowed = tables.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A view with no change list is treated as empty. Each change must target a listed
            // table, carry safe record and cursor ids, and hold a JSON object. Record counts must
            // name only listed tables and must not be negative.
            var changes = envelope.ChangesByView.GetValueOrDefault(viewName) ?? [];
            if (changes.Count > 500
                || changes.Any(change => change is null || !allowed.Contains(change.TableName)
                    || !AccountOnboardingGateway.SafeIdentity(change.RecordId)
                    || !AccountOnboardingGateway.SafeIdentity(change.Cursor)
                    || change.Record.ValueKind != JsonValueKind.Object)
                || (envelope.TableRecordCountsByView?.GetValueOrDefault(viewName)
                        ?.Any(pair => !allowed.Contains(pair.Key) || pair.Value < 0) ?? false)
                || (envelope.NextCursors is not null && envelope.Signals.GetValueOrDefault(viewName)?.SnapshotTables?.Any(table => !allowed.Contains(table)) == true))
                throw new InvalidOperationException("The delta response includes records outside its licensed manifest. Existing cache and cursors were retained.");

            var requested = cursors.GetValueOrDefault(viewName);
            var raw = envelope.NextCursors?.GetValueOrDefault(viewName);
            var visible = changes.LastOrDefault()?.Cursor;
            var more = envelope.HasMoreByView?.GetValueOrDefault(viewName);
            // Cursor checks run per view after that view's manifest has passed. Any failure
            // throws, and nothing in the envelope is trimmed or repaired.
            ValidateLicensedDeltaContinuation(requested, raw, visible, more, envelope.NextCursors is not null);
        }
    }

    internal static void ValidateLicensedDeltaContinuation(
        string? requestedCursor,
        string? rawCursor,
        string? visibleLastCursor,
        bool? hasMore,
        bool licenseAwareResponse)
    {
        // Responses that are not license-aware have no raw cursors or hasMore flags, so there is
        // nothing to check.
        if (!licenseAwareResponse)
            return;

        // Four failure cases. A raw cursor that is not a safe identity. Visible changes with a raw
        // cursor that is missing or sorts before the last visible one. hasMore=true without raw
        // progress, which would repeat the same page. A raw cursor that sorts before a real
        // requested cursor; the synthetic "snapshot-" and "__empty__" cursors are exempt because
        // they do not order against server cursors. Example: requested "000120", raw "000115"
        // throws.
        if (rawCursor is not null && !AccountOnboardingGateway.SafeIdentity(rawCursor)
            || visibleLastCursor is not null && (rawCursor is null
                || string.CompareOrdinal(rawCursor, visibleLastCursor) < 0)
            || hasMore == true && !HasRawDeltaProgress(requestedCursor ?? string.Empty, rawCursor)
            || requestedCursor is not null && rawCursor is not null
                && !requestedCursor.StartsWith("snapshot-", StringComparison.Ordinal)
                && requestedCursor != "__empty__"
                && string.CompareOrdinal(rawCursor, requestedCursor) < 0)
            throw new InvalidOperationException("The licensed delta cursor did not make valid forward progress. Existing cache and cursors were retained.");
    }

    /// <summary>
    /// A change is an echo only if its source command id matches a submitted command exactly and
    /// the table and record ids match ignoring case. A blank source id never counts as an echo.
    /// </summary>
    private static bool IsLocalEcho(SyncChange change, IReadOnlySet<SubmittedCommand> submittedCommands)
        => !string.IsNullOrWhiteSpace(change.SourceCommandId)
            && submittedCommands.Any(command => string.Equals(command.CommandId, change.SourceCommandId, StringComparison.Ordinal)
                && string.Equals(command.TableName, change.TableName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(command.RecordId, change.RecordId, StringComparison.OrdinalIgnoreCase));

    internal static bool IsCacheIncomplete(
        IReadOnlyDictionary<string, long>? expectedRecordCounts,
        IReadOnlyDictionary<string, int> localGrantCounts)
        => GetIncompleteCacheTables(expectedRecordCounts, localGrantCounts).Count > 0;

    internal static async Task<Dictionary<string, int>> CountGrantsIncludingPendingDeltaAsync(
        CharitySyncDbContext db,
        string organizationId,
        string viewName,
        IReadOnlyDictionary<string, int> existingCounts,
        IReadOnlyDictionary<string, IReadOnlySet<string>> pendingIdsByTable,
        CancellationToken ct = default)
    {
        // Starts from a case-insensitive copy of the existing counts, so tables that are not in
        // pendingIdsByTable keep their current values.
        var counts = new Dictionary<string, int>(existingCounts, StringComparer.OrdinalIgnoreCase);
        foreach (var (tableName, recordIds) in pendingIdsByTable)
        {
            var ids = recordIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
            // Blank ids are dropped first, then the ids are walked in slices of 900.
            for (var offset = 0; offset < ids.Count; offset += 900)
                foreach (var recordId in ids.Skip(offset).Take(900))
                {
                    var grantId = GrantId(organizationId, viewName, tableName, recordId);
                    // Counts other grants for the same table (ignoring case through ToLower) and
                    // record, excluding this grant's own id. The 1 stands for the pending grant
                    // itself.
                    counts[tableName] = 1 + await db.SyncCacheGrants.CountAsync(row =>
                        row.SyncCacheGrantId != grantId && row.TableName.ToLower() == tableName.ToLower()
                        && row.RecordId == recordId, ct);
                }
        }
        return counts;
    }

    /// <summary>
    /// A table is incomplete when the expected count exceeds the local grant count; a table with no
    /// local count counts as 0. For example, expected {Donors:12} and local {Donors:10} gives
    /// {Donors}. A null expectation gives an empty set.
    /// </summary>
    internal static HashSet<string> GetIncompleteCacheTables(
        IReadOnlyDictionary<string, long>? expectedRecordCounts,
        IReadOnlyDictionary<string, int> localGrantCounts)
        => expectedRecordCounts?.Where(expected => expected.Value > localGrantCounts.GetValueOrDefault(expected.Key))
                .Select(expected => expected.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    internal static HashSet<string> SelectSnapshotTables(
        IReadOnlyCollection<string> authorizedTables,
        IReadOnlyCollection<string>? serverSnapshotTables,
        IReadOnlyCollection<string> incompleteCacheTables,
        bool payloadImporterUpgradeNeeded,
        string? lastCursor,
        bool localRequiresSnapshot,
        string? signalCursor,
        bool remoteRequiresSnapshot,
        bool hasChanges,
        bool deltaReachesSignal)
    {
        // Incomplete-cache tables are kept only if they are authorized. Whole-view triggers (no
        // cursor, local request, importer upgrade, or a moved signal with no delta) later expand
        // the selection to every authorized table.
        var authorized = authorizedTables.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selected = incompleteCacheTables
            .Where(authorized.Contains)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var signalChanged = !string.Equals(lastCursor, signalCursor, StringComparison.Ordinal);
        var wholeView = string.IsNullOrWhiteSpace(lastCursor)
            || localRequiresSnapshot
            || payloadImporterUpgradeNeeded
            || (signalChanged && !hasChanges);

        if (signalChanged && remoteRequiresSnapshot)
        {
            // Server-named snapshot tables are filtered to the authorized set. If none remain, or
            // there is no delta, the whole view is snapshotted.
            var serverTables = serverSnapshotTables?
                .Where(authorized.Contains)
                .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
            if (serverTables.Count > 0 && hasChanges)
            {
                // If the delta reaches the signal, the server tables are added. If it does not,
                // and no whole view is needed, the selection is cleared so that delta paging
                // catches up first. Example: authorized {A,B,C}, incomplete {B}, server {C}, delta
                // reaching the signal gives {B,C}.
                if (deltaReachesSignal)
                    selected.UnionWith(serverTables);
                else if (!wholeView)
                    selected.Clear();
            }
            else
                wholeView = true;
        }

        if (signalChanged && !remoteRequiresSnapshot && !hasChanges)
            wholeView = true;

        // A partial selection is also dropped while a delta is still behind a moved signal, so
        // that repair waits until paging completes.
        if (selected.Count > 0 && signalChanged && hasChanges && !deltaReachesSignal && !wholeView)
            selected.Clear();

        if (wholeView)
            selected.UnionWith(authorized);
        return selected;
    }

    /// <summary>
    /// The range 0 to 50 rows is inclusive. A negative expected count is never small.
    /// </summary>
    internal static bool IsSmallSnapshotTable(long expectedRows)
        => expectedRows >= 0 && expectedRows <= 50;

    /// <summary>
    /// Repair runs at most once per integrity cursor. If the cache is still incomplete at the same
    /// cursor, it is not repaired again until the cursor changes.
    /// </summary>
    internal static bool ShouldRepairIncompleteCache(bool cacheIncomplete, string? lastIntegrityCheckCursor, string? integrityCursor)
        => cacheIncomplete && !string.Equals(lastIntegrityCheckCursor, integrityCursor, StringComparison.Ordinal);

    internal static IReadOnlyList<string> OrderTablesByDependencies(
        Microsoft.EntityFrameworkCore.Metadata.IModel model,
        IEnumerable<string> requestedTables)
    {
        var remaining = new HashSet<string>(requestedTables, StringComparer.OrdinalIgnoreCase);
        // Maps each table to the tables its foreign keys point at, merging entity types that share
        // a table. Self-references are excluded so that they cannot block a table.
        var dependencies = model.GetEntityTypes()
            .Where(entity => !string.IsNullOrWhiteSpace(entity.GetTableName()))
            .GroupBy(entity => entity.GetTableName()!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.SelectMany(entity => entity.GetForeignKeys())
                    .Select(foreignKey => foreignKey.PrincipalEntityType.GetTableName())
                    .Where(table => !string.IsNullOrWhiteSpace(table) && !string.Equals(table, group.Key, StringComparison.OrdinalIgnoreCase))
                    .Select(table => table!)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);

        var ordered = new List<string>(remaining.Count);
        while (remaining.Count > 0)
        {
            // Each round emits every remaining table whose dependencies are no longer pending.
            // Dependencies outside the requested set never block. For example, if B has a foreign
            // key to A, the result is [A, B].
            var ready = remaining
                .Where(table => !dependencies.TryGetValue(table, out var dependencyTables)
                    || dependencyTables.All(dependency => !remaining.Contains(dependency)))
                .OrderBy(TableOrder)
                .ThenBy(table => table, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // If no table is ready, a cycle remains. The first remaining table by TableOrder and
            // name is forced out to break it, so the loop always ends.
            if (ready.Count == 0)
                ready.Add(remaining.OrderBy(TableOrder).ThenBy(table => table, StringComparer.OrdinalIgnoreCase).First());

            foreach (var table in ready)
            {
                remaining.Remove(table);
                ordered.Add(table);
            }
        }
        return ordered;
    }
}
