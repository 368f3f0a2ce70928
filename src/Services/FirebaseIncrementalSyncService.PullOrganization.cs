/*
 * Pulls one page of incremental changes for an organization scope, the global scope or both, from
 * a configured sync endpoint, and folds the result into the local cache. Each page reads the
 * stored view cursors and overlays any signal cursors settled by snapshots on earlier pages. It
 * posts them, then checks the response envelope and entitlement revisions and removes views or
 * tables the manifest no longer authorizes. Snapshots run before deltas, global views before
 * organization views, and each view's cursor is saved after its rows are applied. Further pages
 * come from recursive calls that share one request budget, the settled-signal map and the set of
 * cursor states already sent.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CharitySync.Services;

public sealed partial class FirebaseIncrementalSyncService : IFirebaseIncrementalSyncService
{
    /// <summary>
    /// Returns the tables touched and whether external changes arrived, merged across this page and
    /// any later pages it requests. The last three parameters are null on an entry call and are
    /// passed on unchanged by every recursive call, so budget and progress tracking span the whole
    /// logical pull.
    /// </summary>
    private async Task<PullResult> PullOrganizationAsync(
        CharitySyncDbContext db,
        string organizationId,
        string? token,
        CancellationToken cancellationToken,
        bool includeOrganization,
        bool includeGlobal,
        int submittedCommands,
        string syncSessionId,
        bool allowAuthorizationRetry,
        int pageNumber,
        PullCircuitBreaker? pullBudget,
        Dictionary<string, string>? settledSnapshotSignals,
        HashSet<string>? requestedCursorStates)
    {
        // With no changes endpoint configured, nothing is requested and the caller gets an empty,
        // no-change result.
        if (string.IsNullOrWhiteSpace(_options.SyncChangesEndpoint))
        {
            return new PullResult(new HashSet<string>(StringComparer.OrdinalIgnoreCase), false);
        }

        // Created only on the entry call; recursive pages and snapshot calls reuse this instance,
        // so request and byte limits apply to the whole synchronization rather than to one page.
        pullBudget ??= new PullCircuitBreaker(
            MaximumPullRequestsPerSynchronization,
            MaximumPullResponseBytesPerSynchronization,
            dailyUsageGuard);

        // Maps a view name to the signal cursor its snapshot already settled during this pull;
        // later pages read it to avoid reinstalling the same snapshot.
        settledSnapshotSignals ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Holds every cursor state already sent in this pull, compared ordinally, so a repeated
        // request can be detected.
        requestedCursorStates ??= new HashSet<string>(StringComparer.Ordinal);

        // Hard stop for runaway recursion; the paging branch near the end checks the same limit
        // before asking for another page.
        if (pageNumber > 5)
        {
            throw new InvalidOperationException(
                "Firebase delta synchronization exceeded the 5-page safety limit.");
        }

        var changedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var snapshotApplied = false;
        // Loads the last cursor of each view in the selected scopes, keyed by view name, so a view
        // name may appear only once across the organization and global rows that are read.
        var cursors = await db.SyncCursors
            .AsNoTracking()
            .Where(cursor =>
                ((includeOrganization && cursor.OrganizationId == organizationId) ||
                 (includeGlobal && cursor.OrganizationId == GlobalScope)) &&
                // The change probe keeps its signal cursors in the same table; they are not views.
                !cursor.SyncCursorId.StartsWith("__signal__:"))
            .ToDictionaryAsync(
                cursor => cursor.ViewName,
                cursor => cursor.LastCursor,
                cancellationToken)
            .ConfigureAwait(false);

        // A view whose snapshot settled on an earlier page keeps its stored cursor, because
        // cursors are not advanced while a snapshot is pending. Overlaying the settled signal
        // makes the request start from the snapshot's position instead.
        foreach (var signal in settledSnapshotSignals)
        {
            cursors[signal.Key] = signal.Value;
        }

        // Reduces the full cursor map to one state value used for the progress check below.
        var cursorState = BuildCursorState(cursors);

        // If this exact state was already sent in this pull, the server returned the same position
        // again; a further request would loop, so the pull stops with an error.
        if (!requestedCursorStates.Add(cursorState))
        {
            throw new InvalidOperationException(
                "Firebase delta synchronization stopped because the server cursor made no forward progress.");
        }
        // Non-global views being asked for; compared later with the manifest to find views whose
        // access was withdrawn.
        var requestedIncrementalViews = cursors.Keys
            .Where(view => !view.Equals("Global", StringComparison.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The request is counted against the shared budget before it is sent, so failed requests
        // also use up the allowance.
        pullBudget.ReserveRequest();

        using var response = await PostAsync(
            _options.SyncChangesEndpoint,
            token,
            new
            {
                protocolVersion = 3,
                contractVersion = 2,
                clientVersion = FirebaseSyncContract.CurrentClientVersion,
                clientMode = FirebaseSyncContract.ClientMode,
                organizationId,
                includeOrganization,
                includeGlobal,
                includeOutbox = true,
                cursors,
                syncSessionId,
                compatibilityVersion = 500
            }, cancellationToken).ConfigureAwait(false);

        // A 403 gets at most one refresh-and-retry, and only when the token provider can force a
        // refresh.
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            if (allowAuthorizationRetry &&
                tokenProvider is IFirebaseUserSession firebaseSession)
            {
                logger.LogInformation(
                    "Firebase denied the first delta request for organization {OrganizationId}; refreshing the identity token and retrying once.",
                    organizationId);

                // The refresh must finish before the token is read again, or the same rejected
                // token could come back.
                await firebaseSession.ForceRefreshAsync(cancellationToken).ConfigureAwait(false);

                var refreshedToken = await tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(refreshedToken))
                {
                    // The retry sends the same cursors, so this state is withdrawn first;
                    // otherwise the retried call would fail the progress check at once.
                    requestedCursorStates.Remove(cursorState);

                    // Same page number and shared collections, with retry turned off, so a second
                    // 403 falls through to the offline path below.
                    return await PullOrganizationAsync(
                        db,
                        organizationId,
                        refreshedToken,
                        cancellationToken,
                        includeOrganization,
                        includeGlobal,
                        submittedCommands,
                        syncSessionId,
                        allowAuthorizationRetry: false,
                        pageNumber,
                        pullBudget,
                        settledSnapshotSignals,
                        requestedCursorStates).ConfigureAwait(false);
                }
            }

            // The retry window settled after a bounded refresh attempt. Leave
            // this organization offline for the session instead of turning one
            // authorization pass into an unbounded UI pull loop.
            logger.LogWarning(
                "Firebase still denied organization {OrganizationId}. Existing offline data and synchronization cursors were retained while access is refreshed.",
                organizationId);

            // Cursors and cached rows are left as they were; the caller sees no changes and no
            // external data for this organization.
            await RefreshAccessAndCleanupAsync(cancellationToken).ConfigureAwait(false);
            return new PullResult(changedTables, false);
        }

        // Rate limiting is checked before the generic status check, so it can be reported on its
        // own terms.
        ThrowIfRateLimited(response);
        response.EnsureSuccessStatusCode();

        // The body is read while counting its size against the shared byte budget. Item1 is the
        // parsed envelope and Item2 is the byte count.
        var envelopeAndBytes = await ReadBudgetedJsonAsync<ChangesEnvelope>(response, pullBudget, cancellationToken)
            .ConfigureAwait(false);

        var envelope = envelopeAndBytes.Item1;
        var responseBytes = envelopeAndBytes.Item2;

        // Checked against the cursors that were sent, before any of the envelope's content is
        // trusted or applied.
        ValidateDeltaEnvelope(envelope, organizationId, cursors);

        // Entitlement bookkeeping runs only when that feature is enabled; the license revision is
        // always passed, the authorization revision only when present.
        if (entitlements?.Enabled == true)
        {
            await entitlements.ObserveLicenseRevisionAsync(
                    organizationId,
                    envelope.LicenseRevision,
                    cancellationToken)
                .ConfigureAwait(false);

            if (envelope.AuthorizationRevision is { } authorizationRevision)
            {
                await entitlements.ObserveAuthorizationRevisionAsync(
                        authorizationRevision,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // A refresh needs a member id, so without a current member the flag is left for a
            // later pass.
            if (entitlements.RequiresRefresh && !string.IsNullOrWhiteSpace(currentMember?.MemberId))
            {
                await entitlements.RefreshAsync(currentMember.MemberId, cancellationToken).ConfigureAwait(false);
            }
        }

        // Total change rows over all views, recorded as a non-snapshot response together with its
        // byte size.
        var dataPlaneChangeCount = envelope.ChangesByView.Values.Sum(changes => changes.Count);
        syncMetrics.RecordResponse(dataPlaneChangeCount, responseBytes, snapshot: false);
        // Fails on an unreadable schema or client version before any view is reconciled or
        // written.
        FirebaseSyncContract.EnsureReadable(envelope.SchemaVersion, envelope.MinimumClientVersion);
        syncMetrics.RecordCompatibility(
            envelope.MinimumClientVersion,
            envelope.RecommendedClientVersion);

        // The manifest's view keys define what this member may still read; Global is excluded so
        // it matches the requested set.
        var authorizedIncrementalViews = envelope.TablesByView.Keys
            .Where(view => !view.Equals("Global", StringComparison.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Revocation is judged only when organization views were requested. Example: requested
        // {Donors, Events} with manifest {Donors, Global} gives revoked {Events}.
        var revokedViews = includeOrganization
            ? requestedIncrementalViews.Except(authorizedIncrementalViews, StringComparer.OrdinalIgnoreCase).ToArray()
            : Array.Empty<string>();

        if (revokedViews.Length > 0)
        {
            // Cached data for withdrawn views is purged; Item1 and Item2 of the result feed the
            // reconciliation metric.
            var cacheRemoval = await PurgeRevokedViewsAsync(
                    db,
                    organizationId,
                    revokedViews,
                    cancellationToken,
                    envelope.LicenseRestricted)
                .ConfigureAwait(false);

            syncMetrics.RecordCacheReconciliation(
                cacheRemoval.Item1,
                cacheRemoval.Item2,
                $"view access revoked in organization {organizationId}");
        }

        // One entry per manifest view, carrying what the snapshot and delta phases below need.
        var states = new List<ViewSyncState>();

        // Views are handled in ViewOrder so grant reconciliation and cursor creation follow a
        // fixed sequence.
        foreach (var view in envelope.TablesByView.Keys.OrderBy(ViewOrder))
        {
            // The Global view's cursor and grants belong to the shared global scope, not to the
            // organization.
            var cursorOrganization = view.Equals("Global", StringComparison.OrdinalIgnoreCase)
                ? GlobalScope
                : organizationId;

            // Returns table entries dropped from this view's grants; Item1 of each entry is the
            // table name.
            var revokedTables = await ReconcileManifestTableGrantsAsync(
                    db,
                    cursorOrganization,
                    view,
                    envelope.TablesByView[view],
                    cancellationToken)
                .ConfigureAwait(false);

            if (revokedTables.Count > 0)
            {
                // Rows cached only through the dropped grants are deleted, and those tables are
                // reported as changed so callers refresh them.
                var removedRows = await DeleteOrphanedCachedRecordsAsync(
                        db,
                        revokedTables,
                        cancellationToken)
                    .ConfigureAwait(false);

                changedTables.UnionWith(revokedTables.Select(row => row.Item1));

                syncMetrics.RecordCacheReconciliation(
                    revokedTables.Count,
                    removedRows,
                    "tables no longer included in the authorized license manifest");
            }

            // Views seen for the first time get a cursor row here, so the delta phase always has
            // one to update.
            var cursor = await GetOrCreateCursorAsync(db, cursorOrganization, view, cancellationToken).ConfigureAwait(false);

            // A missing signal leaves null, which turns into a null signal cursor and a zero
            // update time below.
            envelope.Signals.TryGetValue(view, out var signal);

            // The last argument says whether the view grants any tables, which can affect the
            // resolved cursor.
            var signalCursor = ResolveViewCursor(
                signal?.CurrentCursor,
                signal?.UpdatedAtUtc ?? 0,
                envelope.TablesByView[view].Count > 0);

            // Number of cached grants per table for this view and scope, used to judge whether the
            // cache looks complete.
            var knownGrants = (await db.SyncCacheGrants
                .AsNoTracking()
                .Where(grant =>
                    grant.OrganizationId == cursorOrganization &&
                    grant.ViewName == view)
                .GroupBy(grant => grant.TableName)
                .Select(group => new { TableName = group.Key, Count = group.Count() })
                .ToDictionaryAsync(item => item.TableName, item => item.Count, StringComparer.OrdinalIgnoreCase, cancellationToken)
                .ConfigureAwait(false));

            // Server-side record counts per table; this stays null when the envelope has none for
            // this view.
            Dictionary<string, long>? envelopeTableCounts = null;

            envelope.TableRecordCountsByView?.TryGetValue(view, out envelopeTableCounts);

            // Records delivered on this page count towards the authorized
            // tables, so they are not reported as missing from the cache.
            if (envelope.ChangesByView.TryGetValue(view, out var changesForMetadata))
            {
                // Only changes for tables this view still authorizes are counted as pending
                // grants.
                var authorizedTables = envelope.TablesByView[view].ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Record ids per table, with blank ids dropped, since a change without an id
                // cannot become a grant.
                var knownRecordKeys = changesForMetadata
                    .Where(change =>
                        authorizedTables.Contains(change.TableName) &&
                        !string.IsNullOrWhiteSpace(change.RecordId))
                    .GroupBy(change => change.TableName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => (IReadOnlySet<string>)group.Select(change => change.RecordId).ToHashSet(StringComparer.Ordinal),
                        StringComparer.OrdinalIgnoreCase);

                // Recounts grants as if this page's records were already cached, so rows arriving
                // now are not flagged as missing.
                knownGrants = await CountGrantsIncludingPendingDeltaAsync(
                        db,
                        cursorOrganization,
                        view,
                        knownGrants,
                        knownRecordKeys,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Tables whose cached count falls short of the server's count.
            var incompleteTables = GetIncompleteCacheTables(envelopeTableCounts, knownGrants);
            var hasIncompleteCache = incompleteTables.Count > 0;
            // The prefix depends on whether the server sent next cursors and on the license
            // revision, so a change to either voids earlier integrity checks.
            var licenseIntegrityPrefix = LicenseIntegrityPrefix(
                envelope.NextCursors is not null,
                envelope.LicenseRevision);
            // A view without a signal still gets a distinct check marker through the fixed
            // fallback text.
            var integrityCheckCursor = string.Concat(licenseIntegrityPrefix, signalCursor ?? "__no_signal__");

            // Older completions are reusable only when their integrity prefix
            // still matches.
            var cacheNeedsIntegrityCheck = envelope.TablesByView[view].Count > 0 &&
                !(cursor.LastIntegrityCheckCursor?.StartsWith(licenseIntegrityPrefix, StringComparison.Ordinal) ?? false);

            // Decides whether an incomplete or unverified cache should be repaired now, given the
            // check marker last recorded on the cursor.
            var repairIsCurrent = ShouldRepairIncompleteCache(
                hasIncompleteCache || cacheNeedsIntegrityCheck,
                cursor.LastIntegrityCheckCursor,
                integrityCheckCursor);

            // Settled only if an earlier page recorded this view's signal and the stored check
            // marker already equals the current one.
            var snapshotAlreadySettled = IsSnapshotAlreadySettled(
                settledSnapshotSignals,
                view,
                signalCursor) &&
                string.Equals(cursor.LastIntegrityCheckCursor, integrityCheckCursor, StringComparison.Ordinal);

            // An earlier page in this same logical pull may have completed the
            // snapshot for this signal; do not reinstall a snapshot that is
            // already settled.
            if (snapshotAlreadySettled)
            {
                // Turning repair off keeps a later page from re-running a repair for the same
                // settled signal.
                repairIsCurrent = false;
            }

            // A view with no change list is treated as having an empty one.
            var changes = envelope.ChangesByView.GetValueOrDefault(view) ?? [];

            var cursorSource = envelope.NextCursors?.GetValueOrDefault(view);
            // The delta target comes from the server's next cursor, or from the last change's
            // cursor, or else stays at the stored cursor.
            var deltaCursor = ResolveDeltaCursor(
                cursorSource,
                changes.LastOrDefault()?.Cursor,
                cursor.LastCursor);
            var hasDispatchableChanges = changes.Count > 0;
            // Catches cursor movement with no dispatchable rows, such as a page that only moves
            // the position forward.
            var hasOpaqueDeltaProgress = HasRawDeltaProgress(cursor.LastCursor, deltaCursor);
            var hasDeltaProgress = hasDispatchableChanges || hasOpaqueDeltaProgress;
            // Current means this page moved forward and ended exactly on the view's signal cursor.
            var isCurrent = hasDeltaProgress &&
                string.Equals(deltaCursor, signalCursor, StringComparison.Ordinal);

            // Without a current repair, no table is added to the snapshot because of an incomplete
            // cache.
            var repairIncompleteTables = repairIsCurrent
                ? incompleteTables
                : new HashSet<string>();

            // An empty envelope from a later page must not reinstall a table
            // already settled by an earlier page.
            var settledSnapshotTables = snapshotAlreadySettled
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : SelectSnapshotTables(
                    envelope.TablesByView[view],
                    signal?.SnapshotTables,
                    repairIncompleteTables,
                    cacheNeedsIntegrityCheck && repairIsCurrent,
                    cursor.LastCursor,
                    cursor.RequiresSnapshot,
                    signalCursor,
                    signal?.RequiresSnapshot == true,
                    hasDeltaProgress,
                    isCurrent);

            // Any selected table makes this view a snapshot view; this also freezes its cursor in
            // the delta phase.
            var needsSnapshot = settledSnapshotTables.Count > 0;

            // Produces the reason text for the log from the same cursor and signal facts used to
            // select tables.
            var snapshotReason = DescribeSnapshotReason(
                cursor.LastCursor,
                cursor.RequiresSnapshot,
                signalCursor,
                signal?.RequiresSnapshot == true,
                hasDeltaProgress,
                repairIsCurrent);

            // Repair without selected tables means it waits until delta paging reaches the signal.
            if (repairIsCurrent)
            {
                if (needsSnapshot)
                {
                    logger.LogWarning(
                        "Authorized cache for {ViewName} in organization {OrganizationId} is incomplete; a scoped repair snapshot will be applied.",
                        view,
                        cursorOrganization);
                }
                else
                {
                    logger.LogWarning(
                        "Authorized cache for {ViewName} in organization {OrganizationId} is incomplete; repair is deferred until delta paging reaches the current signal.",
                        view,
                        cursorOrganization);
                }
            }

            if (needsSnapshot)
            {
                logger.LogInformation(
                    "Authorized snapshot selected for {TableCount} tables in view {ViewName} for organization {OrganizationId}. Reason: {SnapshotReason}.",
                    settledSnapshotTables.Count,
                    view,
                    cursorOrganization,
                    snapshotReason);
            }

            // Holds the signal and check cursors with the selected tables for the snapshot phase
            // and the later settled-signal record.
            states.Add(new ViewSyncState(
                view,
                cursor,
                signalCursor,
                integrityCheckCursor,
                settledSnapshotTables,
                snapshotReason));
        }

        // Only views that need a snapshot are passed on, global and organization ones kept apart.
        var globalStates = states.Where(state =>
            state.NeedsSnapshot &&
            state.ViewName.Equals("Global", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var organizationStates = states.Where(state =>
            state.NeedsSnapshot &&
            !state.ViewName.Equals("Global", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Apply missing authorized tables before the delta.
        var globalDefaultSnapshotTables = await ApplySnapshotSetAsync(
                db,
                organizationId,
                globalStates,
                envelope.TableRecordCountsByView,
                token,
                syncSessionId,
                envelope.Capabilities?.BatchedSnapshots ?? false,
                envelope.Capabilities?.MaxSnapshotTablesPerRequest ?? 1,
                pullBudget,
                cancellationToken)
            .ConfigureAwait(false);

        // Runs after the global set, with the same server limits on batching and tables per
        // request, defaulting to one table unbatched.
        var organizationDefaultSnapshotTables = await ApplySnapshotSetAsync(
                db,
                organizationId,
                organizationStates,
                envelope.TableRecordCountsByView,
                token,
                syncSessionId,
                envelope.Capabilities?.BatchedSnapshots ?? false,
                envelope.Capabilities?.MaxSnapshotTablesPerRequest ?? 1,
                pullBudget,
                cancellationToken)
            .ConfigureAwait(false);

        // Marks each snapshot view as settled at its signal, so later pages neither reinstall it
        // nor send its stale cursor.
        foreach (var state in globalStates.Concat(organizationStates))
        {
            settledSnapshotSignals[state.ViewName] = state.SignalCursor;
        }

        changedTables.UnionWith(globalDefaultSnapshotTables);
        changedTables.UnionWith(organizationDefaultSnapshotTables);
        // The flag is OR-ed in so it keeps any earlier true value.
        snapshotApplied |= globalDefaultSnapshotTables.Count > 0 || organizationDefaultSnapshotTables.Count > 0;

        // Delta phase: every view state is visited, including snapshot views whose rows still need
        // applying.
        foreach (var state in states)
        {
            var viewName = state.ViewName;
            var cursor = state.Cursor;

            var changes =
                envelope.ChangesByView.GetValueOrDefault(viewName)
                ?? [];

            var cursorSource =
                envelope.NextCursors?.GetValueOrDefault(viewName);

            var deltaCursor = ResolveDeltaCursor(
                cursorSource,
                changes.LastOrDefault()?.Cursor,
                cursor.LastCursor);

            // Skipped when there are no rows and the cursor would not move, so nothing is saved
            // for an idle view.
            if (changes.Count == 0 &&
                !HasRawDeltaProgress(cursor.LastCursor, deltaCursor))
            {
                continue;
            }

            // Any change carrying a record id counts as external data, even if applying it later
            // touches no row.
            var hasMetadataChanges = changes.Any(change =>
                !string.IsNullOrWhiteSpace(change.RecordId));

            if (hasMetadataChanges)
            {
                snapshotApplied = true;
            }

            // Changes without a record id cannot be written and are left out of the grouping.
            var grouped = changes
                .Where(change => !string.IsNullOrWhiteSpace(change.RecordId))
                .GroupBy(change => change.TableName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group, StringComparer.OrdinalIgnoreCase);

            // Tables are written in the order OrderTablesByDependencies derives from the model,
            // not in arrival order.
            foreach (var tableName in OrderTablesByDependencies(db.Model, grouped.Keys))
            {
                // Keeps only the newest change per record id, compared case-insensitively; for
                // example, changes for one id at 10 and 20 keep the one at 20.
                var tableChanges = grouped[tableName]
                    .GroupBy(change => change.RecordId, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.OrderByDescending(change => change.ChangedAtUtc).First())
                    .ToDictionary(
                        change => change.RecordId,
                        change => change.Record,
                        StringComparer.OrdinalIgnoreCase);

                // Rows are written for this organization and tagged with the single view that
                // delivered them.
                var appliedRows = await ApplyRowsAsync(
                        db,
                        tableName,
                        tableChanges,
                        organizationId,
                        new[] { viewName },
                        cancellationToken)
                    .ConfigureAwait(false);

                // Only tables where rows were actually applied are reported as changed.
                if (appliedRows > 0)
                {
                    changedTables.Add(tableName);
                }
            }

            // Leave the cursor in place while a snapshot for this view is
            // still pending.
            if (!state.NeedsSnapshot)
            {
                // Advancing here would skip the rows the pending snapshot is meant to supply.
                cursor.LastCursor = deltaCursor;
            }
            // The sync time is stamped and saved per view, so views already handled keep their
            // progress if a later view fails.
            cursor.LastSyncedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            await SaveWithoutAuditAsync(db, cancellationToken).ConfigureAwait(false);
        }

        // The manifest omitted previously requested views; refresh access
        // after the pull.
        if (includeOrganization && !authorizedIncrementalViews.SetEquals(requestedIncrementalViews))
        {
            // Runs after all views are applied, so refreshed access never interrupts this page's
            // writes.
            await RefreshAccessAndCleanupAsync(cancellationToken).ConfigureAwait(false);
        }

        // Delta paging continues while any pulled view still has pending work.
        if (states.Any(state => HasPendingDeltaWork(settledSnapshotSignals, state)))
        {
            // Delta work is still pending but the page limit is reached, so the pull stops with an
            // error rather than leaving it half done.
            if (pageNumber >= 5)
            {
                throw new InvalidOperationException(
                    "Firebase delta synchronization did not reach the current signal after 5 pages.");
            }

            logger.LogInformation(
                "Firebase delta page {PageNumber} did not reach every view signal; requesting the next page.",
                pageNumber);

            // The next page reuses the same token, retry setting and shared collections, with only
            // the page number raised.
            var next = await PullOrganizationAsync(
                    db,
                    organizationId,
                    token,
                    cancellationToken,
                    includeOrganization,
                    includeGlobal,
                    submittedCommands,
                    syncSessionId,
                    allowAuthorizationRetry,
                    pageNumber + 1,
                    pullBudget,
                    settledSnapshotSignals,
                    requestedCursorStates)
                .ConfigureAwait(false);

            // Merges the later pages' changed tables and external-change flag into this page's
            // result.
            changedTables.UnionWith(next.ChangedTables);
            snapshotApplied |= next.ContainsExternalChanges;
        }

        // The returned set uses case-insensitive table names, matching how tables were collected
        // on every page.
        return new PullResult(changedTables, snapshotApplied);
    }
}
