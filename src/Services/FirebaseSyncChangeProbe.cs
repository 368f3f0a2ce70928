/*
 * Decides whether a client needs incremental synchronization for one organization, and records the
 * remote notification cursors once a sync has finished. CheckAsync works through local state
 * first: pending outbox messages, cursors flagged for a snapshot, and whether the organization has
 * any table cursor. Only after those checks does it read the remote notification documents through
 * the REST client and compare each cursor with the stored signal cursor. AcknowledgeCurrentAsync
 * reads the same documents and writes their cursors into SyncCursors under the "__signal__:" ids
 * that CheckAsync compares against. Every CheckAsync outcome passes through Finish, so the
 * optional metrics service counts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CharitySync.Services;

/// <summary>
/// The outcome of a lightweight Firebase synchronization-metadata check.
/// </summary>
/// <param name="ShouldSynchronize">Whether the client should enqueue incremental synchronization.</param>
/// <param name="Reason">A concise, non-sensitive explanation for diagnostics.</param>
public sealed record FirebaseSyncChangeProbeResult(bool ShouldSynchronize, string Reason)
{
    /// <summary>
    /// Creates a result requesting synchronization.
    /// </summary>
    /// <param name="reason">The explanation for the request.</param>
    /// <returns>A synchronization-required result.</returns>
    public static FirebaseSyncChangeProbeResult Synchronize(string reason) => new(true, reason);

    /// <summary>
    /// Creates a result that permits skipping synchronization.
    /// </summary>
    /// <param name="reason">The explanation for skipping.</param>
    /// <returns>A skip result.</returns>
    public static FirebaseSyncChangeProbeResult Skip(string reason) => new(false, reason);
}

/// <summary>
/// Checks the global and selected organization's compact Firebase cursor metadata.
/// </summary>
public sealed class FirebaseSyncChangeProbe : IFirebaseSyncChangeProbe
{
    private readonly IFirebaseRestClient restClient;
    private readonly IDbContextFactory<CharitySyncDbContext> contextFactory;
    private readonly ILogger<FirebaseSyncChangeProbe> logger;
    /// <summary>
    /// Optional; when null, Finish records no metric.
    /// </summary>
    private readonly IFirebaseSyncMetricsService? metrics;

    /// <summary>
    /// Signal cursors share the SyncCursors table with table-specific cursors, and the shared
    /// "__signal__:" prefix is what the hydration check excludes.
    /// </summary>
    internal const string GlobalCursorId = "__signal__:global";
    internal const string OrganizationCursorPrefix = "__signal__:organization:";
    /// <summary>
    /// Stored as OrganizationId on rows that belong to the shared catalogue rather than to one
    /// organization.
    /// </summary>
    private const string GlobalScope = "__global__";
    /// <summary>
    /// An outbox message whose AttemptCount has reached this limit no longer counts as pending, so
    /// it cannot force synchronization on every check.
    /// </summary>
    private const int MaximumOutboxAttempts = 5;

    public FirebaseSyncChangeProbe(
        IFirebaseRestClient restClient,
        IDbContextFactory<CharitySyncDbContext> contextFactory,
        ILogger<FirebaseSyncChangeProbe> logger,
        IFirebaseSyncMetricsService? metrics = null)
    {
        this.restClient = restClient;
        this.contextFactory = contextFactory;
        this.logger = logger;
        this.metrics = metrics;
    }

    /// <summary>
    /// Checks whether synchronization is necessary for the supplied organization.
    /// </summary>
    /// <param name="organizationId">The organization to check; the global cursor is optional shared state.</param>
    /// <param name="includeGlobal">Whether to include the shared object-catalogue cursor.</param>
    /// <param name="cancellationToken">A token used to cancel the metadata request.</param>
    /// <returns>The change-detection result.</returns>
    public async Task<FirebaseSyncChangeProbeResult> CheckAsync(
        string organizationId,
        bool includeGlobal,
        CancellationToken cancellationToken = default)
    {
        // A blank or whitespace id skips without opening a database context, but the skip is still
        // counted through Finish.
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            return Finish(FirebaseSyncChangeProbeResult.Skip("no organization is selected"));
        }

        await using CharitySyncDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Pending means unprocessed, under the attempt limit, and belonging to this organization,
        // to no organization, or to the global scope when includeGlobal is set. The local checks
        // run before any network read.
        bool hasPendingOutbox = await db.SyncOutboxMessages
            .AsNoTracking()
            .AnyAsync(
                message => message.ProcessedUtc == null
                    && message.AttemptCount < MaximumOutboxAttempts
                    && (message.OrganizationId == organizationId
                        || message.OrganizationId == null
                        || (includeGlobal && message.OrganizationId == GlobalScope)),
                cancellationToken)
            .ConfigureAwait(false);
        if (hasPendingOutbox)
        {
            return Finish(FirebaseSyncChangeProbeResult.Synchronize("local changes are pending upload"));
        }

        // Loaded once and reused by every later check; global-scope rows are included only when
        // includeGlobal is set.
        var cursors = await db.SyncCursors
            .AsNoTracking()
            .Where(cursor => cursor.OrganizationId == organizationId || (includeGlobal && cursor.OrganizationId == GlobalScope))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // A snapshot flag on any loaded cursor, whether organization or global, forces
        // synchronization.
        if (cursors.Any(cursor => cursor.RequiresSnapshot))
        {
            return Finish(FirebaseSyncChangeProbeResult.Synchronize("the local cache requires a repair snapshot"));
        }

        // Notification cursors are stored beside table-specific synchronization cursors and do not count as hydration.
        if (!cursors.Any(cursor => cursor.OrganizationId == organizationId
            && !cursor.SyncCursorId.StartsWith("__signal__:", StringComparison.Ordinal)))
        {
            return Finish(FirebaseSyncChangeProbeResult.Synchronize("the selected organization has not been hydrated locally"));
        }

        // Returns null when the remote document is absent, and HasChanged then reports no change.
        FirebaseNotification? organizationNotification = await ReadNotificationAsync(
            $"sync/v3/notifications/organizations/{organizationId}",
            cancellationToken).ConfigureAwait(false);
        string? storedOrganizationCursor = cursors.FirstOrDefault(
            cursor => cursor.SyncCursorId == GetOrganizationCursorId(organizationId))?.LastCursor;
        // With a remote cursor "c7" and no stored signal row, the stored value is null, so
        // HasChanged returns true and synchronization is requested.
        if (HasChanged(organizationNotification?.CurrentCursor, storedOrganizationCursor))
        {
            return Finish(FirebaseSyncChangeProbeResult.Synchronize("Firebase has organization changes"));
        }

        // The global document is read only when the organization cursor matched, so the first
        // difference found decides the reason.
        if (includeGlobal)
        {
            FirebaseNotification? globalNotification = await ReadNotificationAsync(
                "sync/v3/notifications/global",
                cancellationToken).ConfigureAwait(false);
            string? storedGlobalCursor = cursors.FirstOrDefault(cursor => cursor.SyncCursorId == GlobalCursorId)?.LastCursor;
            if (HasChanged(globalNotification?.CurrentCursor, storedGlobalCursor))
            {
                return Finish(FirebaseSyncChangeProbeResult.Synchronize("Firebase has global changes"));
            }
        }

        return Finish(FirebaseSyncChangeProbeResult.Skip("Firebase cursors are unchanged and the local outbox is empty"));
    }

    /// <summary>
    /// Single exit point for CheckAsync results, so each decision is counted exactly once.
    /// </summary>
    private FirebaseSyncChangeProbeResult Finish(FirebaseSyncChangeProbeResult result)
    {
        metrics?.RecordMetadataCheck(result.ShouldSynchronize);
        return result;
    }

    /// <summary>
    /// Records the current remote notification cursors after a successful full synchronization.
    /// </summary>
    /// <param name="organizationId">The organization whose notification should be acknowledged.</param>
    /// <param name="includeGlobal">Whether the shared notification should be acknowledged.</param>
    /// <param name="cancellationToken">A token used to cancel the metadata reads.</param>
    public async Task AcknowledgeCurrentAsync(
        string organizationId,
        bool includeGlobal,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            return;
        }

        // Each entry carries the cursor row id, the OrganizationId scope value, the ViewName and
        // the remote notification.
        var notifications = new List<(string Id, string Scope, string View, FirebaseNotification Notification)>();
        FirebaseNotification? organization = await ReadNotificationAsync(
            $"sync/v3/notifications/organizations/{organizationId}",
            cancellationToken).ConfigureAwait(false);
        // A missing or blank remote cursor is not acknowledged, so any previously stored value
        // stays in place.
        if (!string.IsNullOrWhiteSpace(organization?.CurrentCursor))
        {
            notifications.Add((
                GetOrganizationCursorId(organizationId),
                organizationId,
                "__SignalOrganization",
                organization));
        }

        if (includeGlobal)
        {
            FirebaseNotification? global = await ReadNotificationAsync(
                "sync/v3/notifications/global",
                cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(global?.CurrentCursor))
            {
                notifications.Add((GlobalCursorId, GlobalScope, "__SignalGlobal", global));
            }
        }

        // Returns without opening a database context when there is nothing to write.
        if (notifications.Count == 0)
        {
            return;
        }

        await using CharitySyncDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Metadata acknowledgement is a bookkeeping transaction; preserve the user's last real write.
        db.SuppressAuditInfo = true;
        foreach (var item in notifications)
        {
            // Looks the row up by its id as key and creates it when absent, so repeated
            // acknowledgements update one row per scope.
            var cursor = await db.SyncCursors.FindAsync(new object[] { item.Id }, cancellationToken).ConfigureAwait(false);
            if (cursor == null)
            {
                cursor = new()
                {
                    SyncCursorId = item.Id,
                    OrganizationId = item.Scope,
                    ViewName = item.View
                };
                _ = db.SyncCursors.Add(cursor);
            }

            cursor.LastCursor = item.Notification.CurrentCursor;
            // UpdatedAtUtc is in milliseconds and becomes seconds by integer division, so
            // 1700000000999 gives 1700000000. Math.Max then keeps the later of that value and the
            // current time.
            cursor.LastSyncedUtc = Math.Max(
                item.Notification.UpdatedAtUtc / 1000,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Clears the repair flag only on these signal rows; table-specific cursors keep their
            // own flag.
            cursor.RequiresSnapshot = false;
        }

        // Both rows are written in one SaveChangesAsync call.
        _ = await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static string GetOrganizationCursorId(string organizationId) =>
        OrganizationCursorPrefix + organizationId;

    /// <summary>
    /// The comparison is ordinal and case-sensitive. A blank remote cursor never counts as a
    /// change, while any non-blank remote value that differs from the stored one (including a null
    /// stored value) does.
    /// </summary>
    internal static bool HasChanged(string? remoteCursor, string? acknowledgedCursor) =>
        !string.IsNullOrWhiteSpace(remoteCursor) &&
        !string.Equals(remoteCursor, acknowledgedCursor, StringComparison.Ordinal);

    private async Task<FirebaseNotification?> ReadNotificationAsync(
        string path,
        CancellationToken cancellationToken)
    {
        string json = await restClient.GetJsonAsync(path, cancellationToken).ConfigureAwait(false);
        // An empty body and the JSON literal null are both treated as an absent document.
        if (string.IsNullOrWhiteSpace(json) || json == "null")
        {
            return null;
        }

        try
        {
            // Case-insensitive matching lets camel-case keys bind to these properties. A document
            // without UpdatedAtUtc deserializes with 0.
            return JsonSerializer.Deserialize<FirebaseNotification>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException exception)
        {
            logger.LogWarning(exception, "Firebase synchronization notification at {Path} was invalid.", path);
            // Malformed metadata is logged with its path and rethrown, so both callers fail
            // instead of deciding on bad data. Errors from GetJsonAsync itself are not caught
            // here.
            throw new InvalidOperationException("Firebase synchronization metadata could not be read.", exception);
        }
    }

    /// <summary>
    /// Deserialization target for a remote notification document; only these two fields are read.
    /// </summary>
    private sealed class FirebaseNotification
    {
        /// <summary>Gets or sets the current compact opaque cursor.</summary>
        public string? CurrentCursor { get; set; }

        /// <summary>Gets or sets the cursor publication time in epoch milliseconds.</summary>
        public long UpdatedAtUtc { get; set; }
    }
}
