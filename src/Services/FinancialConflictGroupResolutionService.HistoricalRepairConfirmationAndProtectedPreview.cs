/*
 * Rebuilds, confirms and previews historical financial repairs, which are built around a saved
 * command that is never rewritten. PendingHistoricalRepairReview cross-checks a saved command's
 * payload against its local capture and the current conflict, then rebuilds the review from those
 * saved bytes. ConfirmHistoricalRepairCommandAsync either submits that exact payload once or
 * reuses a stored server response, re-fetches the group, and completes the command together with
 * an audit entry in one database transaction. The protected preview entry points return a retained
 * saved command when one exists and build a new review only otherwise.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Text;
using System.Text.Json;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    // A saved/uncertain repair is immutable. Reconstruct it exactly and let the
    // maintained command service retry/read its persisted queue identity.
    private static FinancialHistoricalRepairReview PendingHistoricalRepairReview(
        CharitySyncDbContext db, SyncConflictEntity conflict, FinancialGroupCommandEntity command)
    {
        // The saved payload is the source of truth; each identity field must equal the command
        // row, so a payload copied from another command is rejected before anything else is read.
        using var request = FinancialConflictGroupGateway.ReadInspectionPayload(command.PayloadJson);
        var root = request.RootElement;
        if (Text(root, "operation") != "RepairHistorical"
            || Text(root, "commandId") != command.CommandId
            || Text(root, "organizationId") != command.OrganizationId
            || Text(root, "groupKind") != command.Kind || Text(root, "groupId") != command.GroupId)
            throw new InvalidOperationException("The saved repair identity is inconsistent. No newer proposal may replace it.");
        // The anchor must still match the conflict being reviewed, and only schema version 3
        // payloads are accepted.
        if (Text(root, "tableName") != conflict.TableName || Text(root, "recordId") != conflict.RecordId
            || Property(root, "schemaVersion").ValueKind != JsonValueKind.Number
            || !Property(root, "schemaVersion").TryGetInt32(out int schemaVersion) || schemaVersion != 3)
            throw new InvalidOperationException("The saved repair anchor/schema does not match its original unresolved conflict. No request was sent.");
        using var fingerprint = JsonDocument.Parse(command.LocalFingerprint);
        var metadata = fingerprint.RootElement;
        // The capture must be a single JSON object with no duplicate names, FormatVersion 1, and a
        // 64-character hex evidence fingerprint, which is the length HashHistorical produces.
        if (metadata.ValueKind != JsonValueKind.Object || HasDuplicatePropertyNames(fingerprint.RootElement)
            || Property(fingerprint.RootElement, "FormatVersion").ValueKind != JsonValueKind.Number
            || !Property(fingerprint.RootElement, "FormatVersion").TryGetInt32(out int metadataVersion) || metadataVersion != 1
            || Text(fingerprint.RootElement, "LocalEvidenceFingerprint") is not { Length: 64 } localFingerprint
            || !localFingerprint.All(Uri.IsHexDigit))
            throw new InvalidOperationException("The immutable repair capture is missing or ambiguous. Preserve it for administrator review; no request was sent.");
        // The review is rebuilt from the proposal text captured at save time, never from whatever
        // the user has typed since.
        var proposalJson = Text(fingerprint.RootElement, "CompleteProposalJson")
            ?? throw new InvalidOperationException("The exact original repair proposal is unavailable. Keep its immutable saved request.");
        var proposal = ParseHistoricalProposal(db, conflict, proposalJson);
        var raw = JsonSerializer.Deserialize<FinancialHistoricalRawSnapshot>(
            Property(fingerprint.RootElement, "RawSnapshot"), JsonOptions)
            ?? throw new InvalidOperationException("The original raw repair evidence is unavailable.");
        // The captured raw snapshot is rechecked against the proposal and conflict so that stale
        // or foreign evidence cannot back the review.
        ValidateHistoricalRaw(db, raw, proposal, conflict);
        var reason = Text(root, "reason") ?? string.Empty;
        var sources = Text(root, "sourceReferences") ?? string.Empty;
        // Missing names become empty strings rather than nulls, so a malformed row fails the key
        // comparison below instead of throwing here.
        var rows = Property(root, "records").EnumerateArray()
            .Select(row => new FinancialConflictGroupRecord(
                Text(row, "tableName") ?? string.Empty, Text(row, "recordId") ?? string.Empty,
                Property(row, "record")))
            .ToArray();
        var expected = Property(root, "expectedVersions");
        // Bounds are 1 to 2000 characters for sources and 1 to 1000 for reason. Keys are sorted
        // ordinally and compared with their counts, so a duplicate or missing record on either
        // side fails the check.
        if (sources.Length is < 1 or > 2000 || reason.Length is < 1 or > 1000
            || Text(root, "expectedFingerprint") != raw.Fingerprint
            || !proposal.Records.Select(Key).Order(StringComparer.Ordinal).SequenceEqual(rows.Select(Key).Order(StringComparer.Ordinal))
            || expected.ValueKind != JsonValueKind.Array || expected.GetArrayLength() != rows.Length)
            throw new InvalidOperationException("The saved proposal or original server fingerprint does not match the immutable repair request. No request was sent.");
        // Each expected-version entry must name a distinct key that is in the proposal. Together
        // with the length check above, this means every proposal key is covered exactly once.
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in expected.EnumerateArray())
        {
            var key = Text(row, "tableName") + "/" + Text(row, "recordId");
            var past = raw.Records.FirstOrDefault(x => Key(x) == key);
            // The expected version must equal the captured server version, or 0 when the raw
            // snapshot has no record for that key. For example, a record captured at Version 4
            // must carry 4, and a record absent from the server must carry 0.
            if (seenKeys.Add(key) && proposal.Records.Any(x => Key(x) == key)
                && Property(row, "version") is { ValueKind: JsonValueKind.Number } version
                && version.TryGetInt32(out int expectedVersion)
                && expectedVersion == (past is null ? 0 : Property(past.Record, "Version").GetInt32()))
                continue;
            throw new InvalidOperationException("The saved repair's expected-version evidence is inconsistent. No request was sent.");
        }
        // The review hash covers the exact payload bytes followed by the capture, so any change in
        // either produces a different hash. The initializer attaches the parsed proposal, raw
        // snapshot and exact payload for the later confirmation step.
        return new FinancialHistoricalRepairReview(command.OrganizationId, command.MemberId, conflict.SyncConflictId,
            command.Kind, command.GroupId, proposalJson, sources, reason,
            HashHistorical(command.PayloadJson + command.LocalFingerprint),
            "SAVED REQUEST ONLY: newer typed proposal/source notes are not included. Confirm this exact original command; do not create another repair. Explicit source-backed repair adds only missing server records to an incomplete, unposted receipt or draft payment. Existing server business values are retained. Source references are the reviewer's assertions, not documents verified by the app. No originals are inferred, no balancing entry is created and no bank reconciliation is performed. Device drafts, queues, conflicts and frozen original evidence remain unchanged; synchronize/restore the cache and separately review the whole transaction afterward.",
            [.. proposal.Records.Select(row => HistoricalRepairRecord(row, raw))],
            Total(proposal.Records), AllocationCount(proposal.Records), raw.Records.Count, raw.MissingRecords.Count,
            false, true, command.CommandId, SafeHistoricalTotal(raw.Records))
        { Proposal = proposal, RawSnapshot = raw, ExactSavedPayload = command.PayloadJson };
    }

    // The original command is immutable. Confirmation can resume only that exact
    // request after remote uncertainty and never builds a new correction.
    private async Task ConfirmHistoricalRepairCommandAsync(
        FinancialGroupCommandEntity command, string conflictId, CancellationToken ct)
    {
        // These checks run before the try block, so their failures reach the caller unwrapped
        // rather than as the pending-confirmation error.
        EnsureSameMember(command.MemberId);
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // SingleAsync throws unless exactly one incomplete command matches, so an already
        // completed command cannot be confirmed twice.
        var saved = await db.FinancialGroupCommands.SingleAsync(row => row.CommandId == command.CommandId
            && row.MemberId == command.MemberId && row.OrganizationId == command.OrganizationId
            && row.CompletedUtc == null, ct).ConfigureAwait(false);
        // Both the payload and the prefixed conflict link must still equal what the caller
        // reviewed.
        if (saved.PayloadJson != command.PayloadJson || saved.ConflictId != HistoricalRepairPrefix + conflictId)
            throw new InvalidOperationException("The original repair request changed. Nothing was sent.");
        await EnsureReviewEditorAsync(db, command.MemberId, command.OrganizationId, ct).ConfigureAwait(false);
        db.SuppressAuditInfo = true;
        try
        {
            FinancialGroupCommandResult result;
            // When no response is stored, the payload is sent once. When a response is stored, it
            // is reused, so a restart after a recorded response never resubmits.
            if (saved.ServerResponseJson is null)
            {
                try
                {
                    // A rejection that IsConfirmedRejection does not accept skips the inner
                    // handler and, because of the outer catch filter, propagates unchanged with
                    // nothing recorded.
                    result = await gateway.SubmitAsync(saved.PayloadJson, ct).ConfigureAwait(false);
                }
                catch (FinancialGroupCommandRejectedException rejection) when (IsConfirmedRejection(saved, rejection.ServerResponseJson))
                {
                    // Permission is rechecked after the network call and before writing, because
                    // time has passed during the remote request.
                    await EnsureReviewEditorAsync(db, command.MemberId, command.OrganizationId, ct).ConfigureAwait(false);
                    // The rejection response is stored before completing the command, so the proof
                    // is persisted before the command is marked terminal.
                    await FinancialGroupCommandStore.RecordResponseAsync(db, saved, rejection.ServerResponseJson, ct).ConfigureAwait(false);
                    var explanation = FinancialConflictGroupGateway.HistoricalRepairFailureMessage(rejection.ServerResponseJson)
                        + " The server proved this exact repair was not committed. Original queues and conflicts remain unresolved.";
                    await CompleteRejectedAsync(db, saved, explanation, ct).ConfigureAwait(false);
                    throw new FinancialGroupCommandRejectedException(explanation, rejection.ServerResponseJson);
                }
                // An accepted result is validated and then persisted before any local completion.
                // If a later step fails, the next call finds ServerResponseJson set and takes the
                // else branch.
                ValidateCommandResult(db, saved, result);
                await EnsureReviewEditorAsync(db, command.MemberId, command.OrganizationId, ct).ConfigureAwait(false);
                await FinancialGroupCommandStore.RecordResponseAsync(db, saved,
                    JsonSerializer.Serialize(result), ct).ConfigureAwait(false);
            }
            else
            {
                // Once incomplete is proved, the exact saved request is terminal.
                // Do not hide that server truth or retry a known-rejected payload.
                if (IsConfirmedRejection(saved, saved.ServerResponseJson))
                {
                    await CompleteRejectedAsync(db, saved,
                        "The exact historical repair was not committed; original financial evidence remains unresolved.", ct)
                        .ConfigureAwait(false);
                    throw new FinancialGroupCommandRejectedException(
                        "The server proved this saved repair was not committed. Preview again before any new repair.",
                        saved.ServerResponseJson);
                }
                // A stored response that cannot be deserialized stops confirmation and leaves the
                // command incomplete.
                result = JsonSerializer.Deserialize<FinancialGroupCommandResult>(saved.ServerResponseJson, JsonOptions)
                    ?? throw new InvalidOperationException("The saved repair result is unreadable. Its exact request remains retained.");
                ValidateCommandResult(db, saved, result);
            }
            // The current group is re-fetched at the request's anchor. The temporary conflict
            // entity below exists only to validate that snapshot and is never added to the
            // context.
            using var request = JsonDocument.Parse(saved.PayloadJson);
            var fresh = await gateway.GetAsync(saved.OrganizationId, Text(request.RootElement, "tableName"),
                Text(request.RootElement, "recordId"), null, ct).ConfigureAwait(false);
            var conflict = new SyncConflictEntity
            {
                OrganizationId = saved.OrganizationId,
                TableName = Text(request.RootElement, "tableName"),
                RecordId = Text(request.RootElement, "recordId")
            };
            ValidateSnapshot(fresh, conflict, false);
            // If the anchor now belongs to a different group, the command stays incomplete with
            // its response kept.
            if (fresh.Kind != saved.Kind || fresh.GroupId != saved.GroupId)
                throw new InvalidOperationException("The accepted repair's current group moved. Its exact result is retained for administrator review.");
            await EnsureReviewEditorAsync(db, saved.MemberId, saved.OrganizationId, ct).ConfigureAwait(false);
            // The history entry and the completion are saved together and committed in one
            // transaction. Disposing the transaction without a commit discards both.
            var transaction = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
            try
            {
                // Clearing tracked entities forces the re-read to come from the database. If
                // another run completed the command meanwhile, SingleAsync throws and the outer
                // catch reports confirmation as pending.
                db.ChangeTracker.Clear();
                saved = await db.FinancialGroupCommands.SingleAsync(row => row.CommandId == command.CommandId
                    && row.MemberId == command.MemberId && row.OrganizationId == command.OrganizationId
                    && row.CompletedUtc == null, ct).ConfigureAwait(false);
                // The command must hold its server proof before it can be completed locally.
                if (saved.PayloadJson != command.PayloadJson || saved.ServerResponseJson is null)
                    throw new InvalidOperationException("The saved repair proof changed. Keep the immutable original request.");
                await EnsureReviewEditorAsync(db, saved.MemberId, saved.OrganizationId, ct).ConfigureAwait(false);
                // The audit records the full request, the capture, the result and the fetched
                // group. The refresh flags record that no cache or workspace refresh happened in
                // this step.
                var diagnostic = JsonSerializer.Serialize(new
                {
                    commandId = saved.CommandId,
                    requestPayload = saved.PayloadJson,
                    localFingerprint = saved.LocalFingerprint,
                    result,
                    currentGroup = fresh,
                    currentGroupFetched = true,
                    refreshScheduled = false,
                    workspaceRefreshed = false
                });
                // The limit is 4 * 1024 * 1024 = 4,194,304 UTF-8 bytes. A larger audit leaves the
                // command pending rather than storing a truncated record.
                if (Encoding.UTF8.GetByteCount(diagnostic) > 4 * 1024 * 1024)
                    throw new InvalidOperationException("The complete repair audit exceeds its safe bound. The accepted result remains pending for manual evidence review.");
                db.ChangeHistory.Add(new ChangeHistoryEntity
                {
                    OrganizationId = saved.OrganizationId,
                    EntityType = "FinancialHistoricalSourceRepair",
                    EntityId = saved.GroupId,
                    Action = "HistoricalFinancialSourceRepairAccepted",
                    IsRestorable = false,
                    ChangedByMemberId = saved.MemberId,
                    Summary = "Confirmed missing-only source-backed server repair. Device records, queues, conflicts and unknown originals remain unchanged; separate whole-transaction review is required.",
                    AfterJson = diagnostic,
                    ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                });
                // The identity is checked once more just before the only save in this method that
                // marks the command complete.
                FinancialGroupCommandStore.Complete(saved);
                EnsureSameMember(saved.MemberId);
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
                await transaction.CommitAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                if (transaction is not null) await transaction.DisposeAsync();
            }
        }
        catch (Exception error) when (error is not FinancialGroupCommandRejectedException)
        {
            // Every failure except a rejection exception is wrapped as pending, and the original
            // error is kept as the inner exception.
            throw new InvalidOperationException(
                "Historical repair confirmation is pending. Keep the original saved request, preview again to load it, then confirm that exact request. No newer draft or reconciliation was applied.", error);
        }
    }

    /// <summary>
    /// Only non-deleted allocation rows are summed. An amount that TryMoney cannot read is passed
    /// as -1m, and the total is null whenever TryTotal fails.
    /// </summary>
    private static decimal? SafeHistoricalTotal(IEnumerable<FinancialConflictGroupRecord> rows) =>
        FinancialCorrectionSourcePicker.TryTotal(rows.Where(IsAllocation).Where(row => !Deleted(row))
            .Select(row => TryMoney(row.Record, "Amount", out var amount) ? amount : -1m),
            out var total) ? total : null;

    /// <summary>
    /// The anonymous object is serialized in declaration order, so reordering, renaming or adding
    /// members changes every fingerprint this method produces.
    /// </summary>
    private static string RepairFingerprint(string org, string member, string conflictId, string proposal, string sources,
        string reason, FinancialHistoricalRawSnapshot raw, string local) => HashHistorical(JsonSerializer.Serialize(new
        {
            org,
            member,
            conflictId,
            proposal,
            sources,
            reason,
            raw
        , local }));

    /// <summary>
    /// Returns 64 uppercase hex characters, the SHA-256 digest of the value's UTF-8 bytes.
    /// </summary>
    private static string HashHistorical(string value)
    {
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Properties are copied with a case-insensitive comparer. ToDictionary throws if two names
    /// differ only by case, and any existing Version property, in any casing, is set to 1.
    /// </summary>
    private static JsonElement RepairValidationRecord(JsonElement record)
    {
        var values = record.EnumerateObject()
            .ToDictionary(row => row.Name, row => row.Value.Clone(), StringComparer.OrdinalIgnoreCase);
        values["Version"] = JsonSerializer.SerializeToElement(1);
        return JsonSerializer.SerializeToElement(values);
    }

    /// <summary>
    /// The three public previews differ only in the recovery scope they pass, null,
    /// "StatementBatch" or "MultiStatementBatch", and in whether extra source command ids are
    /// forwarded.
    /// </summary>
    public Task<FinancialProtectedHistoricalRepairReview> PreviewProtectedHistoricalRepairAsync(
        string conflictId, string sourceCommandId, string sourceReferences, string reason, CancellationToken cancellationToken = default)
        => PreviewProtectedRepairAsync(conflictId, sourceCommandId, sourceReferences, reason, null, null, cancellationToken);

    public Task<FinancialProtectedHistoricalRepairReview> PreviewProtectedHistoricalStatementRepairAsync(
        string conflictId, string sourceCommandId, string sourceReferences, string reason, CancellationToken cancellationToken = default)
        => PreviewProtectedRepairAsync(conflictId, sourceCommandId, sourceReferences, reason, "StatementBatch", null, cancellationToken);

    public Task<FinancialProtectedHistoricalRepairReview> PreviewProtectedHistoricalMultiStatementRepairAsync(
        string conflictId, string sourceCommandId, string sourceReferences, string reason,
        IReadOnlyList<string> additionalSourceCommandIds, CancellationToken cancellationToken = default)
        => PreviewProtectedRepairAsync(conflictId, sourceCommandId, sourceReferences, reason,
            "MultiStatementBatch", additionalSourceCommandIds, cancellationToken);

    /// <summary>
    /// The work runs through syncCoordinator.ExecuteAsync. Permission is checked with an empty
    /// organization before any evidence is read, and checked again for the conflict's own
    /// organization once it is known.
    /// </summary>
    private Task<FinancialProtectedHistoricalRepairReview> PreviewProtectedRepairAsync(
        string conflictId, string sourceCommandId, string sourceReferences, string reason, string? recoveryScope,
        IReadOnlyList<string>? additionalSourceCommandIds, CancellationToken cancellationToken)
        => syncCoordinator.ExecuteAsync(async () =>
        {
            var member = RequireMember();
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // Local evidence is sensitive even if it belongs to another
            // organization.
            await EnsureReviewEditorAsync(db, member, string.Empty, cancellationToken).ConfigureAwait(false);
            // The evidence size check runs before the conflict is loaded.
            await RequireEvidenceSizeAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
            var conflict = await RequireConflictAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
            await EnsureReviewEditorAsync(db, member, conflict.OrganizationId, cancellationToken).ConfigureAwait(false);
            // An existing saved command takes precedence, and the newly supplied source ids,
            // references and reason are then ignored.
            var saved = await ReadProtectedRepairCommandAsync(db, conflict, member, cancellationToken).ConfigureAwait(false);
            if (saved is not null)
            {
                // Recheck after a combined evidence read before returning the
                // retained command to an authenticated UI caller.
                await EnsureReviewEditorAsync(db, member, conflict.OrganizationId, cancellationToken).ConfigureAwait(false);
                return PendingProtectedRepairReview(conflict, saved);
            }
            // A new review is built only when no saved command exists for this conflict and
            // member.
            return await BuildProtectedRepairReviewAsync(db, conflict, member, sourceCommandId, sourceReferences,
                reason, recoveryScope, additionalSourceCommandIds, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
}
