/*
 * Resolves a sync conflict by reviewing and then accepting a whole receipt or payment group rather
 * than merging single fields. ReviewAsync loads the unresolved conflict and first looks for an
 * unfinished saved command by the same member that it must surface instead. Otherwise it fetches
 * the server's group snapshot, validates it, reads the matching local rows and returns a review
 * carrying a fingerprint of those rows and an eligibility flag. AcceptServerAsync takes that
 * review back and takes one of three paths: reapply a command that already completed, replay a
 * still-pending command verbatim, or build, send and verify a new replacement command. In each
 * path ApplyCurrentServerSnapshot then writes the reviewed snapshot into the local context. The
 * local fingerprint links review, command and recovery, and the signed-in member is re-checked
 * after awaits so that an account switch mid-operation aborts.
 */
using System.Globalization;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>Handles only whole-transaction conflicts.</summary>
public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    /// <summary>
    /// The steps run in a fixed order inside syncCoordinator.ExecuteAsync. An
    /// InvalidOperationException from local-choice validation does not escape; it only marks the
    /// review ineligible. Failures in any other step propagate.
    /// </summary>
    public Task<FinancialConflictGroupReview> ReviewAsync(string conflictId, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            // The member id is captured once here and later compared with the current sign-in by
            // EnsureSameMember, so a switched account stops the review.
            var memberId = RequireMember();
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var conflict = await RequireConflictAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
            // Only the conflicted row is known at this point. Once the group's local rows are
            // read, a second guard covers every one of them.
            await FinancialPendingPostingGuard.RequireNoPendingAsync(
                db,
                conflict.OrganizationId,
                new[] { (conflict.TableName, conflict.RecordId) },
                cancellationToken).ConfigureAwait(false);
            // A saved unfinished command that touches this conflict takes priority over any fresh
            // server comparison. The returned review is built from that command's payload alone.
            var recovery = await PendingRecoveryReviewAsync(db, conflict, memberId, cancellationToken).ConfigureAwait(false);
            if (recovery is not null)
            {
                EnsureSameMember(memberId);
                return recovery;
            }
            // The seed supplies the table and record used to fetch the group. Its LocalOnly flag
            // lets ValidateSnapshot accept a group that does not contain the conflicted row.
            var seed = await PrepareAsync(conflict, db, cancellationToken).ConfigureAwait(false);
            var snapshot = await gateway.GetAsync(
                conflict.OrganizationId,
                seed.TableName,
                seed.RecordId,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            ValidateSnapshot(snapshot, conflict, seed.LocalOnly);
            // Review reads local rows with both link options off, while AcceptServerAsync passes
            // true for both. Both require all allocations.
            var local = await ReadLocalAsync(db, snapshot, conflict, cancellationToken, allowLinks: false, allowReplacementLink: false, requireAllAllocations: true).ConfigureAwait(false);
            await FinancialPendingPostingGuard.RequireNoPendingAsync(
                db,
                snapshot.OrganizationId,
                local.Records.Select(row => (row.TableName, row.RecordId)),
                cancellationToken).ConfigureAwait(false);
            // Several awaits have passed since the member was captured, so the sign-in is checked
            // again before building the result.
            EnsureSameMember(memberId);
            var comparisons = CompareGroup(local, snapshot);
            // The lookup matches organization, member, kind and group. When a pending command
            // exists, local-choice validation is skipped and eligible stays true, because the
            // saved command is what would be sent.
            var pending = await FinancialGroupCommandStore.GetPendingAsync(db, snapshot.OrganizationId, memberId, snapshot.Kind, snapshot.GroupId, cancellationToken).ConfigureAwait(false);
            var guidance = "Replace the entire unposted transaction with the reviewed local version. This is not a field merge.";
            var eligible = true;
            if (pending is not null)
            {
                guidance = "Confirm the previously saved request first. Its original command ID and exact allocations will be reused; newer local edits will not be sent automatically.";
            }
            else
            {
                // Only InvalidOperationException is caught here. Its message becomes the user
                // guidance and eligible becomes false, so the review can still be shown.
                try
                {
                    await ValidateLocalChoiceAsync(
                        db,
                        local,
                        snapshot,
                        conflict,
                        cancellationToken
                    ).ConfigureAwait(false);
                }
                catch (InvalidOperationException validationException)
                {
                    eligible = false;
                    guidance = validationException.Message;
                }
            }
            // Fingerprint(local) is stored on the review, and AcceptServerAsync recomputes it to
            // detect local edits made after review. The final argument records whether a pending
            // command exists.
            return new FinancialConflictGroupReview(
                conflictId,
                memberId,
                Fingerprint(local),
                snapshot,
                Total(local.Records),
                AllocationCount(local.Records),
                Describe(db, local.Records, snapshot.Records, comparisons),
                comparisons,
                eligible,
                guidance,
                pending is not null)
            {
                MembershipGuidance = DescribeMembership(
                    local.Records,
                    snapshot.Records),
                UsesLocalOnlyConflictSeed = seed.LocalOnly
            };
        }, cancellationToken);

    /// <summary>
    /// Returns null when no unfinished command applies and a recovery review when exactly one
    /// command matches. It throws for any command that blocks the choice, for unreadable or
    /// inconsistent payloads, and for a second match.
    /// </summary>
    static async Task<FinancialConflictGroupReview?> PendingRecoveryReviewAsync(
        CharitySyncDbContext db,
        SyncConflictEntity conflict,
        string memberId,
        CancellationToken ct)
    {
        // Fetching at most 101 rows is enough to detect an excess without loading all of them.
        // With 150 unfinished commands, 101 rows come back, the count exceeds 100, and the method
        // throws.
        var commands = await db.FinancialGroupCommands
            .AsNoTracking()
            .Where(command => command.OrganizationId == conflict.OrganizationId
                && command.MemberId == memberId
                && command.CompletedUtc == null)
            .OrderBy(command => command.CreatedUtc)
            .ThenBy(command => command.CommandId)
            .Take(101)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        if (commands.Count > 100)
        {
            throw new InvalidOperationException("Too many saved whole-transaction requests require recovery. Their original evidence remains saved; review the recovery records before making a new financial choice.");
        }
        FinancialConflictGroupReview? match = null;
        foreach (var command in commands)
        {
            try
            {
                // The size cap is 512 × 1024 = 524,288 UTF-8 bytes and is checked before any
                // parsing.
                if (System.Text.Encoding.UTF8.GetByteCount(command.PayloadJson) > 512 * 1024)
                {
                    throw new InvalidOperationException("A saved financial request exceeds the safe recovery limit. Its original evidence remains retained.");
                }
                using var doc = JsonDocument.Parse(command.PayloadJson);
                var root = doc.RootElement;
                // Every command with this prefix ends in an exception, whichever record it
                // concerns. Any such command by this member therefore blocks all reviews in the
                // organization until it is confirmed elsewhere.
                if (command.ConflictId.StartsWith(ProtectedRepairPrefix, StringComparison.Ordinal))
                {
                    using var protectedRequest = FinancialConflictGroupGateway.ReadProtectedRepairPayload(command.PayloadJson);
                    if (Text(protectedRequest.RootElement, "organizationId") != command.OrganizationId
                        || Text(protectedRequest.RootElement, "commandId") != command.CommandId)
                    {
                        throw new InvalidOperationException("The exact protected-history request identity is inconsistent. Keep its original evidence.");
                    }
                    throw new InvalidOperationException("A protected historical-record restoration is awaiting confirmation. Open Protected historical records in Data Administration and confirm only its exact saved request; no new conflict choice or monetary proposal is submitted.");
                }
                var recordsElement = Property(root, "records");
                // The payload root must be an object with no duplicate property names. It needs a
                // records array of 1 to 100 items and a schemaVersion that is the integer 3.
                if (root.ValueKind != JsonValueKind.Object
                    || HasDuplicatePropertyNames(root)
                    || recordsElement.ValueKind != JsonValueKind.Array
                    || recordsElement.GetArrayLength() is < 1 or > 100
                    || Property(root, "schemaVersion") is not
                    {
                        ValueKind: JsonValueKind.Number
                    } schema
                    || !schema.TryGetInt32(out var schemaValue)
                    || schemaValue != 3)
                {
                    throw new InvalidOperationException("A saved financial request is incomplete. Its recovery evidence remains retained; no new request can replace it.");
                }
                // Missing table names or ids become empty strings. Each record element is cloned
                // so it stays usable after the parsed document is disposed at the end of the
                // iteration.
                var records = recordsElement.EnumerateArray().Select(item =>
                        new FinancialConflictGroupRecord(
                            Text(item, "tableName") ?? string.Empty,
                            Text(item, "recordId") ?? string.Empty,
                            Property(item, "record").Clone())).ToArray();
                // Commands with these prefixes never become the match. They throw only if they
                // include the conflicted row, and otherwise they are skipped. The message is
                // chosen by testing ReferenceRepairPrefix first, then HistoricalRepairPrefix, and
                // falling back to the normal-save text.
                if (command.ConflictId.StartsWith("outbox:", StringComparison.Ordinal)
                    || command.ConflictId.StartsWith("posting:", StringComparison.Ordinal)
                    || command.ConflictId.StartsWith(HistoricalRepairPrefix, StringComparison.Ordinal))
                {
                    if (records.Any(row => row.TableName == conflict.TableName && row.RecordId == conflict.RecordId))
                    {
                        throw new InvalidOperationException(command.ConflictId.StartsWith(ReferenceRepairPrefix, StringComparison.Ordinal)
                            ? "An archived historical-reference restoration is awaiting confirmation. Open Archived historical references in Data Administration and confirm only its exact saved request. No financial source or lock was changed."
                            : command.ConflictId.StartsWith(HistoricalRepairPrefix, StringComparison.Ordinal)
                                ? "A source-backed historical repair is awaiting confirmation. Open its source-backed repair preview in Data Administration and confirm only the exact saved repair before choosing a conflict version. Drafts and original evidence remain saved."
                                : "A normal whole-transaction save is still awaiting confirmation. Use Sync now to recover that exact operation before choosing a conflict version; its original request and local drafts remain saved.");
                    }
                    continue;
                }
                // All other commands are considered only if they were saved for this conflict or
                // if their records include the conflicted row.
                if (command.ConflictId != conflict.SyncConflictId
                    && !records.Any(row => row.TableName == conflict.TableName && row.RecordId == conflict.RecordId))
                {
                    continue;
                }
                // The payload's own commandId and organizationId must equal the stored columns,
                // and the stored local fingerprint must be non-blank. The payload's top-level
                // tableName and recordId must also name one of its records.
                if (Text(root, "commandId") != command.CommandId
                    || Text(root, "organizationId") != command.OrganizationId
                    || string.IsNullOrWhiteSpace(command.LocalFingerprint)
                    || !records.Any(row => row.TableName == Text(root, "tableName") && row.RecordId == Text(root, "recordId")))
                {
                    throw new InvalidOperationException("The saved financial request's identity is inconsistent. Its original evidence remains retained; no new request was created.");
                }
                // A missing expectedFingerprint becomes an empty string. ValidateSnapshot then
                // rejects it because the fingerprint must be exactly 64 hex digits. Validation
                // runs without the local-only allowance, so the conflicted row must be among the
                // records.
                var snapshot = new FinancialConflictGroupSnapshot(3, command.OrganizationId, command.Kind, command.GroupId, Text(root, "expectedFingerprint") ?? string.Empty, true, records);
                ValidateSnapshot(snapshot, conflict);
                // Finding a match does not end the loop. Every command is still checked, and a
                // second valid match throws instead of choosing one.
                if (match is not null)
                {
                    throw new InvalidOperationException("Multiple saved requests reference this financial transaction. Their evidence remains retained; review the pending operations before choosing another version.");
                }
                var lines = new List<string> { "Saved request: " + command.CommandId, "Recovery only: these are the exact previously confirmed allocations, not the current device or Firebase values. Newer edits are not included. Firebase will confirm this request and return its current complete group before any local replacement." };
                foreach (var row in records)
                {
                    // ExpenseTransactions rows carry their money in TotalAmount and every other
                    // table in Amount. A value that does not parse is shown as "Split mapping".
                    // The "C2" format uses the current culture.
                    var amountField = row.TableName == "ExpenseTransactions" ? "TotalAmount" : "Amount";
                    var amount = TryMoney(row.Record, amountField, out var amountValue)
                        ? amountValue.ToString("C2") : "Split mapping";
                    // Blank parts are dropped before joining. A row with no Vendor and no
                    // IncomeTypeId therefore shows only its key, amount, FundId and TransactionId.
                    lines.Add(string.Join(" | ", new[]
                    {
                        Key(row), amount,
                        Text(row.Record, "FundId"),
                        Text(row.Record, "IncomeTypeId"),
                        Text(row.Record, "TransactionId"),
                        Text(row.Record, "Vendor")
                    }.Where(value => !string.IsNullOrWhiteSpace(value))));
                }
                // Comparisons are null because nothing is compared against the device or server.
                // The fingerprint comes from the command so that AcceptServerAsync's
                // pending-replay check can match it.
                match = new FinancialConflictGroupReview(
                    conflict.SyncConflictId,
                    memberId,
                    command.LocalFingerprint,
                    snapshot,
                    Total(records),
                    AllocationCount(records),
                    string.Join(Environment.NewLine, lines),
                    null,
                    true,
                    "Confirm the saved request's original result first. Its exact command ID and allocations will be reused; this does not submit newer local edits or make a new replacement choice.",
                    true);
            }
            catch (JsonException exception)
            {
                throw new InvalidOperationException("A saved financial recovery request is unreadable. Its original evidence remains retained; do not create a replacement request.", exception);
            }
        }
        return match;
    }

    /// <summary>
    /// The review is returned by the caller, so every claim in it is re-checked against the
    /// database before anything is sent or replaced.
    /// </summary>
    public Task AcceptServerAsync(FinancialConflictGroupReview review, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            var memberId = RequireMember();
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
            // The review object comes from the caller. The conflict row must still be a record of
            // the reviewed group (a receipt's group id is not an income's id) before anything is
            // replayed or replaced.
            if (!review.Snapshot.Records.Any(row => row.TableName == conflict.TableName && row.RecordId == conflict.RecordId))
            {
                throw new InvalidOperationException(
                    "This conflict row no longer identifies the reviewed whole transaction. Start a fresh review.");
            }
            // As in ReviewAsync, the conflicted row is guarded first, and every row of the group
            // is guarded after the local read.
            await FinancialPendingPostingGuard.RequireNoPendingAsync(
                db,
                conflict.OrganizationId,
                new[] { (conflict.TableName, conflict.RecordId) },
                cancellationToken).ConfigureAwait(false);
            var local = await ReadLocalAsync(db, review.Snapshot, conflict, cancellationToken, allowLinks: true, allowReplacementLink: true, requireAllAllocations: true).ConfigureAwait(false);
            await FinancialPendingPostingGuard.RequireNoPendingAsync(
                db,
                review.Snapshot.OrganizationId,
                local.Records.Select(row => (row.TableName, row.RecordId)),
                cancellationToken).ConfigureAwait(false);
            // This looks up a completed command for this exact conflict by this member.
            // SingleOrDefaultAsync throws if more than one such row exists.
            var completed = await db.FinancialGroupCommands
                .AsNoTracking()
                .SingleOrDefaultAsync(row =>
                    row.OrganizationId == review.Snapshot.OrganizationId &&
                    row.MemberId == memberId &&
                    row.ConflictId == conflict.SyncConflictId &&
                    row.CompletedUtc != null, cancellationToken)
                .ConfigureAwait(false);
            // A completed command is not sent again; its fingerprint only has to equal the
            // review's. The snapshot is reapplied locally, and ApplyCurrentServerSnapshot performs
            // its own member check.
            if (completed is not null)
            {
                if (completed.LocalFingerprint != review.LocalFingerprint)
                {
                    throw new InvalidOperationException("That saved transaction request no longer matches this review. Keep its evidence and start a fresh review.");
                }
                ApplyCurrentServerSnapshot(db, review.Snapshot, conflict, memberId);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            EnsureSameMember(memberId);
            // Any local edit since review changes the fingerprint and stops the accept before any
            // command is looked up or sent.
            if (Fingerprint(local) != review.LocalFingerprint) {
                throw new InvalidOperationException("One or more local transaction records changed after review. Nothing was changed.");
            }
            var pending = await FinancialGroupCommandStore.GetPendingAsync(db, review.Snapshot.OrganizationId, memberId, review.Snapshot.Kind, review.Snapshot.GroupId, cancellationToken).ConfigureAwait(false);
            // A pending command is replayed with its stored payload text, never rebuilt. A
            // fingerprint that differs from the review's means the review does not describe that
            // saved command.
            if (pending is not null)
            {
                if (pending.LocalFingerprint != review.LocalFingerprint)
                {
                    throw new InvalidOperationException("Confirm the previously saved transaction request before opening a new post-sync review. The original evidence remains saved.");
                }
                FinancialConflictGroupSubmissionResult saved;
                try
                {
                    // On an unknown network or response outcome the pending command is left
                    // incomplete, because CompleteAsync is never reached. A later sync or replay
                    // can still settle it.
                    saved = await gateway.ResolveAsync(new JsonDocument[] { JsonDocument.Parse(pending.PayloadJson) }, cancellationToken).ConfigureAwait(false);
                }
                catch (InvalidOperationException ex) when (FinancialConflictGroupGateway.IsUnknownCommandOutcome(ex))
                {
                    throw new InvalidOperationException("The server result is unknown after a network or timeout failure. Sync before acting; the same request and local changes remain saved.", ex);
                }
                catch (Exception ex) when (FinancialConflictGroupGateway.IsUnknownSubmissionOutcome(ex))
                {
                    throw new InvalidOperationException("The result after an unreadable server response is unknown. Sync before acting; the same request and local changes remain saved.", ex);
                }
                // The response is accepted only if its first allocation id is the group id and,
                // for a receipt, every id is the group id. A fresh server read must also return
                // the response's fingerprint. That read is last in the condition, so it runs only
                // after the cheaper checks pass.
                saved.AssertExactReplayResponse();
                var response = saved.AllocationIds[0];
                GraphExperienceGate.AssertCommittedCoverage(saved.AllocationIds, GraphImpactScope.FinancialGroup);
                if (response != review.Snapshot.GroupId
                    || (review.Snapshot.Kind == "Receipt" && saved.AllocationIds.Any(id => id != review.Snapshot.GroupId))
                    || (review.Snapshot.Kind == "Payment" && saved.AllocationIds.Skip(1).Any(id => id != review.Snapshot.GroupId) && saved.AllocationIds.Count != 1)
                    || (await gateway.GetAsync(review.Snapshot.OrganizationId, review.Snapshot.GroupTableName, review.Snapshot.GroupId, cancellationToken: cancellationToken).ConfigureAwait(false)).Fingerprint != saved.ServerFingerprint)
                {
                    throw new InvalidOperationException("The previously saved request returned an unexpected transaction identity. Its local operation remains retained; do not create a replacement request.");
                }
                // The command is completed before the local apply. A later concurrency or
                // persistent database conflict is rewrapped to say the request must not be
                // replayed.
                var completedCommand = await FinancialGroupCommandStore.CompleteAsync(db, pending, saved.ResponseJson, cancellationToken).ConfigureAwait(false);
                try
                {
                    ApplyCurrentServerSnapshot(db, review.Snapshot, conflict, memberId);
                    await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is DbUpdateConcurrencyException
                    || FinancialProjectionRefreshGuard.IsPersistentDatabaseConflict(exception))
                {
                    throw new InvalidOperationException(
                        "Firebase returned the saved transaction, but the local reflection did not commit safely. The retained request will not be replayed into a duplicate save. Sync after the blocking work finishes; if the conflict remains, contact a System Administrator before choosing a replacement version.",
                        exception);
                }
                return;
            }
            // The new-request path validates the local choice again. Any validation message is
            // appended to a fixed prefix stating that nothing was queued.
            try { await ValidateLocalChoiceAsync(db, local, review.Snapshot, conflict, cancellationToken).ConfigureAwait(false); }
            catch (InvalidOperationException exception) { throw new InvalidOperationException("That transaction version was no longer valid. Nothing was changed, and no request was queued. " + exception.Message); }
            // The replacement is built from the reviewed server snapshot and the current local
            // records under the action "accept-synced-group". Its "command" node becomes the
            // stored payload.
            var payload = FinancialConflictGroupGateway.BuildReplacement(
                conflict.OrganizationId, conflict.SyncConflictId, "accept-synced-group", review.Snapshot, local.Records, review.LocalFingerprint);
            // The command keeps the reviewed local fingerprint, which recovery and replay compare.
            var command = new FinancialGroupCommandEntity { MemberId = memberId, OrganizationId = review.Snapshot.OrganizationId, Kind = review.Snapshot.Kind, GroupId = review.Snapshot.GroupId, ConflictId = conflict.SyncConflictId, PayloadJson = payload["command"]!.ToJsonString(), LocalFingerprint = review.LocalFingerprint };
            // The text that is sent is parsed from the stored PayloadJson, so the request and the
            // command entity hold identical content.
            using var send = JsonDocument.Parse(command.PayloadJson);
            FinancialConflictGroupSubmissionResult confirmed;
            try
            {
                confirmed = await gateway.ResolveAsync(new[] { send }, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex) when (FinancialConflictGroupGateway.IsUnknownCommandOutcome(ex))
            {
                // An unknown outcome writes an "unknown-result" audit for the command and saves it
                // before throwing. The evidence therefore persists, but the command is not
                // completed.
                await FinancialGroupCommandStore.WriteAuditAsync(db, command, "unknown-result", cancellationToken).ConfigureAwait(false);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                throw new InvalidOperationException("The server could not prove whether this request was applied after a network or timeout failure. Sync before acting. The undelivered request and every local change remain saved; do not create a second transaction.", ex);
            }
            catch (Exception ex) when (FinancialConflictGroupGateway.IsUnknownSubmissionOutcome(ex))
            {
                await FinancialGroupCommandStore.WriteAuditAsync(db, command, "unknown-result", cancellationToken).ConfigureAwait(false);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                throw new InvalidOperationException("Firebase committed the request, but CharitySync could not read the server result. Sync before acting; the request and every local change remain saved, and no duplicate transaction was created.", ex);
            }
            confirmed.AssertExactReplayResponse();
            var responseGroup = confirmed.AllocationIds[0];
            GraphExperienceGate.AssertCommittedCoverage(confirmed.AllocationIds, GraphImpactScope.FinancialGroup);
            // These checks repeat the replay path's response checks. A mismatch is audited as
            // "unknown-result" and saved, and nothing local is replaced.
            if (responseGroup != review.Snapshot.GroupId
                || (review.Snapshot.Kind == "Receipt" && confirmed.AllocationIds.Any(id => id != review.Snapshot.GroupId))
                || (review.Snapshot.Kind == "Payment" && confirmed.AllocationIds.Skip(1).Any(id => id != review.Snapshot.GroupId) && confirmed.AllocationIds.Count != 1)
                || (await gateway.GetAsync(review.Snapshot.OrganizationId, review.Snapshot.GroupTableName, review.Snapshot.GroupId, cancellationToken: cancellationToken)
                    .ConfigureAwait(false)).Fingerprint != confirmed.ServerFingerprint) {
                await FinancialGroupCommandStore.WriteAuditAsync(db, command, "unknown-result", cancellationToken).ConfigureAwait(false);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                throw new InvalidOperationException("Firebase returned a transaction identity or fingerprint that did not match this request. Nothing was replaced locally; retained evidence must be reviewed before another change.");
            }
            // Completion records the server's response JSON on the command before the snapshot is
            // written locally.
            var confirmedCommand = await FinancialGroupCommandStore.CompleteAsync(
                db,
                command,
                confirmed.ResponseJson,
                cancellationToken).ConfigureAwait(false);
            try
            {
                ApplyCurrentServerSnapshot(db, review.Snapshot, conflict, memberId);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is DbUpdateConcurrencyException
                || FinancialProjectionRefreshGuard.IsPersistentDatabaseConflict(exception))
            {
                throw new InvalidOperationException(
                    "Firebase confirmed the request, but the local reflection did not commit safely. The retained request will not be replayed into a duplicate save. Sync after the blocking work finishes; if the conflict remains, contact a System Administrator before choosing a replacement version.",
                    exception);
            }
        }, cancellationToken);

    /// <summary>
    /// A null or empty member id means nobody is signed in, and every operation here stops before
    /// touching data.
    /// </summary>
    string RequireMember()
    {
        var memberId = currentMember.MemberId;
        if (string.IsNullOrEmpty(memberId))
        {
            throw new InvalidOperationException("Sign in before resolving a financial conflict.");
        }
        return memberId;
    }

    /// <summary>
    /// Compares the member captured at the start of an operation with the current sign-in. Any
    /// difference, including a sign-out, throws.
    /// </summary>
    void EnsureSameMember(string memberId)
    {
        if (RequireMember() != memberId)
        {
            throw new InvalidOperationException("The signed-in account changed. Start a new financial review.");
        }
    }

    static async Task<SyncConflictEntity> RequireConflictAsync(CharitySyncDbContext db, string id, CancellationToken ct)
    {
        // Only unresolved conflicts are returned. An already resolved id, or an unknown one,
        // produces the same "already resolved" message.
        var conflict = await db.SyncConflicts.SingleOrDefaultAsync(row => row.SyncConflictId == id && row.ResolvedUtc == null, ct).ConfigureAwait(false) ?? throw new InvalidOperationException("This conflict was already resolved. Refresh the conflict list.");
        // Conflicts on tables outside SupportedTables, or without an organization, are refused
        // before any server or group work.
        if (!SupportedTables.Contains(conflict.TableName) || string.IsNullOrWhiteSpace(conflict.OrganizationId)) throw new InvalidOperationException("Whole-transaction review supports receipts and payments. Deposits, statements and period closes need their own accounting workflow; both versions remain saved.");
        return conflict;
    }

    /// <summary>
    /// Makes the reviewed (or, after Use local, the confirmed) Firebase group this device's copy:
    /// every server record replaces (or adds) its local row and becomes the new server baseline,
    /// the group's unsent local changes are retired, its open conflicts are resolved, and one audit
    /// entry records the choice. The caller saves.
    /// </summary>
    void ApplyCurrentServerSnapshot(CharitySyncDbContext db, FinancialConflictGroupSnapshot snapshot, SyncConflictEntity conflict, string memberId, bool acceptedLocal = false)
    {
        // Throws before any tracked change is made, so a switched account leaves the context
        // untouched.
        EnsureSameMember(memberId);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The conflicted row's key is added even when the snapshot lacks it, which happens with a
        // local-only seed. Its outbox messages and open conflicts are then retired too.
        var keys = snapshot.Records.Select(Key).Append(conflict.TableName + "/" + conflict.RecordId).ToHashSet(StringComparer.Ordinal);
        // The applied rows keep the server's versions and stamps; the audit entry below records the choice.
        db.SuppressAuditInfo = true;
        // ExpenseTransactions rows come first, IncomeSplitFundAllocation rows last and everything
        // else between. Rows are therefore handled before the rows that name them: BudgetExpenses
        // carry ExpenseTransactionId, and splits carry IncomeId1 and IncomeId2.
        foreach (var row in snapshot.Records.OrderBy(row => row.TableName == "ExpenseTransactions" ? 0 : row.TableName == "IncomeSplitFundAllocation" ? 2 : 1))
        {
            // Single throws unless exactly one mapped entity type uses this table name.
            var type = db.Model.GetEntityTypes().Single(type => type.GetTableName() == row.TableName);
            var remote = JsonSerializer.Deserialize(row.Record.GetRawText(), type.ClrType, JsonOptions)!;
            // RecordId is used as the key. An existing entity has all its values overwritten with
            // the server's, and a missing one is added.
            if (db.Find(type.ClrType, row.RecordId) is { } existing) db.Entry(existing).CurrentValues.SetValues(remote);
            else db.Add(remote);
            // Only baselines already tracked by this context are searched. When none is found, a
            // new baseline entity is added.
            var baseline = db.SyncServerBaselines.Local.SingleOrDefault(item => item.OrganizationId == snapshot.OrganizationId && item.TableName == row.TableName && item.RecordId == row.RecordId);
            if (baseline is null) db.SyncServerBaselines.Add(baseline = new SyncServerBaselineEntity { OrganizationId = snapshot.OrganizationId, TableName = row.TableName, RecordId = row.RecordId });
            (baseline.ServerRecordJson, baseline.Version, baseline.CapturedUtc) = (row.Record.GetRawText(), Property(row.Record, "Version").GetInt32(), now);
        }
        // Unprocessed outbox messages for any key in the group are marked processed and their
        // error cleared, so those local edits are not sent afterwards. Only tracked messages are
        // visited.
        foreach (var message in db.SyncOutboxMessages.Local.Where(message => message.ProcessedUtc == null && keys.Contains(message.TableName + "/" + message.RecordId)))
            (message.ProcessedUtc, message.LastError) = (now, null);
        // Open conflicts on any key in the group are resolved together, not only the one being
        // handled. Only tracked conflicts are visited.
        foreach (var open in db.SyncConflicts.Local.Where(row => row.ResolvedUtc == null && keys.Contains(row.TableName + "/" + row.RecordId)))
            open.ResolvedUtc = now;
        // acceptedLocal selects both the action name and the summary text. The conflict's local
        // JSON is kept as the before image and the serialized snapshot as the after image, and the
        // entry is marked not restorable.
        db.ChangeHistory.Add(new ChangeHistoryEntity { OrganizationId = snapshot.OrganizationId, EntityType = "FinancialConflictGroup", EntityId = snapshot.GroupId, Action = acceptedLocal ? "SyncConflictGroupAcceptedLocal" : "SyncConflictGroupAcceptedServer", Summary = acceptedLocal ? "Firebase atomically accepted the reviewed local transaction; its confirmed allocations replaced this device's copy together." : "The complete Firebase transaction was accepted; its current allocations replaced this device's copy together.", BeforeJson = conflict.LocalRecordJson, AfterJson = JsonSerializer.Serialize(snapshot), ChangedAtUtc = now, ChangedByMemberId = memberId, IsRestorable = false });
    }

    /// <summary>
    /// Throws on the first failed rule and returns nothing. allowReviewedLocalOnlySeed only waives
    /// the rule that the conflicted row must be in the group.
    /// </summary>
    static void ValidateSnapshot(
        FinancialConflictGroupSnapshot snapshot,
        SyncConflictEntity conflict,
        bool allowReviewedLocalOnlySeed = false)
    {
        // The group-level rules are: marked complete, schema 3, same organization, a non-blank
        // group id, a fingerprint of exactly 64 hex characters, 1 to 100 records and a kind of
        // Receipt or Payment.
        if (!snapshot.Complete || snapshot.SchemaVersion != 3 || snapshot.OrganizationId != conflict.OrganizationId ||
            string.IsNullOrWhiteSpace(snapshot.GroupId) || snapshot.Fingerprint is null ||
            snapshot.Fingerprint.Length != 64 || !snapshot.Fingerprint.All(Uri.IsHexDigit) ||
            snapshot.Records is null || snapshot.Records.Count == 0 || snapshot.Records.Count > 100 || snapshot.Kind is not ("Receipt" or "Payment")) throw new InvalidOperationException("Firebase did not return a complete, identifiable transaction. Nothing was changed.");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in snapshot.Records)
        {
            if (row is null)
            {
                throw new InvalidOperationException("Firebase returned an empty allocation. Nothing was changed.");
            }
            // A Receipt may hold only Income and IncomeSplitFundAllocation rows, and a Payment
            // only ExpenseTransactions and BudgetExpenses rows. Any other table falls through to
            // the BudgetExpenseId field but then fails the allowed check.
            var allowed = snapshot.Kind == "Receipt" ? row.TableName is "Income" or "IncomeSplitFundAllocation" : row.TableName is "ExpenseTransactions" or "BudgetExpenses";
            var id = row.TableName switch { "Income" => "IncomeId", "IncomeSplitFundAllocation" => "IncomeSplitFundAllocationEntityId", "ExpenseTransactions" => "ExpenseTransactionId", _ => "BudgetExpenseId" };
            // HashSet.Add returns false on a repeated key, so duplicate rows are rejected. Each
            // record's own id field and OrganizationId must agree with the row and the snapshot.
            if (!allowed || row.Record.ValueKind != JsonValueKind.Object || HasDuplicatePropertyNames(row.Record) || !keys.Add(Key(row)) || Text(row.Record, id) != row.RecordId || Text(row.Record, "OrganizationId") != snapshot.OrganizationId) throw new InvalidOperationException("Firebase returned a mismatched or duplicate allocation. Nothing was changed.");
            // A missing, non-integer, zero or negative Version is rejected.
            if (Property(row.Record, "Version") is not { ValueKind: JsonValueKind.Number } version || !version.TryGetInt32(out var versionValue) || versionValue <= 0)
            {
                throw new InvalidOperationException("A financial allocation has no valid positive server version. Original records and pending changes remain saved.");
            }
            // IncomeSplitFundAllocation has no primary date and skips this check. For the other
            // tables, a date such as 1899-12-31 parses but fails the year-1900 floor.
            var dateField = row.TableName switch { "Income" => "DonationDate", "BudgetExpenses" => "DateOccurred", "ExpenseTransactions" => "TransactionDate", _ => null };
            if (dateField is not null && (!DateTime.TryParse(Text(row.Record, dateField), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var recordedDate) || recordedDate.Year < 1900))
            {
                throw new InvalidOperationException("A primary transaction date is missing or invalid. Nothing was changed.");
            }
        }
        // Every record key is now collected, so the conflicted row's key can be looked up in the
        // same set.
        if (!allowReviewedLocalOnlySeed &&
            !keys.Contains(conflict.TableName + "/" + conflict.RecordId)) throw new InvalidOperationException("The selected conflict is missing from the complete transaction. Nothing was changed.");
        // Deleted allocations are excluded before money checks. A zero amount passes, but a
        // negative or unparsable amount fails.
        var allocations = snapshot.Records.Where(IsAllocation).Where(row => !Deleted(row)).ToArray();
        foreach (var row in allocations)
        {
            if (!TryMoney(row.Record, "Amount", out var amount) || amount < 0)
            {
                throw new InvalidOperationException("An allocation has an invalid amount. Nothing was changed.");
            }
        }
        var headers = snapshot.Records.Where(row => row.TableName == "ExpenseTransactions").ToArray();
        // A payment has at most one header. Without a header, it must be exactly one
        // BudgetExpenses line with no ExpenseTransactionId. The Length check short-circuits before
        // lines[0] is read.
        if (snapshot.Kind == "Payment")
        {
            var lines = snapshot.Records.Where(row => row.TableName == "BudgetExpenses").ToArray();
            if (headers.Length > 1 || (headers.Length == 0 && (lines.Length != 1 || !string.IsNullOrEmpty(Text(lines[0].Record, "ExpenseTransactionId"))))) throw new InvalidOperationException("The payment header or allocations are incomplete. Nothing was changed.");
            // With a header, the group id must be the header's id and every BudgetExpenses line
            // must point to it. A deleted header must have no live allocations. A live header
            // needs at least one live allocation, and its TotalAmount must equal Total of them.
            if (headers.Length == 1 && (snapshot.GroupId != headers[0].RecordId || snapshot.Records.Any(row => row.TableName == "BudgetExpenses" && Text(row.Record, "ExpenseTransactionId") != snapshot.GroupId) || !TryMoney(headers[0].Record, "TotalAmount", out var headerTotal) || (Deleted(headers[0]) && allocations.Length != 0) || (!Deleted(headers[0]) && (allocations.Length == 0 || headerTotal != Total(allocations))))) throw new InvalidOperationException("The payment allocation total does not match its header. Nothing was changed.");
        }
        else
        {
            // Distinct non-empty IncomeGroupId values across Income rows are collected. More than
            // one, or one that differs from the group id, means rows from different receipts were
            // mixed.
            var identities = snapshot.Records.Where(row => row.TableName == "Income").Select(row => Text(row.Record, "IncomeGroupId")).Where(value => !string.IsNullOrEmpty(value)).Distinct().ToArray();
            if (identities.Length > 1 || (identities.Length == 1 && identities[0] != snapshot.GroupId))
            {
                throw new InvalidOperationException("The receipt contains unrelated group identities. Nothing was changed.");
            }
            // Each live allocation that carries an IncomeGroupId must repeat the whole group's
            // figures. With three live allocations, IncomeGroupAllocationCount must be 3, and
            // IncomeGroupTotal must equal Total of those three.
            foreach (var income in allocations.Where(row => !string.IsNullOrEmpty(Text(row.Record, "IncomeGroupId"))))
            {
                if (!TryMoney(income.Record, "IncomeGroupTotal", out var groupTotal) || groupTotal != Total(allocations) || Property(income.Record, "IncomeGroupAllocationCount") is not { ValueKind: JsonValueKind.Number } count || !count.TryGetInt32(out var countValue) || countValue != allocations.Length)
                {
                    throw new InvalidOperationException("The receipt allocation count or total is incomplete. Nothing was changed.");
                }
            }
            // Every IncomeId1 or IncomeId2 set on a split must name an Income row present in this
            // same snapshot.
            foreach (var split in snapshot.Records.Where(row => row.TableName == "IncomeSplitFundAllocation")) foreach (var field in new[] { "IncomeId1", "IncomeId2" }) { var value = Text(split.Record, field); if (!string.IsNullOrEmpty(value) && value.Length > 0 && !keys.Contains("Income/" + value)) throw new InvalidOperationException("A legacy split is missing an income allocation. Nothing was changed."); }
        }
    }
}
