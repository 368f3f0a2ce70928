/*
 * Builds a reconciliation health review for one organization's bank account as of a given day. It
 * gathers exception items from undeposited income, stale deposit batches, cleared but unreconciled
 * income and expenses, and unreconciled adjustment legs, each aged against that day, then sorts
 * them oldest first. Income rows go through GroupIncomeTransactionsAsync before they are queued.
 * Expense lines are merged per transaction by CreateExpenseQueueItem. The aging buckets, count,
 * total and oldest date in the result are taken only from the undeposited income groups.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialReconciliationService
{
    public async Task<ReconciliationHealthReview> LoadHealthReviewAsync(
        string organizationId,
        string bankAccountId,
        DateTime asOfDate,
        int staleAfterDays = 30,
        CancellationToken cancellationToken = default)
    {
        // Blank ids return an empty review without querying. That check runs before staleAfterDays
        // is validated, so blank ids with staleAfterDays 0 still return empty rather than
        // throwing.
        if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(bankAccountId))
            return new ReconciliationHealthReview([], CreateEmptyAgingBuckets(), 0, decimal.Zero, null);
        if (staleAfterDays < 1)
            throw new ArgumentOutOfRangeException(nameof(staleAfterDays));

        // Dropping the time of day makes the stale cutoff and every age count from midnight of the
        // as-of day.
        var asOf = asOfDate.Date;
        // One context serves every query below and is also passed to GroupIncomeTransactionsAsync.
        // It is disposed when the method returns.
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Undeposited income has no batch, no deposit date and no reconciliation cycle. These rows
        // get no age cutoff, so new and old rows are both included.
        var essentialIncomes = await db.Incomes.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId
                && item.BankAccountId == bankAccountId
                && item.DepositBatchId == null
                && item.DepositDate == null
                && item.ReconciledBankStatementCycleId == null
                && !item.IsDeleted)
            .OrderBy(item => item.DonationDate)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // The queue, buckets and totals work on these groups rather than raw rows, so the returned
        // count is a count of groups.
        var essentialGroups = await GroupIncomeTransactionsAsync(db, organizationId, essentialIncomes, cancellationToken).ConfigureAwait(false);

        // Every undeposited group is queued, whatever its age.
        var queue = essentialGroups
            .Where(_ => true)
            .Select(item => new ReconciliationExceptionItem(
                ReconciliationExceptionKind.UndepositedIncome,
                item.RecordId,
                item.TransactionDate,
                item.Description,
                item.Amount,
                AgeInDays(asOf, item.TransactionDate)))
            .ToList();
        // With staleAfterDays 30 and asOf on the 31st of a month, the cutoff is the 1st. Each
        // comparison uses <=, so items dated on the cutoff day are stale.
        var staleCutoff = asOf.AddDays(-staleAfterDays);

        // Only batches that are neither deleted nor reversed and were deposited on or before the
        // cutoff are candidates.
        var staleBatches = await db.DepositBatches.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId
                && item.BankAccountId == bankAccountId
                && !item.IsDeleted
                && !item.IsReversed
                && item.DepositDate <= staleCutoff)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var batchIds = staleBatches.Select(item => item.DepositBatchId).ToList();
        // A batch is treated as reconciled only if it has income rows and every one of them
        // carries a cycle id. A batch with no matching income rows forms no group, so it stays in
        // the queue. This lookup filters by organization but not by bank account.
        var reconciledBatchSet = (await db.Incomes.AsNoTracking()
                .Where(item => item.OrganizationId == organizationId
                    && item.DepositBatchId != null
                    && batchIds.Contains(item.DepositBatchId!)
                    && !item.IsDeleted)
                .Select(item => new
                {
                    item.DepositBatchId,
                    item.ReconciledBankStatementCycleId
                })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false))
            .GroupBy(item => item.DepositBatchId!, StringComparer.Ordinal)
            .Where(group => group.All(item => item.ReconciledBankStatementCycleId != null))
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        // A batch is listed with its posted total.
        queue.AddRange(staleBatches
            .Where(item => !reconciledBatchSet.Contains(item.DepositBatchId))
            .Select(item => new ReconciliationExceptionItem(
                ReconciliationExceptionKind.StaleDepositBatch,
                item.DepositBatchId,
                item.DepositDate,
                item.Reference ?? "Deposit batch",
                item.TotalAmount,
                AgeInDays(asOf, item.DepositDate))));

        // Rows without a deposit date are aged from their donation date.
        var staleIncomes = await db.Incomes.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId
                && item.BankAccountId == bankAccountId
                && item.Cleared
                && item.ReconciledBankStatementCycleId == null
                && !item.IsDeleted
                && (item.DepositDate ?? item.DonationDate) <= staleCutoff)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Cleared income is grouped the same way as undeposited income before it is queued.
        var staleIncomeGroups = await GroupIncomeTransactionsAsync(db, organizationId, staleIncomes, cancellationToken).ConfigureAwait(false);
        foreach (var group in staleIncomeGroups)
            queue.Add(new ReconciliationExceptionItem(
                ReconciliationExceptionKind.ClearedUnreconciledIncome,
                group.RecordId,
                group.TransactionDate,
                $"Cleared income: {group.Description}",
                group.Amount,
                AgeInDays(asOf, group.TransactionDate)));

        // Cleared expenses still missing a cycle id become stale once their occurrence date is on
        // or before the cutoff.
        var staleExpenses = await db.BudgetExpenses.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId
                && item.BankAccountId == bankAccountId
                && item.Cleared
                && item.ReconciledBankStatementCycleId == null
                && !item.IsDeleted
                && item.DateOccurred <= staleCutoff)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Lines that share an ExpenseTransactionId become one item. A line without one is keyed by
        // its own BudgetExpenseId, so it stands alone.
        queue.AddRange(staleExpenses
            .GroupBy(item => item.ExpenseTransactionId ?? item.BudgetExpenseId, StringComparer.Ordinal)
            .Select(group => CreateExpenseQueueItem(group.ToList(), asOf)));

        // Adjustments are fetched when either leg touches the account, then only the unreconciled
        // legs for this account are kept. A transfer between two legs of this same account can
        // therefore yield two items.
        var staleAdjustments = await db.FinancialAdjustments.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId
                && !item.IsDeleted
                && item.EffectiveDate <= staleCutoff
                && (item.SourceBankAccountId == bankAccountId || item.DestinationBankAccountId == bankAccountId))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // GetBankLegs splits each adjustment into per-account legs. Legs for other accounts, and
        // legs that have a cycle id, are dropped.
        queue.AddRange(staleAdjustments
            .SelectMany(FinancialAdjustmentService.GetBankLegs)
            .Where(item => item.BankAccountId == bankAccountId && string.IsNullOrWhiteSpace(item.ReconciledBankStatementCycleId))
            .Select(item => new ReconciliationExceptionItem(
                ReconciliationExceptionKind.StaleFinancialAdjustment,
                item.FinancialAdjustmentId,
                item.EffectiveDate,
                item.Description,
                item.Amount,
                AgeInDays(asOf, item.EffectiveDate))));

        // Bucket bounds are given as inclusive day pairs, and the last bucket runs open-ended up
        // to int.MaxValue.
        var agingBuckets = new[]
        {
            CreateAgingBucket("0–7 days", essentialGroups, asOf, 0, 7),
            CreateAgingBucket("8–30 days", essentialGroups, asOf, 8, 30),
            CreateAgingBucket("31–60 days", essentialGroups, asOf, 31, 60),
            CreateAgingBucket("61+ days", essentialGroups, asOf, 61, int.MaxValue)
        };

        // The oldest items come first. Items of equal age are ordered by earlier transaction date.
        var raw = queue
            .OrderByDescending(item => item.AgeDays)
            .ThenBy(item => item.TransactionDate)
            .ToList();
        // When there is no undeposited income, the oldest date is null instead of Min throwing on
        // an empty list.
        return new ReconciliationHealthReview(
            raw,
            agingBuckets,
            essentialGroups.Count,
            essentialGroups.Sum(item => item.Amount),
            essentialGroups.Count == 0 ? null : essentialGroups.Min(item => item.TransactionDate));
    }

    /// <summary>
    /// One cleared, unreconciled payment: its lines' total as a bank debit, dated by its earliest
    /// line.
    /// </summary>
    private static ReconciliationExceptionItem CreateExpenseQueueItem(IReadOnlyList<BudgetExpenseEntity> lines, DateTime asOf)
    {
        // GroupBy never yields an empty group, so First always finds a line. The earliest line
        // supplies the id, date and vendor text.
        var first = lines.OrderBy(item => item.DateOccurred).First();
        // The sum is negated so a payment shows as a debit: lines of 40 and 60 give -100.
        return new ReconciliationExceptionItem(
            ReconciliationExceptionKind.ClearedUnreconciledExpense,
            first.ExpenseTransactionId ?? first.BudgetExpenseId,
            first.DateOccurred,
            $"Cleared payment: {first.Vendor ?? first.Description ?? "Expense"}",
            -lines.Sum(item => item.Amount),
            AgeInDays(asOf, first.DateOccurred));
    }
}
