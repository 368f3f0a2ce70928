/*
 * Sends a locally queued receipt or payment to the server as one complete group and settles all of
 * its outbox rows together. ProcessPendingAsync picks seed messages one at a time and hands each
 * to ProcessAsync. ProcessAsync rebuilds the group from SQLite, gathers its pending messages and
 * open saved commands, and then does one of three things: submits the saved request through the
 * gateway, reuses a stored server answer, or parks the rows as conflicts. An accepted answer
 * passes ValidateAccepted and then ApplyAcceptedAsync, which checks the group against hashes
 * captured earlier and, in its own transaction, writes the server rows only if nothing changed
 * meanwhile. Messages are parked by setting AttemptCount to 5, and later runs treat that value as
 * a stop signal.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CharitySync.Services;

/// <summary>
/// Owns the financial group request and its SQLite evidence together.  A
/// receipt or payment must be accepted, applied locally, or explicitly parked
/// as one unit; never as an unrelated pile of independent outbox rows.
/// </summary>
public sealed class FinancialGroupOutboxProcessor : IFinancialGroupOutboxProcessor
{
    public FinancialGroupOutboxProcessor(IDbContextFactory<CharitySyncDbContext> factory, IFinancialConflictGroupGateway gateway, ICurrentMemberContext currentMember)
    { _factory = factory; _gateway = gateway; _currentMember = currentMember; }

    /// <summary>
    /// Processes up to maximumGroups groups for one member, in sequence, and returns one result per
    /// group it attempted. The loop ends early when no seed is found or when a result is not
    /// Completed, so the batch halts at the first group that did not finish. For example, with the
    /// default of 4 and a second group that gets parked, two results come back.
    /// </summary>
    public async Task<IReadOnlyList<FinancialGroupOutboxProcessResult>> ProcessPendingAsync(string organizationId, string memberId, int maximumGroups = 4, CancellationToken cancellationToken = default)
    {
        // RequireMember throws InvalidOperationException when memberId is blank or differs from
        // the signed-in member; nothing here catches it, so it reaches the caller before any
        // database work.
        RequireMember(memberId);
        if (maximumGroups < 1) throw new ArgumentOutOfRangeException(nameof(maximumGroups));
        var results = new List<FinancialGroupOutboxProcessResult>();
        while (results.Count < maximumGroups)
        {
            string? seedId;
            // Each iteration opens and disposes its own context, so the seed lookup sees rows
            // written by the previous ProcessAsync call, which works through separate contexts.
            await using (var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
            {
                // Finds the oldest open command of this member whose ConflictId carries the
                // "outbox:" prefix, with CommandId breaking ties on CreatedUtc. The ConflictId is
                // selected rather than the CommandId because the text after the prefix names the
                // outbox message that seeds the group.
                var oldestGroupId = db.FinancialGroupCommands.Where(row => row.OrganizationId == organizationId && row.MemberId == memberId && row.CompletedUtc == null && row.ConflictId.StartsWith("outbox:")).OrderBy(row => row.CreatedUtc).ThenBy(row => row.CommandId).Select(row => row.ConflictId).FirstOrDefault();
                // Substring(7) drops the seven characters of "outbox:", so "outbox:m42" gives
                // "m42". The conditional operator binds more loosely than ??, so when no open
                // command exists seedId is null at once. The fallback to the oldest parked message
                // (AttemptCount at least 5) is only reached when a command exists but its message
                // is processed or gone.
                seedId = oldestGroupId is null ? null : await db.SyncOutboxMessages.Where(row => row.OrganizationId == organizationId && row.ProcessedUtc == null && row.SyncOutboxMessageId == oldestGroupId.Substring(7)).Select(row => row.SyncOutboxMessageId).SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false)
                    ?? await db.SyncOutboxMessages.Where(row => row.OrganizationId == organizationId && row.ProcessedUtc == null && row.AttemptCount >= 5).OrderBy(row => row.OccurredUtc).ThenBy(row => row.SyncOutboxMessageId).Select(row => row.SyncOutboxMessageId).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
            }
            if (seedId is null) return results;
            // ProcessAsync turns failures inside its try block into results, but RequireMember and
            // context creation run before that block, so exceptions from those two propagate out
            // of this loop.
            results.Add(await ProcessAsync(organizationId, memberId, seedId, cancellationToken).ConfigureAwait(false));
            if (!results[^1].Completed) return results;
        }
        return results;
    }

    /// <summary>
    /// Handles the group that contains seedMessageId. It rebuilds the group, collects pending
    /// messages and open saved commands, and stops if any chosen message is parked. Otherwise it
    /// sends or reuses the saved request and applies an accepted server snapshot, or it parks the
    /// rows as conflicts. Exceptions after the context is created become results in the catch
    /// blocks at the end, and the context is disposed in finally.
    /// </summary>
    public async Task<FinancialGroupOutboxProcessResult> ProcessAsync(string organizationId, string memberId, string seedMessageId, CancellationToken cancellationToken = default)
    {
        RequireMember(memberId);
        CharitySyncDbContext db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        (SyncOutboxMessageEntity seed, Group group) snapshot = default;
        HashSet<string> handled;
        // Holds the server's accepted snapshot once a stored answer has been validated; it stays
        // null otherwise, and the catch blocks report whether it was set.
        FinancialConflictGroupSnapshot? known = null;
        try
        {
            // SingleAsync throws InvalidOperationException if the seed is missing, already
            // processed or belongs to another organization; the catch at the end turns that into a
            // result with no record keys.
            SyncOutboxMessageEntity seed = await db.SyncOutboxMessages.Where(row => row.OrganizationId == organizationId && row.SyncOutboxMessageId == seedMessageId && row.ProcessedUtc == null).SingleAsync(cancellationToken).ConfigureAwait(false);
            Group group = await ReadGroupAsync(db, organizationId, seed.TableName, seed.RecordId, cancellationToken).ConfigureAwait(false);
            snapshot = (seed, group);
            // Keys take the form table/record, for example "Income/I1", and are compared
            // ordinally.
            HashSet<string> groupKeys = group.Records.Select(row => row.TableName + "/" + row.RecordId).ToHashSet(StringComparer.Ordinal);
            // Candidates are the unprocessed messages for the seed, for the seed's own record and
            // for every record currently in the group, ordered oldest first with table name and id
            // breaking ties.
            List<SyncOutboxMessageEntity> candidates = await db.SyncOutboxMessages.Where(row => row.OrganizationId == organizationId && row.ProcessedUtc == null && (row.SyncOutboxMessageId == seedMessageId || (row.TableName == seed.TableName && row.RecordId == seed.RecordId) || groupKeys.Contains(row.TableName + "/" + row.RecordId))).OrderBy(row => row.OccurredUtc).ThenBy(row => row.TableName).ThenBy(row => row.SyncOutboxMessageId).ToListAsync(cancellationToken).ConfigureAwait(false);
            var commandIds = candidates.Select(row => row.SyncOutboxMessageId).ToHashSet(StringComparer.Ordinal);
            // Open commands are matched by CommandId against the candidate message ids, so a saved
            // request is found only when its command id equals the id of one of these queued
            // messages.
            List<FinancialGroupCommandEntity> saves = await db.FinancialGroupCommands.Where(row => row.OrganizationId == organizationId && commandIds.Contains(row.CommandId) && row.CompletedUtc == null).ToListAsync(cancellationToken).ConfigureAwait(false);
            // A receipt can be split into three parallel receiver rows.  The
            // saved transaction request, not merely the tapped message, owns
            // those rows so its exact complete snapshot is submitted later as
            // one operation or as one ConflictGroup after a server rejection.
            List<string> referenceIds = saves.Where(save => save.Kind == group.Kind && save.GroupId == group.Id).SelectMany(save => RequestRecords(save)).Select(row => row.RecordId).Distinct().Where(id => group.Records.All(row => row.RecordId != id)).ToList();
            // referenceIds are record ids named in a matching saved request's payload that the
            // rebuilt group does not contain. Their pending messages join the candidates so that
            // everything the request covers is considered. The id check stops a message being
            // added twice, and the list is sorted again afterwards. The match is on RecordId
            // alone, not table.
            if (referenceIds.Count > 0)
            {
                foreach (SyncOutboxMessageEntity row in await db.SyncOutboxMessages.Where(row => row.OrganizationId == organizationId && row.ProcessedUtc == null && referenceIds.Contains(row.RecordId)).OrderBy(row => row.OccurredUtc).ThenBy(row => row.TableName).ToListAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (candidates.All(candidate => candidate.SyncOutboxMessageId != row.SyncOutboxMessageId)) candidates.Add(row);
                }
                candidates = candidates.OrderBy(row => row.OccurredUtc).ThenBy(row => row.TableName).ToList();
            }
            handled = candidates.Select(row => row.SyncOutboxMessageId).Where(id => id != seedMessageId).ToHashSet(StringComparer.Ordinal);
            HashSet<string> knownExisting = group.Records
                .Select(row => row.TableName + "/" + row.RecordId).ToHashSet(StringComparer.Ordinal);
            List<SyncOutboxMessageEntity> sendable = candidates.ToList();
            foreach (FinancialConflictGroupRecord record in group.Records.Where(row => !knownExisting.Contains(Key(row))).ToList())
            {
                SyncOutboxMessageEntity? message = sendable.Where(row => row.TableName == record.TableName && row.RecordId == record.RecordId).OrderByDescending(message => message.ExpectedVersion).FirstOrDefault()
                    ?? await db.SyncOutboxMessages.Where(message => message.OrganizationId == organizationId && message.ProcessedUtc == null && message.TableName == record.TableName && message.RecordId == record.RecordId).OrderByDescending(message => message.ExpectedVersion).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
                if (message is not null) sendable.Add(message);
            }
            // Keeps one message per table/record key: the highest ExpectedVersion wins, then the
            // latest OccurredUtc, then the largest id. For example, messages for Income/I1 at
            // versions 2 and 3 leave only the version 3 message. The survivors are then sorted by
            // OccurredUtc and table name.
            List<SyncOutboxMessageEntity> order = sendable
                .GroupBy(row => row.TableName + "/" + row.RecordId)
                .Select(group => group.OrderByDescending(row => row.ExpectedVersion).ThenByDescending(row => row.OccurredUtc).ThenByDescending(row => row.SyncOutboxMessageId, StringComparer.Ordinal).First())
                .OrderBy(row => row.OccurredUtc).ThenBy(row => row.TableName).ThenBy(row => Math.Abs(0 - string.CompareOrdinal(row.SyncOutboxMessageId, seedMessageId))).ToList();
            // Captures the group's record fingerprint and a hash of each chosen message.
            // ApplyAcceptedAsync compares against these later. An edited, processed or removed
            // message, or any change to the group's rows, then counts as a change, and local rows
            // are not overwritten.
            var capture = new Capture(1, Fingerprint(group.Records), order.Select(row => new CapturedMessage(row.SyncOutboxMessageId, row.TableName, row.RecordId, MessageHash(row))).ToList());
            // A message with AttemptCount of 5 or more was parked by MarkNeedsReview. One parked
            // message halts the whole group: a note is written to ChangeHistory for that record
            // and the method returns without sending anything. Only the first parked message in
            // order gets a note, because the loop returns on it.
            for (int index = 0; index < order.Count; index++)
            {
                SyncOutboxMessageEntity row = order[index];
                if (row.AttemptCount < 5) continue;
                row.AttemptCount = Math.Min(row.AttemptCount, 5);
                db.ChangeHistory.Add(new ChangeHistoryEntity { OrganizationId = organizationId, EntityType = row.TableName, EntityId = row.RecordId, Action = "FinancialGroupNeedsSaveReview", Summary = row.LastError ?? "Open the complete transaction to review or recover it.", ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ChangedByMemberId = memberId, IsRestorable = false });
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                return new FinancialGroupOutboxProcessResult(group.Records.Select(row => row.TableName + "/" + row.RecordId).ToHashSet(), false, false, false, "Open the complete transaction to review or recover it.", null);
            }

            // submitted records whether a request was sent now or earlier, and ApplyAcceptedAsync
            // passes it through into the result.
            bool submitted = false;
            if (saves.Count > 0)
            {
                // The most recent commit attempt is examined first. A save that already has
                // CommitAttemptUtc may have reached the server, so it is never resent from here;
                // the loop records that it was submitted, takes the server's answer kept from that
                // attempt, if any, as the known snapshot once it is confirmed, and stops.
                foreach (FinancialGroupCommandEntity save in saves.OrderByDescending(row => row.CommitAttemptUtc ?? row.CreatedUtc))
                {
                    if (save.CommitAttemptUtc.HasValue)
                    {
                        submitted = true;
                        // A stored answer is validated before it is trusted as known. If it fails,
                        // ValidateAccepted throws InvalidOperationException and the catch at the
                        // end returns a result instead of applying anything.
                        if (save.ServerResponseJson is not null && JsonSerializer.Deserialize<FinancialGroupCommandResult>(save.ServerResponseJson, JsonOptions) is { } answer) { ValidateAccepted(db, save, answer); known = answer.Snapshot; }
                        break;
                    }
                    // A save that has never been attempted is sent only when all of these hold:
                    // its ConflictId is "outbox:" plus its own CommandId, its kind and group id
                    // match the rebuilt group, and pending messages still exist for the group's
                    // records. Otherwise it is parked as superseded and removed from saves.
                    // Removing it inside this foreach works because OrderByDescending buffers the
                    // list before it yields the first item.
                    if (save.ConflictId != "outbox:" + save.CommandId || save.Kind != group.Kind || save.GroupId != group.Id || await HasGroupConflictsAsync(db, organizationId, group.Records, cancellationToken).ConfigureAwait(false) is false)
                    {
                        MarkNeedsReview(db, order, group.Records, null, "This transaction edit was replaced before it reached the server. Open it to review the current balance.", save.CommandId);
                        // BeforeJson keeps the exact unsent payload and AfterJson the capture
                        // JSON, so the superseded request stays in the audit trail after the
                        // command is dropped from this pass.
                        db.ChangeHistory.Add(new ChangeHistoryEntity { OrganizationId = organizationId, EntityType = "FinancialGroupOutbox", EntityId = group.Id, Action = "FinancialGroupSupersededWithoutSubmission", Summary = "An old pending request was replaced before submission and its complete rows were preserved.", BeforeJson = save.PayloadJson, AfterJson = save.LocalFingerprint, ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ChangedByMemberId = memberId, IsRestorable = false });
                        saves.Remove(save); continue;
                    }
                    // CommitAttemptUtc is stamped and saved before the gateway call. If the
                    // process stops after the request leaves, the next run sees the stamp and
                    // takes the branch above, which never resends. ??= keeps the first attempt
                    // time, while RetryAttemptCount grows with every stamp.
                    submitted = true;
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    save.CommitAttemptUtc ??= now;
                    save.LastAttemptUtc = now;
                    save.RetryAttemptCount += 1;
                    await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // SubmitSavedAsync returns the applied result; its validation or apply
                        // failures are handled by the catch clauses below.
                        return await SubmitSavedAsync(save, cancellationToken).ConfigureAwait(false);
                    }
                    catch (FinancialGroupCommandRejectedException exception) when (ConfirmedRejection(save, exception.ServerResponseJson))
                    {
                        // Only a rejection whose body satisfies ConfirmedRejection is settled here
                        // as Blocked. A null body makes JsonDocument.Parse throw inside the
                        // filter, and C# treats an exception in a filter as false, so that case
                        // falls to the general handler.
                        MarkNeedsReview(db, order, group.Records, null, exception.ServerResponseJson ?? exception.Message, save.CommandId);
                        db.ChangeHistory.Add(new ChangeHistoryEntity { OrganizationId = organizationId, EntityType = "FinancialGroupOutbox", EntityId = group.Id, Action = "FinancialGroupSaveRejected", Summary = exception.ServerResponseJson ?? exception.Message, BeforeJson = save.PayloadJson, AfterJson = save.LocalFingerprint, ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ChangedByMemberId = memberId, IsRestorable = false });
                        // Completing the command as Blocked takes it out of ProcessPendingAsync's
                        // open-command query, while the parked rows remain as conflicts.
                        save.CompletedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        save.ResultKind = "Blocked"; save.ErrorCode = "financial_group_validation"; save.LastError = exception.ServerResponseJson ?? exception.Message;
                        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                        return new FinancialGroupOutboxProcessResult(snapshot.group.Records.Select(row => row.TableName + "/" + row.RecordId).ToHashSet(), true, true, true, exception.ServerResponseJson ?? exception.Message, save.CommandId);
                    }
                    catch (Exception exception)
                    {
                        // Any other failure, including a timeout or an answer that fails
                        // ValidateAccepted, leaves CommitAttemptUtc set and the command open. If
                        // SubmitSavedAsync already put ServerResponseJson on this tracked entity,
                        // the save below stores it too, so the next run takes the stored answer
                        // instead of resending.
                        save.LastAttemptUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        // ??= keeps an earlier error code, so a more specific code already on the
                        // command is not replaced.
                        save.ErrorCode ??= "financial_group_save_attempted";
                        // Caps the stored message at 2000 characters; a 5000-character message
                        // keeps its first 2000.
                        save.LastError = exception.Message[..Math.Min(2000, exception.Message.Length)];
                        MarkNeedsReview(db, order, group.Records, null, "The exact transaction request was sent but the response was not confirmed. Pull refresh before trying again.", save.CommandId);
                        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                        return new FinancialGroupOutboxProcessResult(snapshot.group.Records.Select(row => row.TableName + "/" + row.RecordId).ToHashSet(), true, false, false, "Pull refresh, then open this transaction to finish the same exact request.", null);
                    }
                }
            }

            if (group.Kind == "Receipt" && group.Records.Count > 0 && group.Records.All(row => row.TableName == "IncomeSplitFundAllocation"))
            {
                group = await ReadGroupAsync(db, organizationId, group.Records[0].TableName, group.Records[0].RecordId, cancellationToken).ConfigureAwait(false);
            }
            Dictionary<string, FinancialConflictGroupRecord> rows = group.Records.ToDictionary(row => row.TableName + "/" + row.RecordId, StringComparer.Ordinal);
            // Rows are keyed by table/record. The sort places Income and ExpenseTransactions rows
            // first and all other tables after them, with record id breaking ties.
            var records = rows.Values.OrderBy(row => row.TableName == "Income" ? 0 : row.TableName == "IncomeSplitFundAllocation" ? 1 : row.TableName == "ExpenseTransactions" ? 0 : 1).ThenBy(row => row.RecordId, StringComparer.Ordinal).ToArray();
            // validate starts true only when every Income and BudgetExpenses row has a positive
            // numeric Amount. All over zero such rows is true, which is why an empty record set is
            // forced to false next.
            bool validate = records.Where(row => row.TableName is "Income" or "BudgetExpenses")
                .All(row => Property(row.Record, "Amount") is { ValueKind: JsonValueKind.Number } value && value.TryGetDecimal(out decimal amount) && amount > 0);
            if (records.Length == 0) validate = false;
            if (group.Kind == "Receipt")
            {
                // The receipt's Income rows may share at most one non-empty IncomeGroupId, and
                // that id must equal group.Id; anything else clears validate.
                var parentIds = records.Where(row => row.TableName == "Income").Select(row => Text(row.Record, "IncomeGroupId")).Where(value => !string.IsNullOrEmpty(value)).Distinct().ToArray();
                if (parentIds.Length > 1 || parentIds.Length == 1 && parentIds[0] != group.Id) validate = false;
                // Each parent's IncomeGroupTotal must equal the sum of Amount over every income,
                // and IncomeGroupAllocationCount must equal the income count. For example, amounts
                // 60 and 40 need a total of 100 and a count of 2. Money throws
                // InvalidOperationException on a missing or non-cent amount, and the outer handler
                // turns that into a result.
                if (validate)
                    foreach (var parent in records.Where(row => Text(row.Record, "IncomeGroupId") is { Length: > 0 }))
                        if (Money(parent.Record, "IncomeGroupTotal") != records.Where(row => row.TableName == "Income").Sum(row => Money(row.Record, "Amount")) || Property(parent.Record, "IncomeGroupAllocationCount").ValueKind != JsonValueKind.Number || !Property(parent.Record, "IncomeGroupAllocationCount").TryGetInt32(out int count) || count != records.Count(row => row.TableName == "Income")) validate = false;
            }
            else
            {
                // live holds the payment lines not flagged IsDeleted, and the header total below
                // is compared with their sum only.
                FinancialConflictGroupRecord[] transactions = records.Where(row => row.TableName == "ExpenseTransactions").ToArray();
                FinancialConflictGroupRecord[] budget = records.Where(row => row.TableName == "BudgetExpenses").ToArray();
                FinancialConflictGroupRecord[] live = budget.Where(row => !Deleted(row.Record)).ToArray();
                // A payment has at most one header. With no header it must have exactly one line.
                // With a header, its id must be the group id, every line must point to it, a
                // deleted header must have no live lines, and a live header's TotalAmount must
                // equal the sum of live line amounts.
                if (transactions.Length > 1 || transactions.Length == 0 && budget.Length != 1 || transactions.Length == 1 && (transactions[0].RecordId != group.Id || records.Any(row => row.TableName == "BudgetExpenses" && Text(row.Record, "ExpenseTransactionId") != group.Id) || (Deleted(transactions[0].Record) ? live.Length != 0 : Money(transactions[0].Record, "TotalAmount") != live.Sum(row => Money(row.Record, "Amount")) || live.Length == 0))) validate = false;
            }
            if (validate)
            {
                // Runs the statement-cycle, closed-period, reconciliation-draft and
                // pending-allocation checks on the reordered records. Any failure only clears
                // validate, so the group is parked instead of applied.
                try { await ValidateUnpostedAsync(db, organizationId, group with { Records = records }, cancellationToken).ConfigureAwait(false); }
                catch (InvalidOperationException) { validate = false; }
            }
            // Only a known server snapshot is applied. Without one (no save left, or an attempt
            // whose answer never came back) the group is parked for review below.
            if (validate && known is not null) return await ApplyAcceptedAsync(saves.Last(), capture, known, submitted, cancellationToken).ConfigureAwait(false);
            // The known server snapshot, when there is one, goes into each new conflict so the
            // server record sits beside the local one; no command id is passed here.
            MarkNeedsReview(db, order, records, known, "A newer allocation needs review; the complete receipt or payment was not overwritten.");
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // ExecuteUpdateAsync writes straight to the database after SaveChangesAsync and
            // bypasses the change tracker. Every open command among the candidate ids is closed as
            // OperatorReviewPreserved, which removes them from ProcessPendingAsync's open-command
            // query while their parked messages remain.
            await db.FinancialGroupCommands.Where(row => row.OrganizationId == organizationId && commandIds.Contains(row.CommandId) && row.CompletedUtc == null).ExecuteUpdateAsync(row => row.SetProperty(value => value.CompletedUtc, DateTimeOffset.UtcNow.ToUnixTimeSeconds()).SetProperty(value => value.ResultKind, _ => "OperatorReviewPreserved").SetProperty(value => value.ErrorCode, _ => "financial_group_newer_edit_review").SetProperty(value => value.LastError, _ => "Newer financial edits remain pending for review; immutable transaction evidence was retained."), cancellationToken).ConfigureAwait(false);
            return new FinancialGroupOutboxProcessResult(snapshot.group.Records.Select(row => row.TableName + "/" + row.RecordId).ToHashSet(), true, false, false, "Newer edits need review. The immutable transaction request is preserved.", null);
        }
        catch (FinancialGroupServerProcessingRequiredException exception)
        {
            // Each of the three catch clauses builds the same kind of result: the group's keys
            // (empty if the group was never read), whether a server snapshot was known, and the
            // exception message. None of them calls SaveChangesAsync, so tracked edits made before
            // the throw, such as MarkNeedsReview changes, are discarded with the context.
            return new FinancialGroupOutboxProcessResult((snapshot.group?.Records ?? Array.Empty<FinancialConflictGroupRecord>()).Select(row => row.TableName + "/" + row.RecordId).ToHashSet(), known is not null, false, false, exception.Message, null);
        }
        catch (InvalidOperationException exception)
        {
            return new FinancialGroupOutboxProcessResult((snapshot.group?.Records ?? Array.Empty<FinancialConflictGroupRecord>()).Select(row => row.TableName + "/" + row.RecordId).ToHashSet(), known is not null, false, false, exception.Message, null);
        }
        catch (Exception exception)
        {
            return new FinancialGroupOutboxProcessResult((snapshot.group?.Records ?? Array.Empty<FinancialConflictGroupRecord>()).Select(row => row.TableName + "/" + row.RecordId).ToHashSet(), known is not null, false, false, exception.Message, null);
        }
        finally { await db.DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Sends the saved request exactly as stored and applies the confirmed answer. ReadCapture runs
    /// first, so a malformed capture throws before anything is sent.
    /// </summary>
    private async Task<FinancialGroupOutboxProcessResult> SubmitSavedAsync(FinancialGroupCommandEntity saved, CancellationToken ct)
    {
        Capture capture = ReadCapture(saved);
        // The saved request, with every record of the group, is the body. The server must return
        // the complete group, and ValidateAccepted checks that.
        using JsonDocument request = JsonDocument.Parse(saved.PayloadJson);
        FinancialGroupCommandResult result = await _gateway.SaveAsync(saved.OrganizationId, new FinancialConflictGroupSaveRequest(saved.OrganizationId, saved.CommandId, saved.Kind, saved.GroupId, request.RootElement), ct).ConfigureAwait(false);
        // The answer is serialized onto the entity before validation. If validation or apply then
        // fails, the caller's tracked copy still carries it and the caller's save keeps it for the
        // next run.
        saved.ServerResponseJson = JsonSerializer.Serialize(result);
        // A short-lived context is opened because ValidateAccepted reads the EF model through
        // BusinessJson to normalize records.
        await using (CharitySyncDbContext db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false))
            ValidateAccepted(db, saved, result);
        return await ApplyAcceptedAsync(saved, capture, result.Snapshot, true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies an accepted server snapshot on a new context inside one transaction, so local rows,
    /// outbox messages, conflicts, baselines, audit and command completion commit together or not
    /// at all. If the group or its messages differ from the capture, local rows stay untouched and
    /// newer edits are parked next to the server version.
    /// </summary>
    private async Task<FinancialGroupOutboxProcessResult> ApplyAcceptedAsync(FinancialGroupCommandEntity command, Capture capture, FinancialConflictGroupSnapshot? fresh, bool submitted, CancellationToken ct)
    {
        var db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using (db)
        {
            db.SuppressAuditInfo = true;
            await using var transaction = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        {
            // The command is reloaded in this context and must still be open; if another run
            // completed it first, SingleAsync throws and nothing is applied.
            FinancialGroupCommandEntity saved = await db.FinancialGroupCommands.Where(row => row.CommandId == command.CommandId && row.CompletedUtc == null).SingleAsync(ct).ConfigureAwait(false);
            // The group is rebuilt from the first record of the stored request, not from the seed.
            // If ReadGroupAsync throws InvalidOperationException, as it does when a row it looks
            // up with SingleAsync is missing, current stays null and the apply counts as changed.
            FinancialConflictGroupRecord request = RequestRecords(command).First();
            Group? current = null;
            try { current = await ReadGroupAsync(db, command.OrganizationId, request.TableName, request.RecordId, ct).ConfigureAwait(false); }
            catch (InvalidOperationException) { }
            var ids = capture.Messages.Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
            List<SyncOutboxMessageEntity> originalMessages = await db.SyncOutboxMessages.Where(row => row.OrganizationId == command.OrganizationId && ids.Contains(row.SyncOutboxMessageId)).ToListAsync(ct).ConfigureAwait(false);
            // changed is true in any of these cases: the rebuilt group differs from the capture in
            // kind, id or record fingerprint; a captured message is missing; or a captured message
            // is now processed or has a different hash. For example, editing one Amount after
            // capture changes the fingerprint, and re-queuing a message with a new ExpectedVersion
            // changes its hash.
            bool changed = current is null || current.Kind != command.Kind || current.Id != command.GroupId || Fingerprint(current.Records) != capture.RecordsFingerprint || originalMessages.Count != capture.Messages.Count || originalMessages.Any(row => row.ProcessedUtc.HasValue || MessageHash(row) != capture.Messages.Single(item => item.Id == row.SyncOutboxMessageId).Hash);
            if (changed is not true)
            {
                // With the capture intact, two more checks can still set changed: a pending
                // message on a group record that was not captured, or a ValidateUnpostedAsync
                // failure such as a date inside a closed period.
                List<SyncOutboxMessageEntity> groupMessages = await GroupMessagesAsync(db, command.OrganizationId, current!.Records, ct).ConfigureAwait(false);
                changed = groupMessages.Any(row => ids.Contains(row.SyncOutboxMessageId) is false);
                try { await ValidateUnpostedAsync(db, command.OrganizationId, current, ct).ConfigureAwait(false); } catch (InvalidOperationException) { changed = true; }
            }
            // beforeJson holds the local rows and captured messages as they were before any
            // overwrite, for the audit row written below.
            string beforeJson = JsonSerializer.Serialize(new { Records = current?.Records, Messages = originalMessages });
            if (changed is false)
            {
                // Server rows are written in this order: headers (0), then incomes and payment
                // lines (1), then allocations (2). A header or income is therefore written before
                // the rows that reference it.
                foreach (FinancialConflictGroupRecord row in fresh!.Records.OrderBy(row => row.TableName == "ExpenseTransactions" ? 0 : row.TableName == "IncomeSplitFundAllocation" ? 2 : 1))
                {
                    // The table name selects the EF entity type, and Single throws unless exactly
                    // one mapped type has that table. The server JSON is deserialized into that
                    // CLR type and then either added as a new entity or copied over the existing
                    // one with SetValues.
                    IEntityType type = db.Model.GetEntityTypes().Single(type => type.GetTableName() == row.TableName);
                    object remote = JsonSerializer.Deserialize(row.Record.GetRawText(), type.ClrType, JsonOptions)!;
                    object? existing = await FindAsync(db, row.TableName, row.RecordId, ct).ConfigureAwait(false);
                    if (existing is null) db.Add(remote);
                    else db.Entry(existing).CurrentValues.SetValues(remote);
                }
            }
            // Server baselines are recorded for every returned row, whether or not local rows were
            // overwritten.
            foreach (FinancialConflictGroupRecord row in fresh!.Records)
                await SyncServerBaselineStore.RecordAsync(db, row.TableName, row.RecordId, row.Record, ct).ConfigureAwait(false);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Only captured messages that are still unprocessed and unchanged are marked processed
            // and reset. A message edited after capture keeps its pending state and is parked just
            // below.
            foreach (SyncOutboxMessageEntity? message in originalMessages.Where(row => !row.ProcessedUtc.HasValue && MessageHash(row) == capture.Messages.Single(item => item.Id == row.SyncOutboxMessageId).Hash))
            { message.ProcessedUtc = now; message.AttemptCount = 0; message.LastError = null; }
            if (changed)
            {
                // When the group could not be rebuilt, the stored request's records stand in as
                // the local side of each conflict.
                IReadOnlyList<FinancialConflictGroupRecord> rows = current?.Records ?? RequestRecords(command);
                List<SyncOutboxMessageEntity> groupMessages = await GroupMessagesAsync(db, command.OrganizationId, rows, ct).ConfigureAwait(false);
                MarkNeedsReview(db, groupMessages, rows, fresh, "The whole transaction was accepted, but newer device edits remain pending. Review both versions; expected versions were not automatically rebased.", command.CommandId);
            }
            db.ChangeHistory.Add(new ChangeHistoryEntity { OrganizationId = command.OrganizationId, EntityType = "FinancialGroupOutbox", EntityId = command.GroupId, Action = changed ? "FinancialGroupSavedNewerEditsPreserved" : "FinancialGroupSaved", Summary = changed ? "Atomic save accepted; newer local allocations were preserved for explicit review." : "Saved the complete receipt or payment atomically; original queued records are retained in this audit.", BeforeJson = beforeJson, AfterJson = JsonSerializer.Serialize(new { command.CommandId, command.PayloadJson, command.ServerResponseJson, Snapshot = fresh! }), ChangedAtUtc = now, ChangedByMemberId = command.MemberId, IsRestorable = false });
            // RequireMember is checked again right before SaveChangesAsync and commit. If the
            // member changed while the request was in flight, it throws, the transaction is
            // disposed uncommitted and the apply is rolled back.
            await FinancialGroupCommandStore.CompleteAsync(db, saved, command.ServerResponseJson!, ct).ConfigureAwait(false);
            RequireMember(command.MemberId);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            // The set of touched tables is returned only when local rows were overwritten; when
            // changed is true it is null.
            return new FinancialGroupOutboxProcessResult(ids, submitted, true, changed, changed ? "Saved the whole transaction; newer local edits need review and were not overwritten." : null, command.CommandId, changed ? null : fresh!.Records.Select(row => row.TableName).ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
        }
    }

    private async Task<FinancialGroupOutboxProcessResult> SettleRejectedAsync(FinancialGroupCommandEntity command, Capture capture, string explanation, CancellationToken ct)
    {
        var db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using (db)
        {
            db.SuppressAuditInfo = true;
            await using var transaction = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
            FinancialGroupCommandEntity saved = await db.FinancialGroupCommands.Where(row => row.CommandId == command.CommandId && row.CompletedUtc == null).SingleAsync(ct).ConfigureAwait(false);
            var ids = capture.Messages.Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
            List<SyncOutboxMessageEntity> rows = await db.SyncOutboxMessages.Where(row => row.OrganizationId == command.OrganizationId && row.ProcessedUtc == null && ids.Contains(row.SyncOutboxMessageId)).ToListAsync(ct).ConfigureAwait(false);
            MarkNeedsReview(db, rows, RequestRecords(command), null, explanation);
            db.ChangeHistory.Add(new ChangeHistoryEntity { OrganizationId = command.OrganizationId, EntityType = "FinancialGroupOutbox", EntityId = command.GroupId, Action = "FinancialGroupSaveRejected", Summary = explanation, BeforeJson = command.PayloadJson, AfterJson = command.ServerResponseJson, ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ChangedByMemberId = command.MemberId, IsRestorable = false });
            FinancialGroupCommandStore.Complete(saved);
            RequireMember(command.MemberId);
            await db.SaveChangesAsync(ct).ConfigureAwait(false); await transaction.CommitAsync(ct).ConfigureAwait(false);
            return new FinancialGroupOutboxProcessResult(ids, true, true, true, explanation, command.CommandId);
        }
    }

    /// <summary>
    /// Builds the complete receipt or payment that contains one record. First it works out the
    /// group id: an allocation takes its income's IncomeGroupId, an income with an "outbox:" group
    /// id takes that id, a payment line takes its header id, and anything else uses its own id. It
    /// then loads every row of the group with global query filters ignored and serializes each
    /// entity's mapped properties to JSON.
    /// </summary>
    private static async Task<Group> ReadGroupAsync(CharitySyncDbContext db, string org, string table, string id, CancellationToken ct)
    {
        // Any table other than the three named ones is treated as BudgetExpenses.
        string groupTable = table == "Income" ? "Income" : table == "ExpenseTransactions" ? "ExpenseTransactions" : table == "IncomeSplitFundAllocation" ? "IncomeSplitFundAllocation" : "BudgetExpenses";
        string groupId = id;
        if (table == "IncomeSplitFundAllocation" || (table == "Income" && (await db.Incomes.IgnoreQueryFilters().Where(row => row.IncomeId == id).Select(row => row.IncomeGroupId).SingleOrDefaultAsync(ct).ConfigureAwait(false)).StartsWith("outbox:", StringComparison.Ordinal)))
        {
            if (table == "IncomeSplitFundAllocation")
            {
                IncomeSplitFundAllocationEntity? fund = await db.IncomeSplitFundAllocations.Where(row => row.OrganizationId == org && row.IncomeSplitFundAllocationEntityId == id).IgnoreQueryFilters().SingleAsync(ct).ConfigureAwait(false);
                groupTable = "Income";
                // [7..] strips the "outbox:" prefix, so an IncomeGroupId of "outbox:R9" gives R9.
                // The allocation is resolved through IncomeId1 only.
                groupId = (await db.Incomes.IgnoreQueryFilters().Where(row => row.IncomeId == fund.IncomeId1).Select(row => row.IncomeGroupId).SingleAsync(ct).ConfigureAwait(false))![7..];
            }
            else
            {
                IncomeEntity? income = await db.Incomes.Where(row => row.OrganizationId == org && row.IncomeId == id).IgnoreQueryFilters().SingleAsync(ct).ConfigureAwait(false);
                groupId = income.IncomeGroupId[7..];
            }
        }
        // A payment line belongs to its header's group, or is its own group when it has none.
        else if (groupTable == "BudgetExpenses" && await db.BudgetExpenses.IgnoreQueryFilters().Where(row => row.OrganizationId == org && row.BudgetExpenseId == id).Select(row => row.ExpenseTransactionId).SingleOrDefaultAsync(ct).ConfigureAwait(false) is { Length: > 0 } headerId)
            groupId = headerId;
        // Keys are table/record, so a second row with the same key would make Add throw
        // ArgumentException.
        var rows = new Dictionary<string, FinancialConflictGroupRecord>(StringComparer.Ordinal);
        if (groupTable == "Income")
        {
            // Incomes are matched on the prefixed IncomeGroupId, so groupId is prefixed again
            // here. Each entity becomes a JSON object of its EF model properties keyed by property
            // name.
            foreach (IncomeEntity? income in await db.Incomes.Where(row => row.OrganizationId == org && row.IncomeGroupId == "outbox:" + groupId).IgnoreQueryFilters().ToListAsync(ct).ConfigureAwait(false)) { var e = db.Model.GetEntityTypes().Single(i => i.GetTableName() == "Income"); var value = JsonSerializer.SerializeToElement(e.GetProperties().ToDictionary(p => p.Name, p => p.PropertyInfo!.GetValue(income)), JsonOptions); rows.Add("Income/" + income.IncomeId, new FinancialConflictGroupRecord("Income", income.IncomeId, value)); }
            // An allocation joins the group when either IncomeId1 or IncomeId2 points at an income
            // of the group, so an allocation that links a group income to an outside income is
            // pulled in as well.
            foreach (IncomeSplitFundAllocationEntity? fund in await db.IncomeSplitFundAllocations.Where(row => row.OrganizationId == org && db.Incomes.IgnoreQueryFilters().Any(income => (income.IncomeId == row.IncomeId1 || income.IncomeId == row.IncomeId2) && income.IncomeGroupId == "outbox:" + groupId)).IgnoreQueryFilters().ToListAsync(ct).ConfigureAwait(false)) { var e = db.Model.GetEntityTypes().Single(i => i.GetTableName() == "IncomeSplitFundAllocation"); var value = JsonSerializer.SerializeToElement(e.GetProperties().ToDictionary(p => p.Name, p => p.PropertyInfo!.GetValue(fund)), JsonOptions); rows.Add("IncomeSplitFundAllocation/" + fund.IncomeSplitFundAllocationEntityId, new FinancialConflictGroupRecord("IncomeSplitFundAllocation", fund.IncomeSplitFundAllocationEntityId, value)); }
        }
        else
        {
            // A payment collects the header whose id is the group id, every line that points to
            // it, and a line whose own id is the group id, which covers a standalone line that has
            // no header.
            foreach (ExpenseTransactionEntity? header in await db.ExpenseTransactions.Where(row => row.OrganizationId == org && row.ExpenseTransactionId == groupId).IgnoreQueryFilters().ToListAsync(ct).ConfigureAwait(false)) { var e = db.Model.GetEntityTypes().Single(i => i.GetTableName() == "ExpenseTransactions"); var value = JsonSerializer.SerializeToElement(e.GetProperties().ToDictionary(p => p.Name, p => p.PropertyInfo!.GetValue(header)), JsonOptions); rows.Add("ExpenseTransactions/" + header.ExpenseTransactionId, new FinancialConflictGroupRecord("ExpenseTransactions", header.ExpenseTransactionId, value)); }
            foreach (BudgetExpenseEntity? line in await db.BudgetExpenses.Where(row => row.OrganizationId == org && (row.ExpenseTransactionId == groupId || row.BudgetExpenseId == groupId)).IgnoreQueryFilters().ToListAsync(ct).ConfigureAwait(false)) { var e = db.Model.GetEntityTypes().Single(i => i.GetTableName() == "BudgetExpenses"); var value = JsonSerializer.SerializeToElement(e.GetProperties().ToDictionary(p => p.Name, p => p.PropertyInfo!.GetValue(line)), JsonOptions); rows.Add("BudgetExpenses/" + line.BudgetExpenseId, new FinancialConflictGroupRecord("BudgetExpenses", line.BudgetExpenseId, value)); }
        }
        // Records are sorted by table, then id, both ordinally, so the same rows come back in the
        // same order on every read. SeedTable and SeedId keep the arguments passed in.
        return new Group(groupTable == "Income" ? "Receipt" : "Payment", groupId, table, id, rows.Values.OrderBy(row => row.TableName, StringComparer.Ordinal).ThenBy(row => row.RecordId, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Throws InvalidOperationException when the group may not be changed locally; ProcessAsync
    /// turns that into a parked group and ApplyAcceptedAsync into a changed apply. Only Income and
    /// ExpenseTransactions rows supply the bank accounts, dates and ids used by the checks.
    /// </summary>
    private static async Task ValidateUnpostedAsync(CharitySyncDbContext db, string org, Group group, CancellationToken ct)
    {
        var accounts = group.Records.Where(row => row.TableName is "Income" or "ExpenseTransactions").Select(row => Text(row.Record, "BankAccountId")).Where(value => !string.IsNullOrEmpty(value)).Distinct().ToArray();
        var recordIds = group.Records.Where(row => row.TableName is "Income" or "ExpenseTransactions").Select(row => row.RecordId).ToArray();
        var incomeIds = group.Records.Where(row => row.TableName is "Income").Select(row => row.RecordId).ToArray();
        // For each non-deleted statement cycle, a row that is not bank-imported and has a
        // parseable date is blocked when its bank account matches and its date is on or before the
        // cycle date. For example, a row dated the 10th on an account whose cycle is dated the
        // 15th throws. Bank-imported rows and rows whose date does not parse are skipped.
        foreach (BankStatementCycleEntity cycle in await db.BankStatementCycles.Where(cycle => cycle.OrganizationId == org && !cycle.IsDeleted).ToListAsync(ct).ConfigureAwait(false))
            foreach (FinancialConflictGroupRecord row in group.Records.Where(row => row.TableName is "Income" or "ExpenseTransactions"))
            {
                if ((row.Record.TryGetProperty("IsBankImported", out JsonElement imported) && imported.ValueKind == JsonValueKind.True) || (row.Record.TryGetProperty("BankImportExternalId", out JsonElement external) && external.ValueKind == JsonValueKind.String && external.GetString()?.Length > 0) || DateTime.TryParse(Text(row.Record, row.TableName == "Income" ? "DateReceived" : "PurchasedAt"), out DateTime date) is false) continue;
                if (cycle.BankAccountId == Text(row.Record, "BankAccountId") && date.Date <= cycle.CycleDate.Date) throw new InvalidOperationException("The transaction date is through a confirmed bank statement cycle. Change the bank account/date or unconfirm the cycle.");
            }
        // Only the first Income or header row's date is checked against closed periods, with both
        // ends inclusive, so a date equal to PeriodStart or PeriodEnd throws.
        if (group.Records.Any(row => row.TableName is "Income" or "ExpenseTransactions") && DateTime.TryParse(group.Records.Where(row => row.TableName is "Income" or "ExpenseTransactions").Select(row => Text(row.Record, row.TableName == "Income" ? "DateReceived" : "PurchasedAt")).FirstOrDefault(), out DateTime postingDate)) foreach (FinancialPeriodCloseEntity close in await db.FinancialPeriodCloses.Where(close => close.OrganizationId == org && !close.IsDeleted).ToListAsync(ct).ConfigureAwait(false)) if (postingDate.Date >= close.PeriodStart.Date && postingDate.Date <= close.PeriodEnd.Date) throw new InvalidOperationException("Reopen the locked financial period before changing a transaction in this date range.");
        // Reconciliation drafts (statement cycles not yet finalised) are searched for the first
        // distinct bank account only. Deleted cycles are ignored.
        if (accounts.Length > 0) foreach (BankStatementCycleEntity session in await db.BankStatementCycles.Where(session => session.OrganizationId == org && session.BankAccountId == accounts[0] && !session.IsReconciled && !session.IsDeleted).ToListAsync(ct).ConfigureAwait(false)) if (await db.Incomes.AnyAsync(row => row.OrganizationId == org && row.ReconciledBankStatementCycleId == session.BankStatementCycleId && recordIds.Contains(row.IncomeId), ct).ConfigureAwait(false) || await db.ExpenseTransactions.AnyAsync(row => row.OrganizationId == org && row.ReconciledBankStatementCycleId == session.BankStatementCycleId && recordIds.Contains(row.ExpenseTransactionId), ct).ConfigureAwait(false)) throw new InvalidOperationException("Discard the open bank reconciliation draft before changing reconciled entries.");
        // Pending Income messages whose payload names one of the group's allocations block the
        // change.
        if (await HasPendingReferencesAsync(db, org, group.Records.Where(row => row.TableName == "IncomeSplitFundAllocation").ToArray(), ct).ConfigureAwait(false)) throw new InvalidOperationException("Send or preserve the pending allocation edit before changing this transaction.");
        // Blocks the change when any allocation linked through IncomeId1 or IncomeId2 to one of
        // the group's incomes has its own pending outbox message.
        if (incomeIds.Length > 0) { var paths = incomeIds.Select(id => "Income/" + id).ToHashSet(StringComparer.Ordinal); paths.UnionWith((await db.SyncOutboxMessages.Where(row => row.OrganizationId == org && row.ProcessedUtc == null && row.TableName == "IncomeSplitFundAllocation").Select(row => row.PayloadJson).ToListAsync(ct).ConfigureAwait(false)).SelectMany(payload => { using JsonDocument document = JsonDocument.Parse(payload ?? "{}"); return new[] { Text(document.RootElement, "IncomeId1"), Text(document.RootElement, "IncomeId2") }; }).Where(id => incomeIds.Contains(id)).Select(id => "Income/" + id)); if (paths.Count > 0) foreach (string fund in await db.IncomeSplitFundAllocations.Where(row => row.OrganizationId == org && (incomeIds.Contains(row.IncomeId1) || incomeIds.Contains(row.IncomeId2!))).Select(row => row.IncomeSplitFundAllocationEntityId).ToListAsync(ct).ConfigureAwait(false)) if (await db.SyncOutboxMessages.AnyAsync(row => row.OrganizationId == org && row.ProcessedUtc == null && row.TableName == "IncomeSplitFundAllocation" && row.RecordId == fund, ct).ConfigureAwait(false)) throw new InvalidOperationException("A pending allocation must be saved with the whole receipt first."); }
    }

    /// <summary>
    /// Filters by record id in the query, then by full table/record key and unprocessed state in
    /// memory, so a message for the same id in another table is dropped.
    /// </summary>
    private static async Task<List<SyncOutboxMessageEntity>> GroupMessagesAsync(CharitySyncDbContext db, string org, IReadOnlyList<FinancialConflictGroupRecord> records, CancellationToken ct)
    { var ids = records.Select(row => row.RecordId).Distinct(StringComparer.Ordinal).ToArray(); var keys = records.Select(Key).ToHashSet(StringComparer.Ordinal); return (await db.SyncOutboxMessages.Where(row => row.OrganizationId == org && ids.Contains(row.RecordId)).ToListAsync(ct).ConfigureAwait(false)).Where(row => !row.ProcessedUtc.HasValue && keys.Contains(row.TableName + "/" + row.RecordId)).ToList(); }

    /// <summary>
    /// Loads every pending message of the organization into memory and reports whether any targets
    /// one of the given records.
    /// </summary>
    private static async Task<bool> HasGroupConflictsAsync(CharitySyncDbContext db, string org, IReadOnlyList<FinancialConflictGroupRecord> records, CancellationToken ct) => (await db.SyncOutboxMessages.Where(row => row.OrganizationId == org && row.ProcessedUtc == null).ToListAsync(ct).ConfigureAwait(false)).Any(row => records.Any(r => r.TableName == row.TableName && r.RecordId == row.RecordId));
    /// <summary>
    /// Parses the payload of each pending Income message, reading a null payload as an empty
    /// object, and keeps those whose IncomeSplitFundAllocationEntityId names one of the given
    /// allocations.
    /// </summary>
    private static async Task<bool> HasPendingReferencesAsync(CharitySyncDbContext db, string org, IReadOnlyList<FinancialConflictGroupRecord> records, CancellationToken ct)
    { var ids = records.Where(row => row.TableName == "IncomeSplitFundAllocation").Select(row => row.RecordId).ToArray(); if (ids.Length == 0) return false; var references = (await db.SyncOutboxMessages.Where(row => row.OrganizationId == org && row.ProcessedUtc == null && row.TableName == "Income").Select(row => new { row.RecordId, row.PayloadJson }).ToListAsync(ct).ConfigureAwait(false)).Where(row => { using JsonDocument document = JsonDocument.Parse(row.PayloadJson ?? "{}"); return ids.Contains(Text(document.RootElement, "IncomeSplitFundAllocationEntityId")); }).Select(row => "Income/" + row.RecordId).ToHashSet(StringComparer.Ordinal); return references.Count > 0 && (await db.SyncOutboxMessages.Where(row => row.OrganizationId == org && row.ProcessedUtc == null).Select(row => new { row.TableName, row.RecordId }).ToListAsync(ct).ConfigureAwait(false)).Any(row => references.Contains(row.TableName + "/" + row.RecordId)); }

    /// <summary>
    /// Parks messages and opens at most one conflict per table/record. AttemptCount of 5 is the
    /// value that ProcessAsync and ProcessPendingAsync read as parked. Nothing is saved here; the
    /// caller's SaveChangesAsync writes these changes.
    /// </summary>
    private static void MarkNeedsReview(CharitySyncDbContext db, IEnumerable<SyncOutboxMessageEntity> messages, IReadOnlyList<FinancialConflictGroupRecord> records, FinancialConflictGroupSnapshot? server, string explanation, string? commandId = null)
    {
        var queued = messages.ToArray();
        foreach (var row in queued) { row.AttemptCount = 5; row.LastError = explanation; }
        foreach (IGrouping<string, SyncOutboxMessageEntity> group in queued.GroupBy(row => row.TableName + "/" + row.RecordId))
        {
            // The newest message for a record supplies CommandId and the fallback local payload,
            // and the oldest supplies the original server baseline fields.
            SyncOutboxMessageEntity message = group.OrderByDescending(row => row.OccurredUtc).ThenByDescending(row => row.SyncOutboxMessageId, StringComparer.Ordinal).First();
            // A record that already has an unresolved conflict gets no second one. The Local check
            // catches conflicts added earlier in this context and not yet saved, which the
            // database query cannot see.
            if (db.SyncConflicts.Local.Any(row => row.ResolvedUtc is null && row.OrganizationId == message.OrganizationId && row.TableName == message.TableName && row.RecordId == message.RecordId)) continue;
            if (db.SyncConflicts.Any(row => row.ResolvedUtc == null && row.OrganizationId == message.OrganizationId && row.TableName == message.TableName && row.RecordId == message.RecordId)) continue;
            FinancialConflictGroupRecord? localRecord = records.SingleOrDefault(row => row.TableName == message.TableName && row.RecordId == message.RecordId);
            FinancialConflictGroupRecord? remoteRecord = server?.Records.SingleOrDefault(row => row.TableName == message.TableName && row.RecordId == message.RecordId);
            SyncOutboxMessageEntity original = group.OrderBy(row => row.OccurredUtc).ThenBy(row => row.SyncOutboxMessageId, StringComparer.Ordinal).First();
            // Without a server record, ServerRecordJson holds an error object with the explanation
            // and commandId; commandId is null when the caller passed none.
            db.SyncConflicts.Add(new SyncConflictEntity { OrganizationId = message.OrganizationId, TableName = message.TableName, RecordId = message.RecordId, CommandId = message.SyncOutboxMessageId, LocalRecordJson = localRecord?.Record.GetRawText() ?? message.PayloadJson ?? "{}", ServerRecordJson = remoteRecord is null ? JsonSerializer.Serialize(new { error = "financial_group_review_required", message = explanation, commandId }) : JsonSerializer.Serialize(new { record = remoteRecord.Record, message = explanation, commandId }), OriginalServerRecordJson = original.OriginalServerRecordJson, OriginalServerVersion = original.OriginalServerVersion, BaselineCapturedUtc = original.BaselineCapturedUtc, DetectedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        }
    }

    private static void ValidateQueuedScope(SyncOutboxMessageEntity message, FinancialConflictGroupRecord record, Group group)
    {
        using JsonDocument document = JsonDocument.Parse(message.PayloadJson ?? "{}");
        JsonElement root = document.RootElement;
        if (Text(root, "OrganizationId") != Text(record.Record, "OrganizationId") || Text(root, PrimaryKey(record.TableName)) != record.RecordId) throw new InvalidOperationException("A pending allocation has an inconsistent organization or record identity.");
        string? parentField = record.TableName == "Income" ? "IncomeGroupId" : record.TableName == "BudgetExpenses" ? "ExpenseTransactionId" : null;
        if (parentField is not null) { string? parent = Text(root, parentField); if (parent is { Length: > 0 } && parent != group.Id) throw new InvalidOperationException("An older pending version belongs to another financial group. Preserve both complete operations for review."); }
    }

    /// <summary>
    /// Accepts a server answer only when it confirms this command: Accepted true, the same
    /// CommandId, a positive CommittedAtUtc and a 64-character hex RequestHash. The returned
    /// records must have the same keys as the stored request, and each must match field for field
    /// once BusinessJson strips metadata. For example, a Version raised from 3 to 4 passes, while a
    /// changed Amount throws.
    /// </summary>
    private static void ValidateAccepted(CharitySyncDbContext db, FinancialGroupCommandEntity command, FinancialGroupCommandResult result)
    {
        if (result.Accepted is not true || result.CommandId != command.CommandId || result.CommittedAtUtc <= 0 || result.RequestHash?.Length is not 64 || result.RequestHash.All(Uri.IsHexDigit) is not true) throw new InvalidOperationException("The server did not confirm this exact complete financial save.");
        ValidateSnapshot(command, result.Snapshot);
        var submitted = RequestRecords(command);
        // Sorting both key lists makes the comparison ignore record order; a missing or extra key
        // makes the sequences differ.
        if (submitted.Select(Key).Order().SequenceEqual(result.Snapshot!.Records.Select(Key).Order()) is false || submitted.Any(row => BusinessJson(db, row) != BusinessJson(db, result.Snapshot.Records.Single(remote => Key(remote) == Key(row))))) throw new InvalidOperationException("The accepted financial confirmation does not match the complete submitted transaction.");
    }

    /// <summary>
    /// Checks the snapshot's shape before any amounts. It must be complete, have SchemaVersion 3,
    /// match the command's organization, kind and group, and hold 1 to 100 records with a
    /// 64-character hex fingerprint. Each record must come from a known table, be a JSON object
    /// without case-only duplicate names, match the organization and primary key, and have Version
    /// of at least 1. Keys must be unique and tables must fit the kind, so a receipt containing a
    /// BudgetExpenses row is rejected.
    /// </summary>
    private static void ValidateSnapshot(FinancialGroupCommandEntity command, FinancialConflictGroupSnapshot? snapshot)
    {
        if (snapshot is null || snapshot.Complete is false || snapshot.SchemaVersion is not 3 || snapshot.OrganizationId != command.OrganizationId || snapshot.Kind != command.Kind || snapshot.GroupId != command.GroupId || snapshot.Records is not { Count: > 0 } || snapshot.Records.Count > MaximumRecords || snapshot.Fingerprint?.Length is not 64 || snapshot.Fingerprint.All(Uri.IsHexDigit) is not true || snapshot.Records.Any(row => row is null || Tables.Contains(row.TableName) is false || row.Record.ValueKind != JsonValueKind.Object || HasAliases(row.Record) || Text(row.Record, "OrganizationId") != command.OrganizationId || Text(row.Record, PrimaryKey(row.TableName)) != row.RecordId || Version(row.Record) < 1) || snapshot.Records.Select(Key).Distinct().Count() != snapshot.Records.Count || snapshot.Records.Any(row => command.Kind == "Receipt" ? row.TableName is not ("Income" or "IncomeSplitFundAllocation") : row.TableName is not ("ExpenseTransactions" or "BudgetExpenses"))) throw new InvalidOperationException("The server did not return a complete, scoped financial transaction. Recovery evidence remains saved.");
        // Only non-deleted Income and BudgetExpenses rows count as amounts. Each must be a
        // non-negative cent value, and their sum must be positive, so two posted rows of 0 throw.
        var posted = snapshot.Records.Where(row => row.TableName is "Income" or "BudgetExpenses").Where(row => !Deleted(row.Record)).ToArray();
        decimal total = posted.Sum(row => Money(row.Record, "Amount"));
        if (posted.Any(row => Money(row.Record, "Amount") < 0) || posted.Length > 0 && total <= 0) throw new InvalidOperationException("The server returned invalid complete-transaction amounts.");
        if (command.Kind == "Receipt")
        {
            // A receipt may carry only one parent IncomeGroupId, equal to the command's group.
            // Each parent's IncomeGroupTotal and IncomeGroupAllocationCount must equal the posted
            // total and count, so posted 60 and 40 need 100 and 2.
            var parents = snapshot.Records.Where(row => row.TableName == "Income").Select(row => Text(row.Record, "IncomeGroupId")).Where(value => !string.IsNullOrEmpty(value)).Distinct().ToArray();
            if (parents.Length > 1 || parents.Length == 1 && parents[0] != command.GroupId) throw new InvalidOperationException("The server returned unrelated receipt allocations.");
            foreach (FinancialConflictGroupRecord parent in posted.Where(row => Text(row.Record, "IncomeGroupId") is { Length: > 0 }))
                if (Money(parent.Record, "IncomeGroupTotal") != total || Property(parent.Record, "IncomeGroupAllocationCount").ValueKind != JsonValueKind.Number || Property(parent.Record, "IncomeGroupAllocationCount").TryGetInt32(out int count) is false || count != posted.Length) throw new InvalidOperationException("The server returned an incomplete receipt allocation total.");
        }
        else
        {
            FinancialConflictGroupRecord[] headers = snapshot.Records.Where(row => row.TableName == "ExpenseTransactions").ToArray();
            FinancialConflictGroupRecord[] lines = snapshot.Records.Where(row => row.TableName == "BudgetExpenses").ToArray();
            // A payment may have at most one header. With none, there must be exactly one line,
            // and it must carry no ExpenseTransactionId. With one, its id is the group id and
            // every line points to it. A deleted header must have no live lines, and a live header
            // needs at least one line with TotalAmount equal to their sum.
            if (headers.Length > 1 || headers.Length == 0 && (lines.Length != 1 || Text(lines[0].Record, "ExpenseTransactionId") is { Length: > 0 }) || (headers.Length == 1 && (headers[0].RecordId != command.GroupId || snapshot.Records.Any(row => row.TableName == "BudgetExpenses" && Text(row.Record, "ExpenseTransactionId") != command.GroupId) || (Deleted(headers[0].Record) ? posted.Length != 0 : Money(headers[0].Record, "TotalAmount") != total || posted.Length == 0)))) throw new InvalidOperationException("The server returned an incomplete payment header or allocation total.");
        }
    }

    /// <summary>
    /// A rejection counts as final only when the body has notCommitted true, names this command,
    /// and carries a 64-character hex requestHash plus a non-empty error other than
    /// command_id_reused. Malformed JSON returns false.
    /// </summary>
    private static bool ConfirmedRejection(FinancialGroupCommandEntity command, string json)
    {
        try { using JsonDocument document = JsonDocument.Parse(json); return Bool(document.RootElement, "notCommitted") && Text(document.RootElement, "commandId") == command.CommandId && Text(document.RootElement, "requestHash") is { Length: 64 } hash && hash.All(Uri.IsHexDigit) && Text(document.RootElement, "error") is { Length: > 0 } error && error != "command_id_reused"; }
        catch (JsonException) { return false; }
    }
    /// <summary>
    /// Reads the capture stored in LocalFingerprint and requires format 1, a 64-character
    /// fingerprint, 1 to 1000 messages and unique message ids. A literal JSON null deserializes to
    /// null and throws as well.
    /// </summary>
    private static Capture ReadCapture(FinancialGroupCommandEntity command)
    { var capture = JsonSerializer.Deserialize<Capture>(command.LocalFingerprint, JsonOptions) ?? throw new InvalidOperationException("The saved financial queue capture is missing."); if (capture.FormatVersion != 1 || capture.RecordsFingerprint.Length != 64 || capture.Messages.Count is < 1 or > MaximumCapturedMessages || capture.Messages.Select(row => row.Id).Distinct(StringComparer.Ordinal).Count() != capture.Messages.Count) throw new InvalidOperationException("The saved financial queue capture is incomplete. Its original request was not replaced."); return capture; }
    /// <summary>
    /// Clone copies each record out of the document, which is disposed when the method returns. A
    /// payload without a records array makes EnumerateArray throw InvalidOperationException.
    /// </summary>
    private static IReadOnlyList<FinancialConflictGroupRecord> RequestRecords(FinancialGroupCommandEntity command) { using JsonDocument document = JsonDocument.Parse(command.PayloadJson); return Property(document.RootElement, "records").EnumerateArray().Select(item => new FinancialConflictGroupRecord(Text(item, "tableName"), Text(item, "recordId"), Property(item, "record").Clone())).ToArray(); }
    /// <summary>
    /// Looks up an entity by primary key with query filters ignored; an unknown table yields null.
    /// </summary>
    private static Task<object?> FindAsync(CharitySyncDbContext db, string table, string id, CancellationToken ct) => table switch
    {
        "Income" => Find(db.Incomes.IgnoreQueryFilters(), row => row.IncomeId == id), "IncomeSplitFundAllocation" => Find(db.IncomeSplitFundAllocations.IgnoreQueryFilters(), row => row.IncomeSplitFundAllocationEntityId == id), "ExpenseTransactions" => Find(db.ExpenseTransactions.IgnoreQueryFilters(), row => row.ExpenseTransactionId == id), "BudgetExpenses" => Find(db.BudgetExpenses.IgnoreQueryFilters(), row => row.BudgetExpenseId == id), _ => Task.FromResult<object?>(null) };
    private static async Task<object?> Find<T>(IQueryable<T> query, System.Linq.Expressions.Expression<Func<T, bool>> predicate) where T : class => await query.SingleOrDefaultAsync(predicate).ConfigureAwait(false);
    /// <summary>
    /// Normalizes a record by deserializing it into its entity type and re-serializing the mapped
    /// properties, minus Metadata names, sorted by ordinal name. Property case, property order and
    /// unmapped fields stop mattering, so two records compare equal when their business values
    /// match.
    /// </summary>
    private static string BusinessJson(CharitySyncDbContext db, FinancialConflictGroupRecord record)
    { IEntityType type = db.Model.GetEntityTypes().Single(type => type.GetTableName() == record.TableName); object? entity = JsonSerializer.Deserialize(record.Record.GetRawText(), type.ClrType, JsonOptions); return JsonSerializer.Serialize(type.GetProperties().Where(property => Metadata.Contains(property.Name) is false).OrderBy(property => property.Name, StringComparer.Ordinal).ToDictionary(property => property.Name, property => property.PropertyInfo!.GetValue(entity))); }
    /// <summary>
    /// The hash covers what a message sends and when it was queued. A new payload, operation or
    /// ExpectedVersion gives a new hash, while AttemptCount, LastError and ProcessedUtc are not
    /// included.
    /// </summary>
    private static string MessageHash(SyncOutboxMessageEntity row) => Hash(JsonSerializer.Serialize(new { row.SyncOutboxMessageId, row.OrganizationId, row.TableName, row.RecordId, row.Operation, row.PayloadJson, row.ExpectedVersion, row.OccurredUtc }));
    /// <summary>
    /// Rows are sorted by key before serializing, so the same rows in any order give the same
    /// fingerprint.
    /// </summary>
    private static string Fingerprint(IReadOnlyList<FinancialConflictGroupRecord> rows) => Hash(JsonSerializer.Serialize(rows.OrderBy(Key, StringComparer.Ordinal)));
    /// <summary>
    /// Convert.ToHexString yields 64 uppercase hex characters for a SHA-256 digest; the
    /// Uri.IsHexDigit checks accept either case.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    private static string Key(FinancialConflictGroupRecord row) => row.TableName + "/" + row.RecordId;
    /// <summary>
    /// Any table not listed falls back to BudgetExpenseId.
    /// </summary>
    private static string PrimaryKey(string table) => table switch { "Income" => "IncomeId", "IncomeSplitFundAllocation" => "IncomeSplitFundAllocationEntityId", "ExpenseTransactions" => "ExpenseTransactionId", _ => "BudgetExpenseId" };
    /// <summary>
    /// Matches names ignoring case and returns the first hit. A non-object row or a missing name
    /// gives a default element whose ValueKind is Undefined.
    /// </summary>
    private static JsonElement Property(JsonElement row, string name) { if (row.ValueKind == JsonValueKind.Object) foreach (JsonProperty property in row.EnumerateObject()) if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return property.Value; return default; }
    /// <summary>
    /// Returns null for anything that is not a JSON string, so {"IncomeId":5} reads as null.
    /// </summary>
    private static string? Text(JsonElement row, string name) { JsonElement value = Property(row, name); return value.ValueKind == JsonValueKind.String ? value.GetString() : null; }
    /// <summary>
    /// Rejects, at any depth, an object with two property names that are equal ignoring case, such
    /// as Amount and amount, because Property would take whichever comes first.
    /// </summary>
    private static bool HasAliases(JsonElement row) => row.ValueKind == JsonValueKind.Array ? row.EnumerateArray().Any(HasAliases)
        : row.ValueKind == JsonValueKind.Object && (row.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != row.EnumerateObject().Count() || row.EnumerateObject().Any(property => HasAliases(property.Value)));
    private static bool Bool(JsonElement row, string name) => Property(row, name).ValueKind == JsonValueKind.True;
    private static bool Deleted(JsonElement row) => Bool(row, "IsDeleted");
    /// <summary>
    /// Returns 0 for a missing, non-numeric or out-of-range Version, which fails ValidateSnapshot's
    /// minimum of 1.
    /// </summary>
    private static int Version(JsonElement row) { JsonElement value = Property(row, "Version"); return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int version) ? version : 0; }
    /// <summary>
    /// Requires a JSON number with no fraction of a cent. 12.30 passes, and so does 12.340, because
    /// decimal equality ignores trailing zeros. 12.345 and the string "12.30" throw.
    /// </summary>
    private static decimal Money(JsonElement row, string name) { JsonElement value = Property(row, name); if (value.ValueKind != JsonValueKind.Number || value.TryGetDecimal(out decimal amount) is false || decimal.Round(amount, 2) != amount) throw new InvalidOperationException("A financial amount is missing or is not an exact cent value."); return amount; }
    /// <summary>
    /// MaximumRecords caps snapshot records; MaximumCapturedMessages caps the messages in a stored
    /// capture.
    /// </summary>
    private const int MaximumRecords = 100, MaximumCapturedMessages = 1000;
    private static readonly string[] Tables = new[] { "Income", "IncomeSplitFundAllocation", "ExpenseTransactions", "BudgetExpenses" };
    /// <summary>
    /// Case-insensitive names let server JSON and payloads deserialize into entities regardless of
    /// property casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Names left out of BusinessJson, so server-side changes to these fields do not fail
    /// ValidateAccepted.
    /// </summary>
    private static readonly HashSet<string> Metadata = new(StringComparer.Ordinal) { "Version", "Lamport", "CreatedAtUtc", "UpdatedAtUtc", "ServerUpdatedAtUtc", "DeletedAtUtc", "LastModifiedByDeviceId", "LastModifiedByUserId", "LastCommandId", "FinancialGroupCommandId" };
    /// <summary>The exact durable set of financial outbox messages captured for one command.</summary>
    private sealed record Capture(int FormatVersion, string RecordsFingerprint, IReadOnlyList<CapturedMessage> Messages);
    /// <param name="Id">SyncOutboxMessageEntity.SyncOutboxMessageId.</param>
    /// <param name="Table">Queued table name.</param>
    /// <param name="RecordId">Queued record id.</param>
    /// <param name="Hash">Stable ordered payload/version fingerprint.</param>
    private sealed record CapturedMessage(string Id, string Table, string RecordId, string Hash);
    /// <summary>
    /// Kind is "Receipt" or "Payment" as set by ReadGroupAsync; Records are sorted by table, then
    /// id.
    /// </summary>
    private sealed record Group(string Kind, string Id, string SeedTable, string SeedId, IReadOnlyList<FinancialConflictGroupRecord> Records);

    private static bool IsParkedByThisOutboxSave(string? json, string rejectedCommandId)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        using JsonDocument document = JsonDocument.Parse(json); JsonElement root = document.RootElement;
        return HasAliases(root) is false && Text(root, "error") == "financial_group_review_required" && Property(root, "current").ValueKind == JsonValueKind.Undefined && (Property(root, "commandId").ValueKind == JsonValueKind.Null || Text(root, "commandId") == rejectedCommandId);
    }
    
    private static decimal? ReadLegacySplitTotal(IReadOnlyList<FinancialConflictGroupRecord> records, string groupId)
    {
        if (records.Count != 3 || records.Any(row => Deleted(row.Record))) return null;
        JsonElement? fundRecord = records.SingleOrDefault(row => row.TableName == "IncomeSplitFundAllocation" && row.RecordId == groupId)?.Record;
        if (fundRecord is not JsonElement fund) return null;
        string? firstId = Text(fund, "IncomeId1"), secondId = Text(fund, "IncomeId2");
        FinancialConflictGroupRecord[] incomeRecords = records.Where(row => row.TableName == "Income" && string.IsNullOrEmpty(Text(row.Record, "IncomeGroupId"))).ToArray();
        if (incomeRecords.Length != 2 || firstId == secondId) return null;
        FinancialConflictGroupRecord? first = incomeRecords.SingleOrDefault(row => row.RecordId == firstId);
        FinancialConflictGroupRecord? second = incomeRecords.SingleOrDefault(row => row.RecordId == secondId);
        if (first is null || second is null) return null;
        decimal firstAmount = Money(first.Record, "Amount"), secondAmount = Money(second.Record, "Amount");
        string firstAmountName = Property(fund, "OverrideAmount1").ValueKind == JsonValueKind.Number ? "OverrideAmount1" : "OriginalAmount1";
        string secondAmountName = Property(fund, "OverrideAmount2").ValueKind == JsonValueKind.Number ? "OverrideAmount2" : "OriginalAmount2";
        string totalName = Property(fund, "OverrideTotalAmount").ValueKind == JsonValueKind.Number ? "OverrideTotalAmount" : "OriginalTotalAmount";
        return firstAmount > 0 && secondAmount > 0 && firstAmount == Money(fund, firstAmountName) && secondAmount == Money(fund, secondAmountName)
            && firstAmount + secondAmount == Money(fund, totalName) && (Text(fund, "OverrideFundId1") ?? Text(fund, "OriginalFundId1")) == Text(first.Record, "FundId")
            && (Text(fund, "OverrideFundId2") ?? Text(fund, "OriginalFundId2")) == Text(second.Record, "FundId") ? firstAmount + secondAmount : null;
    }

    /// <summary>
    /// Called on entry to both public methods and again inside ApplyAcceptedAsync just before
    /// commit, so a sign-in change during a run stops the commit.
    /// </summary>
    private void RequireMember(string memberId) { if (string.IsNullOrWhiteSpace(memberId) || _currentMember.MemberId != memberId) throw new InvalidOperationException("The signed-in member changed. Preserve the complete financial operation and refresh authentication before retrying."); }

    /// <summary>
    /// Each step creates its own context from this factory; ProcessAsync, SubmitSavedAsync and
    /// ApplyAcceptedAsync do not share one.
    /// </summary>
    private readonly IDbContextFactory<CharitySyncDbContext> _factory;
    private readonly IFinancialConflictGroupGateway _gateway;
    private readonly ICurrentMemberContext _currentMember;
}
