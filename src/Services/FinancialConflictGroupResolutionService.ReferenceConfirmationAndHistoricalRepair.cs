/*
 * Sends, replays and records two kinds of saved financial commands: archived-reference
 * restorations and historical source repairs. A reference command is sent once, or its stored
 * server response is reused. The answer is checked against the pending review and against a fresh
 * server read. An audit row is then written and the command is completed in one transaction. A
 * historical repair is previewed, rebuilt and fingerprint-checked at submit time, then saved
 * inside a transaction before it is sent. A later confirm call reloads the member's pending
 * command and confirms it only when its id and exact payload still match.
 */
using System.Text;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    /// <summary>
    /// Confirms a saved archived-reference command end to end. When no server response is stored,
    /// the payload is submitted and the answer recorded. When one is stored, it is reused, so a
    /// retry after an interruption does not send the request a second time. A stored or fresh
    /// rejection that the server proves completes the command and throws. An acceptance must pass
    /// ValidateReferenceAcceptance and a fresh server read before the audit row and completion are
    /// saved.
    /// </summary>
    private async Task ConfirmReferenceCommandAsync(
        FinancialGroupCommandEntity original,
        string conflictId,
        CancellationToken cancellationToken)
    {
        await using CharitySyncDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // The same check runs again before each later stage that writes, so the flow stops early
        // if it fails between awaits.
        await EnsureReviewEditorAsync(db, original.MemberId, original.OrganizationId, cancellationToken)
            .ConfigureAwait(false);
        // SingleAsync throws if the command was completed or is otherwise no longer an incomplete
        // row for this member and organization.
        FinancialGroupCommandEntity command = await db.FinancialGroupCommands.SingleAsync(
            row => row.CommandId == original.CommandId &&
                   row.MemberId == original.MemberId &&
                   row.OrganizationId == original.OrganizationId &&
                   row.CompletedUtc == null, cancellationToken).ConfigureAwait(false);
        SyncConflictEntity conflict = await RequireConflictAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
        // The review's ProposedReferences drive both acceptance validation and the fresh server
        // read below.
        FinancialHistoricalReferenceReview review = PendingReferenceReview(conflict, command);
        // The payload must match the caller's copy exactly. A mismatch throws before anything is
        // sent or stored.
        if (command.PayloadJson != original.PayloadJson)
        {
            throw new InvalidOperationException("The exact reference request changed. Nothing was sent.");
        }
        db.SuppressAuditInfo = true;
        FinancialHistoricalReferenceResult result;
        // No stored response means the request has no recorded answer yet, so it is submitted now.
        if (command.ServerResponseJson is null)
        {
            try
            {
                result = await gateway.SubmitHistoricalReferencesAsync(command.PayloadJson, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (FinancialGroupCommandRejectedException rejected) when (
                IsConfirmedRejection(command, rejected.ServerResponseJson))
            {
                await EnsureReviewEditorAsync(db, command.MemberId, command.OrganizationId, cancellationToken)
                    .ConfigureAwait(false);
                await FinancialGroupCommandStore.RecordResponseAsync(
                    db, command, rejected.ServerResponseJson, cancellationToken).ConfigureAwait(false);
                await CompleteRejectedAsync(db, command,
                    "The exact archived-reference request was not committed. Financial records and original evidence remain unchanged.",
                    cancellationToken).ConfigureAwait(false);
                // Rethrows the original rejection after the command has been completed as
                // rejected.
                throw;
            }
            // A result that fails validation throws here, before it is recorded. The saved request
            // therefore stays without a response.
            ValidateReferenceAcceptance(result, command, review);
            await EnsureReviewEditorAsync(db, command.MemberId, command.OrganizationId, cancellationToken)
                .ConfigureAwait(false);
            await FinancialGroupCommandStore.RecordResponseAsync(
                db, command, JsonSerializer.Serialize(result), cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // A stored response that proves rejection completes the command instead of resending.
            // A new exception then carries that stored response.
            if (IsConfirmedRejection(command, command.ServerResponseJson))
            {
                await CompleteRejectedAsync(db, command,
                    "The saved archived-reference request was not committed; original evidence remains unchanged.",
                    cancellationToken).ConfigureAwait(false);
                throw new FinancialGroupCommandRejectedException(
                    "The server proved this exact archived-reference request was not committed. Preview again before a new choice.",
                    command.ServerResponseJson);
            }
            // A stored acceptance is deserialized and validated exactly as a fresh one would be.
            result = JsonSerializer.Deserialize<FinancialHistoricalReferenceResult>(
                command.ServerResponseJson, JsonOptions)
                ?? throw new InvalidOperationException("The retained reference result is unreadable.");
            ValidateReferenceAcceptance(result, command, review);
        }
        // Reads the server's current state for the conflict's record, the group and every proposed
        // reference key, independently of the submit result.
        FinancialHistoricalReferenceSnapshot fresh = await gateway.GetHistoricalReferencesAsync(
            command.OrganizationId, conflict.TableName, conflict.RecordId, command.Kind, command.GroupId,
            review.ProposedReferences.Select(row => new FinancialHistoricalRepairKey(row.TableName, row.RecordId)).ToArray(),
            cancellationToken).ConfigureAwait(false);
        ValidateReferenceSource(fresh, conflict, command.Kind, command.GroupId, review.ProposedReferences);
        // Each restored reference must still be current: deleted, reference-only and with the same
        // canonical labels. Otherwise this throws before the transaction, leaving the command
        // incomplete with its recorded response.
        foreach (FinancialConflictGroupRecord row in result.Snapshot.RestoredReferences)
        {
            if (!fresh.ReferenceRecords.Any(current => Key(current) == Key(row) &&
                    Property(current.Record, "IsDeleted").ValueKind == JsonValueKind.True &&
                    Property(current.Record, "HistoricalReferenceOnly").ValueKind == JsonValueKind.True &&
                    CanonicalReferenceLabels(current) == CanonicalReferenceLabels(row)))
            {
                throw new InvalidOperationException(
                    "The accepted archived labels are no longer current. Keep the exact accepted evidence for administrator review.");
            }
        }
        await EnsureReviewEditorAsync(db, command.MemberId, command.OrganizationId, cancellationToken)
            .ConfigureAwait(false);
        // The audit row and the completion are saved together or not at all.
        IDbContextTransaction? transaction = await db.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // Drops entities tracked so far, so the command is re-read from the database inside
            // the transaction.
            db.ChangeTracker.Clear();
            command = await db.FinancialGroupCommands.SingleAsync(
                row => row.CommandId == original.CommandId && row.MemberId == original.MemberId &&
                       row.OrganizationId == original.OrganizationId && row.CompletedUtc == null,
                cancellationToken).ConfigureAwait(false);
            // By this point the response must have been recorded, either earlier or by the submit
            // branch above. The payload must also still be unchanged.
            if (command.PayloadJson != original.PayloadJson || command.ServerResponseJson is null)
            {
                throw new InvalidOperationException("The retained reference acceptance proof changed.");
            }
            await EnsureReviewEditorAsync(db, command.MemberId, command.OrganizationId, cancellationToken)
                .ConfigureAwait(false);
            string auditSummary = JsonSerializer.Serialize(new
            {
                commandId = command.CommandId,
                command.PayloadJson,
                command.LocalFingerprint,
                server = result,
                fresh,
                exactAcceptedEvidence = true,
                confirmationOnly = true,
                monetaryStateChanged = false
            });
            // The UTF-8 bound is 4 × 1024 × 1024 = 4,194,304 bytes. A larger audit throws before
            // the row is added, and the uncommitted transaction is disposed, so the command stays
            // incomplete.
            if (Encoding.UTF8.GetByteCount(auditSummary) > 4 * 1024 * 1024)
            {
                throw new InvalidOperationException(
                    "The complete archived-reference audit exceeds its safe bound. Preserve the accepted request.");
            }
            db.ChangeHistory.Add(new ChangeHistoryEntity
            {
                OrganizationId = command.OrganizationId,
                EntityType = "HistoricalReferenceRestoration",
                EntityId = command.GroupId,
                Action = "HistoricalArchivedReferencesRestored",
                IsRestorable = false,
                ChangedByMemberId = command.MemberId,
                ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Summary =
                    "Confirmed archived original-ID label restoration only; no monetary source, device draft, reconciliation, approval, statement, period lock or frozen original was changed.",
                AfterJson = auditSummary
            });
            // Completion is saved by the same SaveChangesAsync as the audit row, then committed.
            FinancialGroupCommandStore.Complete(command);
            EnsureSameMember(command.MemberId);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Disposing a transaction that was never committed rolls it back in EF Core.
            if (transaction is not null) await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Checks the proof header first. The result must be accepted, carry the same CommandId, have a
    /// RequestHash of exactly 64 hex characters, show a positive commit time, and include a
    /// restoration snapshot. For example, a 64-character hash containing "g" fails Uri.IsHexDigit
    /// and throws.
    /// </summary>
    private static void ValidateReferenceAcceptance(
        FinancialHistoricalReferenceResult result, FinancialGroupCommandEntity command,
        FinancialHistoricalReferenceReview review)
    {
        if (!result.Accepted || result.CommandId != command.CommandId || result.RequestHash is not { Length: 64 } ||
            !result.RequestHash.All(Uri.IsHexDigit) || result.CommittedAtUtc <= 0 ||
            result.Snapshot is null || !result.Snapshot.ReferenceRestoration || result.Snapshot.RestoredReferences is null)
        {
            throw new InvalidOperationException("No exact archived-reference acceptance proof was returned. Keep the saved request.");
        }
        using JsonDocument request = JsonDocument.Parse(command.PayloadJson);
        // A temporary conflict built from the request's own tableName and recordId lets the source
        // check compare against what was actually sent.
        ValidateReferenceSource(result.Snapshot, new SyncConflictEntity
        {
            OrganizationId = command.OrganizationId,
            TableName = Text(request.RootElement, "tableName"),
            RecordId = Text(request.RootElement, "recordId")
        }, command.Kind, command.GroupId, review.ProposedReferences);
        // The restored count must equal the proposed count, and no references may be missing. The
        // snapshot's records must equal the request's records. The missing-record set must match
        // the review's, compared after ordinal sorting by "table/id". For example, two proposed
        // references with one restored throws.
        if (result.Snapshot.RestoredReferences.Count != review.ProposedReferences.Count ||
            result.Snapshot.MissingReferences.Count != 0 ||
            !SameReferenceWireRecords(Property(request.RootElement, "records"), result.Snapshot.Records) ||
            !result.Snapshot.MissingRecords.OrderBy(row => row.TableName + "/" + row.RecordId, StringComparer.Ordinal)
                .SequenceEqual(review.Snapshot.MissingRecords.OrderBy(row =>
                    row.TableName + "/" + row.RecordId, StringComparer.Ordinal)))
        {
            throw new InvalidOperationException(
                "Reference acceptance changed the financial source/membership or omitted an original target. No device source was applied; keep the exact request.");
        }
        // Every restored key must match one proposed key and may appear only once. Together with
        // the equal counts above, restored and proposed cover the same keys.
        HashSet<string> restored = new(StringComparer.Ordinal);
        foreach (FinancialConflictGroupRecord exact in result.Snapshot.RestoredReferences)
        {
            FinancialConflictGroupRecord? proposed = review.ProposedReferences
                .SingleOrDefault(row => Key(row) == Key(exact));
            // Each restored row must be deleted and reference-only, with Version exactly 1 as a
            // number. Its labels must equal the proposed ones. It may carry no field other than
            // its table's label fields, Metadata fields and the two flags.
            if (proposed is null || !restored.Add(Key(exact)) ||
                Property(exact.Record, "IsDeleted").ValueKind != JsonValueKind.True ||
                Property(exact.Record, "HistoricalReferenceOnly").ValueKind != JsonValueKind.True ||
                Property(exact.Record, "Version") is not { ValueKind: JsonValueKind.Number } exactVersion ||
                !exactVersion.TryGetInt32(out int exactServerVersion) || exactServerVersion != 1 ||
                CanonicalReferenceLabels(exact) != CanonicalReferenceLabels(proposed) ||
                exact.Record.EnumerateObject().Any(field =>
                    !ReferenceLabelFields[exact.TableName].Contains(field.Name, StringComparer.Ordinal) &&
                    !Metadata.Contains(field.Name) &&
                    field.Name is not ("IsDeleted" or "HistoricalReferenceOnly")))
            {
                throw new InvalidOperationException(
                    "The accepted historical reference is not the exact archived, reference-only original label. No local row was imported or activated.");
            }
            // The same record must also appear with identical canonical JSON among the snapshot's
            // current reference records.
            if (!result.Snapshot.ReferenceRecords.Any(current => Key(current) == Key(exact) &&
                CanonicalJson(current.Record) == CanonicalJson(exact.Record)))
            {
                throw new InvalidOperationException(
                    "The accepted reference result and current observation disagree. Keep the exact request.");
            }
        }
    }

    /// <summary>
    /// Compares the request's wire "records" array with expected rows. Counts must match,
    /// "tableName/recordId" keys must be distinct, and each entry must match an expected row by key
    /// and canonical JSON. For example, two entries both keyed "T/1" against two expected rows give
    /// one distinct key, so the result is false.
    /// </summary>
    private static bool SameReferenceWireRecords(
        JsonElement values, IReadOnlyList<FinancialConflictGroupRecord> expected)
    {
        if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != expected.Count ||
            values.EnumerateArray().Select(value =>
                Text(value, "tableName") + "/" + Text(value, "recordId"))
                .Distinct(StringComparer.Ordinal).Count() != expected.Count)
        {
            return false;
        }
        return values.EnumerateArray().All(value => expected.Any(row =>
            Key(row) == Text(value, "tableName") + "/" + Text(value, "recordId") &&
            CanonicalJson(row.Record) == CanonicalJson(Property(value, "record"))));
    }

    /// <summary>
    /// Keeps only the table's label fields that are present and not null, then canonicalizes them.
    /// As a result, a label that is absent and one that is null compare equal.
    /// </summary>
    private static string CanonicalReferenceLabels(FinancialConflictGroupRecord row) =>
        CanonicalJson(JsonSerializer.SerializeToElement(
            ReferenceLabelFields[row.TableName]
                .Where(field => Property(row.Record, field).ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
                .ToDictionary(field => field, field => Property(row.Record, field))));

    /// <summary>
    /// Builds bounded, human-readable protection text: counts of retained, missing and cleared
    /// records, then each listed field's distinct non-blank values in ordinal order.
    /// </summary>
    private static string ReferenceProtectionSummary(FinancialHistoricalReferenceSnapshot snapshot)
    {
        StringBuilder sb = new(ReferenceProtection);
        sb.Append(
            $" Current canonical source: {snapshot.Kind}/{snapshot.GroupId}; {snapshot.Records.Count} retained record(s), " +
            $"{snapshot.MissingRecords.Count} identified missing monetary/link record(s). " +
            "A zero missing-ID count does not prove all historical monetary membership is known. ");
        sb.Append($"{snapshot.Records.Count(row => Property(row.Record, "Cleared").ValueKind == JsonValueKind.True)} " +
            "source record(s) are marked cleared. ");
        foreach ((string field, string label) in new[]
        {
            ("BankAccountId", "Accounts"), ("DepositBatchId", "Deposit links"),
            ("ReconciledBankStatementCycleId", "Reconciled statement links"),
            ("ApprovalStatus", "Payment approval states"), ("DonationDate", "Receipt dates"),
            ("DateOccurred", "Expense dates"), ("TransactionDate", "Payment dates")
        })
        {
            // Null and blank values are dropped, duplicates removed and the rest sorted ordinally.
            // Each value longer than 160 characters is cut to 160 followed by an ellipsis.
            string[] values = snapshot.Records.Select(row => Text(row.Record, field))
                .OfType<string>().Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal).ToArray();
            if (values.Length > 0)
            {
                sb.Append(label).Append(": ")
                    .Append(string.Join(", ", values.Select(value =>
                        value.Length > 160 ? value[..160] + "…" : value)))
                    .Append(". ");
            }
            // The length is checked after each field. Past 7,200 characters the text is cut to
            // exactly 7,200, a note is added and the loop stops. The cut may fall mid-value, and
            // the note and closing sentence can take the final text above 7,200.
            if (sb.Length > 7_200)
            {
                sb.Length = 7_200;
                sb.Append("… Additional source links remain available in the exact saved evidence. ");
                break;
            }
        }
        sb.Append(
            "Closed-period status is not independently established by this bounded reference read; use Account information " +
            "to verify the original periods and required authorized reopening/correction.");
        return sb.ToString();
    }
    /// <summary>
    /// Returns the review of this member's pending repair for the conflict when one exists.
    /// Otherwise it builds a new review from the proposal. The editor check runs with an empty
    /// organization before the conflict is loaded, then again with the conflict's organization.
    /// </summary>
    public Task<FinancialHistoricalRepairReview> PreviewHistoricalRepairAsync(
        string conflictId, string completeProposalJson, string? sourceReferences, string reason,
        CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            string member = RequireMember();
            await using CharitySyncDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            await EnsureReviewEditorAsync(db, member, string.Empty, cancellationToken).ConfigureAwait(false);
            await RequireEvidenceSizeAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
            SyncConflictEntity conflict = await RequireConflictAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
            await EnsureReviewEditorAsync(db, member, conflict.OrganizationId, cancellationToken).ConfigureAwait(false);
            FinancialGroupCommandEntity? pending = await ReadOwnHistoricalRepairAsync(db, conflict, member, cancellationToken)
                .ConfigureAwait(false);
            if (pending is not null)
            {
                await EnsureReviewEditorAsync(db, member, conflict.OrganizationId, cancellationToken).ConfigureAwait(false);
                return PendingHistoricalRepairReview(db, conflict, pending);
            }
            return await BuildHistoricalRepairReviewAsync(
                db, conflict, member, completeProposalJson, sourceReferences, reason, cancellationToken)
                .ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>
    /// Requires a submittable preview, then rebuilds the review and requires the same
    /// ReviewFingerprint. Inside a transaction it checks that no repair is pending, re-reads local
    /// evidence and requires the same local fingerprint, and checks eligibility. It then stores the
    /// command. The command is committed before it is sent.
    /// </summary>
    public Task SubmitHistoricalRepairAsync(
        FinancialHistoricalRepairReview review, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            ArgumentNullException.ThrowIfNull(review);
            if (!review.CanSubmit || review.HasPendingCommand || review.RawSnapshot is null ||
                review.Proposal is null || review.LocalFingerprint is null)
            {
                throw new InvalidOperationException(
                    "Preview an eligible complete source-backed repair before submitting. No request was sent.");
            }
            EnsureSameMember(review.MemberId);
            await using CharitySyncDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            await EnsureReviewEditorAsync(db, review.MemberId, string.Empty, cancellationToken).ConfigureAwait(false);
            await RequireEvidenceSizeAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
            SyncConflictEntity conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken)
                .ConfigureAwait(false);
            if (conflict.OrganizationId != review.OrganizationId)
            {
                throw new InvalidOperationException("The selected repair organization changed. Preview again.");
            }
            await EnsureReviewEditorAsync(db, review.MemberId, review.OrganizationId, cancellationToken)
                .ConfigureAwait(false);
            FinancialHistoricalRepairReview checkedReview = await BuildHistoricalRepairReviewAsync(
                db, conflict, review.MemberId, review.CompleteProposalJson, review.SourceReferences,
                review.Reason, cancellationToken).ConfigureAwait(false);
            if (checkedReview.ReviewFingerprint != review.ReviewFingerprint)
            {
                throw new InvalidOperationException(
                    "The current server records or device evidence changed after preview. No request was sent; preview the source repair again.");
            }
            FinancialConflictGroupSnapshot proposal = checkedReview.Proposal!;
            FinancialHistoricalRawSnapshot raw = checkedReview.RawSnapshot!;
            IDbContextTransaction? transaction = await db.Database.BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
            FinancialGroupCommandEntity command;
            try
            {
                // Clearing tracked entities makes the checks below read current database rows
                // within the transaction.
                db.ChangeTracker.Clear();
                conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
                await EnsureReviewEditorAsync(db, review.MemberId, review.OrganizationId, cancellationToken)
                    .ConfigureAwait(false);
                await RequireNoHistoricalRepairPendingAsync(db, review.OrganizationId, cancellationToken)
                    .ConfigureAwait(false);
                await PreflightHistoricalLocalEvidenceAsync(db, review.OrganizationId, cancellationToken)
                    .ConfigureAwait(false);
                LocalState current = await ReadLocalAsync(db, proposal, conflict, cancellationToken, true, true, true)
                    .ConfigureAwait(false);
                if (Fingerprint(current) != checkedReview.LocalFingerprint)
                {
                    throw new InvalidOperationException(
                        "The device evidence changed while obtaining server proof. No request was sent; preview again.");
                }
                await ValidateHistoricalRepairEligibilityAsync(db, current, proposal, raw, cancellationToken)
                    .ConfigureAwait(false);
                // The payload is the exact request that is stored and later sent. Its
                // expectedFingerprint and expectedVersions come from the raw server snapshot used
                // at preview.
                string commandId = UlidGenerator.NewUlid();
                string payload = JsonSerializer.Serialize(new
                {
                    commandId,
                    organizationId = review.OrganizationId,
                    tableName = conflict.TableName,
                    recordId = conflict.RecordId,
                    operation = "RepairHistorical",
                    schemaVersion = 3,
                    groupKind = proposal.Kind,
                    groupId = proposal.GroupId,
                    expectedFingerprint = raw.Fingerprint,
                    records = proposal.Records.Select(row => new
                    {
                        tableName = row.TableName,
                        recordId = row.RecordId,
                        record = row.Record
                    }),
                    expectedVersions = proposal.Records.Select(row =>
                    {
                        // A proposal row with no matching raw server row gets expected version 0.
                        FinancialConflictGroupRecord? source = raw.Records.FirstOrDefault(item => Key(item) == Key(row));
                        return new
                        {
                            tableName = row.TableName,
                            recordId = row.RecordId,
                            version = source is not null ? Property(source.Record, "Version").GetInt32() : 0
                        };
                    }),
                    sourceReferences = review.SourceReferences,
                    reason = review.Reason,
                    clientOperationIndex = 3,
                    clientVersion = FirebaseSyncContract.CurrentClientVersion,
                    clientSurface = "AdminDataExplorerView"
                });
                // Captures the local fingerprint, raw snapshot and proposal for later
                // confirmation. The UTF-8 bound is 2 × 1024 × 1024 = 2,097,152 bytes. A larger
                // capture throws before the command is created, so nothing is stored or sent.
                string local = JsonSerializer.Serialize(new
                {
                    FormatVersion = 1,
                    LocalEvidenceFingerprint = checkedReview.LocalFingerprint,
                    RawSnapshot = raw,
                    CompleteProposalJson = review.CompleteProposalJson
                });
                if (Encoding.UTF8.GetByteCount(local) > 2 * 1024 * 1024)
                {
                    throw new InvalidOperationException(
                        "The exact repair capture exceeds its safe bound. No request was sent.");
                }
                db.SuppressAuditInfo = true;
                // The stored ConflictId has HistoricalRepairPrefix in front of the conflict id.
                command = await FinancialGroupCommandStore.CreateAsync(db, new FinancialGroupCommandEntity
                {
                    CommandId = commandId,
                    OrganizationId = review.OrganizationId,
                    MemberId = review.MemberId,
                    ConflictId = HistoricalRepairPrefix + review.ConflictId,
                    Kind = proposal.Kind,
                    GroupId = proposal.GroupId,
                    PayloadJson = payload,
                    LocalFingerprint = local
                }, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (transaction is not null) await transaction.DisposeAsync();
            }
            // This runs after the commit, so a failure while sending leaves the command already
            // saved.
            await ConfirmHistoricalRepairCommandAsync(command, review.ConflictId, cancellationToken)
                .ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>
    /// Confirms a repair already saved for this member. The saved command must still be pending,
    /// and its CommandId and exact payload must match the review. The send goes through the same
    /// confirmation path that submit uses.
    /// </summary>
    public Task ConfirmHistoricalRepairAsync(
        FinancialHistoricalRepairReview review, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            ArgumentNullException.ThrowIfNull(review);
            EnsureSameMember(review.MemberId);
            if (!review.HasPendingCommand || review.CommandId is null || review.ExactSavedPayload is null)
            {
                throw new InvalidOperationException(
                    "Load the saved historical repair before confirming its exact original request.");
            }
            await using CharitySyncDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            await EnsureReviewEditorAsync(db, review.MemberId, string.Empty, cancellationToken).ConfigureAwait(false);
            SyncConflictEntity conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken)
                .ConfigureAwait(false);
            if (conflict.OrganizationId != review.OrganizationId)
            {
                throw new InvalidOperationException("The selected repair organization changed.");
            }
            await EnsureReviewEditorAsync(db, review.MemberId, review.OrganizationId, cancellationToken)
                .ConfigureAwait(false);
            FinancialGroupCommandEntity command = await ReadOwnHistoricalRepairAsync(db, conflict, review.MemberId, cancellationToken)
                .ConfigureAwait(false) ?? throw new InvalidOperationException(
                    "The saved historical repair is no longer pending. Refresh its evidence.");
            if (command.CommandId != review.CommandId || command.PayloadJson != review.ExactSavedPayload)
            {
                throw new InvalidOperationException(
                    "The immutable saved repair identity changed. No newer proposal was submitted.");
            }
            // The review built here is discarded. The call runs only for whatever checks it
            // performs on the saved command.
            PendingHistoricalRepairReview(db, conflict, command);
            await ConfirmHistoricalRepairCommandAsync(command, review.ConflictId, cancellationToken)
                .ConfigureAwait(false);
        }, cancellationToken);
}
