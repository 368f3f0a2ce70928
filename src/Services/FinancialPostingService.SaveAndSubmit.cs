/*
 * Saves a financial group posting as a durable command, sends it to the server, and settles
 * whatever comes back. SaveAndSubmitAsync checks the record limit and the open state for the
 * group's kind, then builds a JSON payload that carries expected versions. It stores the command
 * through FinancialGroupCommandStore before SubmitSavedAsync sends it. An accepted result replaces
 * local records and completes the command in one transaction, then announces the changed tables. A
 * rejection is recorded and closed by SettleRejectedAsync, while a transport failure leaves the
 * command pending with its error. The static helpers check cohort balances and deposit slips, and
 * refuse records that still have unprocessed outbox messages.
 */
using System.Data;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using CharitySync.Helpers;
using CharitySync.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService
    , IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    /// <summary>
    /// Returns a summary only when the server accepted the posting; every other outcome throws. The
    /// command row is written before submission, so a failure after that point still leaves a saved
    /// operation that can be recovered.
    /// </summary>
    private async Task<FinancialPostingResult> SaveAndSubmitAsync(
        CharitySyncDbContext db, string org, Cohort group,
        IReadOnlyList<FinancialConflictGroupRecord> proposed, string operation, string reason,
        CancellationToken ct, string sourceView = "BankAccountView",
        IReadOnlyDictionary<string, object>? extraPayload = null,
        string? periodEvidenceJson = null)
    {
        // The record count must be between 1 and RecordLimit for the kind; an empty or oversized
        // posting throws before anything is written.
        if (proposed.Count < 1 || proposed.Count > RecordLimit(group.Kind))
            throw new InvalidOperationException("The complete posting exceeds its safe record limit. Nothing was changed.");
        // A period posting skips this guard, while every other kind is refused while a period
        // posting is still pending.
        if (group.Kind != "Period")
            await FinancialPendingPostingGuard.RequireNoPendingPeriodAsync(db, org, ct).ConfigureAwait(false);
        // Each kind runs its own open check. A kind without one has every existing and proposed
        // record checked by EnsureOpenAsync, which can visit the same record twice.
        if (group.Kind == "Period")
            await EnsurePeriodOperationOpenAsync(db, org, group, proposed, operation, ct).ConfigureAwait(false);
        else if (group.Kind == "Statement")
            await EnsureStatementOperationOpenAsync(db, org, group, proposed, operation, ct).ConfigureAwait(false);
        else if (group.Kind == "Adjustment")
            await EnsureAdjustmentOperationOpenAsync(db, org, group, proposed, operation, ct).ConfigureAwait(false);
        else await EnsureOpenAsync(db, org, group.Records.Concat(proposed), ct).ConfigureAwait(false);
        var actor = RequireActor(null!);
        // Existing records are keyed with Key to look up their versions; ToDictionary throws if
        // two group records share a key.
        var originals = group.Records.ToDictionary(Key, StringComparer.Ordinal);
        // The command id is the payload identity, the stored row key and the suffix of ConflictId,
        // so a retry resends the same identity.
        var commandId = UlidGenerator.NewUlid();
        // Single throws unless exactly one row matches: the DepositBatches row for CreateDeposit,
        // otherwise the group's seed table and id.
        var seed = operation == "CreateDeposit"
            ? proposed.Single(row => row.TableName == "DepositBatches")
            : proposed.Single(row => row.TableName == group.SeedTable && row.RecordId == group.SeedId);
        // For each proposed row, expectedVersions holds the version of its existing record, or 0
        // when the row is not in group.Records, for example a newly created deposit slip row.
        var payload = new Dictionary<string, object?>
        {
            ["commandId"] = commandId, ["organizationId"] = org, ["tableName"] = seed.TableName,
            ["recordId"] = seed.RecordId, ["operation"] = operation, ["groupKind"] = group.Kind,
            ["groupId"] = group.Id,
            ["expectedVersions"] = proposed.Select(row => new { tableName = row.TableName, recordId = row.RecordId,
                version = originals.TryGetValue(Key(row), out var original) ? Version(original.Record) : 0 }),
            ["records"] = proposed.Select(row => new { tableName = row.TableName, recordId = row.RecordId, record = row.Record }),
            ["reason"] = reason, ["sourceView"] = sourceView, ["schemaVersion"] = 3,
            ["clientVersion"] = FirebaseSyncContract.CurrentClientVersion
        };
        // Extra metadata may add keys but never overwrite one; an extra "operation" or "commandId"
        // key throws before the command is stored.
        if (extraPayload is not null)
            foreach (var extra in extraPayload)
                if (!payload.TryAdd(extra.Key, extra.Value))
                    throw new InvalidOperationException("Financial metadata cannot replace the immutable posting identity.");
        var payloadJson = JsonSerializer.Serialize(payload);
        // The group records as they were and any period evidence are serialized into
        // LocalFingerprint next to the payload.
        var evidence = new Capture(1, group.Records, periodEvidenceJson);
        db.SuppressAuditInfo = true;
        // The command is persisted before any network call, with ConflictId set to PendingPrefix
        // followed by the command id.
        var saved = await FinancialGroupCommandStore.CreateAsync(db, new FinancialGroupCommandEntity
        {
            CommandId = commandId, OrganizationId = org, MemberId = actor, Kind = group.Kind, GroupId = group.Id,
            ConflictId = PendingPrefix + commandId, PayloadJson = payloadJson,
            LocalFingerprint = JsonSerializer.Serialize(evidence)
        }, ct).ConfigureAwait(false);
        var submitted = await SubmitSavedAsync(saved, ct).ConfigureAwait(false);
        // Completed together with NeedsReview is the result SettleRejectedAsync returns: the
        // command is closed, so the user has to refresh instead of retrying.
        if (submitted.Completed && submitted.NeedsReview)
            throw new InvalidOperationException(submitted.Message ?? "Firebase proved this posting was not committed. Refresh the complete transaction before trying again.");
        // An unknown outcome throws FinancialPostingPendingException carrying the CommandId, so
        // the saved command is recovered instead of being duplicated.
        if (!submitted.Completed || submitted.NeedsReview)
            throw new FinancialPostingPendingException(submitted.Message ?? "Posting confirmation is pending. Use Sync now to recover the saved operation; do not create a replacement.", saved.CommandId);
        // The summary is built from the proposed records, not from the server's snapshot.
        return Summary(group.Kind, group.Id, proposed);
    }

    /// <summary>
    /// Every branch opens its own context from the factory and reloads the command row by
    /// CommandId, rather than reusing the caller's context.
    /// </summary>
    private async Task<FinancialGroupOutboxProcessResult> SubmitSavedAsync(FinancialGroupCommandEntity saved, CancellationToken ct)
    {
        FinancialGroupCommandResult result;
        string response;
        try
        {
            // The result is serialized right away so the response can be stored together with the
            // command's completion.
            result = await conflictGateway.SubmitAsync(saved.PayloadJson, ct).ConfigureAwait(false);
            response = JsonSerializer.Serialize(result);
        }
        catch (FinancialGroupCommandRejectedException rejection)
        {
            // The server's response is stored, or "{}" when it is blank, and saved is replaced by
            // the reloaded row. SettleRejectedAsync then reads that row's ServerResponseJson for
            // the history entry.
            await using (var db = await dbContextFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
            {
                db.SuppressAuditInfo = true;
                var row = await db.FinancialGroupCommands.SingleAsync(item => item.CommandId == saved.CommandId, ct).ConfigureAwait(false);
                await FinancialGroupCommandStore.RecordResponseAsync(db, row, string.IsNullOrWhiteSpace(rejection.ServerResponseJson) ? "{}" : rejection.ServerResponseJson, ct).ConfigureAwait(false);
                saved = row;
            }
            return await SettleRejectedAsync(saved, rejection.Message, ct).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // The outcome is unknown: the saved command stays pending with its error, for a retry
            // of the same exact request.
            await using var db = await dbContextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            // Exceptions of any other type are not caught here and pass straight to the caller.
            db.SuppressAuditInfo = true;
            var row = await db.FinancialGroupCommands.SingleAsync(item => item.CommandId == saved.CommandId, ct).ConfigureAwait(false);
            // Each failed attempt increments the retry count and overwrites LastError, and
            // CompletedUtc stays unset.
            row.RetryAttemptCount++;
            row.LastError = failure.Message;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            // This result counts as not completed, so SaveAndSubmitAsync turns it into the pending
            // exception.
            return new FinancialGroupOutboxProcessResult(new HashSet<string>(), true, false, false, failure.Message, saved.CommandId);
        }
        // The accepted records replace the local copies in one transaction with the command's
        // completion, so the books never hold half an accepted posting.
        await using (var db = await dbContextFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            db.SuppressAuditInfo = true;
            await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
            // The CompletedUtc == null filter makes SingleAsync throw for a command that is
            // already completed, so an accepted snapshot is never applied twice.
            var row = await db.FinancialGroupCommands.SingleAsync(item => item.CommandId == saved.CommandId && item.CompletedUtc == null, ct).ConfigureAwait(false);
            // The accepted result is validated before any record is touched.
            ValidateAccepted(db, row, result);
            foreach (var accepted in result.Snapshot.Records)
            {
                // Each accepted record is deserialized into the CLR type mapped to its table. A
                // missing local row is added, and an existing one is overwritten in place with
                // SetValues.
                var type = EntityType(db, accepted.TableName).ClrType;
                var value = accepted.Record.Deserialize(type, JsonOptions)!;
                var current = await FindAsync(db, accepted.TableName, accepted.RecordId, ct).ConfigureAwait(false);
                if (current is null) db.Add(value);
                else db.Entry(current).CurrentValues.SetValues(value);
            }
            // The response, the completion and every record change go into a single
            // SaveChangesAsync inside the transaction.
            await FinancialGroupCommandStore.RecordResponseAsync(db, row, response, ct).ConfigureAwait(false);
            FinancialGroupCommandStore.Complete(row);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        // The changed tables are announced only after the commit, so receivers read committed
        // data.
        var tables = result.Snapshot.Records.Select(row => row.TableName).ToHashSet(StringComparer.Ordinal);
        messenger.Send(new RemoteDataChangedMessage(saved.OrganizationId, tables));
        return new FinancialGroupOutboxProcessResult(new HashSet<string>(), true, true, false, null, saved.CommandId, tables);
    }

    /// <summary>
    /// Closes a rejected command by adding a non-restorable history entry and completing the row;
    /// no financial record is changed.
    /// </summary>
    private async Task<FinancialGroupOutboxProcessResult> SettleRejectedAsync(
        FinancialGroupCommandEntity command, string explanation, CancellationToken ct)
    {
        // The context is disposed asynchronously when this block ends, including when SingleAsync
        // throws for an already completed command.
        var db = await dbContextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            db.SuppressAuditInfo = true;
            await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
            var row = await db.FinancialGroupCommands.SingleAsync(item => item.CommandId == command.CommandId && item.CompletedUtc == null, ct).ConfigureAwait(false);
            // The history entry keeps the sent payload as BeforeJson and the server response as
            // AfterJson, and records the time in Unix seconds.
            db.ChangeHistory.Add(new ChangeHistoryEntity
            {
                OrganizationId = command.OrganizationId, EntityType = "FinancialPosting", EntityId = command.GroupId,
                Action = "AtomicFinancialPostingRejected", Summary = explanation, BeforeJson = command.PayloadJson,
                AfterJson = command.ServerResponseJson, ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ChangedByMemberId = command.MemberId, IsRestorable = false
            });
            // Completion and the history entry commit together, so a rejection is never left half
            // recorded.
            FinancialGroupCommandStore.Complete(row);
            RequireMember(command.MemberId);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return new FinancialGroupOutboxProcessResult(new HashSet<string>(), true, true, true, explanation, command.CommandId);
        }
    }

    /// <summary>
    /// Refuses a new posting while any record of the group has an unsent change or an unresolved
    /// conflict.
    /// </summary>
    private async Task RequireCleanAsync(CharitySyncDbContext db, string org, Cohort group, CancellationToken ct)
    {
        // The group counts as pending if any record has an unprocessed outbox message or an
        // unresolved conflict.
        var pending = (await PendingRowsAsync(db, org, group.Records, ct).ConfigureAwait(false)).Count > 0
            || await HasUnresolvedConflictsAsync(db, org, group.Records, ct).ConfigureAwait(false);
        if (pending)
            throw new InvalidOperationException("Finish fixing or confirming a pending financial posting before saving another one.");
    }

    private static void ValidateCohort(Cohort group)
    {
        // Statement, period and adjustment cohorts use their own validators; a kind that matches
        // none of the branches below passes without checks.
        if (group.Kind == "Statement") { ValidateStatementCohort(group); return; }
        if (group.Kind == "Period") { ValidatePeriodCohort(group); return; }
        if (group.Kind == "Adjustment") { ValidateAdjustmentCohort(group); return; }
        // Only non-deleted Income rows count. The receipt checks below also run for deposits.
        var income = group.Records.Where(row => row.TableName == "Income" && !Deleted(row.Record)).ToArray();
        if (group.Kind is "Receipt" or "Deposit")
        {
            // Allocations of 30.00 and 20.00 pass, while a −5.00 allocation fails even when the
            // total stays positive.
            if (income.Length == 0 || income.Any(row => Money(row.Record, "Amount") < 0)
                || income.Sum(row => Money(row.Record, "Amount")) <= 0)
                throw new InvalidOperationException("A posting requires a positive complete receipt total and nonnegative allocations with exact cent values.");
            // Rows that share an IncomeGroupId form one receipt. Each row's IncomeGroupTotal must
            // equal the receipt's sum, and its IncomeGroupAllocationCount must be a number equal
            // to the row count. Rows of 40 and 60 carrying a total of 100 and a count of 2 pass; a
            // count of 3 fails.
            foreach (var receipt in income.Where(row => Text(row.Record, "IncomeGroupId") is { Length: > 0 }).GroupBy(row => Text(row.Record, "IncomeGroupId")))
                if (receipt.Any(row => Money(row.Record, "IncomeGroupTotal") != receipt.Sum(item => Money(item.Record, "Amount"))
                    || !(Property(row.Record, "IncomeGroupAllocationCount") is { ValueKind: JsonValueKind.Number } count
                        && count.TryGetInt32(out var expected) && expected == receipt.Count())))
                    throw new InvalidOperationException("The complete receipt allocation count and total do not balance. Refresh or repair the receipt before posting.");
            // Each non-empty IncomeId1 or IncomeId2 on a live split allocation must name a
            // non-deleted Income in the group.
            foreach (var split in group.Records.Where(row => row.TableName == "IncomeSplitFundAllocation" && !Deleted(row.Record)))
                foreach (var field in new[] { "IncomeId1", "IncomeId2" })
                {
                    var id = Text(split.Record, field);
                    if (!string.IsNullOrEmpty(id) && !income.Any(row => row.RecordId == id))
                        throw new InvalidOperationException("A legacy receipt allocation is missing or deleted.");
                }
        }
        if (group.Kind == "Payment")
        {
            var items = group.Records.Where(row => row.TableName == "BudgetExpenses" && !Deleted(row.Record)).ToArray();
            var headers = group.Records.Where(row => row.TableName == "ExpenseTransactions" && !Deleted(row.Record)).ToArray();
            // At most one header is allowed. Without one, there must be exactly one item; with
            // one, its TotalAmount must equal the items' sum. A header of 150 with items of 100
            // and 50 passes, and two items without a header fail.
            if (items.Length == 0 || items.Any(row => Money(row.Record, "Amount") < 0) || items.Sum(row => Money(row.Record, "Amount")) <= 0
                || headers.Length > 1 || (headers.Length == 0 && items.Length != 1)
                || headers.Length == 1 && Money(headers[0].Record, "TotalAmount") != items.Sum(row => Money(row.Record, "Amount")))
                throw new InvalidOperationException("The complete payment header and allocations do not balance.");
        }
        if (group.Kind == "Deposit")
        {
            // A deposit cohort without a DepositBatches row skips the checks below, and Single
            // throws if there is more than one.
            if (group.Records.Any(row => row.TableName == "DepositBatches"))
            {
                var batch = group.Records.Single(row => row.TableName == "DepositBatches");
                if (Deleted(batch.Record))
                    throw new InvalidOperationException("A deleted deposit cannot be posted.");
                var snapshots = group.Records.Where(row => row.TableName == "DepositBatchAllocations").ToArray();
                // Slip rows must be live and carry this group's id, and each must reference an
                // Income row in the group with no IncomeId repeated. When slip rows exist, their
                // AmountSnapshot sum must equal the batch TotalAmount.
                if (snapshots.Any(row => Deleted(row.Record) || Text(row.Record, "DepositBatchId") != group.Id
                        || !group.Records.Any(income => income.TableName == "Income" && income.RecordId == Text(row.Record, "IncomeId")))
                    || snapshots.Select(row => Text(row.Record, "IncomeId")).Distinct().Count() != snapshots.Length
                    || snapshots.Length > 0 && snapshots.Sum(row => Money(row.Record, "AmountSnapshot")) != Money(batch.Record, "TotalAmount"))
                    throw new InvalidOperationException("The immutable deposit slip is incomplete or does not match its bank total.");
                // Membership is checked only for a batch that is not reversed, so a reversed batch
                // is kept as it stands.
                if (!Bool(batch.Record, "IsReversed"))
                {
                    // Every live income must carry this batch's id, and the amounts must add up to
                    // TotalAmount. When a slip exists, each income must also appear on it.
                    var membership = income.Where(row => Text(row.Record, "DepositBatchId") == group.Id).ToArray();
                    if (membership.Length != income.Length
                        || membership.Sum(row => Money(row.Record, "Amount")) != Money(batch.Record, "TotalAmount")
                        || snapshots.Length > 0 && membership.Any(row => !snapshots.Any(snapshot =>
                            Text(snapshot.Record, "IncomeId") == row.RecordId)))
                        throw new InvalidOperationException("The complete deposit membership does not match its bank total and slip.");
                }
            }
        }
    }

    private static void EnsureActiveDeposit(Cohort group)
    {
        // Single throws unless the group holds exactly one DepositBatches row.
        if (Bool(group.Records.Single(row => row.TableName == "DepositBatches").Record, "IsReversed"))
            throw new InvalidOperationException("A reversed deposit is retained as history and cannot be changed or reversed again.");
    }

    private static void AddLegacyDepositSnapshots(CharitySyncDbContext db, Cohort group, List<FinancialConflictGroupRecord> proposed)
    {
        // Slip rows are generated only for a deposit that has none; otherwise proposed is left
        // unchanged.
        if (group.Kind != "Deposit" || group.Records.Any(row => row.TableName == "DepositBatchAllocations"))
            return;
        foreach (var income in group.Records.Where(row => row.TableName == "Income" && !Deleted(row.Record)))
        {
            // One row is created per live income, copying its organization, date, notes and
            // amount. Its own DepositBatchAllocationId becomes the proposed record id, and the
            // caller's list is modified in place.
            var snapshot = new DepositBatchAllocationEntity
            {
                OrganizationId = Text(income.Record, "OrganizationId"), DepositBatchId = group.Id,
                IncomeId = income.RecordId, DonationDate = Date(income.Record, "DonationDate"),
                DescriptionSnapshot = Text(income.Record, "Notes"), AmountSnapshot = Money(income.Record, "Amount")
            };
            proposed.Add(Record(db, "DepositBatchAllocations", snapshot.DepositBatchAllocationId, snapshot));
        }
    }

    private static async Task EnsureOpenAsync(CharitySyncDbContext db, string org, IEnumerable<FinancialConflictGroupRecord> records, CancellationToken ct)
    {
        // The records are materialized once, because the sequence is enumerated by the loop and
        // again by the income check. Each record costs one outbox query.
        var rows = records.ToArray();
        foreach (var row in rows)
            if (await db.SyncOutboxMessages.AnyAsync(candidate => candidate.OrganizationId == org && candidate.TableName == row.TableName
                && candidate.RecordId == row.RecordId && candidate.ProcessedUtc == null, ct))
                throw new InvalidOperationException("This financial record already has a pending local or sync change.");
        if (rows.Any(row => row.TableName == "Income")) await RequireMonetaryIncomeAsync(db, org, rows, ct);
    }

    private static async Task RequireMonetaryIncomeAsync(CharitySyncDbContext db, string org, IReadOnlyList<FinancialConflictGroupRecord> records, CancellationToken ct)
    {
        // Every receipt must exist locally and be money: an in-kind gift never reaches the bank.
        var ids = records.Where(row => row.TableName == "Income").Select(row => row.RecordId).Distinct().ToArray();
        // IgnoreQueryFilters lets rows excluded by the context's global filters count as present.
        // With ids A and B but only A found, the count check throws.
        var incomes = await db.Incomes.IgnoreQueryFilters().AsNoTracking().Where(row => row.OrganizationId == org && ids.Contains(row.IncomeId))
            .Select(row => new { row.IncomeId, row.InKind }).ToListAsync(ct).ConfigureAwait(false);
        if (incomes.Count != ids.Length)
            throw new InvalidOperationException("A receipt of this posting is missing locally. Synchronize before posting.");
        // Any non-blank InKind value marks a gift as in-kind.
        if (incomes.Any(row => !string.IsNullOrWhiteSpace(row.InKind)))
            throw new InvalidOperationException("An in-kind gift is not bank money and cannot be deposited or cleared.");
    }

    private static async Task<List<SyncOutboxMessageEntity>> PendingRowsAsync(CharitySyncDbContext db, string org, IReadOnlyList<FinancialConflictGroupRecord> records, CancellationToken ct)
    {
        var found = new List<SyncOutboxMessageEntity>();
        // At most the first unprocessed outbox message per record is collected; empty input
        // returns an empty list.
        foreach (var row in records)
            if (await db.SyncOutboxMessages.FirstOrDefaultAsync(candidate => candidate.OrganizationId == org && candidate.TableName == row.TableName
                && candidate.RecordId == row.RecordId && candidate.ProcessedUtc == null, ct) is { } active)
                found.Add(active);
        return found;
    }

}
