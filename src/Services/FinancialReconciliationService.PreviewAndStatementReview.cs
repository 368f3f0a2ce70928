/*
 * Guards edits against locked periods and builds the review of a bank statement cycle.
 * EnsurePeriodOpenAsync and EnsureStatementPeriodOpenAsync each run the pending-posting guard
 * first and then throw InvalidOperationException when a date or date range falls in a closed
 * accounting period; the single-date check also rejects dates covered by a reconciled statement of
 * the same bank account. BuildStatementReviewAsync collects incomes, expenses and adjustment bank
 * legs that fall in the statement window or are already linked to the cycle. It turns them into
 * review records whose allocations carry included amounts, and sums those into a preview that
 * compares the book balance with the statement total. The query, naming and link-description
 * helpers feed that review.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

// Keeps accounting-period locks independent from the UI.  A transaction in a
// closed period can be inspected, but every save path must be able to reject
// an edit that would alter that period.
public sealed partial class FinancialReconciliationService
{
    private static readonly decimal ReconciliationTolerance = 0.005m;

    private sealed record GroupedIncomeTransaction(
        string RecordId,
        DateTime TransactionDate,
        string Description,
        decimal Amount);

    /// <summary>
    /// Positional record whose last three members are optional and become null when a caller leaves
    /// them out.
    /// </summary>
    private sealed record MatchCandidate(
        StatementMatchKind Kind,
        string Id,
        DateTime Date,
        decimal Amount,
        string Description,
        bool IsLinked,
        string? Memo = null,
        string? LedgerDescription = null,
        DateTime? LastDate = null);

    public static async Task EnsurePeriodOpenAsync(
        CharitySyncDbContext db,
        string organizationId,
        string bankAccountId,
        DateTime transactionDate,
        CancellationToken cancellationToken = default)
    {
        // Awaited before any date lookup, so anything this guard rejects fails before the period
        // checks run.
        await FinancialPendingPostingGuard.RequireNoPendingPeriodAsync(
                db,
                organizationId,
                cancellationToken)
            .ConfigureAwait(false);

        // Truncating to the day lets a transaction at 15:00 on a close's PeriodEnd day still
        // satisfy PeriodEnd >= day when PeriodEnd is stored at midnight.
        var day = transactionDate.Date;
        // Reopened closes no longer lock anything; when several non-reopened closes contain the
        // day, the one with the latest PeriodEnd is named in the message.
        var close = await db.FinancialPeriodCloses
            .AsNoTracking()
            .Where(item => item.OrganizationId == organizationId
                && !item.IsReopened
                && item.PeriodStart <= day
                && item.PeriodEnd >= day)
            .OrderByDescending(item => item.PeriodEnd)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (close is not null)
            throw new InvalidOperationException(
                $"This transaction is in the closed accounting period ending {close.PeriodEnd:d}. Reopen that period before changing it.");

        // Without a bank account only the accounting-period lock applies, and the
        // reconciled-statement check is skipped.
        if (string.IsNullOrWhiteSpace(bankAccountId))
            return;

        // A reconciled cycle locks transactions dated on or before its
        // statement date.
        var reconciled = await db.BankStatementCycles
            .AsNoTracking()
            .Where(cycle => cycle.OrganizationId == organizationId
                && cycle.BankAccountId == bankAccountId
                && cycle.IsReconciled
                && cycle.CycleDate.Date >= day)
            .OrderBy(cycle => cycle.CycleDate)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // The earliest reconciled cycle dated on or after the day is reported; for a 10 March
        // transaction with reconciled cycles on 31 March and 30 April, the message names 31 March.
        if (reconciled is not null)
            throw new InvalidOperationException(
                $"This transaction is in a reconciled period ending {reconciled.CycleDate:d}. Reopen that statement before changing it.");
    }

    /// <summary>
    /// Checks only accounting-period closes, not reconciled statements, using an inclusive overlap
    /// test: a 25 March to 24 April statement overlaps a 1 to 31 March close because 1 March &lt;=
    /// 24 April and 31 March &gt;= 25 March.
    /// </summary>
    public static async Task EnsureStatementPeriodOpenAsync(
        CharitySyncDbContext db,
        string organizationId,
        DateTime statementStartDate,
        DateTime statementEndDate,
        CancellationToken cancellationToken = default)
    {
        await FinancialPendingPostingGuard.RequireNoPendingPeriodAsync(
                db,
                organizationId,
                cancellationToken)
            .ConfigureAwait(false);

        var start = statementStartDate.Date;
        var end = statementEndDate.Date;
        // Equal start and end dates are accepted as a one-day statement; only a reversed range is
        // rejected.
        if (start > end)
            throw new InvalidOperationException("The statement start date must be on or before its end date.");

        var close = await db.FinancialPeriodCloses
            .AsNoTracking()
            .Where(item => item.OrganizationId == organizationId
                && !item.IsReopened
                && item.PeriodStart <= end
                && item.PeriodEnd >= start)
            .OrderByDescending(item => item.PeriodEnd)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (close is not null)
            throw new InvalidOperationException(
                $"This statement overlaps the closed accounting period ending {close.PeriodEnd:d}. Reopen that period before changing it.");
    }

    /// <summary>
    /// Returns a tracked entity so callers can change and save it. Matching on organization as well
    /// as id makes another organization's cycle id report as not found, and SingleOrDefaultAsync
    /// throws if more than one row matches.
    /// </summary>
    private static async Task<BankStatementCycleEntity> LoadCycleAsync(
        CharitySyncDbContext db,
        string organizationId,
        string bankStatementCycleId,
        CancellationToken cancellationToken)
    {
        var cycle = await db.BankStatementCycles
            .SingleOrDefaultAsync(item => item.OrganizationId == organizationId
                && item.BankStatementCycleId == bankStatementCycleId, cancellationToken)
            .ConfigureAwait(false);
        if (cycle is null)
            throw new InvalidOperationException("The selected bank statement could not be found.");
        return cycle;
    }

    /// <summary>
    /// Builds the whole review, records included, and keeps only its totals.
    /// </summary>
    private static async Task<ReconciliationPreview> BuildPreviewAsync(
        CharitySyncDbContext db,
        BankStatementCycleEntity cycle,
        CancellationToken cancellationToken)
    {
        var review = await BuildStatementReviewAsync(db, cycle, cancellationToken).ConfigureAwait(false);
        return review.Preview;
    }

    private static async Task<StatementReview> BuildStatementReviewAsync(
        CharitySyncDbContext db,
        BankStatementCycleEntity cycle,
        CancellationToken cancellationToken)
    {
        // The statement runs from its saved start (else the first of its month) through the
        // cycle date inclusive; the queries take the half-open range [start, end).
        var start = cycle.StatementStartDate?.Date ?? new DateTime(cycle.CycleDate.Year, cycle.CycleDate.Month, 1);
        // The exclusive end is the day after the cycle date, so for a 31 March cycle end is 1
        // April and a row at 31 March 18:00 still falls inside the window.
        var end = cycle.CycleDate.Date.AddDays(1);
        var organizationId = cycle.OrganizationId;
        // Deleted incomes and expenses are dropped here; deleted adjustments are already excluded
        // inside StatementAdjustmentQuery.
        var incomes = await StatementIncomeQuery(db, cycle, start, end).AsNoTracking().Where(item => !item.IsDeleted)
            .OrderBy(item => item.DepositDate ?? item.DonationDate).ToListAsync(cancellationToken).ConfigureAwait(false);
        var expenses = await StatementExpenseQuery(db, cycle, start, end).AsNoTracking().Where(item => !item.IsDeleted)
            .OrderBy(item => item.DateOccurred).ToListAsync(cancellationToken).ConfigureAwait(false);
        var adjustments = await StatementAdjustmentQuery(db, cycle, start, end).AsNoTracking()
            .OrderBy(item => item.EffectiveDate).ToListAsync(cancellationToken).ConfigureAwait(false);
        // Name lookups are limited to the cycle's organization; ids not found here show as
        // "Unavailable (id)" through LookupName.
        var funds = await db.Funds.AsNoTracking().Where(item => item.OrganizationId == organizationId)
            .ToDictionaryAsync(item => item.FundId, item => item.Name, cancellationToken).ConfigureAwait(false);
        var categories = await db.BudgetCategories.AsNoTracking().Where(item => item.OrganizationId == organizationId)
            .ToDictionaryAsync(item => item.BudgetCategoryId, item => item.Name, cancellationToken).ConfigureAwait(false);
        var incomeTypes = await db.IncomeTypes.AsNoTracking().Where(item => item.OrganizationId == organizationId)
            .ToDictionaryAsync(item => item.IncomeTypeId, item => item.Name, cancellationToken).ConfigureAwait(false);
        var accountName = await db.BankAccounts.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && item.BankAccountId == cycle.BankAccountId)
            .Select(item => item.AccountName).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        // A row contributes its amount only when it has cleared and is either unlinked or linked
        // to this cycle; a cleared row linked to another statement contributes 0.
        bool Included(bool cleared, string? link) =>
            cleared && (string.IsNullOrEmpty(link) || link == cycle.BankStatementCycleId);
        // IncludedAmount is the sum of the allocations' included amounts, and a row only counts as
        // included when that sum is non-zero, so a cleared zero-amount row counts as not included.
        StatementReviewRecord Line(string id, DateTime date, StatementReviewRecordKind kind, string description,
            decimal amount, string? reference, IReadOnlyList<StatementReviewAllocation> allocations, IEnumerable<string> links) =>
            new(id, date, kind, description, amount, allocations.Sum(item => item.IncludedAmount), allocations.Count,
                allocations.Count(item => item.IncludedAmount != 0m), DescribeReconciliationLinks(links, cycle.BankStatementCycleId))
            {
                Reference = reference ?? string.Empty,
                Allocations = allocations
            };

        var records = new List<StatementReviewRecord>();
        // Each income becomes one positive allocation, using its deposit date when set and
        // otherwise its donation date.
        records.AddRange(incomes.Select(item => Line(item.IncomeId, item.DepositDate ?? item.DonationDate, StatementReviewRecordKind.Income,
            item.Notes ?? string.Empty, item.Amount, item.TransactionId,
            [new StatementReviewAllocation(item.IncomeId, LookupName(funds, item.FundId), LookupName(incomeTypes, item.IncomeTypeId),
                item.Amount, Included(item.Cleared, item.ReconciledBankStatementCycleId) ? item.Amount : 0m, item.ReconciledBankStatementCycleId ?? string.Empty)],
            [item.ReconciledBankStatementCycleId ?? string.Empty])));
        // Expenses are negated, so their record and allocation amounts are negative and cleared
        // spending reduces IncludedAmount.
        records.AddRange(expenses.Select(item => Line(item.BudgetExpenseId, item.DateOccurred, StatementReviewRecordKind.Expense,
            item.Vendor ?? item.Description ?? string.Empty, -item.Amount, item.ExpenseTransactionId,
            [new StatementReviewAllocation(item.BudgetExpenseId, LookupName(funds, item.FundId), LookupName(categories, item.BudgetCategoryId),
                -item.Amount, Included(item.Cleared, item.ReconciledBankStatementCycleId) ? -item.Amount : 0m, item.ReconciledBankStatementCycleId ?? string.Empty)],
            [item.ReconciledBankStatementCycleId ?? string.Empty])));
        // The adjustment query matches on the adjustment's own date and links; each leg is
        // filtered again by its own account, effective date and link, so only legs touching this
        // account and this cycle become records.
        foreach (var adjustment in adjustments)
            foreach (var leg in FinancialAdjustmentService.GetBankLegs(adjustment).Where(item => item.BankAccountId == cycle.BankAccountId
                && (item.EffectiveDate.Date >= start && item.EffectiveDate.Date < end || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId)))
                records.Add(Line(leg.FinancialAdjustmentId + "|" + leg.Leg, leg.EffectiveDate, StatementReviewRecordKind.Adjustment, leg.Description,
                    leg.Amount, adjustment.Reason, BuildAdjustmentReviewAllocations(adjustment, leg, cycle.BankStatementCycleId, funds),
                    [leg.ReconciledBankStatementCycleId ?? string.Empty]));

        var clearedIncome = records.Where(item => item.Kind == StatementReviewRecordKind.Income).Sum(item => item.IncludedAmount);
        // Negating back makes clearedExpenses positive, so it is subtracted in the book balance
        // below.
        var clearedExpenses = -records.Where(item => item.Kind == StatementReviewRecordKind.Expense).Sum(item => item.IncludedAmount);
        var clearedAdjustments = records.Where(item => item.Kind == StatementReviewRecordKind.Adjustment).Sum(item => item.IncludedAmount);
        // Example: opening 1,000, cleared income 200, expense records totalling -150
        // (clearedExpenses 150), adjustments -10 give a book balance of 1,040; a statement total
        // of 1,050 then leaves a difference of 10.
        var book = cycle.OpeningBalance + clearedIncome - clearedExpenses + clearedAdjustments;
        var preview = new ReconciliationPreview(cycle.BankStatementCycleId, cycle.OpeningBalance, clearedIncome, clearedExpenses, book,
            cycle.StatementTotal, cycle.StatementTotal - book,
            records.Count(item => item.Kind == StatementReviewRecordKind.Income && item.IncludedAmount != 0m),
            records.Count(item => item.Kind == StatementReviewRecordKind.Expense && item.IncludedAmount != 0m),
            clearedAdjustments,
            records.Count(item => item.Kind == StatementReviewRecordKind.Adjustment && item.IncludedAmount != 0m));
        // The reported end date is the cycle date itself, not the exclusive query end.
        return new StatementReview(cycle.BankStatementCycleId, cycle.BankAccountId ?? string.Empty, accountName ?? string.Empty,
            start, cycle.CycleDate.Date, cycle.IsReconciled, preview, records)
        {
            ReconciledAtUtc = cycle.ReconciledAtUtc,
            ReconciledByMemberId = cycle.ReconciledByMemberId,
            ReopenReason = cycle.ReopenReason
        };
    }

    // Materialise each fund-coded correction leg as fund-scoped bank-ledger
    // lines, so a correction allocated across several funds reconciles to
    // the statement one fund at a time rather than as one total-only line.
    //
    // A leg with no stored portions (no fund coding at all) yields one
    // total-only line; each stored portion takes the sign of the leg's amount.
    internal static IReadOnlyList<StatementReviewAllocation> BuildAdjustmentReviewAllocations(
        FinancialAdjustmentEntity adjustment,
        FinancialAdjustmentBankLeg leg,
        string statementCycleId,
        IReadOnlyDictionary<string, string> funds)
    {
        // Null portions mean the adjustment has no fund coding, which leads to the single
        // total-only line below.
        var portions = FinancialAdjustmentFundAllocations.Read(adjustment);
        // A correction counts as received only once its bank leg has cleared
        // and while it is unreconciled or reconciled to this statement.
        var included = leg.Cleared
            && (string.IsNullOrEmpty(leg.ReconciledBankStatementCycleId)
                || leg.ReconciledBankStatementCycleId == statementCycleId);
        if (portions is null)
        {
            // The total-only line uses the "id|leg" form, the same id as the review record built
            // from this leg.
            return
            [
                new StatementReviewAllocation(
                    leg.FinancialAdjustmentId + "|" + leg.Leg,
                    LookupName(funds, adjustment.FundId),
                    "Bank adjustment",
                    leg.Amount,
                    included ? leg.Amount : 0m,
                    leg.ReconciledBankStatementCycleId)
            ];
        }

        return portions.Select(portion =>
        {
            // One unknown or missing fund in any portion throws, failing the whole statement
            // review instead of skipping that portion.
            if (portion.FundId is null || !funds.TryGetValue(portion.FundId, out var fundName))
                throw new InvalidOperationException(
                    "A correction refers to a missing retained fund. Synchronize its original fund history before reviewing this statement.");
            // Each portion takes the leg's sign: a leg of -300 with a portion of 100 gives -100. A
            // zero-amount leg makes every portion 0.
            var signed = Math.Sign(leg.Amount) * portion.Amount;
            return new StatementReviewAllocation(
                $"{leg.FinancialAdjustmentId}:{leg.Leg}:Fund:{portion.FundId}",
                fundName,
                "Bank adjustment",
                signed,
                included ? signed : 0m,
                leg.ReconciledBankStatementCycleId);
        }).ToArray();
    }

    /// <summary>
    /// A blank id reads "Unassigned"; an id missing from the lookup reads "Unavailable (id)", so
    /// rows still render when names are absent.
    /// </summary>
    private static string LookupName(IReadOnlyDictionary<string, string> names, string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return "Unassigned";
        return names.GetValueOrDefault(id, "Unavailable (" + id + ")");
    }

    /// <summary>
    /// An empty or all-blank list reads "Not reconciled". Any link to a different cycle wins over
    /// the remaining cases. With the single-element lists built in this class, "Partially
    /// reconciled" cannot be reached, because one element is either blank, another cycle or this
    /// cycle.
    /// </summary>
    private static string DescribeReconciliationLinks(IEnumerable<string> links, string cycleId)
    {
        var values = links.ToList();
        if (values.All(string.IsNullOrWhiteSpace))
            return "Not reconciled";
        if (values.Any(value => !string.IsNullOrWhiteSpace(value) && value != cycleId))
            return "Linked to another statement";
        if (!values.Any(string.IsNullOrWhiteSpace))
            return "Reconciled to this statement";
        return "Partially reconciled";
    }

    private static IQueryable<IncomeEntity> StatementIncomeQuery(
        CharitySyncDbContext db,
        BankStatementCycleEntity cycle,
        DateTime start,
        DateTime end)
    {
        // Include rows already linked to this cycle as well as rows in the
        // statement window. DepositDate may be blank, so the donation date
        // takes its place in the window test.
        return db.Incomes.Where(item => item.OrganizationId == cycle.OrganizationId
            && item.BankAccountId == cycle.BankAccountId
            && (((item.DepositDate ?? item.DonationDate) >= start
                    && (item.DepositDate ?? item.DonationDate) < end)
                || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId));
    }

    /// <summary>
    /// Only DateOccurred decides the window for expenses; deleted rows are filtered by the caller.
    /// </summary>
    private static IQueryable<BudgetExpenseEntity> StatementExpenseQuery(
        CharitySyncDbContext db,
        BankStatementCycleEntity cycle,
        DateTime start,
        DateTime end)
        => db.BudgetExpenses.Where(item => item.OrganizationId == cycle.OrganizationId
            && item.BankAccountId == cycle.BankAccountId
            && ((item.DateOccurred >= start && item.DateOccurred < end)
                || item.ReconciledBankStatementCycleId
                    == cycle.BankStatementCycleId));

    private static IQueryable<FinancialAdjustmentEntity> StatementAdjustmentQuery(
        CharitySyncDbContext db,
        BankStatementCycleEntity cycle,
        DateTime start,
        DateTime end)
    {
        // Either side of an adjustment can place it on this statement, through its bank account or
        // its reconciled-cycle link; which leg actually applies is decided later from the leg
        // data.
        return db.FinancialAdjustments.Where(item => item.OrganizationId == cycle.OrganizationId
            && !item.IsDeleted
            && ((item.EffectiveDate >= start && item.EffectiveDate < end)
                || item.SourceReconciledBankStatementCycleId == cycle.BankStatementCycleId
                || item.DestinationReconciledBankStatementCycleId == cycle.BankStatementCycleId)
            && (item.SourceBankAccountId == cycle.BankAccountId
                || item.DestinationBankAccountId == cycle.BankAccountId));
    }

    // Counts the words of at least three characters that two descriptions
    // share, ignoring case.
    private static int TextAffinity(string? first, string? second)
    {
        // A blank description on either side gives 0 shared words.
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return 0;

        char[] separators = [' ', '-', '/', ','];
        // The first description's words form a case-insensitive set, so repeats there count once.
        var firstWords = first
            .Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(word => word.Length >= 3)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Repeats in the second description each count: "Monthly rent payment" against "Rent rent"
        // gives 2. Words shorter than three characters never match, because the set holds none.
        return second
            .Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(word => firstWords.Contains(word));
    }
}
