/*
 * Builds read-only reconciliation views for one organization: deposit batch summaries with entry
 * counts, open receivables, reconciliation exceptions and a health review with counts, totals and
 * status text. Each public method opens its own short-lived database context from the injected
 * factory and loads rows untracked. The rows are then shaped in memory by the private static
 * helpers. GroupTransactions merges income rows into grouped transactions, which the exception
 * checks read. BuildPledgeReceivables and ToReceivableItem turn income rows into receivable items,
 * and ToDepositBatchSummary copies batch rows into summaries.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialReconciliationService
{
    /// <summary>
    /// The factory is the only state the instance holds, so no database context lives between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<CharitySyncDbContext> _dbContextFactory;

    public FinancialReconciliationService(IDbContextFactory<CharitySyncDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Lists an account's batches newest first, by deposit date and then posting time, each with
    /// the number of entries linked to it.
    /// </summary>
    public async Task<IReadOnlyList<DepositBatchSummary>> GetDepositBatchesAsync(
        string organizationId,
        string bankAccountId,
        CancellationToken cancellationToken = default)
    {
        await using var dbContext = await _dbContextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        var batches = await dbContext.DepositBatches
            .AsNoTracking()
            .Where(batch => batch.OrganizationId == organizationId && batch.BankAccountId == bankAccountId)
            .OrderByDescending(batch => batch.DepositDate)
            .ThenByDescending(batch => batch.PostedAtUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var ids = batches.Select(batch => batch.DepositBatchId).ToList();

        // `ids.Contains` becomes an IN filter in the query, so only allocations of the batches
        // just loaded are counted, grouped per batch id.
        var counts = await dbContext.DepositBatchAllocations
            .AsNoTracking()
            .Where(allocation => allocation.OrganizationId == organizationId && ids.Contains(allocation.DepositBatchId))
            .GroupBy(allocation => allocation.DepositBatchId)
            .Select(group => new { Id = group.Key, Count = group.Count() })
            .ToDictionaryAsync(item => item.Id, item => item.Count, cancellationToken)
            .ConfigureAwait(false);

        // Second source of entry counts: income rows that carry the batch id directly.
        var legacyCounts = await dbContext.Incomes
            .AsNoTracking()
            .Where(income => income.OrganizationId == organizationId
                && income.DepositBatchId != null
                && ids.Contains(income.DepositBatchId!))
            .GroupBy(income => income.DepositBatchId!)
            .Select(group => new { Id = group.Key, Count = group.Count() })
            .ToDictionaryAsync(item => item.Id, item => item.Count, cancellationToken)
            .ConfigureAwait(false);

        // Allocation counts win. A batch with no allocation rows falls back to its income count,
        // and a batch found in neither dictionary gets 0 from GetValueOrDefault.
        return batches
            .Select(batch => ToDepositBatchSummary(
            batch,
            counts.TryGetValue(batch.DepositBatchId, out var allocatedCount) ? allocatedCount : legacyCounts.GetValueOrDefault(batch.DepositBatchId)))
            .ToList();
    }

    /// <summary>
    /// Combines explicit receivables (pending cash or uncollectible incomes) with pledge
    /// receivables built from the same rows.
    /// </summary>
    public async Task<IReadOnlyList<ReceivableItem>> GetOpenReceivablesAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        await using var dbContext = await _dbContextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var incomes = await dbContext.Incomes
            .AsNoTracking()
            .Where(income => income.OrganizationId == organizationId)
            .OrderByDescending(income => income.IncomeDate)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Filtering happens in memory after every income of the organization is loaded. The
        // ordering by amount is stable, so equal amounts keep explicit items before pledge items,
        // and explicit items keep newest-date order.
        return incomes
            .Where(income => income.CashStatus == "Pending" || income.IncomeStatus == "Uncollectible")
            .Select(ToReceivableItem)
            .Concat(BuildPledgeReceivables(incomes))
            .OrderByDescending(item => item.Amount)
            .ToList();
    }

    public async Task<IReadOnlyList<ReconciliationExceptionItem>> GetReconciliationExceptionsAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        await using var dbContext = await _dbContextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var incomes = await dbContext.Incomes
            .AsNoTracking()
            .Where(income => income.OrganizationId == organizationId)
            .OrderByDescending(income => income.IncomeDate)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var grouped = GroupTransactions(incomes);
        // ToDictionaryAsync throws if one IncomeTransactionId appears in two match rows.
        var bankMap = await dbContext.IncomeBankMatches
            .AsNoTracking()
            .Where(item => item.OrganizationId == organizationId)
            .ToDictionaryAsync(item => item.IncomeTransactionId, item => item.BankTransactionId, cancellationToken)
            .ConfigureAwait(false);

        // Keys are compared against IncomeId values of grouped incomes, and values against
        // BankTransactionId of bank deposit rows.
        var matchedIncomeIds = bankMap.Keys.ToHashSet();
        var matchedBankIds = bankMap.Values.ToHashSet();

        // A grouped transaction is flagged only when every income in it is cleared and deposited.
        // Its first income must carry a batch id, and no income in the group may appear in the
        // match table.
        var missingBankMatch = grouped
            .Where(transaction =>
                transaction.IncomeStatus == "Cleared" &&
                transaction.CashStatus == "Deposited" &&
                transaction.DepositBatchId is not null &&
                !transaction.Incomes.Any(item => matchedIncomeIds.Contains(item.IncomeId)))
            .Select(transaction => new ReconciliationExceptionItem
            {
                Category = "Deposited But Not Matched",
                Title = transaction.EnvelopeNumber,
                Summary = $"{transaction.CurrencyCode} {transaction.Amount:N2} is deposited and still waiting for bank matching.",
                Status = "Missing Bank Match",
                RelatedDate = transaction.IncomeDate
            });

        var exceptions = missingBankMatch.ToList();

        // Only bank rows typed "Deposit" can become orphan exceptions.
        var orphanBankMatches = await dbContext.BankTransactions
            .AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && item.TransactionType == "Deposit")
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // A bank deposit is an orphan when no match row points at its id.
        exceptions.AddRange(orphanBankMatches
            .Where(item => !matchedBankIds.Contains(item.BankTransactionId))
            .Select(item => new ReconciliationExceptionItem
            {
                Category = "Orphan Deposit",
                Title = item.Description,
                Summary = $"{item.CurrencyCode} {item.Amount:N2} appears in bank records but has no linked donation.",
                Status = item.MatchingNote,
                RelatedDate = item.StatementDate
            }));

        // Only the 50 exceptions with the latest related dates are returned.
        return exceptions
            .OrderByDescending(item => item.RelatedDate)
            .Take(50)
            .ToList();
    }

    /// <summary>
    /// A null bankAccountId widens only the deposit batch query to all accounts. Incomes, matches
    /// and bank rows are always read for the whole organization.
    /// </summary>
    public async Task<ReconciliationHealthReview> BuildHealthReviewAsync(
        string organizationId,
        string? bankAccountId,
        int staleAfterDays,
        DateTime asOfDate,
        CancellationToken cancellationToken = default)
    {
        await using var dbContext = await _dbContextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        var incomes = await dbContext.Incomes
            .AsNoTracking()
            .Where(income => income.OrganizationId == organizationId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Materialized once because the grouped list is enumerated many times below.
        var transactions = GroupTransactions(incomes).ToList();
        var deposits = await dbContext.DepositBatches
            .AsNoTracking()
            .Where(batch => batch.OrganizationId == organizationId && (bankAccountId == null || batch.BankAccountId == bankAccountId))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var bankMatches = await dbContext.IncomeBankMatches
            .AsNoTracking()
            .Where(item => item.OrganizationId == organizationId)
            .ToDictionaryAsync(item => item.IncomeTransactionId, item => item.BankTransactionId, cancellationToken)
            .ConfigureAwait(false);
        var matchedIncomeIds = bankMatches.Keys.ToHashSet();
        var matchedBankIds = bankMatches.Values.ToHashSet();

        var clearedTransactions = transactions
            .Where(item => item.IncomeStatus == "Cleared")
            .OrderByDescending(item => item.IncomeDate)
            .ToList();

        // Written-off receivables are dropped here, so they never reach the exception list or the
        // unposted totals.
        var receivables = BuildExplicitReceivables(incomes)
            .Concat(BuildPledgeReceivables(incomes))
            .Where(item => item.Status != "Written off")
            .OrderByDescending(item => item.Amount)
            .ToList();

        // OpenExceptionsCount reads this capped list, so it never exceeds 50. The missing-match
        // and orphan counts below are computed without a cap.
        var exceptions = BuildReconciliationExceptions(transactions, bankMatches, receivables)
            .OrderByDescending(item => item.RelatedDate)
            .Take(50)
            .ToList();

        var missingBankMatch = transactions.Where(transaction =>
            transaction.IncomeStatus == "Cleared" &&
            transaction.CashStatus == "Deposited" &&
            transaction.DepositBatchId is not null &&
            !transaction.Incomes.Any(item => matchedIncomeIds.Contains(item.IncomeId))).ToList();

        var orphanBankMatches = await dbContext.BankTransactions
            .AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && item.TransactionType == "Deposit")
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var orphanDeposits = orphanBankMatches.Where(item => !matchedBankIds.Contains(item.BankTransactionId)).ToList();
        var unPostedReceivables = receivables.Where(item => item.Status == "Receivable").ToList();
        // A grouped CashStatus of "Undeposited" means the incomes were neither all deposited nor
        // all pending.
        var undeposited = transactions.Where(item => item.IncomeStatus == "Cleared" && item.CashStatus == "Undeposited").Sum(item => item.Amount);
        var pendingCash = transactions.Where(item => item.CashStatus == "Pending").Sum(item => item.Amount);

        var openBatches = deposits.Where(batch => batch.Status != "Closed").ToList();
        // Age comes from the earliest open batch, truncated to whole days: a batch deposited 8.5
        // days before asOfDate gives 8.
        var longestOpenAge = openBatches.Count == 0 ? 0 : (int)asOfDate.Subtract(openBatches.Min(batch => batch.DepositDate)).TotalDays;
        var averageAmount = deposits.Count == 0 ? 0 : deposits.Average(batch => batch.Amount);
        // A batch is large at 2.5 times the mean. Amounts 100, 100, 100 and 1000 average 325, the
        // threshold is 812.5, and one batch counts.
        var largeBatches = deposits.Count(batch => averageAmount > 0 && batch.Amount >= averageAmount * 2.5m);
        // Staleness needs strictly more than staleAfterDays, and stale wins over the other two
        // messages.
        var staleState = openBatches.Any(batch => asOfDate.Subtract(batch.DepositDate).TotalDays > staleAfterDays)
            ? "Stale deposit batches need review"
            : openBatches.Count == 0 ? "No open deposits" : "Open deposits are still in progress";
        // Null preparer or reviewer ids are counted together as one "System" entry in the distinct
        // counts.
        var preparerReviewer = deposits.Count == 0
            ? "No preparer/reviewer history yet"
            : $"{deposits.Select(batch => batch.PreparedByUserId ?? "System").Distinct().Count()} preparers · {deposits.Select(batch => batch.ReviewedByUserId ?? "System").Distinct().Count()} reviewers";

        // The numerator counts every grouped transaction whose batch id is set, and the
        // denominator counts cleared ones. Three batched transactions over four cleared give
        // 75.00.
        var ratio = clearedTransactions.Count == 0
            ? 0
            : Math.Round((decimal)transactions.Count(item => item.DepositBatchId is not null) / clearedTransactions.Count * 100, 2);

        var latestBankDate = await dbContext.BankTransactions
            .AsNoTracking()
            .Where(item => item.OrganizationId == organizationId)
            .OrderByDescending(item => item.StatementDate)
            .Select(item => item.StatementDate)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // clearedTransactions is sorted newest first, so the first item holds the latest cleared
        // income date.
        var latestIncomeDate = clearedTransactions.FirstOrDefault()?.IncomeDate ?? default;
        // The lag is bank date minus latest cleared income date in whole days, clamped at 0. With
        // no cleared income it reads 0 day(s).
        var matchingLag = latestBankDate == default ? "No bank data" : $"{Math.Max(0, (int)(latestIncomeDate == default ? 0 : latestBankDate.Subtract(latestIncomeDate).TotalDays))} day(s) behind";
        // Each batch adds 12.5, capped at 100. Math.Round rounds half to even by default, so 3
        // batches give 37.5 → 38 and 5 give 62.5 → 62.
        var bankStatementCoverage = Math.Round(deposits.Count == 0 ? 0 : Math.Min(100, deposits.Count * 12.5m), 0);

        return new ReconciliationHealthReview
        {
            ProcessingRatio = ratio,
            UndepositedAmount = undeposited,
            PendingCashAmount = pendingCash,
            OpenExceptionsCount = exceptions.Count,
            OpenExceptions = exceptions,
            MissingBankMatchCount = missingBankMatch.Count,
            OrphanBankMatchCount = orphanDeposits.Count,
            UnPostedReceivableCount = unPostedReceivables.Count,
            UnPostedReceivablesAmount = unPostedReceivables.Sum(item => item.Amount),
            BankStatementCoverage = bankStatementCoverage,
            BankMatchingAging = matchingLag,
            StaleDepositState = staleState,
            PreparerReviewerHealth = preparerReviewer,
            DepositDateRange = deposits.Count == 0
                ? "No deposits yet"
                : deposits.Count == 1
                    ? deposits[0].DepositDate.ToString("dd MMM yyyy")
                    : $"{deposits.Min(batch => batch.DepositDate):dd MMM yyyy} - {deposits.Max(batch => batch.DepositDate):dd MMM yyyy}",
            LongestOpenBatchAgeDays = longestOpenAge,
            AverageDepositAmount = averageAmount,
            LargeBatchExceptions = largeBatches
        };
    }

    /// <summary>
    /// Groups pledge incomes by sponsor code, or by "PLEDGE-" plus up to the first six IncomeId
    /// characters. IncomeId "a1b2c3d4" gives "PLEDGE-a1b2c3", and "abc" gives "PLEDGE-abc". A null
    /// TotalPledgedAmount fails the &gt; 0 test and is excluded.
    /// </summary>
    private static IEnumerable<ReceivableItem> BuildPledgeReceivables(IReadOnlyList<IncomeEntity> incomes)
    {
        return incomes
            .Where(income => income.TotalPledgedAmount > 0)
            .GroupBy(income => string.IsNullOrWhiteSpace(income.SponsorCode)
                ? $"PLEDGE-{income.IncomeId[..Math.Min(6, income.IncomeId.Length)]}"
                : income.SponsorCode)
            .Select(group =>
            {
                // Max means a pledge total repeated across rows counts once, while payments are
                // summed. A total of 1000 on two rows paid 300 and 200 leaves 500 outstanding.
                var totalPledged = group.Max(item => item.TotalPledgedAmount ?? 0);
                var totalPaid = group.Sum(item => item.Amount);
                var outstanding = Math.Max(totalPledged - totalPaid, 0);
                var subject = group.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.DonorName))?.DonorName
                    ?? group.Key;
                // Earliest non-null due date. When no row has one, the latest income date is used
                // as DueDate.
                var earliestDue = group
                    .Select(item => item.PledgeDueDate)
                    .Where(item => item is not null)
                    .OrderBy(item => item)
                    .FirstOrDefault();

                // A fully paid pledge reports its pledged total with status "Received".
                // Overpayment clamps outstanding to 0 and gives the same result.
                return new ReceivableItem
                {
                    ReceivableId = $"pledge-{group.Key}",
                    SourceType = "Pledge",
                    Reference = group.Key,
                    Subject = subject,
                    Amount = outstanding == 0 ? totalPledged : outstanding,
                    DueDate = earliestDue ?? group.Max(item => item.IncomeDate),
                    Status = outstanding == 0 ? "Received" : "Receivable",
                    Department = string.Join(" · ", group.Select(item => item.DepartmentName).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct()),
                    OwnerUserId = group.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.CreatedByUserId))?.CreatedByUserId,
                    Notes = string.Join(" | ", group.Select(item => item.PaymentSchedule).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct()),
                    SourceId = group.Key
                };
            });
    }

    private static IReadOnlyList<ReceivableItem> BuildExplicitReceivables(IReadOnlyList<IncomeEntity> incomes)
    {
        return incomes
            .Where(income => income.CashStatus == "Pending" || income.IncomeStatus == "Uncollectible")
            .Select(ToReceivableItem)
            .ToList();
    }

    /// <summary>
    /// Uncollectible takes precedence over pending cash, so an income with both becomes "Written
    /// off".
    /// </summary>
    private static ReceivableItem ToReceivableItem(IncomeEntity income)
    {
        return new ReceivableItem
        {
            ReceivableId = income.IncomeId,
            SourceType = income.ReceiptSourceType,
            Reference = income.EnvelopeNumber,
            Subject = income.DonorName,
            Amount = income.Amount,
            DueDate = income.PledgeDueDate ?? income.IncomeDate,
            Status = income.IncomeStatus == "Uncollectible"
                ? "Written off"
                : income.CashStatus == "Pending" ? "Receivable" : "Posted",
            Department = income.DepartmentName,
            OwnerUserId = income.CreatedByUserId,
            Notes = income.CashNote,
            SourceId = income.IncomeId
        };
    }

    /// <summary>
    /// Produces three exception kinds: deposited but unmatched groups, open receivables, and
    /// cleared groups whose allocation is unfinished.
    /// </summary>
    private static IReadOnlyList<ReconciliationExceptionItem> BuildReconciliationExceptions(
        IReadOnlyList<GroupedIncomeTransaction> transactions,
        IReadOnlyDictionary<string, string> bankMatches,
        IReadOnlyList<ReceivableItem> receivables)
    {
        var exceptions = transactions
            .Where(transaction =>
                transaction.IncomeStatus == "Cleared" &&
                transaction.CashStatus == "Deposited" &&
                transaction.DepositBatchId is not null &&
                !transaction.Incomes.Any(item => bankMatches.ContainsKey(item.IncomeId)))
            .Select(transaction => new ReconciliationExceptionItem
            {
                Category = "Deposited Not Linked To Bank",
                Title = transaction.EnvelopeNumber,
                Summary = $"{transaction.CurrencyCode} {transaction.Amount:N2} is deposited but not paired to a bank line.",
                Status = "Unmatched deposit",
                RelatedDate = transaction.IncomeDate
            })
            .ToList();

        // Pledge items with money still outstanding and pending-cash incomes both carry
        // "Receivable" and appear here.
        exceptions.AddRange(receivables
            .Where(item => item.Status == "Receivable")
            .Select(item => new ReconciliationExceptionItem
            {
                Category = "Open receivable",
                Title = item.Subject,
                Summary = $"{item.Reference} is still open for {item.Amount:N2}.",
                Status = "Receivable",
                RelatedDate = item.DueDate
            }));

        // Only matches with a non-null bank id count as linked for the allocation check.
        var bankMatchedIncomeIds = bankMatches
            .Where(item => item.Value != null)
            .Select(item => item.Key)
            .ToHashSet();

        // AllocationStatus comes from the group's primary income alone. A group is skipped once
        // any of its incomes is bank-matched.
        exceptions.AddRange(transactions
            .Where(transaction =>
                transaction.IncomeStatus == "Cleared" &&
                transaction.AllocationStatus is not ("Allocated" or "Balanced") &&
                !transaction.Incomes.Any(income => bankMatchedIncomeIds.Contains(income.IncomeId)))
            .Select(transaction => new ReconciliationExceptionItem
            {
                Category = "Allocation pending",
                Title = transaction.EnvelopeNumber,
                Summary = $"{transaction.CurrencyCode} {transaction.Amount:N2} still needs review before allocation is complete.",
                Status = "Allocation review needed",
                RelatedDate = transaction.IncomeDate
            }));

        return exceptions;
    }

    private static IEnumerable<GroupedIncomeTransaction> GroupTransactions(IReadOnlyList<IncomeEntity> incomes)
    {
        // The record key collapses entries with an envelope number onto date, donor and
        // description. Entries without one key on their own IncomeId.
        return incomes
            .GroupBy(income => new
            {
                RecordKey = string.IsNullOrWhiteSpace(income.EnvelopeNumber)
                    ? income.IncomeId
                    : $"{income.IncomeDate:yyyyMMdd}|{income.DonorName}|{income.Description}"
            })
            .Select(group =>
            {
                // The first row becomes primary, so the order the caller loaded rows in decides
                // which income supplies ids, method, allocation status and currency.
                var items = group.ToList();
                var primary = items[0];
                // A pledged total of null on every row leaves it null, and outstanding balance
                // then treats it as 0.
                var totalPledgedAmount = items.Max(item => item.TotalPledgedAmount);
                var paidToDateAmount = items.Sum(item => item.Amount);
                var outstandingPledgeBalance = Math.Max((totalPledgedAmount ?? 0) - paidToDateAmount, 0);

                // IncomeStatus is "Cleared" only when every row is cleared, otherwise "Draft".
                // CashStatus is "Deposited" or "Pending" only when all rows agree. A mix such as
                // one deposited and one pending gives "Undeposited".
                return new GroupedIncomeTransaction
                {
                    Incomes = items,
                    PrimaryIncomeId = primary.IncomeId,
                    DonorName = string.IsNullOrWhiteSpace(primary.DonorName) ? "Anonymous donor" : primary.DonorName,
                    EnvelopeNumber = string.IsNullOrWhiteSpace(primary.EnvelopeNumber) ? primary.IncomeId[..8] : primary.EnvelopeNumber,
                    IncomeDate = items.Max(item => item.IncomeDate),
                    Amount = items.Sum(item => item.Amount),
                    IncomeStatus = items.All(item => item.IncomeStatus == "Cleared") ? "Cleared" : "Draft",
                    CashStatus = items.All(item => item.CashStatus == "Deposited")
                        ? "Deposited"
                        : items.All(item => item.CashStatus == "Pending") ? "Pending" : "Undeposited",
                    DepositBatchId = items.Select(item => item.DepositBatchId).FirstOrDefault(),
                    PaymentMethod = primary.PaymentMethod,
                    AllocationStatus = primary.AllocationStatus,
                    CurrencyCode = primary.CurrencyCode,
                    DepartmentName = items.Select(item => item.DepartmentName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)),
                    ProjectName = items.Select(item => item.ProjectName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)),
                    OwnerUserId = items.Select(item => item.CreatedByUserId).FirstOrDefault(owner => !string.IsNullOrWhiteSpace(owner)),
                    NextAction = string.IsNullOrWhiteSpace(primary.NextAction) ? null : primary.NextAction,
                    NextActionDueDate = items.Select(item => item.NextActionDueDate).FirstOrDefault(due => due.HasValue),
                    PledgeIntent = primary.PledgeIntent,
                    PledgeDueDate = items.Select(item => item.PledgeDueDate).FirstOrDefault(due => due.HasValue),
                    SponsorCode = items.Select(item => item.SponsorCode).FirstOrDefault(code => !string.IsNullOrWhiteSpace(code)),
                    TotalPledgedAmount = totalPledgedAmount,
                    PaidToDateAmount = paidToDateAmount,
                    OutstandingPledgeBalance = outstandingPledgeBalance,
                    PaymentSchedule = items
                        .Select(item => item.PaymentSchedule)
                        .Where(schedule => !string.IsNullOrWhiteSpace(schedule))
                        .Distinct()
                        .ToList()
                };
            });
    }

    /// <summary>
    /// EntryCount comes from the count chosen by GetDepositBatchesAsync, not from the batch row
    /// itself.
    /// </summary>
    private static DepositBatchSummary ToDepositBatchSummary(
        DepositBatchEntity batch,
        int allocatedCount)
    {
        return new DepositBatchSummary
        {
            DepositBatchId = batch.DepositBatchId,
            BankAccountId = batch.BankAccountId,
            BankAccountName = batch.BankAccountName,
            DepositReference = batch.DepositReference,
            DepositDate = batch.DepositDate,
            Amount = batch.Amount,
            EntryMethod = batch.EntryMethod,
            EntryCount = allocatedCount,
            CurrencyCode = batch.CurrencyCode,
            IsPostDated = batch.IsPostDated,
            Status = batch.Status,
            PreparedByUserId = batch.PreparedByUserId,
            ReviewedByUserId = batch.ReviewedByUserId,
            PreparedAtUtc = batch.PreparedAtUtc,
            ReviewedAtUtc = batch.ReviewedAtUtc,
            PostedAtUtc = batch.PostedAtUtc,
            Note = batch.Note
        };
    }
}
