/*
 * Applies a server-accepted financial group command to the local database, or holds it back when
 * local data has moved on since the command was captured. One context and transaction cover the
 * whole pass. It compares each captured original, each extra server Income row and each related
 * posting cohort against the current rows, and checks for pending local rows. Any mismatch takes
 * the conflict path: conflicts are marked, an audit row is added and the command stays open.
 * Otherwise the server records are written, baselines recorded, the command completed and a change
 * message sent after commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService,
    IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService {
    private async Task<FinancialGroupOutboxProcessResult> ProcessAsync(FinancialGroupCommandEntity command,
                                                                       FinancialGroupCapture capture,
                                                                       FinancialConflictGroupSnapshot fresh,
                                                                       bool submitted,
                                                                       CancellationToken ct) {
        await using var context = await _contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        context.SuppressAuditInfo = true;
        await using var transaction = await context.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        // SingleAsync throws if the command row is missing or already has CompletedUtc set, so a
        // finished command is never applied twice.
        var tracked = await context.FinancialGroupCommands
            .SingleAsync(row => row.CommandId == command.CommandId && row.CompletedUtc == null, ct).ConfigureAwait(false);
        var requestRecords = RequestRecords(command);
        var ownersAreFresh = true;
        // Keys come from Key(...) and are compared ordinally. Every failed check below adds its
        // keys here and clears ownersAreFresh; all checks still run, so the conflict set is as
        // complete as possible.
        var changedKeys = new HashSet<string>(StringComparer.Ordinal);
        var stableOwners = new List<FinancialConflictGroupRecord>();

        // A captured original counts as unchanged only when its business JSON and its version both
        // match the current row. Otherwise it may still pass if IsTrustedCanonicalAsync accepts it
        // against the fresh server snapshot. A deleted row is always a conflict.
        foreach (var expected in capture.Originals) {
            var current = await FindAsync(context, expected.TableName, expected.RecordId, ct).ConfigureAwait(false);
            if (current is null) { ownersAreFresh = false; changedKeys.Add(Key(expected)); continue; }
            var currentRecord = Record(context, expected.TableName, expected.RecordId, current);
            stableOwners.Add(currentRecord);
            var exact = BusinessJson(context, currentRecord) == BusinessJson(context, expected)
                && Version(currentRecord.Record) == Version(expected.Record);
            if (!exact && !await IsTrustedCanonicalAsync(context, command.OrganizationId, currentRecord, fresh, ct).ConfigureAwait(false)) {
                ownersAreFresh = false;
                changedKeys.Add(Key(currentRecord));
            }
        }
        // Server Income rows that were not among the captured originals are checked too. Rows
        // absent locally are skipped, because nothing local can conflict with them.
        foreach (var row in fresh.Records.Where(row => row.TableName == "Income"
            && !capture.Originals.Any(original => original.TableName == "Income" && original.RecordId == row.RecordId))) {
            var current = await FindAsync(context, row.TableName, row.RecordId, ct).ConfigureAwait(false);
            if (current is null) continue;
            var currentRecord = Record(context, row.TableName, row.RecordId, current);
            if (!stableOwners.Any(record => record.TableName == currentRecord.TableName
                && record.RecordId == currentRecord.RecordId)) stableOwners.Add(currentRecord);
            if (!await IsTrustedCanonicalAsync(context, command.OrganizationId, currentRecord, fresh, ct).ConfigureAwait(false)) {
                ownersAreFresh = false; changedKeys.Add(Key(currentRecord));
            }
        }
        // Request records are listed before fresh records, so after grouping by Key the request
        // copy wins for any duplicate. If any pending local row exists for these records, the
        // command cannot be applied.
        var pendingRows = await PendingRowsAsync(context, command.OrganizationId,
            Ordered(requestRecords.Concat(fresh.Records).GroupBy(Key).Select(group => group.First())), ct).ConfigureAwait(false);
        if (pendingRows.Count != 0) {
            ownersAreFresh = false;
            changedKeys.UnionWith(pendingRows.Select(row => $"{row.TableName}/{row.RecordId}"));
        }

        var postingKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var original in capture.Originals.Where(row => row.TableName == "Income" ||
            row.TableName == "ExpenseTransactions" || row.TableName == "BudgetExpenses")) {
            if (!postingKeys.Add(Key(original))) continue;
            // For statements, an original that is deleted is skipped. So is one whose bank
            // statement cycle is deleted, but only if that deletion also passes
            // IsTrustedCanonicalAsync.
            if (command.Kind == "Statement") {
                var parent = stableOwners.SingleOrDefault(record => record.TableName == "BankStatementCycles"
                    && record.RecordId == RecordId(capture.Originals.First(row => row.TableName == "BankStatementCycles").Record));
                if (Deleted(original.Record) || (parent is not null && Deleted(parent.Record)
                    && await IsTrustedCanonicalAsync(context, command.OrganizationId, parent, fresh, ct).ConfigureAwait(false)))
                    continue;
            }
            FinancialPostingService.Cohort? current;
            // An InvalidOperationException from reading a cohort is not allowed to escape. It is
            // treated as a conflict on that original, and processing continues.
            try { current = await ReadCohortAsync(context, command.OrganizationId,
                original.TableName, original.RecordId, ct).ConfigureAwait(false); }
            catch (InvalidOperationException) { ownersAreFresh = false; changedKeys.Add(Key(original)); continue; }
            if (current is null) continue;
            postingKeys.UnionWith(current.Records.Select(Key));
            foreach (var row in current.Records.Where(row => row.TableName == "Income" ||
                row.TableName == "ExpenseTransactions" || row.TableName == "BudgetExpenses")) {
                if (!stableOwners.Any(record => record.TableName == row.TableName && record.RecordId == row.RecordId)) stableOwners.Add(row);
                if (!await IsTrustedCanonicalAsync(context, command.OrganizationId, row, fresh, ct).ConfigureAwait(false)) {
                    ownersAreFresh = false; changedKeys.Add(Key(row));
                }
            }
        }
        // Reads the statement cohort from the accepted BankStatementCycles record in the request
        // and checks each of its posting and allocation rows. Single throws if the request does
        // not hold exactly one cycle, which the catch below handles.
        if (command.Kind == "Statement") {
            try {
                var acceptedParentElement = requestRecords.Single(row => row.TableName == "BankStatementCycles").Record;
                var acceptedParent = JsonSerializer.Deserialize<BankStatementCycleEntity>(acceptedParentElement.GetRawText(), JsonOptions)!;
                var cohort = await ReadStatementCohortAsync(context, command.OrganizationId,
                    command.GroupId, ct, acceptedParent).ConfigureAwait(false);
                foreach (var row in cohort.Records.Where(row => row.TableName == "Income" ||
                    row.TableName == "IncomeSplitFundAllocation" || row.TableName == "ExpenseTransactions" ||
                    row.TableName == "BudgetExpenses")) {
                    if (!stableOwners.Any(record => record.TableName == row.TableName && record.RecordId == row.RecordId)) stableOwners.Add(row);
                    if (!await IsTrustedCanonicalAsync(context, command.OrganizationId, row, fresh, ct).ConfigureAwait(false)) {
                        ownersAreFresh = false; changedKeys.Add(Key(row));
                    }
                }
            }
            catch (InvalidOperationException) {
                ownersAreFresh = false;
                changedKeys.UnionWith(capture.Originals.Where(row => row.TableName == "Income" ||
                    row.TableName == "IncomeSplitFundAllocation" || row.TableName == "ExpenseTransactions" ||
                    row.TableName == "BudgetExpenses").Select(Key));
            }
        }
        // Same check for adjustments, keyed on the accepted FinancialAdjustments record. Here a
        // failure clears ownersAreFresh without adding keys.
        if (command.Kind == "Adjustment") {
            try {
                var acceptedAdjustmentElement = requestRecords.Single(row => row.TableName == "FinancialAdjustments").Record;
                var acceptedAdjustment = JsonSerializer.Deserialize<FinancialAdjustmentEntity>(acceptedAdjustmentElement.GetRawText(), JsonOptions)!;
                var cohort = await ReadAdjustmentCohortAsync(context, command.OrganizationId,
                    command.GroupId, ct, acceptedAdjustment).ConfigureAwait(false);
                foreach (var row in cohort.Records.Where(row => row.TableName == "Income" ||
                    row.TableName == "IncomeSplitFundAllocation" || row.TableName == "ExpenseTransactions" ||
                    row.TableName == "BudgetExpenses")) {
                    if (!stableOwners.Any(record => record.TableName == row.TableName && record.RecordId == row.RecordId)) stableOwners.Add(row);
                    if (!await IsTrustedCanonicalAsync(context, command.OrganizationId, row, fresh, ct).ConfigureAwait(false)) {
                        ownersAreFresh = false; changedKeys.Add(Key(row));
                    }
                }
            }
            catch (InvalidOperationException) {
                ownersAreFresh = false;
            }
        }

        if (!ownersAreFresh) {
            // Order of precedence for duplicate keys: captured originals first, then current
            // owners, then request records.
            var ownerSnapshots = Ordered(capture.Originals.Concat(stableOwners)
                .Concat(requestRecords).GroupBy(Key).Select(group => group.First()));
            var pending = await PendingRowsAsync(context, command.OrganizationId, ownerSnapshots, ct).ConfigureAwait(false);
            var accepted = JsonSerializer.Serialize(new { originals = capture.Originals, preWriteOwners = stableOwners, concurrentDrafts = pending });
            var current = JsonSerializer.Serialize(new { request = command.PayloadJson, response = command.ServerResponseJson, server = fresh });
            // The two audit payloads are measured together in UTF-8 bytes. Throwing before any
            // save leaves the transaction uncommitted, so disposal discards all staged changes.
            if (System.Text.Encoding.UTF8.GetByteCount(accepted) + System.Text.Encoding.UTF8.GetByteCount(current) > 8 * 1024 * 1024) {
                throw new InvalidOperationException("The complete newer-draft preservation audit exceeds 8 MiB. No draft or queue was partially changed; keep the accepted request for bounded recovery review.");
            }
            // Only statement commands pass related conflict keys to MarkConflictsAsync; other
            // kinds pass null.
            var statementConflictKeys = command.Kind == "Statement" ? RelatedStatementConflictKeys(capture, stableOwners, changedKeys) : null;
            await MarkConflictsAsync(context, command, capture, stableOwners, fresh, ct, statementConflictKeys).ConfigureAwait(false);
            // Immutable skipped-draft audit is persisted with the root
            // transaction below, not in the queue's replaceable error text.
            tracked.LastError = "Posting accepted; newer local drafts were preserved. Review the complete transaction before applying its server confirmation.";
            tracked.RetryAttemptCount = 5;
            // Idempotence check: the audit row is found by command id stored in Summary.
            // Reprocessing the same command therefore adds no second row.
            if (!await context.ChangeHistory.AnyAsync(row => row.OrganizationId == command.OrganizationId
                && row.EntityType == "FinancialPosting" && row.EntityId == command.GroupId
                && row.Action == "AtomicPostingNewerDraftsPreserved" && row.Summary == command.CommandId, ct).ConfigureAwait(false)) {
                context.ChangeHistory.Add(new ChangeHistoryEntity {
                    OrganizationId = command.OrganizationId,
                    EntityType = "FinancialPosting",
                    EntityId = command.GroupId,
                    Action = "AtomicPostingNewerDraftsPreserved",
                    Summary = command.CommandId,
                    BeforeJson = accepted,
                    AfterJson = current,
                    ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ChangedByMemberId = command.MemberId,
                    IsRestorable = false
                });
            }
            RequireMember(command.MemberId);
            await context.SaveChangesAsync(ct).ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            // The command stays open; no tables are reported as changed, and the return carries
            // the command's LastError.
            return new FinancialGroupOutboxProcessResult(new HashSet<string>(), submitted,
                false, true, tracked.LastError, command.CommandId, null);
        }

        // Rows are written in three tiers: batch, cycle and expense rows first (0), other records
        // next (1), and link and allocation rows last (2). For example, a BankStatementIncomeXrefs
        // row is added after its BankStatementCycles and Income rows.
        var ordered = fresh.Records.OrderBy(row => row.TableName switch {
            "ExpenseTransactions" or "DepositBatches" or "BankStatementCycles" => 0,
            "IncomeSplitFundAllocation" or "DepositBatchAllocations" or "BankStatementIncomeXrefs" => 2,
            _ => 1 }).ToList();
        foreach (var row in ordered) {
            var entityType = EntityType(context, row.TableName);
            // Each row is deserialized into the CLR type mapped to its table. It is inserted if no
            // local row exists; otherwise its values overwrite the tracked entity's current
            // values.
            var entity = JsonSerializer.Deserialize(row.Record.GetRawText(), entityType.ClrType, JsonOptions)!;
            var current = await FindAsync(context, row.TableName, row.RecordId, ct).ConfigureAwait(false);
            if (current is null) context.Add(entity);
            else context.Entry(current).CurrentValues.SetValues(entity);
            // The server JSON is recorded as the baseline for each applied row, inside the same
            // transaction.
            await SyncServerBaselineStore.RecordAsync(context, row.TableName, row.RecordId,
                row.Record, ct).ConfigureAwait(false);
        }
        context.ChangeHistory.Add(new ChangeHistoryEntity { OrganizationId = command.OrganizationId,
            EntityType = "FinancialPosting", EntityId = command.GroupId,
            Action = "AtomicFinancialPostingConfirmed",
            Summary = "Confirmed the complete financial posting; the original records and exact accepted request remain retained.",
            BeforeJson = JsonSerializer.Serialize(capture.Originals),
            AfterJson = JsonSerializer.Serialize(new { command.CommandId, request = command.PayloadJson, response = command.ServerResponseJson, server = fresh }),
            ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ChangedByMemberId = command.MemberId, IsRestorable = false });
        // Completion is applied to the tracked command before the single save, so the applied
        // rows, the audit row and the command's new state commit together.
        FinancialGroupCommandStore.Complete(tracked);
        RequireMember(command.MemberId);
        await context.SaveChangesAsync(ct).ConfigureAwait(false);
        await transaction.CommitAsync(ct).ConfigureAwait(false);
        // Table names are compared case-insensitively. Only tables present in the fresh snapshot
        // are reported.
        var changedTables = fresh.Records.Select(row => row.TableName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The message is sent only after commit, so listeners observe persisted data. Any
        // exception from sending is discarded, so the result is still returned.
        try { (_messenger ?? WeakReferenceMessenger.Default).Send(new RemoteDataChangedMessage(command.OrganizationId, changedTables, false)); } catch (Exception) { }
        var result = new FinancialGroupOutboxProcessResult(new HashSet<string>(), submitted, true, false, null, command.CommandId, changedTables);
        return result;
    }
}
