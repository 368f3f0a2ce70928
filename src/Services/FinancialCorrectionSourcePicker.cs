/*
 * Builds the list of receipts and payments a user can pick as the source of a financial
 * correction, scoped to one organization and bank account. LoadAsync checks that scope, reads
 * bounded newest-first seed rows of incomes, expense lines and expense headers, then passes income
 * seeds to LoadReceiptsAsync and expense seeds to LoadPaymentsAsync. Each of those widens its
 * seeds to related rows and turns them into one candidate per receipt or payment. A candidate
 * whose evidence is inconsistent comes back with zero allocations and is dropped and counted. An
 * evidence read over the row cap throws IncompleteSourceException, which drops that whole source
 * type and becomes a notice, and all notices are joined into one message returned with the
 * date-sorted list.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Loads bounded, transaction-level receipt and payment roots for correction selection. Rows are
/// discovery hints only: a selected source is checked again before any correction is posted.
/// Amounts are local original totals for orientation, not bank-verified or balance-checked.
/// </summary>
internal static partial class FinancialCorrectionSourcePicker
{
    /// <summary>
    /// Seed rows read per source type. Each seed query asks for one more than this, so the extra
    /// row reveals that older rows were cut off.
    /// </summary>
    internal const int CandidateLimit = 500;
    /// <summary>
    /// Cap on related rows read while completing receipts or payments. Queries take one extra row,
    /// and going above the cap throws IncompleteSourceException for that source type.
    /// </summary>
    internal const int EvidenceLimit = 5000;
    /// <summary>
    /// Largest number of rows one candidate may span: the active lines of a payment, or the income
    /// rows plus split rows of a receipt lineage. Beyond it the candidate is offered with zero
    /// allocations.
    /// </summary>
    internal const int SourceRecordLimit = 100;
    /// <summary>
    /// Text columns are cut to this many characters inside the projections below, so long notes or
    /// descriptions are not read in full.
    /// </summary>
    internal const int DescriptionLimit = 240;
    /// <summary>
    /// Upper bound for any single amount and for any running total, used by IsMoney and TryTotal.
    /// </summary>
    private static readonly decimal MaximumSafeAmount = 90071992547409.91m;
    /// <summary>
    /// Projections copy only the columns the picker reads into fresh entities, so other properties
    /// stay at their defaults. The income one keeps deletion, bank and group fields so
    /// BuildReceipts can judge completeness, and it truncates Notes and TransactionId to
    /// DescriptionLimit.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<System.Func<IncomeEntity, IncomeEntity>> IncomeProjection = row => new IncomeEntity
    {
        IncomeId = row.IncomeId,
        OrganizationId = row.OrganizationId,
        BankAccountId = row.BankAccountId,
        FundId = row.FundId,
        DonationDate = row.DonationDate,
        Amount = row.Amount,
        IsDeleted = row.IsDeleted,
        IncomeGroupId = row.IncomeGroupId,
        IncomeGroupTotal = row.IncomeGroupTotal,
        IncomeGroupAllocationCount = row.IncomeGroupAllocationCount,
        Notes = row.Notes == null ? null : (row.Notes.Length > DescriptionLimit ? row.Notes.Substring(0, DescriptionLimit) : row.Notes),
        TransactionId = row.TransactionId == null ? null : (row.TransactionId.Length > DescriptionLimit ? row.TransactionId.Substring(0, DescriptionLimit) : row.TransactionId)
    };

    /// <summary>
    /// Same shape for expense lines: keeps the header link, fund and amount for the payment checks
    /// and truncates Vendor and Description.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<System.Func<BudgetExpenseEntity, BudgetExpenseEntity>> ExpenseProjection = row => new BudgetExpenseEntity
    {
        BudgetExpenseId = row.BudgetExpenseId,
        OrganizationId = row.OrganizationId,
        BankAccountId = row.BankAccountId,
        ExpenseTransactionId = row.ExpenseTransactionId,
        FundId = row.FundId,
        DateOccurred = row.DateOccurred,
        Amount = row.Amount,
        IsDeleted = row.IsDeleted,
        Vendor = row.Vendor == null ? null : (row.Vendor.Length > DescriptionLimit ? row.Vendor.Substring(0, DescriptionLimit) : row.Vendor),
        Description = row.Description == null ? null : (row.Description.Length > DescriptionLimit ? row.Description.Substring(0, DescriptionLimit) : row.Description)
    };

    /// <summary>
    /// Keeps TotalAmount, which LoadPaymentsAsync compares with the sum of the header's live lines.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<System.Func<ExpenseTransactionEntity, ExpenseTransactionEntity>> HeaderProjection = row => new ExpenseTransactionEntity
    {
        ExpenseTransactionId = row.ExpenseTransactionId,
        OrganizationId = row.OrganizationId,
        BankAccountId = row.BankAccountId,
        TransactionDate = row.TransactionDate,
        TotalAmount = row.TotalAmount,
        IsDeleted = row.IsDeleted,
        Vendor = row.Vendor == null ? null : (row.Vendor.Length > DescriptionLimit ? row.Vendor.Substring(0, DescriptionLimit) : row.Vendor),
        Description = row.Description == null ? null : (row.Description.Length > DescriptionLimit ? row.Description.Substring(0, DescriptionLimit) : row.Description)
    };

    /// <summary>
    /// Split rows need only their two income ids and deletion flag. BuildReceipts uses them to join
    /// receipts into one lineage and to check that both ends are present.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<System.Func<IncomeSplitFundAllocationEntity, IncomeSplitFundAllocationEntity>> SplitProjection = row => new IncomeSplitFundAllocationEntity
    {
        IncomeSplitFundAllocationEntityId = row.IncomeSplitFundAllocationEntityId,
        OrganizationId = row.OrganizationId,
        IncomeId1 = row.IncomeId1,
        IncomeId2 = row.IncomeId2,
        IsDeleted = row.IsDeleted
    };

    /// <summary>
    /// Returns an empty list with a guidance message when the scope is blank or the bank account is
    /// not in the organization. Otherwise it seeds, completes, filters and sorts candidates as
    /// below.
    /// </summary>
    internal static async Task<FinancialCorrectionSourceList> LoadAsync(
        CharitySyncDbContext db,
        string organizationId,
        string bankAccountId,
        CancellationToken cancellationToken = default)
    {
        // Runtime organisation/account scope, finite seed budgets and bounded group/split local
        // rows prevent a single Picker action from loading an unbounded financial evidence corpus.
        if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(bankAccountId))
        {
            return new FinancialCorrectionSourceList([],
                "Select an organization and bank account to find complete original receipts and payments.");
        }

        // Confirms that the organization and account pair exists before any financial row is read.
        if (!await db.BankAccounts.AsNoTracking()
                .AnyAsync(row => row.OrganizationId == organizationId
                              && row.BankAccountId == bankAccountId,
                    cancellationToken)
            .ConfigureAwait(false))
        {
            return new FinancialCorrectionSourceList([],
                "The selected bank account is unavailable in this organization. Synchronize and select an "
                + "authorized bank account before finding correction sources.");
        }

        List<FinancialCorrectionSource> records = [];
        List<string> notices = [];

        // IgnoreQueryFilters drops any global filters on the entity, so organization, bank and
        // deletion are restated in the Where. Ordering newest first with the id as tie-breaker
        // makes the cut at CandidateLimit + 1 repeatable.
        List<IncomeEntity> incomeSeeds = await db.Incomes.AsNoTracking().IgnoreQueryFilters()
            .Where(row => row.OrganizationId == organizationId && row.BankAccountId == bankAccountId && !row.IsDeleted)
            .OrderByDescending(row => row.DonationDate).ThenBy(row => row.IncomeId).Take(CandidateLimit + 1)
            .Select(IncomeProjection)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        List<BudgetExpenseEntity> expenseSeeds = await db.BudgetExpenses.AsNoTracking().IgnoreQueryFilters()
            .Where(row => row.OrganizationId == organizationId && row.BankAccountId == bankAccountId && !row.IsDeleted)
            .OrderByDescending(row => row.DateOccurred).ThenBy(row => row.BudgetExpenseId).Take(CandidateLimit + 1)
            .Select(ExpenseProjection)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Headers are seeded independently of lines, so a payment whose lines fall outside the
        // recent expense seeds can still appear through its header.
        List<ExpenseTransactionEntity> headerSeeds = await db.ExpenseTransactions.AsNoTracking().IgnoreQueryFilters()
            .Where(row => row.OrganizationId == organizationId && row.BankAccountId == bankAccountId && !row.IsDeleted)
            .OrderByDescending(row => row.TransactionDate).ThenBy(row => row.ExpenseTransactionId).Take(CandidateLimit + 1)
            .Select(HeaderProjection)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // True when any of the three reads returned the extra row, e.g. 501 incomes. The notice is
        // added once even if several types overflowed.
        bool limited = incomeSeeds.Count > CandidateLimit || expenseSeeds.Count > CandidateLimit || headerSeeds.Count > CandidateLimit;
        if (limited)
        {
            notices.Add($"Only recent local sources are listed (up to {CandidateLimit} starting rows per source type). Older transactions are not "
                      + "included; use Income or Expenses to locate them. Every displayed amount includes its "
                      + "complete retained group.");
        }
        // Drop the probe row so at most CandidateLimit seeds of each type go on.
        incomeSeeds = incomeSeeds.Take(CandidateLimit).ToList();
        expenseSeeds = expenseSeeds.Take(CandidateLimit).ToList();
        headerSeeds = headerSeeds.Take(CandidateLimit).ToList();

        // An over-limit receipt read loses only the receipts; payments are still loaded after it.
        try
        {
            records.AddRange(await LoadReceiptsAsync(
                db, organizationId, bankAccountId, incomeSeeds, cancellationToken).ConfigureAwait(false));
        }
        catch (IncompleteSourceException exception)
        {
            notices.Add(exception.Message);
        }

        // Counted before removal. At this point the list holds only receipts, and a zero
        // allocation count marks a lineage that failed a completeness check.
        int rejected = records.Where(row => row.RecordType == "Income").Count(row => row.AllocationCount == 0);
        records.RemoveAll(row => row.AllocationCount == 0);
        try
        {
            // Payments are filtered as they are added, so incomplete ones are counted but never
            // listed.
            IReadOnlyList<FinancialCorrectionSource> payments = await LoadPaymentsAsync(
                db, organizationId, bankAccountId, expenseSeeds, headerSeeds, cancellationToken).ConfigureAwait(false);
            rejected += payments.Count(row => row.AllocationCount == 0);
            records.AddRange(payments.Where(row => row.AllocationCount > 0));
        }
        catch (IncompleteSourceException exception)
        {
            notices.Add(exception.Message);
        }
        // Example: two receipts and one payment with zero allocations produce a single notice
        // starting "3 incomplete or inconsistent source group(s)".
        if (rejected > 0)
        {
            notices.Add($"{rejected} incomplete or inconsistent source group(s) were excluded. Synchronize and review their "
                      + "original allocations, bank account and retained header/split evidence in Data Administration "
                      + "before correcting them. No partial amount was offered.");
        }

        // The general explanation is shown only when no limit, failure or exclusion notice was
        // raised. The disclaimer after it is always appended.
        if (notices.Count == 0)
        {
            notices.Add("One entry per complete receipt or payment. Amounts are original totals, not remaining refundable balances. "
                      + "Selecting a source rechecks its full fund distribution before any correction can be posted.");
        }
        notices.Add("This is a local discovery list, not bank verification or proof of server completeness. "
                  + "The complete posting checks still apply.");

        // Sort by newest date first, then by record type and id with ordinal comparison so equal
        // dates list in a stable order. The notices become one space-separated message.
        return new FinancialCorrectionSourceList([.. records.OrderByDescending(row => row.Date)
            .ThenBy(row => row.RecordType, StringComparer.Ordinal)
            .ThenBy(row => row.RecordId, StringComparer.Ordinal)], string.Join(" ", notices));
    }

    /// <summary>
    /// Completes every seed receipt with all rows of its income group and every split naming it,
    /// then builds one source per receipt lineage.
    /// </summary>
    private static async Task<IReadOnlyList<FinancialCorrectionSource>> LoadReceiptsAsync(
        CharitySyncDbContext db,
        string org,
        string bank,
        IReadOnlyList<IncomeEntity> seeds,
        CancellationToken cancellationToken)
    {
        // Seed group ids, with blanks removed, so every row sharing a seed's group is fetched even
        // if it is older, deleted or on another bank.
        string?[] groupIds = [.. seeds.Select(row => row.IncomeGroupId).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal)];
        string[] seedIds = [.. seeds.Select(row => row.IncomeId)];
        // Splits are matched on either end against seed ids only, across banks and deletion
        // states. The widening is a single step from the seeds and is not repeated for the rows it
        // brings in.
        List<IncomeSplitFundAllocationEntity> splits = await db.IncomeSplitFundAllocations.AsNoTracking().IgnoreQueryFilters()
            .Where(row => row.OrganizationId == org && (seedIds.Contains(row.IncomeId1) || seedIds.Contains(row.IncomeId2!)))
            .Take(EvidenceLimit + 1).Select(SplitProjection)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Both ends of each split are collected, including ids that are not seeds, so the partner
        // receipt is read too.
        string[] splitIds = [.. splits.SelectMany(row => new[] { row.IncomeId1, row.IncomeId2 }).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!)];
        // Reads seeds, split partners and group members together, including deleted and other-bank
        // rows. BuildReceipts needs those rows to reject lineages that are not wholly live on this
        // bank.
        List<IncomeEntity> incomes = await db.Incomes.AsNoTracking().IgnoreQueryFilters()
            .Where(row => row.OrganizationId == org
                          && (seedIds.Contains(row.IncomeId) || splitIds.Contains(row.IncomeId) || groupIds.Contains(row.IncomeGroupId)))
            .Take(EvidenceLimit + 1).Select(IncomeProjection)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // More than EvidenceLimit rows in either read means some evidence was not read, so no
        // receipt is offered rather than one judged on partial rows.
        if (incomes.Count > EvidenceLimit || splits.Count > EvidenceLimit)
            throw new IncompleteSourceException("Receipts hold more retained rows than one review can read. Receipts were not listed; "
                                                + "use Income to locate the original receipt.");
        return BuildReceipts(org, bank, incomes, splits);
    }

    /// <summary>
    /// A payment with a header is offered whole: its live header on this bank must equal the sum of
    /// its live lines, each on this bank with a fund and an exact amount. A line without a header is
    /// its own payment. Incomplete payments are returned with no allocations.
    /// </summary>
    private static async Task<IReadOnlyList<FinancialCorrectionSource>> LoadPaymentsAsync(
        CharitySyncDbContext db,
        string org,
        string bank,
        IReadOnlyList<BudgetExpenseEntity> lineSeeds,
        IReadOnlyList<ExpenseTransactionEntity> headerSeeds,
        CancellationToken cancellationToken)
    {
        // Header ids come from the expense-line seeds plus the header seeds, so a header is
        // reached from either side. Lines with no header are handled separately below.
        string[] transactionIds = [.. lineSeeds.Select(row => row.ExpenseTransactionId).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!)
            .Concat(headerSeeds.Select(row => row.ExpenseTransactionId)).Distinct(StringComparer.Ordinal)];
        // No Take here: the id list holds at most twice CandidateLimit distinct ids.
        List<ExpenseTransactionEntity> headers = await db.ExpenseTransactions.AsNoTracking().IgnoreQueryFilters()
            .Where(row => row.OrganizationId == org && transactionIds.Contains(row.ExpenseTransactionId))
            .Select(HeaderProjection).ToListAsync(cancellationToken).ConfigureAwait(false);
        // Reads all lines of those headers in the organization, deleted or not and on any bank,
        // capped at EvidenceLimit + 1 to detect overflow.
        List<BudgetExpenseEntity> lines = await db.BudgetExpenses.AsNoTracking().IgnoreQueryFilters()
            .Where(row => row.OrganizationId == org && transactionIds.Contains(row.ExpenseTransactionId!))
            .Take(EvidenceLimit + 1).Select(ExpenseProjection)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (lines.Count > EvidenceLimit)
            throw new IncompleteSourceException("Payments hold more retained rows than one review can read. Payments were not listed; "
                                                + "use Expenses to locate the original payment.");
        List<FinancialCorrectionSource> records = [];
        // Deleted headers and headers on another bank produce no entry at all, so they are not
        // counted as rejected.
        foreach (ExpenseTransactionEntity header in headers.Where(row => !row.IsDeleted && row.BankAccountId == bank))
        {
            BudgetExpenseEntity[] active = [.. lines.Where(row => row.ExpenseTransactionId == header.ExpenseTransactionId && !row.IsDeleted)];
            // Example: a header total of 150.00 with live lines of 100.00 and 50.00 sums to
            // 150.00, so it is offered with 2 allocations. If one line were 49.99, the sum of
            // 149.99 would differ and the payment would get 0 allocations. A header with no live
            // lines, or with more than SourceRecordLimit, also gets 0.
            bool complete = active.Length is > 0 and <= SourceRecordLimit
                && active.All(row => row.OrganizationId == org && row.BankAccountId == bank && IsMoney(row.Amount) && !string.IsNullOrWhiteSpace(row.FundId))
                && TryTotal(active.Select(row => row.Amount), out decimal total) && total > 0m && total == header.TotalAmount;
            // The amount shown is the header's own total, even when the payment is incomplete.
            records.Add(new FinancialCorrectionSource(header.ExpenseTransactionId, "Expense", header.TransactionDate,
                Description(header.Vendor, header.Description, "Payment"), header.TotalAmount, complete ? active.Length : 0));
        }
        // Only seed lines with no header become standalone payments. A line naming a header that
        // was not read above yields no entry.
        foreach (BudgetExpenseEntity line in lineSeeds.Where(row => string.IsNullOrWhiteSpace(row.ExpenseTransactionId)))
            records.Add(new FinancialCorrectionSource(line.BudgetExpenseId, "Expense", line.DateOccurred,
                Description(line.Vendor, line.Description, "Payment"), line.Amount,
                IsMoney(line.Amount) && line.Amount > 0m && !string.IsNullOrWhiteSpace(line.FundId) ? 1 : 0));
        return records;
    }

    /// <summary>
    /// Groups loaded income rows into lineages with an in-memory union-find. Rows sharing an income
    /// group or joined by a split end up under one root. Each lineage with a live row on this bank
    /// becomes one receipt, whose allocation count is zero unless every check passes.
    /// </summary>
    private static IReadOnlyList<FinancialCorrectionSource> BuildReceipts(
        string org,
        string bank,
        IReadOnlyList<IncomeEntity> incomes,
        IReadOnlyList<IncomeSplitFundAllocationEntity> splits)
    {
        // Every loaded id starts as its own root.
        Dictionary<string, string> parent = incomes
            .ToDictionary(row => row.IncomeId, row => row.IncomeId, StringComparer.Ordinal);
        // Walks to the root, pointing each visited id at its grandparent on the way (path halving)
        // so later lookups stay short.
        string Find(string id) { while (parent[id] != id) { parent[id] = parent[parent[id]]; id = parent[id]; } return id; }
        void Union(string? first, string? second)
        {
            // Ids that are null or were not loaded are ignored, so a split to an unread receipt
            // joins nothing.
            if (first is null || second is null || !parent.ContainsKey(first) || !parent.ContainsKey(second))
            {
                return;
            }
            string a = Find(first), b = Find(second);
            // The ordinally smaller root wins, so each lineage's root is its smallest IncomeId.
            // For example, joining roots "B7" and "A3" makes "A3" the root.
            if (string.CompareOrdinal(a, b) < 0) parent[b] = a; else parent[a] = b;
        }
        foreach (IGrouping<string, IncomeEntity> group in incomes
                     .Where(row => !string.IsNullOrWhiteSpace(row.IncomeGroupId))
                     .GroupBy(row => row.IncomeGroupId!, StringComparer.Ordinal))
        {
            // Linking each member to the group's first row puts the whole group under one root.
            foreach (IncomeEntity related in group)
            {
                Union(group.First().IncomeId, related.IncomeId);
            }
        }
        foreach (IncomeSplitFundAllocationEntity split in splits)
        {
            Union(split.IncomeId1, split.IncomeId2);
        }

        // Id lookup over all loaded rows, deleted ones included, used to check that split ends
        // exist and are live.
        Dictionary<string, IncomeEntity> historicalParents = incomes.ToDictionary(row => row.IncomeId, StringComparer.Ordinal);
        // Each split is filed under the root of its first loaded end. A split with neither end
        // loaded is filed under an empty-string key rather than a lineage root.
        Dictionary<string, IncomeSplitFundAllocationEntity[]> splitsByRoot = splits
            .GroupBy(row => parent.ContainsKey(row.IncomeId1) ? Find(row.IncomeId1) : row.IncomeId2 is not null && parent.ContainsKey(row.IncomeId2) ? Find(row.IncomeId2) : string.Empty, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        List<FinancialCorrectionSource> records = [];
        foreach (IGrouping<string, IncomeEntity> lineage in incomes
                     .GroupBy(row => Find(row.IncomeId), StringComparer.Ordinal))
        {
            // Live rows are sorted by ordinal id, so active[0], the row that names, dates and
            // describes the receipt, is the same on every load.
            IncomeEntity[] active = [.. lineage.Where(row => !row.IsDeleted).OrderBy(row => row.IncomeId, StringComparer.Ordinal)];
            // Lineages with no live row on this bank are skipped without being counted as
            // rejected. A lineage mixing banks passes here but fails the bank check below.
            if (active.Length == 0 || !active.Any(row => row.BankAccountId == bank))
            {
                continue;
            }
            IncomeSplitFundAllocationEntity[] rootSplits = splitsByRoot.GetValueOrDefault(lineage.Key, []);
            string[] groupIds = [.. lineage.Select(row => row.IncomeGroupId).Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)];
            // Complete needs: a valid total; at most one distinct group id across live and deleted
            // rows; no more than SourceRecordLimit income plus split rows; every live row in this
            // organization and bank, with a valid amount, a fund and the same donation day; and a
            // positive total.
            bool complete = TryTotal(active.Select(row => row.Amount), out decimal total)
                && groupIds.Length <= 1
                && lineage.Count() + rootSplits.Length <= SourceRecordLimit
                && active.All(row => row.OrganizationId == org && row.BankAccountId == bank
                                     && IsMoney(row.Amount) && !string.IsNullOrWhiteSpace(row.FundId)
                                     && row.DonationDate.Date == active[0].DonationDate.Date)
                && total > 0m;
            // Each group member's stored total and allocation count must match the lineage. For
            // example, live rows of 60.00 and 40.00 pass only if both record an IncomeGroupTotal
            // of 100.00 and a count of 2. When TryTotal failed, total is 0 and complete is already
            // false.
            foreach (IGrouping<string?, IncomeEntity> group in active
                         .Where(row => !string.IsNullOrWhiteSpace(row.IncomeGroupId))
                         .GroupBy(row => row.IncomeGroupId))
            {
                complete &= group.All(current => current.IncomeGroupTotal == total
                                                 && current.IncomeGroupAllocationCount == active.Length);
            }
            // Every split must have both ends loaded, though a blank second end is allowed, and a
            // live split must not point at a deleted receipt.
            foreach (IncomeSplitFundAllocationEntity split in rootSplits)
            {
                complete &= historicalParents.ContainsKey(split.IncomeId1)
                            && (string.IsNullOrWhiteSpace(split.IncomeId2) || historicalParents.ContainsKey(split.IncomeId2));
                if (!split.IsDeleted)
                {
                    complete &= historicalParents.TryGetValue(split.IncomeId1, out IncomeEntity? first) && !first.IsDeleted
                                && (string.IsNullOrWhiteSpace(split.IncomeId2)
                                    || (historicalParents.TryGetValue(split.IncomeId2, out IncomeEntity? second) && !second.IsDeleted));
                }
            }
            // The amount is the summed live total, not any single row.
            records.Add(new FinancialCorrectionSource(
                active[0].IncomeId, "Income", active[0].DonationDate,
                Description(active[0].Notes, active[0].TransactionId, "Receipt"), total, complete ? active.Length : 0));
        }
        return records;
    }

    /// <summary>
    /// Valid money is non-negative, within the bound and has at most two decimal places. For
    /// example, 12.50 passes, while 12.505 fails because rounding to two places changes it.
    /// </summary>
    private static bool IsMoney(decimal amount) => amount >= 0m && amount <= MaximumSafeAmount && decimal.Round(amount, 2) == amount;

    /// <summary>
    /// Sums amounts without ever exceeding MaximumSafeAmount, because the headroom test runs before
    /// each addition. An invalid amount or a sum that would exceed the bound returns false with
    /// total reset to 0; an empty sequence returns true with 0.
    /// </summary>
    internal static bool TryTotal(IEnumerable<decimal> amounts, out decimal total)
    {
        total = 0m;
        foreach (decimal amount in amounts)
        {
            if (!IsMoney(amount) || total > MaximumSafeAmount - amount)
            {
                total = 0m;
                return false;
            }
            total += amount;
        }
        return true;
    }

    /// <summary>
    /// Prefers the primary text, then the reference, then the fallback label, skipping null or
    /// whitespace values.
    /// </summary>
    private static string Description(string? primary, string? reference, string fallback)
        => string.IsNullOrWhiteSpace(primary) ? string.IsNullOrWhiteSpace(reference) ? fallback : reference! : primary!;

    /// <summary>
    /// Thrown when an evidence read exceeds EvidenceLimit. LoadAsync catches it per source type and
    /// shows its message as a notice.
    /// </summary>
    private sealed class IncompleteSourceException(string message) : Exception(message);
}
