/*
 * Lists deposit batches with their split counts, forwards statement review and reconciliation
 * calls to the bank statement service, and matches a parsed bank statement CSV against recorded
 * incomes, expenses and approved adjustments. The CSV path reads the statement rows first and
 * takes its date window from them. It then loads deposit batches, expense payments and bank
 * adjustment legs inside that window and turns each into a match candidate. Each statement row
 * claims at most one candidate with the same amount. The result reports unmatched rows, receipts
 * and expenses, plus same-day deposit totals that may need splitting.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialReconciliationService
{
    /// <summary>
    /// Passes null for both filters, so batches from every organization and account are listed and
    /// the legacy counts stay empty.
    /// </summary>
    public Task<IReadOnlyList<DepositBatchSummary>> ListDepositBatchesAsync()
    {
        return ListDepositBatchesAsync(null, null);
    }

    public async Task<IReadOnlyList<DepositBatchSummary>> ListDepositBatchesAsync(
        string? organizationId,
        string? bankAccountId)
    {
        // The context is disposed when the method returns, so every query below must finish before
        // then.
        await using var database = _databaseService.CreateConnection();

        // Only the 80 most recently created batches are listed. When an organization or account id
        // is given, batches are limited to it; those ids also narrow the legacy counts.
        var batches = await database.DepositBatches
            .AsNoTracking()
            .Where(item =>
                (organizationId == null || item.OrganizationId == organizationId) &&
                (bankAccountId == null || item.BankAccountId == bankAccountId))
            .OrderByDescending(item => item.CreatedAt)
            .Take(80)
            .ToListAsync();

        // These ids limit both count queries to the batches being returned.
        var batchIds = batches
            .Select(item => item.DepositBatchId)
            .ToList();

        // The result only has entries for batches that have at least one income split; batches
        // without splits get no key.
        var counts = await LoadBatchCountsAsync(database, batchIds);
        // Returns an empty map unless both ids are non-blank, so unfiltered listings never use
        // legacy counts.
        var legacyCounts = await LoadLegacyBatchReserveCountsAsync(
            database,
            organizationId,
            bankAccountId,
            batchIds);

        // The split count comes first; the legacy count is used only when a batch has no splits,
        // and 0 when neither has it.
        return batches
            .Select(batch => new DepositBatchSummary(
                batch.DepositBatchId,
                batch.DepositDate,
                batch.Reference ?? string.Empty,
                batch.TotalAmount,
                counts.GetValueOrDefault(batch.DepositBatchId, legacyCounts.GetValueOrDefault(batch.DepositBatchId)),
                batch.IsReversed,
                batch.ReversalReason))
            .ToArray();
    }

    public async Task<IReadOnlyList<StatementReviewRecord>> ListStatementReviewRecordsAsync(
        string organizationId,
        string bankAccountId,
        System.DateTime start,
        System.DateTime end)
    {
        var service = _cycleService ?? new BankStatementReconciliationService(_databaseService);
        return await service.ListStatementReviewRecordsAsync(
            organizationId,
            bankAccountId,
            start,
            end);
    }

    public async Task<BankStatementReconciliationResult> ReconcileAsync(
        string organizationId,
        string bankAccountId,
        System.IO.Stream csvStream,
        bool allowDuplicate = false)
    {
        var service = _cycleService ?? new BankStatementReconciliationService(_databaseService);
        return await service.ReconcileAsync(
            organizationId,
            bankAccountId,
            csvStream,
            allowDuplicate);
    }

    /// <summary>
    /// Returns an empty map when no ids are given and null when the schema lacks the table or a
    /// column, so callers can tell "nothing found" from "cannot query". Reversed batches and
    /// batches from another organization or account are left out.
    /// </summary>
    private static async Task<Dictionary<string, DepositBatchEntity>?> LoadActiveCashBatchesAsync(
        CharitySyncDbContext database,
        string organizationId,
        string bankAccountId,
        List<string> batchIds)
    {
        if (batchIds.Count == 0)
        {
            return new Dictionary<string, DepositBatchEntity>();
        }

        try
        {
            return await database.DepositBatches
                .AsNoTracking()
                .Where(batch =>
                    batch.OrganizationId == organizationId &&
                    batch.BankAccountId == bankAccountId &&
                    batchIds.Contains(batch.DepositBatchId) &&
                    !batch.IsReversed)
                .ToDictionaryAsync(batch => batch.DepositBatchId);
        }
        catch (Exception exception) when (TableOrColumnMissing(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// ToString includes inner exceptions, so a provider error wrapped by Entity Framework is still
    /// detected; the match is case-sensitive.
    /// </summary>
    private static bool TableOrColumnMissing(Exception exception)
    {
        return exception.ToString().Contains("no such table", StringComparison.Ordinal)
            || exception.ToString().Contains("no such column", StringComparison.Ordinal);
    }

    private async Task<Dictionary<string, int>> LoadBatchCountsAsync(
        CharitySyncDbContext database,
        List<string> batchIds)
    {
        if (batchIds.Count == 0)
        {
            return new Dictionary<string, int>();
        }

        // The grouping and counting run in the database; only one row per batch comes back before
        // it is turned into a map.
        return (await database.IncomeSplits
            .AsNoTracking()
            .Where(split => batchIds.Contains(split.DepositBatchId))
            .GroupBy(split => split.DepositBatchId)
            .Select(group => new { Id = group.Key, Count = group.Count() })
            .ToListAsync())
            .ToDictionary(item => item.Id, item => item.Count);
    }

    private static async Task<Dictionary<string, int>> LoadLegacyBatchReserveCountsAsync(
        CharitySyncDbContext database,
        string? organizationId,
        string? bankAccountId,
        List<string> batchIds)
    {
        // A blank organization or account id gives an empty map, just as an empty id list does.
        if (batchIds.Count == 0 || string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(bankAccountId))
        {
            return new Dictionary<string, int>();
        }
        try
        {
            // Only expenses of the "DepositBatch" type for this organization and account whose
            // allocations reference a listed batch are loaded; allocations are then grouped by
            // batch id in memory.
            return (await database.BudgetExpenses
                .AsNoTracking()
                .Include(e => DepositSplitDatabaseService.ExpenseFundAllocations(database).FundAllocation)
                .Where(e =>
                    e.OrganizationId == organizationId &&
                    e.BankAccountId == bankAccountId &&
                    e.TransactionType == "DepositBatch" &&
                    DepositSplitDatabaseService.ExpenseFundAllocations(database)
                        .FundAllocation.Any(a => batchIds.Contains(a.DepositBatchId!)))
                .ToListAsync())
                // The allocation set is the same for every matching expense, so it is counted once.
                .Take(1)
                .SelectMany(e => DepositSplitDatabaseService.ExpenseFundAllocations(database).FundAllocation)
                .GroupBy(a => a.DepositBatchId!)
                .Select(g => new { Id = g.Key, Count = g.Count() })
                .ToDictionary(item => item.Id, item => item.Count);
        }
        catch (InvalidOperationException exception) when (exception.ToString().Contains("no such table", StringComparison.Ordinal))
        {
            // A missing table yields no legacy counts, and the listing falls back to 0 for those
            // batches.
            return new Dictionary<string, int>();
        }
    }

    /// <summary>
    /// Every parsed row counts as parsed and none as skipped; matching needs exact amount equality.
    /// </summary>
    public async Task<BankStatementImportResult> ReconcileBankStatementCsvAsync(
        string organizationId,
        string bankAccountId,
        Stream csvStream,
        bool allowDuplicate = false)
    {
        var rows = new BankStatementCsvParser().Parse(csvStream);
        // The window is whole days. Rows dated day 3 through day 10 give start day 3 and an
        // exclusive end of day 11. With no rows, the window is today only.
        var start = rows.Count == 0 ? DateTime.Today : rows.Min(row => row.TransactionDate).Date;
        var end = (rows.Count == 0 ? DateTime.Today : rows.Max(row => row.TransactionDate).Date).AddDays(1);
        // Incomes and expenses are searched from 90 days before the first statement row. Items
        // recorded well before they clear can still match, but adjustments use only the statement
        // window.
        var expenseStart = start.AddDays(-90);

        await using var database = _databaseService.CreateConnection();

        // The account must belong to the organization, or the import stops with a message before
        // anything is matched.
        var bankAccount = await database.BankAccounts
            .AsNoTracking()
            .FirstOrDefaultAsync(item =>
                item.OrganizationId == organizationId &&
                item.BankAccountId == bankAccountId)
            ?? throw new InvalidOperationException("Select a tracked bank account before importing a statement.");

        // Uses the deposit date when present and the donation date otherwise, and only keeps
        // tax-deductible incomes that already sit in a batch.
        var incomes = await database.Incomes
            .AsNoTracking()
            .Where(item =>
                item.OrganizationId == organizationId &&
                item.IsTaxDeductible &&
                item.DepositBatchId != null &&
                (item.DepositDate ?? item.DonationDate) >= expenseStart &&
                (item.DepositDate ?? item.DonationDate) < end)
            .ToListAsync();

        var incomeTypeIds = incomes
            .Select(item => item.IncomeTypeId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct()
            .ToArray();

        var incomeTypes = await database.IncomeTypes
            .AsNoTracking()
            .Where(item => incomeTypeIds.Contains(item.IncomeTypeId))
            .ToDictionaryAsync(item => item.IncomeTypeId, item => item.Name);

        // Drops in-kind incomes. An income whose type id is set but not found among the loaded
        // types is dropped as well, because TryGetValue fails.
        incomes = incomes
            .Where(item =>
                string.IsNullOrWhiteSpace(item.InKind) &&
                (
                    string.IsNullOrWhiteSpace(item.IncomeTypeId) ||
                    incomeTypes.TryGetValue(item.IncomeTypeId, out var typeName) &&
                    !FinancialGeneralLedgerBuilder.IsInKindIncomeType(typeName)
                ))
            .ToList();

        var batchIds = incomes
            .Where(income => !string.IsNullOrWhiteSpace(income.DepositBatchId))
            .Select(income => income.DepositBatchId!)
            .Distinct()
            .ToList();

        // Only non-reversed batches in this account count; incomes whose batch belongs elsewhere
        // are left out of batchGroups below.
        var activeBatches = await database.DepositBatches
            .AsNoTracking()
            .Where(item =>
                item.OrganizationId == organizationId &&
                item.BankAccountId == bankAccountId &&
                batchIds.Contains(item.DepositBatchId) &&
                !item.IsReversed)
            .ToDictionaryAsync(batch => batch.DepositBatchId);

        var budgetExpenses = await database.BudgetExpenses
            .AsNoTracking()
            .Where(item =>
                item.OrganizationId == organizationId &&
                item.BankAccountId == bankAccountId &&
                item.DateOccurred >= expenseStart &&
                item.DateOccurred < end)
            .ToListAsync();

        var paymentIds = budgetExpenses
            .Select(expense => expense.ExpenseTransactionId)
            .Where(id => id != null)
            .Cast<string>()
            .Distinct()
            .ToList();

        // Reversed payments are absent from this map, so their expenses fall back to vendor or
        // description text for the label.
        var payments = await database.ExpenseTransactions
            .AsNoTracking()
            .Where(item =>
                paymentIds.Contains(item.ExpenseTransactionId) &&
                !item.IsReversed)
            .ToDictionaryAsync(payment => payment.ExpenseTransactionId);

        var financialAdjustments = await database.FinancialAdjustments
            .AsNoTracking()
            .Include(item => item.Lines)
            .Where(item =>
                item.OrganizationId == organizationId &&
                item.Status == FinancialAdjustmentStatus.Approved &&
                item.EffectiveDate >= start &&
                item.EffectiveDate < end)
            .ToListAsync();

        // Each adjustment line becomes a leg, and only legs posted to this bank account are kept.
        var bankAdjustmentLegs = financialAdjustments
            .SelectMany(adjustment => adjustment.Lines
                .Select(line => new FinancialAdjustmentBankLeg(
                    adjustment.FinancialAdjustmentId,
                    line,
                    adjustment.CheckReference)))
            .Where(leg => leg.BankAccountId == bankAccountId)
            .ToList();

        var batchGroups = incomes
            .Where(income => income.DepositBatchId != null && activeBatches.ContainsKey(income.DepositBatchId))
            .GroupBy(income => income.DepositBatchId!)
            .ToList();

        var candidates = new List<MatchCandidate>();

        // One candidate per batch: the first income's id stands for the batch, the amount is the
        // batch's total, and the batch counts as reconciled if any of its incomes already has a
        // cycle id.
        candidates.AddRange(batchGroups
            .Select(group => new MatchCandidate(
                StatementMatchKind.IncomeTransaction,
                group.First().IncomeId,
                group.Min(income => income.DepositDate ?? income.DonationDate),
                group.Sum(income => income.Amount),
                group.First().Notes ?? "Income receipt",
                group.Any(item => !string.IsNullOrWhiteSpace(item.ReconciledBankStatementCycleId)),
                MaximumTransactionDate: group.Max(income => income.DepositDate ?? income.DonationDate))));

        // Expenses sharing a payment form one candidate keyed by the payment id; others stand
        // alone under their own id. The sum is negated, so expenses totalling 50 match a statement
        // row of -50.
        candidates.AddRange(budgetExpenses
            .GroupBy(expense => expense.ExpenseTransactionId ?? expense.BudgetExpenseId)
            .Select(group => new MatchCandidate(
                StatementMatchKind.ExpenseTransaction,
                group.Key,
                group.Min(item => item.DateOccurred),
                -group.Sum(item => item.Amount),
                payments.TryGetValue(group.Key, out var payment)
                    ? payment.Payee ?? "Expense"
                    : group.First().Vendor ?? group.First().Description ?? "Expense",
                group.Any(item => !string.IsNullOrWhiteSpace(item.ReconciledBankStatementCycleId)),
                MaximumTransactionDate: group.Max(item => item.DateOccurred))));

        // The key joins adjustment id and leg with "|", so two legs of one adjustment stay
        // distinct.
        candidates.AddRange(bankAdjustmentLegs
            .Select(leg => new MatchCandidate(
                StatementMatchKind.FinancialAdjustment,
                leg.FinancialAdjustmentId + "|" + leg.Leg,
                leg.EffectiveDate,
                leg.Amount,
                leg.Description,
                !string.IsNullOrWhiteSpace(leg.ReconciledBankStatementCycleId))));

        // Names are trimmed and lowercased in memory, so " Cash " and "CHEQUE" both qualify.
        var cashOrCheckPaymentMethodIds = (await database.PaymentMethods
            .AsNoTracking()
            .Where(item => item.OrganizationId == organizationId)
            .Select(item => new { item.Name, item.PaymentMethodId })
            .ToListAsync())
            .Where(item => item.Name.Trim().ToLowerInvariant() is "cash" or "check" or "checks" or "cheque")
            .Select(item => item.PaymentMethodId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Groups batches by the day of their earliest income and keeps only days with two or more
        // batches. Batches of 100 and 250 on one day give a candidate of 350 with a count of 2.
        var groupedDeposits = batchGroups
            .GroupBy(group => group.Min(item => item.DepositDate ?? item.DonationDate).Date)
            .Where(group => group.Count() > 1)
            .Select(group => (
                Date: group.Key,
                Amount: group.Sum(receipt => receipt.Sum(item => item.Amount)),
                ReceiptCount: group.Count()))
            .ToList();

        var candidatesByAmount = candidates
            .ToLookup(candidate => candidate.Amount);

        var matches = new List<(BankStatementImportRow Row, MatchCandidate? Candidate, bool IsMatched)>();
        // Each candidate can be claimed by one statement row at most.
        var usedCandidates = new HashSet<MatchCandidate>();

        // Rows are matched earliest first, with ties broken by CSV row number, so earlier rows get
        // first pick of equal-amount candidates.
        foreach (var row in rows
            .OrderBy(row => row.TransactionDate)
            .ThenBy(row => row.RowNumber))
        {
            // Tuple ordering prefers candidates dated on or before the row (false sorts first),
            // then the fewest days apart, then list order: batches, expenses, adjustments. For a
            // row of 100 on day 10, a candidate on day 5 beats one on day 12.
            var candidate = candidatesByAmount[row.Amount]
                .Where(item => !usedCandidates.Contains(item))
                .Select(item => (Candidate: item, Score: (
                    item.TransactionDate.Date > row.TransactionDate.Date,
                    Math.Abs((row.TransactionDate.Date - item.TransactionDate.Date).Days),
                    candidates.IndexOf(item))))
                .OrderBy(item => item.Score)
                .Select(item => item.Candidate)
                .FirstOrDefault();

            if (candidate is not null)
            {
                usedCandidates.Add(candidate);
            }

            matches.Add((row, candidate, candidate is not null));
        }

        var candidateUses = matches
            .Where(item => item.Candidate != null)
            .ToLookup(item => item.Candidate!);

        // Income, expense and adjustment keys share this set, and the unmatched lists below look
        // records up by these keys.
        var matchedRecordIds = candidateUses
            .Select(group => group.Key.RecordId)
            .ToHashSet();

        var unmatchedStatementRows = matches
            .Where(item => item.Candidate is null)
            .Select(item => item.Row)
            .ToList();

        // MatchedRows is whatever is not unmatched, since each row gets at most one candidate.
        return new BankStatementImportResult(
            TotalCsvRows: rows.Count,
            ParsedRows: rows.Count,
            MatchedRows: rows.Count - unmatchedStatementRows.Count,
            SkippedRows: 0,
            UnmatchedRows: unmatchedStatementRows.Count,
            UnmatchedStatementRows: unmatchedStatementRows,
            UnmatchedReceipts: batchGroups
                .Where(group => !matchedRecordIds.Contains(group.First().IncomeId))
                .SelectMany(group => group)
                .Where(income => cashOrCheckPaymentMethodIds.Contains(income.PaymentMethodId))
                .ToArray(),
            UnmatchedExpenses: budgetExpenses
                .Where(expense => !matchedRecordIds.Contains(expense.ExpenseTransactionId ?? expense.BudgetExpenseId))
                .ToArray(),
            DepositSplitCandidates: groupedDeposits
                .Select(group => new DepositSplitCandidate(
                    group.Date,
                    group.Amount,
                    group.ReceiptCount))
                .ToArray(),
            Batches: batchGroups
                .Select(group => new DepositBatchSummary(
                    group.Key,
                    activeBatches[group.Key].DepositDate,
                    activeBatches[group.Key].Reference ?? string.Empty,
                    activeBatches[group.Key].TotalAmount,
                    group.Count(),
                    activeBatches[group.Key].IsReversed,
                    activeBatches[group.Key].ReversalReason))
                .ToArray(),
            BankAccountId: bankAccountId);
    }

    /// <summary>
    /// Holds a record id with the date, amount and description of a grouped income.
    /// </summary>
    private sealed record GroupedIncomeTransaction(
        string RecordId,
        DateTime TransactionDate,
        decimal Amount,
        string Description);
}
