/*
 * Validates and rewrites the records that make up one bank statement (a Cohort) for statement
 * commands. ValidateStatementCohort checks that the set references nothing outside itself, and
 * ValidateStatementFinalizationReadiness checks that receipts, payments and interest agree before
 * finalizing. FinalizeStatementRecord and ClearAdjustmentStatementLinks then rewrite each row's
 * statement links, and ValidateStatementAccepted compares the stored result with the exact
 * request. StatementStart, InStatement and StatementBalance read the cycle's StatementStartDate,
 * which ResolveStatementRangeAsync fills in; while it is null they fall back to the first day of
 * the cycle month.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService,
    IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    /// <summary>
    /// Throws on the first broken rule and returns nothing. References are matched only by table
    /// name and RecordId, so a referenced row counts as present even if it is marked deleted.
    /// </summary>
    private static void ValidateStatementCohort(Cohort group)
    {
        // At most one cycle row may appear, and if present its RecordId must equal the group's Id;
        // a group with no cycle row passes this check.
        if (group.Records.Count > MaximumStatementRecords || group.Records.Any(row => !StatementTables.Contains(row.TableName))
            || group.Records.Count(row => row.TableName == "BankStatementCycles") > 1 || group.Records.Any(row => row.TableName == "BankStatementCycles" && row.RecordId != group.Id))
            throw new InvalidOperationException("The complete statement snapshot has invalid membership or identity.");
        // Only live legacy allocations are checked, and each of the two income slots is optional:
        // an empty or missing id is skipped.
        foreach (var receipt in group.Records.Where(row => row.TableName == "IncomeSplitFundAllocation" && !Deleted(row.Record)))
            foreach (var field in new[] { "IncomeId1", "IncomeId2" })
            {
                var id = Text(receipt.Record, field);
                if (id is { Length: > 0 } && !group.Records.Any(row => row.TableName == "Income" && row.RecordId == id))
                    throw new InvalidOperationException("A statement's complete legacy receipt allocation is missing.");
            }
        // Each payment line that names a transaction header must bring that header along in the
        // same group.
        foreach (var payment in group.Records.Where(row => row.TableName == "BudgetExpenses" && Text(row.Record, "ExpenseTransactionId") is { Length: > 0 }))
            if (!group.Records.Any(row => row.TableName == "ExpenseTransactions" && row.RecordId == Text(payment.Record, "ExpenseTransactionId")))
                throw new InvalidOperationException("A complete statement payment header is missing.");
        // A deposit slip line needs both its batch and its receipt in the group, so a slip cannot
        // be validated half-loaded.
        foreach (var snapshot in group.Records.Where(row => row.TableName == "DepositBatchAllocations"))
            if (!group.Records.Any(row => row.TableName == "DepositBatches" && row.RecordId == Text(snapshot.Record, "DepositBatchId"))
                || !group.Records.Any(row => row.TableName == "Income" && row.RecordId == Text(snapshot.Record, "IncomeId")))
                throw new InvalidOperationException("A statement's immutable deposit slip is incomplete.");
        foreach (var income in group.Records.Where(row => row.TableName == "Income" && Text(row.Record, "DepositBatchId") is { Length: > 0 }))
            if (!group.Records.Any(row => row.TableName == "DepositBatches" && row.RecordId == Text(income.Record, "DepositBatchId")))
                throw new InvalidOperationException("A statement receipt's complete bank deposit is missing.");
    }

    /// <summary>
    /// Runs before a statement is finalized and throws if anything would leave the statement
    /// unbalanced. Unlike StatementBalance, it looks only at rows explicitly linked to this cycle
    /// through BankStatementCycleId.
    /// </summary>
    private static void ValidateStatementFinalizationReadiness(Cohort group, BankStatementCycleEntity cycle)
    {
        var settlements = group.Records.Where(row => row.TableName == "ReceiptSettlementSplits").ToArray();
        // Starts with each settlement split keyed to its own RecordId, so by default each split
        // forms its own receipt group.
        var identity = settlements.ToDictionary(row => Key(row), row => row.RecordId, StringComparer.Ordinal);
        // A live allocation naming a settlement split with a blank IncomeGroupId claims that
        // split, so the splits it names group together. For example, allocation A naming splits X
        // and Y moves both into group A.
        foreach (var allocation in group.Records.Where(row => row.TableName == "IncomeSplitFundAllocation" && !Deleted(row.Record)))
            foreach (var field in new[] { "IncomeId1", "IncomeId2" })
                if (Text(allocation.Record, field) is { Length: > 0 } id && identity.ContainsKey(id)
                    && string.IsNullOrWhiteSpace(Text(settlements.Single(row => row.RecordId == id).Record, "IncomeGroupId")))
                    identity[id] = allocation.RecordId;
        // Within each receipt group the check applies only when at least one row linked to this
        // cycle is live. Every row in the group must then link to this cycle and be cleared.
        foreach (var receipt in settlements.GroupBy(row => identity[Key(row)], StringComparer.Ordinal))
        {
            var records = receipt.Where(row => Text(row.Record, "BankStatementCycleId") == cycle.BankStatementCycleId).ToArray();
            if (records.Any(row => !Deleted(row.Record)))
            {
                if (records.Length != receipt.Count() || receipt.Any(row => !Bool(row.Record, "Cleared")))
                    throw new InvalidOperationException("A complete receipt is only partly cleared or spans different statement links. Review all its allocations before finalizing.");
                // Each row stores the group's size and total. With splits of 60 and 40, each row
                // needs AllocationCount 2 and TotalAmount 100.
                if (receipt.Any(row => Money(row.Record, "AllocationCount") != receipt.Count()
                        || Money(row.Record, "TotalAmount") != receipt.Sum(line => Money(line.Record, "Amount"))))
                    throw new InvalidOperationException("The receipt's saved full allocation count and total do not balance.");
            }
        }
        // Payment lines are grouped by their transaction id, and each group is checked only when
        // it has a live line linked to this cycle.
        foreach (var payment in group.Records.Where(row => row.TableName == "BudgetExpenses" && Text(row.Record, "ExpenseTransactionId") is { Length: > 0 })
                     .GroupBy(row => Text(row.Record, "ExpenseTransactionId")!, StringComparer.Ordinal))
        {
            var lines = payment.Where(row => Text(row.Record, "BankStatementCycleId") == cycle.BankStatementCycleId).ToArray();
            if (lines.Any(row => !Deleted(row.Record)))
            {
                // The header is optional here. When present it must be live, cleared, Draft,
                // Approved or without a status, and its TotalAmount must equal the sum of its
                // lines.
                var header = group.Records.SingleOrDefault(row => row.TableName == "ExpenseTransactions" && row.RecordId == payment.Key);
                if (lines.Length != payment.Count() || payment.Any(row => !Bool(row.Record, "Cleared"))
                    || header is not null && (Deleted(header.Record) || !Bool(header.Record, "Cleared")
                        || Text(header.Record, "ApprovalStatus") is not (null or "Draft" or "Approved")
                        || Money(header.Record, "TotalAmount") != payment.Sum(row => Money(row.Record, "Amount"))))
                    throw new InvalidOperationException("The complete payment is partly cleared, unapproved or does not balance with its header.");
            }
        }
        // The statement's interest receipt is the live receipt its live interest link names.
        var interestLinks = group.Records.Where(row => row.TableName == "Income" && !Deleted(row.Record)
            && group.Records.Any(link => link.TableName == "BankStatementIncomeXrefs" && !Deleted(link.Record)
                && Text(link.Record, "BankStatementCycleId") == cycle.BankStatementCycleId && Text(link.Record, "IncomeId") == row.RecordId)).ToArray();
        // Interest must agree both ways: a positive InterestEarned needs exactly one cleared
        // receipt of that amount. Zero interest allows no such receipt, and two or more
        // candidates always fail.
        if (interestLinks.Length > 1 || cycle.InterestEarned > 0m && (interestLinks.Length != 1 || !Bool(interestLinks[0].Record, "Cleared") || Money(interestLinks[0].Record, "Amount") != cycle.InterestEarned) || cycle.InterestEarned == 0m && interestLinks.Length > 0)
            throw new InvalidOperationException("Save the statement's actual reported interest and its one complete interest receipt before finalizing.");
    }

    /// <summary>
    /// Runs after the command's result is stored and checks that every proposed record came back
    /// with matching business content.
    /// </summary>
    private static void ValidateStatementAccepted(CharitySyncDbContext db, FinancialGroupCommandEntity command, FinancialGroupCommandResult result)
    {
        using var payload = JsonDocument.Parse(command.PayloadJson);
        var operation = Text(payload.RootElement, "operation");
        // Records in the request but not in the captured originals are newly created; this map is
        // used to tell them apart.
        var originals = ReadCapture(command).Originals.ToDictionary(Key, StringComparer.Ordinal);
        foreach (var proposed in RequestRecords(command))
        {
            // Single throws if the accepted snapshot lacks the proposed record or holds it twice.
            var accepted = result.Snapshot.Records.Single(row => Key(row) == Key(proposed));
            // Lists the accounting stamp fields that apply to this row. They are passed to
            // BusinessJson and then checked on the accepted row alone.
            var comparableFields = new List<string>();
            if (proposed.TableName == "BankStatementCycles" && operation == nameof(FinancialGroupOperation.FinalizeStatement))
                comparableFields.AddRange(["ReconciledAtUtc", "ReconciledByMemberId"]);
            if (proposed.TableName == "BankStatementCycles" && operation == nameof(FinancialGroupOperation.ReopenStatement))
                comparableFields.AddRange(["ReopenedAtUtc", "ReopenedByMemberId"]);
            // Only rows that the request links to this same statement carry a reconciliation
            // timestamp to check.
            if (operation == nameof(FinancialGroupOperation.FinalizeStatement) && proposed.TableName is "Income" or "BudgetExpenses" or "ExpenseTransactions" && Text(proposed.Record, "ReconciledBankStatementCycleId") == command.GroupId)
                comparableFields.Add("ReconciledAtUtc");
            if (operation == nameof(FinancialGroupOperation.FinalizeStatement) && proposed.TableName == "FinancialAdjustments")
                foreach (var side in new[] { "Source", "Destination" })
                    if (Text(proposed.Record, side + "ReconciledBankStatementCycleId") == command.GroupId)
                        comparableFields.Add(side + "ReconciledAtUtc");
            // Only import sessions created by this command get their import stamp checked.
            if (proposed.TableName == "BankStatementImportSessions" && !originals.ContainsKey(Key(proposed)))
                comparableFields.AddRange(["ImportedAtUtc", "ImportedByMemberId"]);
            if (BusinessJson(db, proposed, comparableFields.ToArray()) != BusinessJson(db, accepted, comparableFields.ToArray()))
                throw new InvalidOperationException("The accepted complete statement does not match its exact saved request. All original recovery evidence remains saved.");
            // Each listed timestamp must be a positive whole JSON number; a string, null or zero
            // fails.
            foreach (var timestampField in comparableFields.Where(field => field.EndsWith("AtUtc", StringComparison.Ordinal)))
                if (Property(accepted.Record, timestampField).ValueKind != JsonValueKind.Number
                    || !Property(accepted.Record, timestampField).TryGetInt64(out var timestamp) || timestamp <= 0)
                    throw new InvalidOperationException("The accepted statement is missing its authenticated accounting timestamp.");
            // Each listed actor field must match the member who issued the command.
            foreach (var actorField in comparableFields.Where(field => field.EndsWith("ByMemberId", StringComparison.Ordinal)))
                if (Text(accepted.Record, actorField) != command.MemberId)
                    throw new InvalidOperationException("The accepted statement accounting actor does not match the original signed-in member.");
        }
    }

    /// <summary>
    /// Throws unless the group holds exactly one cycle row.
    /// </summary>
    private static BankStatementCycleEntity StatementCycle(Cohort group)
        => group.Records.Single(row => row.TableName == "BankStatementCycles").Record.Deserialize<BankStatementCycleEntity>(JsonOptions)!;

    /// <summary>
    /// For example, a cycle with no saved start that falls in mid-month starts on the 1st of that
    /// month.
    /// </summary>
    private static DateTime StatementStart(BankStatementCycleEntity cycle)
        => cycle.StatementStartDate?.Date ?? new(cycle.CycleDate.Year, cycle.CycleDate.Month, 1);

    /// <summary>
    /// Fills StatementStartDate only when it is empty, so a saved start is never moved. It changes
    /// the passed cycle in place and saves nothing.
    /// </summary>
    private static async Task ResolveStatementRangeAsync(CharitySyncDbContext db, BankStatementCycleEntity cycle, CancellationToken ct)
    {
        if (cycle.StatementStartDate is not null)
            return;
        // Looks for the latest earlier live cycle for the same organization and bank account, with
        // query filters ignored.
        var previousCutoff = await db.BankStatementCycles.IgnoreQueryFilters().AsNoTracking()
            .Where(row => row.OrganizationId == cycle.OrganizationId && row.BankAccountId == cycle.BankAccountId && row.BankStatementCycleId != cycle.BankStatementCycleId && !row.IsDeleted && row.CycleDate < cycle.CycleDate)
            .OrderByDescending(row => row.CycleDate)
            .Select(row => (DateTime?)row.CycleDate)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // The range starts the day after the previous cutoff. For example, a previous cycle ending
        // on the 31st gives a start on the 1st of the next month. With no earlier cycle, the start
        // is the first of the cycle month.
        cycle.StatementStartDate = previousCutoff?.Date.AddDays(1) ?? new(cycle.CycleDate.Year, cycle.CycleDate.Month, 1);
    }

    /// <summary>
    /// Case, spaces and punctuation are ignored. For example, "Bank Interest" becomes
    /// "bankinterest" and matches, while "Interest Income" does not.
    /// </summary>
    private static bool IsInterestName(string name)
    {
        var normalized = new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return normalized is "accountinterest" or "bankinterest" or "interest";
    }

    /// <summary>
    /// A row linked to this cycle counts whatever its date. A row linked to a different cycle never
    /// counts. An unlinked row counts when its date parses and falls on or between the start date
    /// and CycleDate, both inclusive.
    /// </summary>
    private static bool InStatement(JsonElement row, BankStatementCycleEntity cycle, string dateField, string linkField = "ReconciledBankStatementCycleId")
        => Text(row, linkField) == cycle.BankStatementCycleId
           || string.IsNullOrWhiteSpace(Text(row, linkField)) && DateTime.TryParse(Text(row, dateField), out var date)
               && date.Date >= StatementStart(cycle) && date.Date <= cycle.CycleDate.Date;

    /// <summary>
    /// Recomputes the closing balance from the opening balance and the live cleared rows on this
    /// account. For example, an opening balance of 1000 with a 250 receipt and a 100 expense gives
    /// 1150.
    /// </summary>
    private static decimal StatementBalance(Cohort group, BankStatementCycleEntity cycle)
    {
        var balance = cycle.OpeningBalance;
        foreach (var record in group.Records.Where(row => !Deleted(row.Record)))
        {
            if (record.TableName == "Income" && Text(record.Record, "BankAccountId") == cycle.BankAccountId && Bool(record.Record, "Cleared"))
            {
                // A receipt with a string DepositDate is dated by it; otherwise DonationDate is
                // used.
                var dateField = Property(record.Record, "DepositDate").ValueKind == JsonValueKind.String ? "DepositDate" : "DonationDate";
                if (InStatement(record.Record, cycle, dateField)) balance += Money(record.Record, "Amount");
            }
            if (record.TableName == "BudgetExpenses" && Text(record.Record, "BankAccountId") == cycle.BankAccountId
                && Bool(record.Record, "Cleared") && InStatement(record.Record, cycle, "DateOccurred"))
                balance -= Money(record.Record, "Amount");
            // Adjustment legs add their Amount as given, so any sign is carried by the leg itself.
            // Transaction headers are left out, and their lines count through BudgetExpenses.
            if (record.TableName == "FinancialAdjustments")
                foreach (var leg in FinancialAdjustmentService.GetBankLegs(record.Record.Deserialize<FinancialAdjustmentEntity>(JsonOptions)!))
                    if (leg.BankAccountId == cycle.BankAccountId && leg.Cleared
                        && (leg.ReconciledBankStatementCycleId == cycle.BankStatementCycleId
                            || string.IsNullOrWhiteSpace(leg.ReconciledBankStatementCycleId)
                               && leg.EffectiveDate.Date >= StatementStart(cycle) && leg.EffectiveDate.Date <= cycle.CycleDate.Date))
                        balance += leg.Amount;
        }
        return balance;
    }

    /// <summary>
    /// Returns the row with its finalize changes for this cycle. The accounting timestamps are left
    /// null here.
    /// </summary>
    private static FinancialConflictGroupRecord FinalizeStatementRecord(FinancialConflictGroupRecord row, BankStatementCycleEntity cycle)
    {
        // The cycle row is handled before the deleted check, so it is marked reconciled even if it
        // is marked deleted.
        if (row.TableName == "BankStatementCycles")
            return Set(row, ("IsReconciled", true), ("ReconciledAtUtc", null), ("ReconciledByMemberId", null));
        if (Deleted(row.Record))
            return row;
        if (row.TableName is "Income" or "BudgetExpenses" or "ExpenseTransactions" && Text(row.Record, "BankAccountId") == cycle.BankAccountId
            && Bool(row.Record, "Cleared"))
        {
            // Receipts use DepositDate when present and DonationDate otherwise, payment lines use
            // DateOccurred, and headers use TransactionDate.
            var dateField = row.TableName == "Income"
                ? (Property(row.Record, "DepositDate").ValueKind == JsonValueKind.String ? "DepositDate" : "DonationDate")
                : (row.TableName == "BudgetExpenses" ? "DateOccurred" : "TransactionDate");
            if (InStatement(row.Record, cycle, dateField))
                return Set(row, ("ReconciledBankStatementCycleId", cycle.BankStatementCycleId), ("ReconciledAtUtc", null));
        }
        // Each side of an adjustment is linked separately, so a transfer between two sides on this
        // account can have both sides linked.
        if (row.TableName == "FinancialAdjustments")
            foreach (var side in new[] { "Source", "Destination" })
                if (Text(row.Record, side + "BankAccountId") == cycle.BankAccountId && Bool(row.Record, side + "Cleared")
                    && InStatement(row.Record, cycle, "EffectiveDate", side + "ReconciledBankStatementCycleId"))
                    row = Set(row, (side + "ReconciledBankStatementCycleId", cycle.BankStatementCycleId), (side + "ReconciledAtUtc", null));
        return row;
    }

    /// <summary>
    /// Removes this cycle's links from an adjustment. Only sides that are on this account and
    /// linked to this cycle change, and with unclear set they are also marked not cleared.
    /// </summary>
    private static FinancialConflictGroupRecord ClearAdjustmentStatementLinks(FinancialConflictGroupRecord row, BankStatementCycleEntity cycle, bool unclear = false)
    {
        foreach (var side in new[] { "Source", "Destination" })
            if (Text(row.Record, side + "ReconciledBankStatementCycleId") == cycle.BankStatementCycleId && Text(row.Record, side + "BankAccountId") == cycle.BankAccountId)
                row = Set(unclear ? Set(row, (side + "Cleared", false)) : row, (side + "ReconciledBankStatementCycleId", null), (side + "ReconciledAtUtc", null));
        return row;
    }
}
