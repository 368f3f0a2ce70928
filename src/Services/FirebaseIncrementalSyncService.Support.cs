/*
 * Supplies the helpers of the partial FirebaseIncrementalSyncService. PostAsync sends JSON
 * commands with an optional bearer token and a client version header, and ThrowIfRateLimited and
 * MarkFailed turn failures into exceptions or outbox bookkeeping. GetOutboxCandidatesAsync picks
 * the oldest unsent messages that are below the attempt limit. Pulled rows go through
 * ApplyRowsAsync into the cache with one grant per view and record, while PurgeRevokedViewsAsync
 * and DeleteOrphanedCachedRecordsAsync remove revoked grants and cursors and then the rows that no
 * view still grants. FirebasePushKey validates 20-character push keys and packs them into 15
 * bytes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CharitySync.Services;

/// <summary>
/// The helpers the push and pull loops call: the HTTP POST, outbox bookkeeping, applying pulled rows
/// to the cache with their view grants, and the recovery hooks of server protocol upgrades (none of
/// which applies to a server without such an upgrade, so each reports that nothing was recovered).
/// </summary>
public sealed partial class FirebaseIncrementalSyncService
{
    /// <summary>
    /// Shared deserialization options that match JSON property names regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly string[] RetryableJunctionReferenceErrors =
        ["financial_reference_pending", "parent_record_missing", "fund_not_found"];

    /// <summary>
    /// Typed failures that callers can tell apart by type; DailyUploadLimitException is public and
    /// is also thrown by FirebaseDailyUsageGuard, and SyncVersionConflictException always carries
    /// the same fixed message.
    /// </summary>
    internal sealed class SyncVersionConflictException() : Exception("Version conflict. The current server record was retained for review.");
    internal sealed class SyncPermissionDeniedException(string message) : Exception(message);
    internal sealed class SyncBusinessRuleException(string message) : Exception(message);
    public sealed class DailyUploadLimitException(string message) : Exception(message);
    internal sealed class ProducerMembershipMissingException(string message) : Exception(message);
    internal sealed class ProducerMembershipChangedException(string message) : Exception(message);
    internal sealed class ProducerRevalidationCoverageException(string message) : Exception(message);
    internal sealed class CurrentUserMissingException(string message) : Exception(message);

    /// <summary>
    /// Outcomes that the upgrade recovery hooks report; every hook in this file that returns one of
    /// them returns None.
    /// </summary>
    private enum UpgradePermissionRecoveryDisposition { None, Retry, Deferred, Ignore }
    private enum UpgradeRecoveryDisposition { None, Retry }

    /// <summary>
    /// Sends payload as UTF-8 JSON in a POST; the bearer header is added only when token is not
    /// blank, and the client version header is always sent. The request is disposed once sending
    /// completes, while the returned response belongs to the caller.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string? endpoint, string? token, object payload, CancellationToken cancellationToken)
    {
        // A blank endpoint means synchronization is not configured, so nothing is sent.
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new InvalidOperationException("Firebase synchronization is not configured.");
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-CharitySync-Client-Version", FirebaseSyncContract.CurrentClientVersion);
        return await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns without action for any status other than 429 Too Many Requests; for a 429 it always
    /// throws FirebaseRateLimitException.
    /// </summary>
    private static void ThrowIfRateLimited(HttpResponseMessage response, string? body = null)
    {
        if (response.StatusCode != HttpStatusCode.TooManyRequests)
            return;
        // Without a Retry-After delta (absent, or given as a date), the wait runs to the next UTC
        // midnight; at 22:30 UTC, for example, that is 1 h 30 min.
        var retryAfter = response.Headers.RetryAfter?.Delta
            ?? (DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow);
        string? scope = null;
        // The optional limitScope is read from the body; malformed JSON leaves it null, and the
        // rate-limit exception is still thrown.
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                scope = document.RootElement.TryGetProperty("limitScope", out var value) ? value.GetString() : null;
            }
            catch (JsonException) { }
        }
        throw new FirebaseRateLimitException(retryAfter, scope);
    }

    /// <summary>
    /// Records the error on the message, and how the attempt count moves decides whether
    /// GetOutboxCandidatesAsync still picks the message up.
    /// </summary>
    private static void MarkFailed(SyncOutboxMessageEntity message, string error, bool retainLocally = false, bool useCappedBackoff = false)
    {
        message.LastError = error;
        // When the message is retained locally without capped backoff, only the error text changes
        // and the attempt count stays the same.
        if (retainLocally && !useCappedBackoff)
            return;
        // Capped backoff stops at MaximumOutboxAttempts - 1, which stays below the candidate
        // filter's limit, so the message stays eligible. The plain path increments every time and
        // drops the message from the candidates once the count reaches the maximum.
        message.AttemptCount = useCappedBackoff
            ? Math.Min(message.AttemptCount + 1, MaximumOutboxAttempts - 1)
            : message.AttemptCount + 1;
    }

    /// <summary>
    /// Returns true only when json is an object whose property name holds a 32-bit integer;
    /// malformed JSON, other root kinds, and missing or non-integer values give false with value 0.
    /// </summary>
    private static bool TryReadInt32(string json, string name, out int value)
    {
        value = 0;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(name, out var element)
                && element.TryGetInt32(out value);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns unsent messages under the attempt limit, oldest OccurredUtc first, with the id
    /// breaking ties so that equal timestamps keep a stable order; at most maximumMessages are
    /// returned.
    /// </summary>
    private static Task<List<SyncOutboxMessageEntity>> GetOutboxCandidatesAsync(
        CharitySyncDbContext db,
        FirebaseSyncScope scope,
        int maximumMessages,
        CancellationToken cancellationToken)
        => db.SyncOutboxMessages
            .Where(message => message.ProcessedUtc == null && message.AttemptCount < MaximumOutboxAttempts)
            .OrderBy(message => message.OccurredUtc)
            .ThenBy(message => message.SyncOutboxMessageId)
            .Take(maximumMessages)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Logs the reason when an organisation id is given; the result is false in every case,
    /// including a blank id.
    /// </summary>
    private async Task<bool> AlignOutboxScopeAsync(CharitySyncDbContext db, string? activeOrganizationId, string reason)
    {
        if (string.IsNullOrWhiteSpace(activeOrganizationId))
            return false;
        logger.LogInformation("Outbox scope alignment requested: {Reason}", reason);
        return await Task.FromResult(false).ConfigureAwait(false);
    }

    /// <summary>
    /// A per-instance flag that is set only after hydration succeeds, so a failed hydration is
    /// attempted again on the next command.
    /// </summary>
    private bool _memberBootstrapped;

    /// <summary>
    /// Hydrates the signed-in member once before the first organisation command is sent.
    /// </summary>
    private async Task EnsureMemberBootstrapAsync(string organizationId, string token, CancellationToken cancellationToken)
    {
        // Commands for GlobalScope never trigger hydration.
        if (_memberBootstrapped || organizationId == GlobalScope)
            return;
        await memberBootstrapService.HydrateCurrentMemberAsync(cancellationToken).ConfigureAwait(false);
        _memberBootstrapped = true;
    }

    /// <summary>
    /// Matches outbox messages that have no organisation, target the Members table, and whose
    /// SourceView is the literal ___SystemSettings___.
    /// </summary>
    private static bool IsUnscopedMemberRosterTable(SyncOutboxMessageEntity message)
        => message.OrganizationId is null && message.TableName == "Members" && message.SourceView == "___SystemSettings___";

    /// <summary>
    /// Returns null producer rows without inspecting the message.
    /// </summary>
    private static Task<JsonElement?[]?> VerifyUnscopedMemberRosterOutboxAsync(
        SyncOutboxMessageEntity message, string organizationId, string token, CancellationToken cancellationToken)
        => Task.FromResult<JsonElement?[]?>(null);

    /// <summary>
    /// Completes at once without changing anything.
    /// </summary>
    private static Task RevalidateUnscopedMemberDependenciesAsync(
        SyncOutboxMessageEntity message, string organizationId, string token, JsonElement?[] producerRows, CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// Reads the queued record; a payload waiting on a producer row is valid but not yet ready.
    /// </summary>
    private static bool TryGetPreparedUpsertPayload(string payloadJson, JsonElement? producerRow, out JsonElement record, out bool prepared)
    {
        // prepared is set to true before parsing, so it is true on every return. The result is
        // false for malformed JSON or a non-object root, and record is then left at its default.
        record = default;
        prepared = true;
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            // Clone keeps the element valid after the using block disposes the document.
            record = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static void ValidateDeleteCommandPayload(SyncOutboxMessageEntity message)
    {
        // A delete is addressed by its record id, so a blank id is rejected as a business rule
        // instead of being posted.
        if (string.IsNullOrWhiteSpace(message.RecordId))
            throw new SyncBusinessRuleException("This delete has no record id. It remains on this device for review; nothing was uploaded.");
    }

    /// <summary>
    /// Reuses the queued payload when it is a JSON object, cloned so it outlives its document; a
    /// missing, malformed or non-object payload becomes {"IsDeleted": true}.
    /// </summary>
    private static JsonElement CreateDeletePayload(SyncOutboxMessageEntity message)
    {
        if (!string.IsNullOrWhiteSpace(message.PayloadJson))
        {
            try
            {
                using var document = JsonDocument.Parse(message.PayloadJson);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                    return document.RootElement.Clone();
            }
            catch (JsonException) { }
        }
        return JsonSerializer.SerializeToElement(new Dictionary<string, object?> { ["IsDeleted"] = true });
    }

    /// <summary>
    /// These three delete hooks do not touch the database: the late-child preparation reports true,
    /// and the other two report false.
    /// </summary>
    private static Task<bool> PrepareAcceptedParentDeleteDescendantsAsync(
        CharitySyncDbContext db, SyncOutboxMessageEntity message, string organizationId, string token, CancellationToken cancellationToken)
        => Task.FromResult(false);

    private static Task<bool> PrepareLateTransactionChildDeleteAsync(
        CharitySyncDbContext db, SyncOutboxMessageEntity message, string organizationId, string token, CancellationToken cancellationToken)
        => Task.FromResult(true);

    private static Task<bool> MarkAcceptedParentTransactionDeleteAsync(
        CharitySyncDbContext db, SyncOutboxMessageEntity message, string organizationId, CancellationToken cancellationToken)
        => Task.FromResult(false);

    /// <summary>
    /// An accepted financial upsert settles the open reviews of the same record.
    /// </summary>
    private static async Task ResolveFinancialConflictsAsync(
        CharitySyncDbContext db, string tableName, bool serverWins, JsonElement record, CancellationToken cancellationToken)
    {
        // The record id is read from the property named after the table's primary key. An unknown
        // table, or a missing or non-string id, returns without changing anything.
        var key = db.Model.GetEntityTypes().FirstOrDefault(type => type.GetTableName() == tableName)
            ?.FindPrimaryKey()?.Properties.SingleOrDefault()?.Name;
        if (key is null || !record.TryGetProperty(key, out var id) || id.ValueKind != JsonValueKind.String)
            return;
        var recordId = id.GetString();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Each open conflict on the same table and record gets a ResolvedUtc in Unix seconds; the
        // changes are only tracked here and are persisted when the caller saves the context.
        foreach (var conflict in await db.SyncConflicts
                     .Where(conflict => conflict.TableName == tableName && conflict.RecordId == recordId && conflict.ResolvedUtc == null)
                     .ToListAsync(cancellationToken).ConfigureAwait(false))
            conflict.ResolvedUtc = now;
    }

    private static bool IsCurrentProtocolRecoveryConflict(SyncOutboxMessageEntity message)
        => message.LastError == ProtocolRecoveryInProgressError;

    private static bool IsLegacyVersionConflict(SyncOutboxMessageEntity message)
        => message.LastError == LegacyVersionConflictError;

    /// <summary>
    /// Returns false for an OperationCanceledException raised while this token has not been
    /// cancelled.
    /// </summary>
    private static bool IsOperationCanceled(Exception exception, CancellationToken cancellationToken)
        => exception is OperationCanceledException && cancellationToken.IsCancellationRequested;

    private static bool IsRetiredAutomaticMemberRoleMessage(SyncOutboxMessageEntity message)
        => message.LastError == RetiredAutomaticMemberRoleMessage;

    /// <summary>
    /// Setting ProcessedUtc removes the message from GetOutboxCandidatesAsync, and the marker
    /// written to LastError lets IsRetiredAutomaticMemberRoleMessage recognise it later.
    /// </summary>
    private static void RetireObsoleteAutomaticMemberRoleMessage(SyncOutboxMessageEntity message)
    {
        message.ProcessedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        message.AttemptCount = 0;
        message.LastError = RetiredAutomaticMemberRoleMessage;
    }

    private static bool IsCentralAutomaticRoleAssignment(SyncOutboxMessageEntity message)
        => message.PayloadJson is { } payload && ContainsCentralAutomaticRoleAssignment(payload);

    /// <summary>
    /// True only when the payload has an integer property local equal to 4, as read through
    /// TryReadInt32.
    /// </summary>
    private static bool ContainsCentralAutomaticRoleAssignment(string payloadJson)
        => TryReadInt32(payloadJson, "local", out var local) && local == 4;

    /// <summary>
    /// Both words may appear anywhere in the error text, in any case and in either order.
    /// </summary>
    private static bool IsUnresolvedExpenseParticipantReference(string error)
        => error.Contains("participant", StringComparison.OrdinalIgnoreCase) && error.Contains("reference", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decided from the error text alone, by a case-insensitive match on the code.
    /// </summary>
    private static bool IsOrganizationSuspensionFinancialRejection(string error, string tableName, string operation)
        => error.Contains("organization_suspended", StringComparison.OrdinalIgnoreCase);

    private static bool IsRetryableComboFundLinkageRejection(string error)
        => error.Contains("fund_linkage_pending", StringComparison.OrdinalIgnoreCase);

    private static bool IsRetryablePendingAccountReferenceRejection(string error)
        => error.Contains("account_reference_pending", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The upgrade recovery hooks from here on report no recovery, whatever their inputs: None for
    /// the disposition hooks and false for the two boolean ones.
    /// </summary>
    private static Task<UpgradePermissionRecoveryDisposition> RetryMemberMembershipAfterUpgradeAsync(
        CharitySyncDbContext db, SyncOutboxMessageEntity message, string organizationId, string token,
        bool alreadyRecovered, string error, CancellationToken cancellationToken)
        => Task.FromResult(UpgradePermissionRecoveryDisposition.None);

    private static Task<bool?> RetryOrganizationAdministrationAfterUpgradeAsync(
        CharitySyncDbContext db, SyncOutboxMessageEntity message, string organizationId, string token,
        bool alreadyRecovered, string error, CancellationToken cancellationToken)
        => Task.FromResult<bool?>(false);

    private static Task<bool?> RetryAuthorizationAlignmentAsync(
        CharitySyncDbContext db, SyncOutboxMessageEntity message, string organizationId, string error,
        bool alreadyRecovered, CancellationToken cancellationToken)
        => Task.FromResult<bool?>(false);

    private static Task<UpgradeRecoveryDisposition> RetryParticipantReferenceAfterProtocolUpgradeAsync(
        CharitySyncDbContext db, SyncOutboxMessageEntity message, string organizationId, CancellationToken cancellationToken)
        => Task.FromResult(UpgradeRecoveryDisposition.None);

    /// <summary>
    /// Only logs a warning; a null organisation is logged as GlobalScope.
    /// </summary>
    private Task UpsertWarningTelemetryAsync(string? organizationId, string code, string detail, CancellationToken cancellationToken)
    {
        logger.LogWarning("{Code} for {OrganizationId}: {Detail}", code, organizationId ?? GlobalScope, detail);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Missing version properties are passed on as null. Malformed JSON is not caught here, so the
    /// exception from JsonDocument.Parse reaches the caller.
    /// </summary>
    private void RecordCompatibilityFromResponse(string body)
    {
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        syncMetrics.RecordCompatibility(
            root.TryGetProperty("minimumClientVersion", out var minimum) ? minimum.GetString() : null,
            root.TryGetProperty("recommendedClientVersion", out var recommended) ? recommended.GetString() : null);
    }

    /// <summary>
    /// The token is refreshed only when the provider is a user session, and that refresh finishes
    /// before the revoked organisation caches are purged.
    /// </summary>
    private async Task RefreshAccessAndCleanupAsync(CancellationToken cancellationToken)
    {
        if (tokenProvider is IFirebaseUserSession session)
            await session.ForceRefreshAsync(cancellationToken).ConfigureAwait(false);
        await cleanupService.PurgeRevokedOrganizationCachesForCurrentUserAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing cursor is created with the id organisation:view (for example "org1:Donations"), no
    /// last cursor and RequiresSnapshot set; it is added to the context but not saved.
    /// </summary>
    private static async Task<SyncCursorEntity> GetOrCreateCursorAsync(
        CharitySyncDbContext db, string organizationId, string viewName, CancellationToken cancellationToken)
    {
        var cursor = await db.SyncCursors
            .FirstOrDefaultAsync(row => row.OrganizationId == organizationId && row.ViewName == viewName, cancellationToken)
            .ConfigureAwait(false);
        if (cursor is not null)
            return cursor;
        cursor = new SyncCursorEntity
        {
            SyncCursorId = $"{organizationId}:{viewName}",
            OrganizationId = organizationId,
            ViewName = viewName,
            LastCursor = null,
            RequiresSnapshot = true
        };
        db.SyncCursors.Add(cursor);
        return cursor;
    }

    /// <summary>
    /// Drops the grants and cursors of views the server no longer lists, then the cached rows no
    /// other view still grants. Returns the grants removed and the rows deleted.
    /// </summary>
    private static async Task<(int, int)> PurgeRevokedViewsAsync(
        CharitySyncDbContext db, string organizationId, IReadOnlyCollection<string> views,
        CancellationToken cancellationToken, bool licenseRestricted)
    {
        // views lists the views to revoke, and only this organisation's grants and cursors in
        // those views are loaded.
        var grants = await db.SyncCacheGrants
            .Where(grant => grant.OrganizationId == organizationId && views.Contains(grant.ViewName))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var cursors = await db.SyncCursors
            .Where(cursor => cursor.OrganizationId == organizationId && views.Contains(cursor.ViewName))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        db.SyncCacheGrants.RemoveRange(grants);
        db.SyncCursors.RemoveRange(cursors);
        // The removals are saved before the orphan check, because DeleteOrphanedCachedRecordsAsync
        // asks the database whether any grants remain, and unsaved removals would still be found
        // there.
        await SaveWithoutAuditAsync(db, cancellationToken).ConfigureAwait(false);
        // Distinct pairs mean that a record granted by two revoked views is checked only once; for
        // example, 5 grants over 4 records return (5, at most 4).
        var deleted = await DeleteOrphanedCachedRecordsAsync(
                db, grants.Select(grant => (grant.TableName, grant.RecordId)).Distinct().ToList(), cancellationToken)
            .ConfigureAwait(false);
        return (grants.Count, deleted);
    }

    /// <summary>
    /// Deletes cached rows that no view grants any more and that hold no unsent local change.
    /// </summary>
    private static async Task<int> DeleteOrphanedCachedRecordsAsync(
        CharitySyncDbContext db, IReadOnlyCollection<(string TableName, string RecordId)> candidates, CancellationToken cancellationToken)
    {
        var deleted = 0;
        foreach (var (tableName, recordId) in candidates)
        {
            // A grant from any organisation or view, or an unprocessed outbox message for the
            // record, keeps the row.
            if (await db.SyncCacheGrants.AnyAsync(grant => grant.TableName == tableName && grant.RecordId == recordId, cancellationToken).ConfigureAwait(false)
                || await db.SyncOutboxMessages.AnyAsync(message => message.ProcessedUtc == null && message.TableName == tableName && message.RecordId == recordId, cancellationToken).ConfigureAwait(false))
                continue;
            // Only non-owned entity types with a single-column key are removed; all others are
            // skipped.
            var entityType = db.Model.GetEntityTypes().FirstOrDefault(type => !type.IsOwned() && type.GetTableName() == tableName);
            var key = entityType?.FindPrimaryKey();
            if (entityType is null || key is null || key.Properties.Count != 1)
                continue;
            // The string id is converted to the key's CLR type, so "42" becomes 42 for an int key.
            var keyValue = Convert.ChangeType(recordId, key.Properties[0].ClrType);
            var entity = await db.FindAsync(entityType.ClrType, [keyValue], cancellationToken).ConfigureAwait(false);
            if (entity is null)
                continue;
            db.Remove(entity);
            deleted++;
        }
        // All removals are saved together, and only if at least one row was removed.
        if (deleted > 0)
            await SaveWithoutAuditAsync(db, cancellationToken).ConfigureAwait(false);
        return deleted;
    }

    /// <summary>
    /// Caches pulled rows in their table and records which views granted them.
    /// </summary>
    private async Task<int> ApplyRowsAsync(
        CharitySyncDbContext db,
        string tableName,
        Dictionary<string, JsonElement> rows,
        string organizationId,
        IReadOnlyCollection<string> grantViews,
        CancellationToken cancellationToken)
    {
        // Unknown tables, keyless types, empty row sets and tables that SyncSecurityPolicy does
        // not allow all return 0 before anything is written.
        var entityType = db.Model.GetEntityTypes().FirstOrDefault(type => !type.IsOwned() && type.GetTableName() == tableName);
        var key = entityType?.FindPrimaryKey();
        if (entityType is null || key is null || rows.Count == 0 || !SyncSecurityPolicy.CanSynchronize(tableName))
            return 0;
        // remoteSnapshotService writes the rows, with an empty dictionary as its fourth argument,
        // and the count it returns becomes this method's result.
        var applied = await remoteSnapshotService.ApplyAsync(db, entityType, key, new Dictionary<string, object?>(), rows, cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Grants are written for every key in rows, whatever ApplyAsync counted; for example, 2
        // views and 3 rows give up to 6 grants.
        foreach (var view in grantViews)
            foreach (var recordId in rows.Keys)
            {
                var grantId = GrantId(organizationId, view, tableName, recordId);
                // Checking Local catches grants added earlier in this loop, which the database
                // query cannot see before the save.
                if (db.SyncCacheGrants.Local.Any(grant => grant.SyncCacheGrantId == grantId)
                    || await db.SyncCacheGrants.AnyAsync(grant => grant.SyncCacheGrantId == grantId, cancellationToken).ConfigureAwait(false))
                    continue;
                db.SyncCacheGrants.Add(new SyncCacheGrantEntity
                {
                    SyncCacheGrantId = grantId,
                    OrganizationId = organizationId,
                    ViewName = view,
                    TableName = tableName,
                    RecordId = recordId,
                    GrantedAtUtc = now
                });
            }
        // A single save at the end persists all the new grants together.
        await SaveWithoutAuditAsync(db, cancellationToken).ConfigureAwait(false);
        return applied;
    }

    /// <summary>
    /// Among the views that need a table, the one the server serves it from: Global first, then
    /// the organisation's own views, by name.
    /// </summary>
    private static string SelectDeterministicSource(string tableName, IReadOnlyCollection<string> views, IReadOnlyDictionary<string, ViewSyncState> statesByView)
        => views.OrderBy(SnapshotSourceOrder).ThenBy(view => view, StringComparer.OrdinalIgnoreCase).First();

    /// <summary>
    /// Returns the largest row count that any of the views reports for the table. Views without a
    /// count contribute -1, so counts of 12 and unknown give 12, and no views at all give -1.
    /// </summary>
    private static long ExpectedSnapshotRows(
        string tableName, IReadOnlyCollection<string> views, IReadOnlyDictionary<string, ViewSyncState> statesByView,
        IReadOnlyDictionary<string, Dictionary<string, long>>? recordCountsByView)
        => views.Select(view => recordCountsByView?.GetValueOrDefault(view)?.GetValueOrDefault(tableName) ?? -1L)
            .DefaultIfEmpty(-1L).Max();

    /// <summary>
    /// Delta work is pending only when no snapshot is needed and there is a signal cursor other
    /// than "__empty__". That cursor must also differ ordinally from the stored cursor and must not
    /// already be settled as a snapshot for this view.
    /// </summary>
    private static bool HasPendingDeltaWork(IReadOnlyDictionary<string, string> settledSnapshotSignals, ViewSyncState state)
        => !state.NeedsSnapshot
            && state.SignalCursor is not null
            && state.SignalCursor != "__empty__"
            && !string.Equals(state.Cursor.LastCursor, state.SignalCursor, StringComparison.Ordinal)
            && !IsSnapshotAlreadySettled(settledSnapshotSignals, state.ViewName, state.SignalCursor);

    /// <summary>
    /// Ranks Organizations, Members and OrganizationMemberships as 0, 1 and 2, and every other
    /// table as 3.
    /// </summary>
    private static int TableOrder(string tableName) => tableName switch
    {
        "Organizations" => 0,
        "Members" => 1,
        "OrganizationMemberships" => 2,
        _ => 3
    };

    /// <summary>
    /// Compares byte arrays by their content; two nulls count as equal.
    /// </summary>
    private sealed class ByteArrayEqualityComparer : IEqualityComparer<byte[]>
    {
        public static ByteArrayEqualityComparer Instance { get; } = new();
        public bool Equals(byte[]? x, byte[]? y) => x is null ? y is null : y is not null && x.AsSpan().SequenceEqual(y);
        /// <summary>
        /// The hash uses only the length and the first and last bytes, which equal arrays always
        /// share; an empty array hashes to 0.
        /// </summary>
        public int GetHashCode(byte[] value) => value.Length == 0 ? 0 : HashCode.Combine(value.Length, value[0], value[^1]);
    }
}

/// <summary>
/// Firebase push keys: 20 characters of the ordered alphabet "-0-9A-Z_a-z", six bits each.
/// </summary>
internal static class FirebasePushKey
{
    /// <summary>
    /// The 64 characters are in ascending character order, so each character's index is its six-bit
    /// value.
    /// </summary>
    private const string Alphabet = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";

    internal static bool TryCanonicalize(string? value, out string key)
    {
        // The trimmed value is returned even when the check fails; null becomes an empty string,
        // which fails.
        key = value?.Trim() ?? string.Empty;
        // A key is valid only at exactly 20 characters, each taken from Alphabet.
        return key.Length == 20 && key.All(character => Alphabet.Contains(character));
    }

    /// <summary>
    /// Packs each character's six-bit value most significant bit first; 20 characters of 6 bits
    /// fill exactly 15 bytes, or 120 bits.
    /// </summary>
    internal static byte[] ToKeyBytes(string key)
    {
        var bytes = new byte[15];
        for (var index = 0; index < 20; index++)
        {
            var value = Alphabet.IndexOf(key[index]);
            for (var bit = 0; bit < 6; bit++)
            {
                // Bit positions count from the start of the key; for example, '0' (value 1) as the
                // first character sets only position 5, which is 0x04 in bytes[0].
                var position = index * 6 + bit;
                if (((value >> (5 - bit)) & 1) == 1)
                    bytes[position / 8] |= (byte)(0x80 >> (position % 8));
            }
        }
        return bytes;
    }
}
