/*
 * Restores financial records that are absent from a protected historical group by sending the
 * server a request built only from authenticated source proof, never from financial JSON the user
 * supplies. Submission rebuilds the preview through BuildProtectedRepairReviewAsync and requires
 * the fingerprint the user saw. It then stores the exact payload and an evidence capture as a
 * pending command in one transaction and passes that command to
 * ConfirmProtectedRepairCommandAsync. Confirmation of an already saved command rebuilds its review
 * from the stored capture and resends or replays that same payload. ValidateProtectedSource checks
 * a proof before use, and ValidateProtectedAccepted checks the server's answer before the command
 * completes with a change-history entry.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using CharitySync.Data;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    /// <summary>
    /// Turns a previewed review into a saved and sent command. The review's fields serve only as
    /// selectors. Its sources, reason and scope are fed back into BuildProtectedRepairReviewAsync,
    /// and the result must reproduce the previewed ReviewFingerprint. A change to server proof,
    /// local evidence, member, sources or reason therefore stops the submission before anything is
    /// stored.
    /// </summary>
    public Task SubmitProtectedHistoricalRepairAsync(FinancialProtectedHistoricalRepairReview review, CancellationToken cancellationToken = default)
        => syncCoordinator.ExecuteAsync(async () =>
        {
            ArgumentNullException.ThrowIfNull(review);
            EnsureSameMember(review.MemberId);
            // A review that already has a pending command must go through
            // ConfirmProtectedHistoricalRepairAsync instead. Snapshot and LocalFingerprint are set
            // only by BuildProtectedRepairReviewAsync, so a review missing either was not produced
            // by a full preview.
            if (!review.CanSubmit || review.HasPendingCommand || review.Snapshot is null || review.LocalFingerprint is null)
                throw new InvalidOperationException("Preview eligible protected-history source proof before submitting. No financial JSON can be supplied.");
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
            // The editor check runs first with an empty organization, before the conflict is read.
            // The organization-specific check follows once the conflict's organization is known.
            await EnsureReviewEditorAsync(db, review.MemberId, string.Empty, cancellationToken);
            await RequireEvidenceSizeAsync(db, review.ConflictId, cancellationToken);
            var conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken);
            // The conflict's organization must still match the one in the preview. Otherwise the
            // preview described another organization's evidence.
            if (conflict.OrganizationId != review.OrganizationId)
                throw new InvalidOperationException("The selected organization changed. Preview its original evidence again.");
            var fresh = await BuildProtectedRepairReviewAsync(
                db,
                conflict,
                review.MemberId,
                review.SourceCommandId,
                review.SourceReferences,
                review.Reason,
                review.RecoveryScope == "Group" ? null : review.RecoveryScope,
                review.AdditionalSourceCommandIds,
                cancellationToken);
            // The fingerprint is HashHistorical over the snapshot, local fingerprint, member,
            // conflict id, and trimmed sources and reason. Equality means the fresh preview
            // describes exactly what the user approved.
            if (fresh.ReviewFingerprint != review.ReviewFingerprint)
                throw new InvalidOperationException("Protected server proof or device evidence changed after preview. No request was sent; preview again.");
            // Everything up to CommitAsync runs in one transaction. Clearing the tracker makes the
            // conflict and editor rights be queried again inside it, rather than reused from
            // entities loaded during the preview.
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            db.ChangeTracker.Clear();
            conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken);
            await EnsureReviewEditorAsync(db, review.MemberId, review.OrganizationId, cancellationToken);
            // The pending-repair check is repeated here because the preview's checks ran before
            // the transaction began.
            await RequireNoHistoricalRepairPendingAsync(db, review.OrganizationId, cancellationToken);
            // Device evidence is fingerprinted again from the fresh snapshot. A local change
            // between preview and this point alters the value and stops the submission.
            var currentLocal = await ProtectedLocalFingerprintAsync(db, conflict, fresh.Snapshot!, cancellationToken);
            if (currentLocal != fresh.LocalFingerprint)
                throw new InvalidOperationException("Device evidence changed during protected-history review. No request was sent.");
            // The new ULID becomes both the payload's commandId and the stored CommandId, which
            // PendingProtectedRepairReview later checks against each other.
            var commandId = Helpers.UlidGenerator.NewUlid();
            var snapshot = fresh.Snapshot!;
            // Record keys are the MissingRecords of every protected group. A batch scope therefore
            // lists absent rows across all its groups, while the group scope lists only its single
            // group's. Only table name and record id are sent, never record values.
            var records = ProtectedGroups(snapshot).SelectMany(group => group.MissingRecords).Select(row => new { row.TableName, row.RecordId });
            // The anonymous object is serialized, then split into a name-to-element dictionary so
            // optional fields can be added afterwards. Clone detaches each value from the
            // temporary document created by SerializeToElement.
            Dictionary<string, JsonElement> payloadFields = JsonSerializer.SerializeToElement(new
            {
                commandId,
                organizationId = review.OrganizationId,
                tableName = conflict.TableName,
                recordId = conflict.RecordId,
                operation = "RestoreProtectedHistoricalRecords",
                expectedGroupKind = snapshot.Kind,
                expectedGroupId = snapshot.GroupId,
                sourceCommandId = snapshot.SourceCommandId,
                sourceProofHash = snapshot.SourceProofHash,
                expectedFingerprint = snapshot.Fingerprint,
                recordKeys = records,
                sourceReferences = fresh.SourceReferences,
                reason = fresh.Reason,
                resolutionSchemaVersion = 3,
                clientVersion = FirebaseSyncContract.CurrentClientVersion,
                clientSurface = "AdminDataExplorerView"
            }).EnumerateObject().ToDictionary(field => field.Name, field => field.Value.Clone());
            // recoveryScope is non-null only for StatementBatch and MultiStatementBatch, as
            // enforced during the preview. A group-scope payload omits the key instead of sending
            // null.
            if (snapshot.RecoveryScope is not null)
                payloadFields["recoveryScope"] = JsonSerializer.SerializeToElement(snapshot.RecoveryScope);
            // additionalSourceCommandIds is added only for the multi-statement scope. It carries
            // the normalized list that BuildProtectedRepairReviewAsync compared with the snapshot.
            if (snapshot.RecoveryScope == "MultiStatementBatch")
                payloadFields["additionalSourceCommandIds"] = JsonSerializer.SerializeToElement(snapshot.AdditionalSourceCommandIds);
            // This string is stored as PayloadJson and later sent unchanged. Confirmation compares
            // against it with plain string equality.
            var payload = JsonSerializer.Serialize(payloadFields);
            string commandEvidence;
            FinancialGroupCommandEntity command;
            // The payload goes through ReadProtectedRepairPayload, the same reader
            // PendingProtectedRepairReview applies to saved commands, before anything is stored.
            // The returned document is only held so it can be disposed.
            using (FinancialConflictGroupGateway.ReadProtectedRepairPayload(payload))
            {
                // commandEvidence is the immutable capture. It holds the typed snapshot, the raw
                // authenticated proof JSON that ProtectedCapture later decodes, and the local
                // fingerprint taken inside this transaction.
                commandEvidence = JsonSerializer.Serialize(new
                {
                    evidenceVersion = 1,
                    snapshot,
                    proofJson = snapshot.RawProofJson,
                    localFingerprint = currentLocal
                });
                // The capture is limited to 2,097,152 UTF-8 bytes (2 MiB). An oversize capture
                // throws before the command row is created, and the uncommitted transaction is
                // rolled back when it is disposed.
                if (System.Text.Encoding.UTF8.GetByteCount(commandEvidence) > 2097152)
                    throw new InvalidOperationException("The immutable protected-history capture exceeds its safe bound. No partial request was sent.");
                db.SuppressAuditInfo = true;
                // The capture is stored in LocalFingerprint, and the conflict id gets
                // ProtectedRepairPrefix. ReadProtectedRepairCommandAsync and
                // ConfirmProtectedRepairCommandAsync both look rows up by that prefixed id.
                command = await FinancialGroupCommandStore.CreateAsync(db, new FinancialGroupCommandEntity
                {
                    CommandId = commandId,
                    OrganizationId = review.OrganizationId,
                    MemberId = review.MemberId,
                    ConflictId = FinancialConflictGroupResolutionService.ProtectedRepairPrefix + review.ConflictId,
                    Kind = snapshot.Kind,
                    GroupId = snapshot.GroupId,
                    PayloadJson = payload,
                    LocalFingerprint = commandEvidence
                }, cancellationToken);
                // The command is committed before any network call. A failed or interrupted send
                // therefore leaves a pending command that ConfirmProtectedHistoricalRepairAsync
                // can resend with the identical payload.
                await transaction.CommitAsync(cancellationToken);
            }
            // Sending happens after the transaction has committed.
            // ConfirmProtectedRepairCommandAsync opens its own context and rereads the committed
            // row.
            await ConfirmProtectedRepairCommandAsync(command, review.ConflictId, cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Resends a command saved by an earlier submission. The caller must supply the saved command
    /// id and exact payload they were shown. Newer source selections are never rebuilt into a new
    /// request, and nothing is sent unless the pending row still holds that same id and payload.
    /// </summary>
    public Task ConfirmProtectedHistoricalRepairAsync(FinancialProtectedHistoricalRepairReview review, CancellationToken cancellationToken = default)
        => syncCoordinator.ExecuteAsync(async () =>
        {
            ArgumentNullException.ThrowIfNull(review);
            EnsureSameMember(review.MemberId);
            // Only a review loaded from a saved command carries CommandId and ExactSavedPayload. A
            // fresh preview cannot be confirmed through this path.
            if (!review.HasPendingCommand || review.CommandId is null || review.ExactSavedPayload is null)
                throw new InvalidOperationException("Load the exact saved protected-history request before confirming it; newer source selections are not submitted.");
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
            await EnsureReviewEditorAsync(db, review.MemberId, string.Empty, cancellationToken);
            await RequireEvidenceSizeAsync(db, review.ConflictId, cancellationToken);
            var conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken);
            if (conflict.OrganizationId != review.OrganizationId)
                throw new InvalidOperationException("The selected protected-history organization changed.");
            await EnsureReviewEditorAsync(db, review.MemberId, review.OrganizationId, cancellationToken);
            // Finds the single uncompleted protected command for this member and conflict.
            // SingleOrDefaultAsync throws if more than one matches.
            var pending = await ReadProtectedRepairCommandAsync(db, conflict, review.MemberId, cancellationToken)
                ?? throw new InvalidOperationException("The exact protected-history request is no longer pending. Refresh its evidence.");
            // The rebuilt review itself is discarded. The call is made for its identity checks and
            // its decoding of the stored capture, both of which throw on an inconsistent saved
            // request.
            _ = PendingProtectedRepairReview(conflict, pending);
            // Both the command id and the full payload string must equal what the user loaded. A
            // command replaced by another submission fails here even when it targets the same
            // conflict.
            if (pending.CommandId != review.CommandId || pending.PayloadJson != review.ExactSavedPayload)
                throw new InvalidOperationException("The immutable protected-history request changed. No request was sent.");
            await ConfirmProtectedRepairCommandAsync(pending, review.ConflictId, cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Fetches a fresh protected-history snapshot from the gateway and turns it into a review. It
    /// validates inputs and derives the group kind and id from the conflict's local JSON. It then
    /// requests the scope's snapshot, rereads the conflict, checks that the snapshot echoes the
    /// requested identity and scope, validates the proof and fingerprints device data. Finally it
    /// hashes all of that with member, sources and reason, which
    /// SubmitProtectedHistoricalRepairAsync relies on reproducing exactly.
    /// </summary>
    private async Task<FinancialProtectedHistoricalRepairReview> BuildProtectedRepairReviewAsync(
        CharitySyncDbContext db,
        SyncConflictEntity conflict,
        string member,
        string sourceId,
        string sources,
        string reason,
        string? recoveryScope,
        IReadOnlyList<string>? additionalSourceCommandIds,
        CancellationToken ct)
    {
        // Source references and reason are measured before trimming, so surrounding whitespace
        // counts toward the 2,000 and 1,000 character limits. The source command id is checked by
        // ProtectedIdentity.
        if (!FinancialConflictGroupGateway.ProtectedIdentity(sourceId)
            || string.IsNullOrWhiteSpace(sources) || sources.Length > 2000
            || string.IsNullOrWhiteSpace(reason) || reason.Length > 1000)
            throw new InvalidOperationException("Enter the original accepted statement command ID (up to 128 characters), source references (2,000 characters) and reason (1,000 characters). No monetary proposal is accepted.");
        // null is the single-group scope. Any other label, including "Group", is rejected.
        if (recoveryScope is not (null or "StatementBatch" or "MultiStatementBatch"))
            throw new InvalidOperationException("Select one supported protected-history recovery scope.");
        // Only the multi-statement scope keeps additional ids, normalized together with the
        // primary source id. Other scopes use an empty list.
        var additionalIds = recoveryScope == "MultiStatementBatch"
            ? FinancialConflictGroupGateway.NormalizeProtectedSourceIds(sourceId, additionalSourceCommandIds)
            : [];
        await RequireNoHistoricalRepairPendingAsync(db, conflict.OrganizationId, ct);
        // The conflict's stored local JSON is the only input for the group identity derived below.
        var evidence = EvidenceJson(conflict.LocalRecordJson, conflict.OrganizationId);
        RequireEvidenceRow(conflict.TableName, conflict.RecordId, evidence, conflict.OrganizationId);
        // Income and IncomeSplitFundAllocation conflicts are receipts grouped by IncomeGroupId.
        // Every other table is treated as a payment grouped by ExpenseTransactionId.
        var kind = conflict.TableName is "Income" or "IncomeSplitFundAllocation" ? "Receipt" : "Payment";
        var group = Text(evidence, kind == "Receipt" ? "IncomeGroupId" : "ExpenseTransactionId");
        // For a split allocation, the group is the IncomeGroupId of the income named in IncomeId1.
        // IgnoreQueryFilters keeps global query filters from hiding that income. When the income
        // has no group, the conflict's own record id is used.
        if (conflict.TableName == "IncomeSplitFundAllocation")
        {
            var firstId = Text(evidence, "IncomeId1");
            group = await db.Incomes.IgnoreQueryFilters().AsNoTracking()
                .Where(row => row.OrganizationId == conflict.OrganizationId && row.IncomeId == firstId)
                .Select(row => row.IncomeGroupId)
                .SingleOrDefaultAsync(ct);
            if (string.IsNullOrEmpty(group)) group = conflict.RecordId;
        }
        else if (conflict.TableName == "Income" && string.IsNullOrEmpty(group))
        {
            // A legacy income without a group id is matched to live split allocations that
            // reference it in either income slot. Take(2) is enough to tell zero, one or several
            // apart. For example, one match makes that allocation's id the group, while two
            // matches throw rather than pick one.
            var allocationGroups = await db.IncomeSplitFundAllocations.IgnoreQueryFilters().AsNoTracking()
                .Where(row => row.OrganizationId == conflict.OrganizationId && !row.IsDeleted
                    && (row.IncomeId1 == conflict.RecordId || row.IncomeId2 == conflict.RecordId))
                .Select(row => row.IncomeSplitFundAllocationEntityId)
                .Take(2).ToArrayAsync(ct);
            if (allocationGroups.Length > 1)
                throw new InvalidOperationException("The retained legacy receipt has ambiguous split identities. Preserve its original complete source; no group identity was guessed.");
            if (allocationGroups.Length == 1) group = allocationGroups[0];
        }
        // With no group found, the conflicted record's own id becomes the group id, so a lone
        // income or payment forms its own group.
        group = string.IsNullOrEmpty(group) ? conflict.RecordId : group;
        // Each scope has its own gateway call, and all three receive the same organization, table,
        // record, kind, group and source id.
        var snapshot = recoveryScope == "MultiStatementBatch"
            ? await gateway.GetProtectedHistoricalMultiStatementRepairAsync(conflict.OrganizationId, conflict.TableName, conflict.RecordId, kind, group, sourceId, additionalIds, ct)
            : recoveryScope == "StatementBatch"
            ? await gateway.GetProtectedHistoricalStatementRepairAsync(conflict.OrganizationId, conflict.TableName, conflict.RecordId, kind, group, sourceId, ct)
            : await gateway.GetProtectedHistoricalRepairAsync(conflict.OrganizationId, conflict.TableName, conflict.RecordId, kind, group, sourceId, ct);
        // After the network call, the editor right is checked again, the tracker is cleared and
        // the conflict is reread. The comparisons below therefore use the conflict as it is now.
        await EnsureReviewEditorAsync(db, member, conflict.OrganizationId, ct);
        db.ChangeTracker.Clear();
        conflict = await RequireConflictAsync(db, conflict.SyncConflictId, ct);
        // The snapshot must echo the requested organization, kind, group and scope. Because &&
        // binds tighter than ||, the ordinal comparison of additional ids applies only to the
        // multi-statement scope, and there a null list also fails.
        if (conflict.OrganizationId != snapshot.OrganizationId || snapshot.Kind != kind || snapshot.GroupId != group
            || recoveryScope != snapshot.RecoveryScope
            || recoveryScope == "MultiStatementBatch"
            && (snapshot.AdditionalSourceCommandIds is null || !additionalIds.SequenceEqual(snapshot.AdditionalSourceCommandIds, StringComparer.Ordinal)))
            throw new InvalidOperationException("The original source organization or group identity changed during protected-history review.");
        ValidateProtectedSource(snapshot, conflict, sourceId);
        // The local fingerprint covers the overlay of present and restore records. It is taken
        // again inside the submission transaction and must match this value.
        var local = await ProtectedLocalFingerprintAsync(db, conflict, snapshot, ct);
        await RequireNoHistoricalRepairPendingAsync(db, conflict.OrganizationId, ct);
        await EnsureReviewEditorAsync(db, member, conflict.OrganizationId, ct);
        // Sources and reason are trimmed in both the review and the hash. A resubmission that
        // differs only in surrounding whitespace therefore reproduces the same fingerprint. The
        // false argument marks the review as not pending.
        return ProtectedReview(conflict, member, snapshot, sources.Trim(), reason.Trim(),
            HashHistorical(JsonSerializer.Serialize(new { snapshot, local, member, conflictId = conflict.SyncConflictId, sources = sources.Trim(), reason = reason.Trim() })), false) with
        {
            Snapshot = snapshot,
            LocalFingerprint = local
        };
    }

    /// <summary>
    /// Builds the group as it would look after restoration: the surviving Records followed by the
    /// RestoreRecords, under the snapshot's top-level kind, group id and fingerprint. It is used
    /// for local fingerprinting, whole-snapshot validation and the acceptance comparison.
    /// </summary>
    private static FinancialConflictGroupSnapshot ProtectedOverlay(FinancialProtectedHistoricalSnapshot snapshot)
        => new(
            snapshot.SchemaVersion, snapshot.OrganizationId, snapshot.Kind, snapshot.GroupId, snapshot.Fingerprint, true,
            snapshot.Records.Concat(snapshot.RestoreRecords).ToArray());

    /// <summary>
    /// Gives a per-group view of any snapshot. Batch scopes already carry RecoveryGroups, while a
    /// group-scope snapshot is wrapped as a one-element list built from its top-level fields.
    /// Callers can then loop over groups without branching on scope.
    /// </summary>
    private static IReadOnlyList<FinancialProtectedHistoricalGroup> ProtectedGroups(FinancialProtectedHistoricalSnapshot snapshot)
        => snapshot.RecoveryScope is "StatementBatch" or "MultiStatementBatch"
            ? snapshot.RecoveryGroups
            : [new FinancialProtectedHistoricalGroup(snapshot.Kind, snapshot.GroupId, snapshot.Records, snapshot.MissingRecords, snapshot.RestoreRecords, snapshot.Fingerprint)];

    /// <summary>
    /// Same overlay as ProtectedOverlay, but for one group of a batch. It takes kind, id,
    /// fingerprint and records from the group and keeps the snapshot's schema version and
    /// organization.
    /// </summary>
    private static FinancialConflictGroupSnapshot ProtectedGroupOverlay(FinancialProtectedHistoricalSnapshot snapshot, FinancialProtectedHistoricalGroup group)
        => new(
            snapshot.SchemaVersion, snapshot.OrganizationId, group.Kind, group.GroupId, group.Fingerprint, true,
            group.Records.Concat(group.RestoreRecords).ToArray());

    /// <summary>
    /// Throws unless a snapshot is backed by its authenticated proof and restores only genuinely
    /// absent originals. It checks the transport and that the typed snapshot equals the decoded raw
    /// proof in canonical JSON. It also checks each group's present, missing and restore sets, each
    /// overlay, the totals of restored amounts and every protected period row.
    /// </summary>
    private static void ValidateProtectedSource(FinancialProtectedHistoricalSnapshot snapshot, SyncConflictEntity conflict, string sourceId)
    {
        FinancialConflictGroupGateway.ValidateProtectedTransport(snapshot, conflict.OrganizationId, snapshot.Kind, snapshot.GroupId, sourceId);
        var proof = snapshot.RawProofJson ?? throw new InvalidOperationException("The exact authenticated source packet is missing. A typed or locally assembled snapshot is not protected-history proof.");
        var proofDocument = FinancialConflictGroupGateway.DecodeProtectedProof(proof);
        var proofSnapshot = JsonSerializer.SerializeToElement(proofDocument);
        var typedSnapshot = JsonSerializer.SerializeToElement(snapshot);
        // Comparing canonical JSON of the decoded proof and the typed snapshot means any differing
        // field fails the check, including one altered after decoding.
        if (FinancialConflictGroupGateway.ProtectedCanonicalJson(proofSnapshot) != FinancialConflictGroupGateway.ProtectedCanonicalJson(typedSnapshot))
            throw new InvalidOperationException("The displayed source records differ from their authenticated packet and source proof hash. Nothing was submitted.");
        // In the single-group scope, the conflicted record itself must be among the surviving
        // Records. Batch scopes skip this anchor requirement.
        if (snapshot.RecoveryScope is null && !snapshot.Records.Any(row => row.TableName == conflict.TableName && row.RecordId == conflict.RecordId))
            throw new InvalidOperationException("A surviving canonical anchor is required; an absent or moved transaction cannot be reconstructed from a selected source ID.");
        IReadOnlyList<FinancialProtectedHistoricalGroup> sourceGroups = ProtectedGroups(snapshot);
        foreach (var group in sourceGroups)
        {
            // Per group, no key may appear twice across present and missing rows, and the missing
            // keys must be exactly the restore keys. No restore row may be deleted or come from a
            // table outside the group's kind. The group scope may restore only Income or
            // BudgetExpenses, and every restored Income or BudgetExpenses row must pass
            // ProtectedMonetaryRowMatches.
            var presentKeys = group.Records.Select(FinancialConflictGroupResolutionService.Key).ToArray();
            var absentKeys = group.MissingRecords.Select(row => row.TableName + "/" + row.RecordId).ToArray();
            // For example, Records A and B with MissingRecords C give three keys and three
            // distinct values. If C also appeared in Records, the distinct count would drop below
            // the total and the check would fail.
            if (presentKeys.Concat(absentKeys).Distinct(StringComparer.Ordinal).Count() != presentKeys.Length + absentKeys.Length
                || !absentKeys.Order(StringComparer.Ordinal).SequenceEqual(group.RestoreRecords.Select(FinancialConflictGroupResolutionService.Key).Order(StringComparer.Ordinal), StringComparer.Ordinal)
                || group.RestoreRecords.Any(row => FinancialConflictGroupResolutionService.Deleted(row)
                    || (group.Kind == "Receipt"
                        ? row.TableName is not ("Income" or "IncomeSplitFundAllocation")
                        : row.TableName is not ("BudgetExpenses" or "ExpenseTransactions"))
                    || (snapshot.RecoveryScope is null && row.TableName is not ("Income" or "BudgetExpenses"))
                    || ((row.TableName is "Income" or "BudgetExpenses") && !ProtectedMonetaryRowMatches(snapshot, row))))
                throw new InvalidOperationException("Protected restoration must identify each truly absent original exactly once with its original finalized-statement stamps and complete source group.");
            // Each group overlay is validated against a synthetic conflict naming its first
            // record. Groups that do not contain the conflicted row can therefore still be
            // checked.
            var groupOverlay = ProtectedGroupOverlay(snapshot, group);
            var first = groupOverlay.Records[0];
            ValidateSnapshot(groupOverlay, new SyncConflictEntity
            {
                OrganizationId = snapshot.OrganizationId,
                TableName = first.TableName,
                RecordId = first.RecordId
            }, false);
            // In the multi-statement scope, every non-allocation row of the overlay, present or
            // restored, must be cleared and reconciled to a listed source statement with the same
            // bank account.
            if (snapshot.RecoveryScope == "MultiStatementBatch" && groupOverlay.Records.Any(row =>
                row.TableName != "IncomeSplitFundAllocation" && !ProtectedMonetaryRowMatches(snapshot, row)))
                throw new InvalidOperationException("An original group does not match a retained statement's exact account and reconciliation identity. No cross-account values were inferred.");
        }
        // After the per-group checks, the combined overlay is validated against the real conflict.
        ValidateSnapshot(ProtectedOverlay(snapshot), conflict, false);
        // Amounts of allocation rows among all restore records are passed to TryTotal. A row whose
        // Amount cannot be read as money is passed as -1. Only whether TryTotal succeeds matters,
        // and the total itself is discarded.
        if (!FinancialCorrectionSourcePicker.TryTotal(sourceGroups
            .SelectMany(group => group.RestoreRecords)
            .Where(IsAllocation)
            .Select(row => TryMoney(row.Record, "Amount", out var value) ? value : decimal.MinusOne), out _))
            throw new InvalidOperationException("The original monetary amounts exceed supported exact-cent limits. No balance was inferred.");
        // A period id that appears twice fails, because HashSet.Add returns false for the
        // duplicate.
        var periodIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in snapshot.ProtectedPeriods)
        {
            // Each period row must be a FinancialPeriodCloses object with unique property names, a
            // matching id and organization, and not deleted. IsReopened must be the JSON literal
            // false and JournalSchemaVersion must be 5. JournalSha256 must be 64 hex characters
            // and Version positive. Start and end must parse, with end not before start. Any
            // failed condition falls through to the throw.
            if (row.TableName == "FinancialPeriodCloses" && periodIds.Add(row.RecordId)
                && row.Record.ValueKind == JsonValueKind.Object && !HasDuplicatePropertyNames(row.Record)
                && Text(row.Record, "FinancialPeriodCloseId") == row.RecordId
                && Text(row.Record, "OrganizationId") == snapshot.OrganizationId
                && !Deleted(row) && Property(row.Record, "IsReopened").ValueKind == JsonValueKind.False
                && Property(row.Record, "JournalSchemaVersion") is { ValueKind: JsonValueKind.Number } journalVersion
                && journalVersion.TryGetInt32(out var schema) && schema == 5
                && Text(row.Record, "JournalSha256") is { Length: 64 } journal && journal.All(Uri.IsHexDigit)
                && Property(row.Record, "Version") is { ValueKind: JsonValueKind.Number } version
                && version.TryGetInt32(out var closeVersion) && closeVersion > 0
                && DateTime.TryParse(Text(row.Record, "PeriodStart"), out var periodStart)
                && DateTime.TryParse(Text(row.Record, "PeriodEnd"), out var periodEnd)
                && periodEnd >= periodStart)
                continue;
            throw new InvalidOperationException("Protected accounting-period proof is incomplete, reopened, foreign or uses an unsupported journal seal. No lock was changed.");
        }
    }

    /// <summary>
    /// A monetary row matches when Cleared is JSON true and the row is reconciled to the proof's
    /// statement. In the multi-statement scope, some listed source statement must match both the
    /// row's statement id and bank account. Otherwise the row's statement id must equal
    /// SourceStatementId.
    /// </summary>
    private static bool ProtectedMonetaryRowMatches(FinancialProtectedHistoricalSnapshot snapshot, FinancialConflictGroupRecord row)
        => Property(row.Record, "Cleared").ValueKind == JsonValueKind.True
            && (snapshot.RecoveryScope == "MultiStatementBatch"
                ? snapshot.SourceStatements.Any(source => source.SourceStatementId == Text(row.Record, "ReconciledBankStatementCycleId")
                    && source.BankAccountId == Text(row.Record, "BankAccountId"))
                : Text(row.Record, "ReconciledBankStatementCycleId") == snapshot.SourceStatementId);

    /// <summary>
    /// Checks a server acceptance against the saved command and its captured proof before the
    /// command may complete. The returned snapshot must keep every original record unchanged. Batch
    /// scopes must return exactly the expected groups, and single-group requests must return no
    /// batch fields.
    /// </summary>
    private static void ValidateProtectedAccepted(
        FinancialProtectedHistoricalRepairResult result,
        FinancialGroupCommandEntity command,
        FinancialProtectedHistoricalSnapshot proof,
        SyncConflictEntity conflict)
    {
        // The result must name this command, a positive commit time, a 64-hex request hash and the
        // proof's source id, proof hash and scope. Its restored keys must equal the proof's
        // missing keys once both are sorted. For example, missing Income/X and BudgetExpenses/Y
        // pass when returned in either order, while an extra or absent key fails.
        if (!result.Accepted || !result.ProtectedRestoration || result.CommandId != command.CommandId ||
            result.CommittedAtUtc <= 0 ||
            result.RequestHash is not { Length: 64 } requestHash || !requestHash.All(Uri.IsHexDigit) ||
            result.SourceCommandId != proof.SourceCommandId ||
            result.SourceProofHash != proof.SourceProofHash ||
            result.RecoveryScope != proof.RecoveryScope ||
            result.RestoredRecordKeys is null ||
            result.RestoredRecordKeys.Any(row => row is null) ||
            !result.RestoredRecordKeys.Select(row => $"{row.TableName}/{row.RecordId}").Order(StringComparer.Ordinal).SequenceEqual(
                ProtectedGroups(proof).SelectMany(group => group.MissingRecords)
                    .Select(row => $"{row.TableName}/{row.RecordId}").Order(StringComparer.Ordinal)))
        {
            throw new InvalidOperationException("The server did not confirm this exact missing-original protected-history request.");
        }

        // The returned snapshot is validated against the real conflict and must keep the proof's
        // top-level kind and group id.
        ValidateSnapshot(result.Snapshot, conflict, false);
        if (result.Snapshot.Kind != proof.Kind || result.Snapshot.GroupId != proof.GroupId)
        {
            throw new InvalidOperationException("The accepted protected group identity changed.");
        }

        // Accepted and original overlays must have the same keys. Each original record must also
        // equal the accepted record with its key in canonical JSON, so any altered field of a kept
        // or restored row rejects the result. Single throws if the accepted side repeats a key.
        void RequireExactOriginals(FinancialConflictGroupSnapshot accepted, FinancialConflictGroupSnapshot originals)
        {
            if (!accepted.Records.Select(Key).Order(StringComparer.Ordinal)
                .SequenceEqual(originals.Records.Select(Key).Order(StringComparer.Ordinal)) ||
                originals.Records.Any(row => FinancialConflictGroupGateway.ProtectedCanonicalJson(row.Record) !=
                    FinancialConflictGroupGateway.ProtectedCanonicalJson(
                        accepted.Records.Single(item => Key(item) == Key(row)).Record)))
            {
                throw new InvalidOperationException("Protected restoration changed an original record's business values, native version or immutable accounting stamps. Keep the exact source proof; no local records were replaced.");
            }
        }

        RequireExactOriginals(result.Snapshot, ProtectedOverlay(proof));
        // In the multi-statement scope, ValidateProtectedSourceStatements first checks the
        // returned statements against the proof's source hash, statement and fingerprint. The
        // additional ids must then match in order, and the statement lists must be equal in
        // canonical JSON. Other scopes must return neither field.
        if (proof.RecoveryScope == "MultiStatementBatch")
        {
            FinancialConflictGroupGateway.ValidateProtectedSourceStatements(
                proof.SourceCommandId,
                result.AdditionalSourceCommandIds,
                result.SourceStatements,
                proof.SourceRequestHash,
                proof.SourceStatementId,
                proof.SourceFingerprint);
            if (!proof.AdditionalSourceCommandIds.SequenceEqual(result.AdditionalSourceCommandIds, StringComparer.Ordinal) ||
                FinancialConflictGroupGateway.ProtectedCanonicalJson(JsonSerializer.SerializeToElement(proof.SourceStatements)) !=
                    FinancialConflictGroupGateway.ProtectedCanonicalJson(JsonSerializer.SerializeToElement(result.SourceStatements)))
            {
                throw new InvalidOperationException("The accepted recovery changed the exact retained statement sources or their account identities. No device records were replaced.");
            }
        }
        else if (result.AdditionalSourceCommandIds is not null || result.SourceStatements is not null)
        {
            throw new InvalidOperationException("This saved request cannot accept unsolicited additional statement sources.");
        }

        // Batch scopes need exactly one returned group per expected group, with no nulls and no
        // duplicate kind and id. Each group is then validated and compared record by record. The
        // group matching the proof's primary kind and id must also equal result.Snapshot in
        // canonical JSON.
        if (proof.RecoveryScope is "StatementBatch" or "MultiStatementBatch")
        {
                var expectedGroups = ProtectedGroups(proof);
                if (result.RestoredGroups is null || result.RestoredGroups.Count != expectedGroups.Count ||
                    result.RestoredGroups.Any(group => group is null) ||
                    result.RestoredGroups.Select(group => $"{group.Kind}/{group.GroupId}")
                        .Distinct(StringComparer.Ordinal).Count() != expectedGroups.Count)
                {
                    throw new InvalidOperationException(
                        "The server did not confirm every original group in the exact protected statement-batch request.");
                }

                foreach (var group in expectedGroups)
                {
                    var accepted = result.RestoredGroups.SingleOrDefault(row => row.Kind == group.Kind && row.GroupId == group.GroupId)
                                   ?? throw new InvalidOperationException(
                                       "A source-derived protected group is missing from the acceptance.");
                    var groupProof = ProtectedGroupOverlay(proof, group);
                    var first = groupProof.Records[0];
                    ValidateSnapshot(accepted, new SyncConflictEntity
                    {
                        OrganizationId = proof.OrganizationId,
                        TableName = first.TableName,
                        RecordId = first.RecordId
                    }, false);
                    RequireExactOriginals(accepted, groupProof);
                    if (group.Kind == proof.Kind && group.GroupId == proof.GroupId &&
                        FinancialConflictGroupGateway.ProtectedCanonicalJson(JsonSerializer.SerializeToElement(accepted)) !=
                            FinancialConflictGroupGateway.ProtectedCanonicalJson(
                                JsonSerializer.SerializeToElement(result.Snapshot)))
                    {
                        throw new InvalidOperationException("The primary protected acceptance differs from its batch result.");
                    }
                }
        }
        else if (result.RestoredGroups is not null)
        {
            throw new InvalidOperationException("A single-group request cannot accept an unsolicited batch result.");
        }
    }

    /// <summary>This device's side of the restored group: its rows, queue, conflicts and baselines.</summary>
    private static async Task<string> ProtectedLocalFingerprintAsync(CharitySyncDbContext db, SyncConflictEntity conflict,
        FinancialProtectedHistoricalSnapshot snapshot, CancellationToken ct)
        => Fingerprint(await ReadLocalAsync(db, ProtectedOverlay(snapshot), conflict, ct, true, true, false).ConfigureAwait(false));

    /// <summary>
    /// Builds the user-facing review from a snapshot by flattening all groups. Present records are
    /// listed as kept, with their raw JSON given twice, and restore records as added. For example,
    /// two groups with one and two restore rows produce a summary starting "3 absent original
    /// record(s)". Missing statement, hash and fingerprint values become empty strings, and pending
    /// sets the final two flags as opposites.
    /// </summary>
    private static FinancialProtectedHistoricalRepairReview ProtectedReview(SyncConflictEntity conflict, string member,
        FinancialProtectedHistoricalSnapshot snapshot, string sources, string reason, string fingerprint, bool pending)
    {
        var groups = ProtectedGroups(snapshot);
        var restore = groups.SelectMany(group => group.RestoreRecords).ToArray();
        return new FinancialProtectedHistoricalRepairReview(conflict.OrganizationId, member, conflict.SyncConflictId,
            snapshot.Kind, snapshot.GroupId, snapshot.SourceCommandId, sources, reason, fingerprint, ProtectedRepairGuidance,
            $"{restore.Length} absent original record(s) restored from source command {snapshot.SourceCommandId}; " +
            $"{snapshot.ProtectedPeriods.Count} closed period(s) and every existing record, version and stamp stay unchanged.",
            [.. groups.SelectMany(group => group.Records).Select(row => new FinancialHistoricalRepairRecord(row.TableName, row.RecordId, true, row.Record.GetRawText(), row.Record.GetRawText())),
                .. restore.Select(row => new FinancialHistoricalRepairRecord(row.TableName, row.RecordId, false, row.Record.GetRawText()))],
            Total(restore), groups.Sum(group => group.MissingRecords.Count), snapshot.SourceStatementId ?? string.Empty,
            snapshot.SourceRequestHash ?? string.Empty, snapshot.SourceFingerprint ?? string.Empty, snapshot.ProtectedPeriods,
            !pending, pending)
        {
            // The null scope is shown as "Group", which SubmitProtectedHistoricalRepairAsync maps
            // back to null.
            RecoveryScope = snapshot.RecoveryScope ?? "Group",
            Groups = [.. groups.Select(group => new FinancialProtectedHistoricalGroupReview(group.Kind, group.GroupId, group.Records.Count, group.MissingRecords.Count))],
            AdditionalSourceCommandIds = snapshot.AdditionalSourceCommandIds ?? [],
            SourceStatements = snapshot.SourceStatements
        };
    }

    /// <summary>
    /// Matches only uncompleted commands of this member whose conflict id carries
    /// ProtectedRepairPrefix. The row is read without change tracking.
    /// </summary>
    private static Task<FinancialGroupCommandEntity?> ReadProtectedRepairCommandAsync(CharitySyncDbContext db, SyncConflictEntity conflict,
        string member, CancellationToken ct)
        => db.FinancialGroupCommands.AsNoTracking().SingleOrDefaultAsync(row => row.OrganizationId == conflict.OrganizationId
            && row.MemberId == member && row.ConflictId == ProtectedRepairPrefix + conflict.SyncConflictId && row.CompletedUtc == null, ct);

    /// <summary>The saved source proof a protected request was built from (its immutable capture).</summary>
    private static FinancialProtectedHistoricalSnapshot ProtectedCapture(FinancialGroupCommandEntity command)
    {
        // The capture is the commandEvidence JSON saved in LocalFingerprint. Only its raw
        // proofJson is decoded, so confirmation relies on the authenticated packet rather than on
        // the typed snapshot stored beside it.
        using var capture = JsonDocument.Parse(command.LocalFingerprint);
        return Text(capture.RootElement, "proofJson") is { } proof
            ? FinancialConflictGroupGateway.DecodeProtectedProof(proof)
            : throw new InvalidOperationException("The immutable protected-history capture is missing its source proof. Keep the exact saved request.");
    }

    /// <summary>The saved request rebuilt as a review, for confirming that exact request only.</summary>
    private static FinancialProtectedHistoricalRepairReview PendingProtectedRepairReview(SyncConflictEntity conflict, FinancialGroupCommandEntity command)
    {
        // The saved payload must still name this command, organization, group kind and id, and the
        // conflict's table and record. The decoded capture must agree on kind and group. Sources
        // and reason are recovered from the payload, and the fingerprint is a hash of payload plus
        // capture.
        using var request = FinancialConflictGroupGateway.ReadProtectedRepairPayload(command.PayloadJson);
        var root = request.RootElement;
        var snapshot = ProtectedCapture(command);
        if (Text(root, "commandId") != command.CommandId || Text(root, "organizationId") != command.OrganizationId
            || Text(root, "expectedGroupKind") != command.Kind || Text(root, "expectedGroupId") != command.GroupId
            || Text(root, "tableName") != conflict.TableName || Text(root, "recordId") != conflict.RecordId
            || snapshot.Kind != command.Kind || snapshot.GroupId != command.GroupId)
            throw new InvalidOperationException("The saved protected-history request identity is inconsistent. Keep its original evidence; nothing was sent.");
        return ProtectedReview(conflict, command.MemberId, snapshot, Text(root, "sourceReferences") ?? string.Empty,
            Text(root, "reason") ?? string.Empty, HashHistorical(command.PayloadJson + command.LocalFingerprint), true) with
        {
            CommandId = command.CommandId,
            ExactSavedPayload = command.PayloadJson,
            Snapshot = snapshot
        };
    }

    /// <summary>
    /// Sends (or, with a stored answer, replays) the exact saved request, checks the server
    /// restored exactly the proven originals, and completes the command with its audit.
    /// </summary>
    private async Task ConfirmProtectedRepairCommandAsync(FinancialGroupCommandEntity command, string conflictId, CancellationToken ct)
    {
        EnsureSameMember(command.MemberId);
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The row is reread by id, member and organization and must still be uncompleted.
        // SingleAsync throws once it is completed, so a finished command cannot be sent again.
        var saved = await db.FinancialGroupCommands.SingleAsync(row => row.CommandId == command.CommandId
            && row.MemberId == command.MemberId && row.OrganizationId == command.OrganizationId && row.CompletedUtc == null, ct).ConfigureAwait(false);
        // Payload and prefixed conflict id must equal the caller's copy, so the request sent is
        // exactly the one that was committed.
        if (saved.PayloadJson != command.PayloadJson || saved.ConflictId != ProtectedRepairPrefix + conflictId)
            throw new InvalidOperationException("The original protected-history request changed. Nothing was sent.");
        await EnsureReviewEditorAsync(db, saved.MemberId, saved.OrganizationId, ct).ConfigureAwait(false);
        var conflict = await RequireConflictAsync(db, conflictId, ct).ConfigureAwait(false);
        // The proof used below comes from the saved capture, not from any fresh server read.
        var proof = ProtectedCapture(saved);
        db.SuppressAuditInfo = true;
        FinancialProtectedHistoricalRepairResult result;
        // With no stored server response, the payload is sent now. A stored response is replayed
        // instead of sending again.
        if (saved.ServerResponseJson is null)
        {
            try
            {
                result = await gateway.SubmitProtectedHistoricalRepairAsync(saved.PayloadJson, ct).ConfigureAwait(false);
            }
            catch (FinancialGroupCommandRejectedException rejection) when (IsConfirmedRejection(saved, rejection.ServerResponseJson))
            {
                await FinancialGroupCommandStore.RecordResponseAsync(db, saved, rejection.ServerResponseJson, ct).ConfigureAwait(false);
                var explanation = FinancialConflictGroupGateway.HistoricalRepairFailureMessage(rejection.ServerResponseJson)
                    + " The server proved this exact restoration was not committed. Original queues and conflicts remain unresolved.";
                await CompleteRejectedAsync(db, saved, explanation, ct).ConfigureAwait(false);
                throw new FinancialGroupCommandRejectedException(explanation, rejection.ServerResponseJson);
            }
            // Validation runs before the response is recorded. A result that fails validation is
            // not stored, and the command stays open.
            ValidateProtectedAccepted(result, saved, proof, conflict);
            await FinancialGroupCommandStore.RecordResponseAsync(db, saved, JsonSerializer.Serialize(result), ct).ConfigureAwait(false);
        }
        else
        {
            // On the replay path, a stored rejection completes the command as rejected. A stored
            // acceptance is deserialized and validated again against the current conflict.
            if (IsConfirmedRejection(saved, saved.ServerResponseJson))
            {
                await CompleteRejectedAsync(db, saved, "The exact protected-history restoration was not committed; original evidence remains unresolved.", ct).ConfigureAwait(false);
                throw new FinancialGroupCommandRejectedException("The server proved this saved restoration was not committed. Preview again before any new restoration.", saved.ServerResponseJson);
            }
            result = JsonSerializer.Deserialize<FinancialProtectedHistoricalRepairResult>(saved.ServerResponseJson, JsonOptions)
                ?? throw new InvalidOperationException("The saved protected-history result is unreadable. Its exact request remains retained.");
            ValidateProtectedAccepted(result, saved, proof, conflict);
        }
        // The history entry keeps the command id, the exact payload and the validated result, and
        // is marked not restorable.
        db.ChangeHistory.Add(new ChangeHistoryEntity
        {
            OrganizationId = saved.OrganizationId,
            EntityType = "FinancialProtectedHistoricalRepair",
            EntityId = saved.GroupId,
            Action = "ProtectedHistoricalRecordsRestored",
            IsRestorable = false,
            ChangedByMemberId = saved.MemberId,
            Summary = "Confirmed restoration of absent protected originals from their accepted source. Device records, queues, conflicts and closed periods remain unchanged; separate whole-transaction review is required.",
            AfterJson = JsonSerializer.Serialize(new { commandId = saved.CommandId, requestPayload = saved.PayloadJson, result }),
            ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
        // Completing the command and adding the history entry are saved together by one
        // SaveChangesAsync call.
        FinancialGroupCommandStore.Complete(saved);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }
}
