/*
 * Queries each report for the current organization with no-tracking queries and fills the view
 * model's properties. Soft-deleted rows are always excluded. Ids are turned into display names
 * through a ReportNames set loaded once per report. Date ranges include the whole end day by
 * comparing against midnight of the following day. The Load methods and the check register open
 * their own session, while the other Build methods use the context they are given. The income and
 * budget loaders check for cancellation after querying and before assigning, so a cancelled load
 * keeps the report already shown.
 */
using System.Collections.ObjectModel;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels;

/// <summary>The queries behind the Income, Budget, Summary and Register tabs.</summary>
public partial class FinancialReportsViewModel
{
    /// <summary>
    /// The end date is inclusive: for an end date of 31 March, incomes up to 31 March 23:59 are
    /// kept because the filter is before 1 April 00:00. Rows are ordered by donation date and then
    /// passed through OrderIncomeReportDonationRows.
    /// </summary>
    private async Task LoadIncomeReportAsync(CancellationToken cancellationToken)
    {
        await using var db = await _sessions.OpenAsync(cancellationToken);
        var organizationId = _currentOrgId;
        var start = IncomeReportStartDate.Date;
        var end = IncomeReportEndDate.Date;
        var incomes = await db.Incomes.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && !item.IsDeleted
                && item.DonationDate >= start && item.DonationDate < end.AddDays(1))
            .OrderBy(item => item.DonationDate)
            .ToListAsync(cancellationToken);
        var names = await LoadNamesAsync(db, organizationId, cancellationToken);
        var rows = OrderIncomeReportDonationRows(incomes.Select(item =>
        {
            // A member is looked up only for a donor id, and a missing or unknown donor gives
            // empty first and last names.
            var member = item.DonorId is null ? null : names.Members.GetValueOrDefault(item.DonorId);
            // A null type id is looked up as an empty key, so it resolves to an empty name.
            var incomeType = names.Types.GetValueOrDefault(item.IncomeTypeId ?? string.Empty, string.Empty);
            var donorType = names.DonorTypes.GetValueOrDefault(item.DonorTypeId, string.Empty);
            return new IncomeReportDonationRow
            {
                IncomeId = item.IncomeId,
                SplitGroupId = item.IncomeGroupId,
                Donor = ResolveIncomeReportDonor(member?.FirstName ?? string.Empty, member?.LastName ?? string.Empty, donorType),
                DonorType = donorType,
                IncomeType = DisplayOrUnspecified(incomeType),
                Fund = DisplayOrUnspecified(names.Funds.GetValueOrDefault(item.FundId ?? string.Empty, string.Empty)),
                DonationDate = item.DonationDate,
                PaymentMethod = DisplayOrUnspecified(names.Methods.GetValueOrDefault(item.PaymentMethodId, string.Empty)),
                TransactionId = item.TransactionId ?? string.Empty,
                IsDonation = !IsNonDonationReceipt(incomeType),
                Restriction = item.Restriction,
                Amount = item.Amount,
                Notes = item.Notes ?? string.Empty
            };
        }));
        // This check runs before anything is assigned, so a cancelled load never replaces the
        // stored source or the rows shown.
        cancellationToken.ThrowIfCancellationRequested();
        // The source keeps the organization, range, breakdown and rows, so ApplyIncomeReportSource
        // can rebuild the display from it.
        _incomeReportSource = new IncomeReportSource(organizationId, start, end, SelectedIncomeBreakdown, rows, null,
            new Dictionary<DateTime, int>());
        ApplyIncomeReportSource(_incomeReportSource);
    }

    /// <summary>
    /// Budget items are taken for the start date's year only, while expenses cover the whole
    /// inclusive date range.
    /// </summary>
    private async Task LoadBudgetReportAsync(CancellationToken cancellationToken)
    {
        await using var db = await _sessions.OpenAsync(cancellationToken);
        var organizationId = _currentOrgId;
        var start = BudgetStartDate.Date;
        var end = BudgetEndDate.Date;
        var items = await db.BudgetItems.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && !item.IsDeleted && item.Year == start.Year)
            .ToListAsync(cancellationToken);
        var expenses = await db.BudgetExpenses.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && !item.IsDeleted
                && item.DateOccurred >= start && item.DateOccurred < end.AddDays(1))
            .ToListAsync(cancellationToken);
        var names = await LoadNamesAsync(db, organizationId, cancellationToken);
        // If the range ends in a later year, 12 months count as elapsed. Otherwise it is the end
        // month, for example 4 for an end date of 15 April.
        var monthsElapsed = end.Year > start.Year ? 12 : end.Month;
        // The rows are the case-insensitive union of budget item categories and expense category
        // names, sorted. Expenses without a category are grouped as "Uncategorized", so spending
        // with no budget still gets a row.
        var rows = items.GroupBy(item => item.Category, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Key)
            .Union(expenses.Select(item => CategoryName(names, item) ?? "Uncategorized"), StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.OrdinalIgnoreCase)
            .Select(category =>
            {
                var row = new BudgetReportRow(category) { MonthsElapsed = monthsElapsed };
                foreach (var item in items.Where(item => string.Equals(item.Category, category, StringComparison.OrdinalIgnoreCase)))
                {
                    // Planned amounts are added for all twelve months (indexes 0 to 11), including
                    // several items in the same category.
                    var planned = ResolveBudgetMonths(item);
                    for (var month = 0; month < 12; month++)
                        row.PlannedMonths[month] += planned[month];
                }
                foreach (var expense in expenses.Where(item => string.Equals(CategoryName(names, item) ?? "Uncategorized", category, StringComparison.OrdinalIgnoreCase)))
                    row.Months[expense.DateOccurred.Month - 1] += expense.Amount;
                row.AnnualBudget = row.PlannedMonths.Sum();
                // The monthly figure is rounded to cents, so an annual budget of 1000 gives 83.33.
                row.Monthly = Math.Round(row.AnnualBudget / 12m, 2);
                row.ComputeTotals();
                return row;
            }).ToList();
        // The total row adds up the months. Its Monthly is the sum of the rounded row values, so
        // two rows of 1000 give 166.66 rather than 2000 / 12 = 166.67.
        var summary = new BudgetReportRow("Total") { MonthsElapsed = monthsElapsed, IsSummary = true };
        foreach (var row in rows)
            for (var month = 0; month < 12; month++)
            {
                summary.Months[month] += row.Months[month];
                summary.PlannedMonths[month] += row.PlannedMonths[month];
            }
        summary.AnnualBudget = rows.Sum(row => row.AnnualBudget);
        summary.Monthly = rows.Sum(row => row.Monthly);
        summary.ComputeTotals();
        // Cancellation is checked before the grid and grand totals change, so they are never left
        // half updated.
        cancellationToken.ThrowIfCancellationRequested();
        Rows = new ObservableCollection<BudgetReportRow>(rows);
        SummaryRow = summary;
        GrandMonthlyBudget = summary.Monthly;
        GrandAnnualBudget = summary.AnnualBudget;
        GrandYtdExpenses = summary.YtdTotal;
        GrandBudgetVariance = summary.BudgetVariance;
    }

    /// <summary>
    /// Receipts whose income type is a non-donation are left out. Incomes are grouped by week
    /// start. Current and benevolent columns take only unrestricted gifts in those funds.
    /// Restricted gifts, and gifts in any other fund, count as designated.
    /// </summary>
    private async Task BuildWeeklyDonationsAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
    {
        var names = await LoadNamesAsync(db, _currentOrgId, cancellationToken);
        var incomes = (await PeriodIncomesAsync(db, StartDate, EndDate, cancellationToken))
            .Where(item => !IsNonDonationReceipt(names.Types.GetValueOrDefault(item.IncomeTypeId ?? string.Empty, string.Empty)));
        WeeklyDonations = new ObservableCollection<WeeklyDonationRow>(incomes
            .GroupBy(item => GetIncomeReportPeriodStart(item.DonationDate, weekly: true))
            .OrderBy(group => group.Key)
            .Select(group => new WeeklyDonationRow
            {
                WeekStart = group.Key,
                CurrentAmount = group.Where(item => !item.Restriction && IsCurrentFund(FundName(names, item))).Sum(item => item.Amount),
                BenevolentAmount = group.Where(item => !item.Restriction && IsBenevolentFund(FundName(names, item))).Sum(item => item.Amount),
                DesignatedAmount = group.Where(item => item.Restriction
                    || !IsCurrentFund(FundName(names, item)) && !IsBenevolentFund(FundName(names, item))).Sum(item => item.Amount)
            }));
        WeeklyCurrentTotal = WeeklyDonations.Sum(row => row.CurrentAmount);
        WeeklyBenevolentTotal = WeeklyDonations.Sum(row => row.BenevolentAmount);
        WeeklyDesignatedTotal = WeeklyDonations.Sum(row => row.DesignatedAmount);
        WeeklyGrandTotal = WeeklyDonations.Sum(row => row.TotalAmount);
    }

    /// <summary>
    /// Incomes run from 1 January of the end date's year through the end date and are grouped by
    /// income type name. Ytd sums the whole group, while Period sums only dates from StartDate. For
    /// example, StartDate 1 March and EndDate 31 May give Ytd for January to May and Period for
    /// March to May.
    /// </summary>
    private async Task BuildRevenueSummaryAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
    {
        var names = await LoadNamesAsync(db, _currentOrgId, cancellationToken);
        var ytd = await PeriodIncomesAsync(db, new DateTime(EndDate.Year, 1, 1), EndDate, cancellationToken);
        RevenueSummary = new ObservableCollection<RevenueSummaryRow>(ytd
            .GroupBy(item => DisplayOrUnspecified(names.Types.GetValueOrDefault(item.IncomeTypeId ?? string.Empty, string.Empty)))
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new RevenueSummaryRow
            {
                Category = group.Key,
                Period = group.Where(item => item.DonationDate >= StartDate.Date).Sum(item => item.Amount),
                Ytd = group.Sum(item => item.Amount)
            }));
        TotalRevenuePeriod = RevenueSummary.Sum(row => row.Period);
        TotalRevenueYtd = RevenueSummary.Sum(row => row.Ytd);
    }

    private async Task BuildExpenseSummaryAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
    {
        // Expenses use the same year-to-date and period split as revenue. Expenses without a
        // category are grouped under the label DisplayOrUnspecified gives an empty name.
        var yearStart = new DateTime(EndDate.Year, 1, 1);
        var names = await LoadNamesAsync(db, _currentOrgId, cancellationToken);
        var ytd = await db.BudgetExpenses.AsNoTracking()
            .Where(item => item.OrganizationId == _currentOrgId && !item.IsDeleted
                && item.DateOccurred >= yearStart && item.DateOccurred < EndDate.Date.AddDays(1))
            .ToListAsync(cancellationToken);
        ExpenseSummary = new ObservableCollection<ExpenseSummaryRow2>(ytd
            .GroupBy(item => DisplayOrUnspecified(CategoryName(names, item) ?? string.Empty))
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ExpenseSummaryRow2
            {
                Category = group.Key,
                Period = group.Where(item => item.DateOccurred >= StartDate.Date).Sum(item => item.Amount),
                Ytd = group.Sum(item => item.Amount)
            }));
        TotalExpensesPeriod = ExpenseSummary.Sum(row => row.Period);
        TotalExpensesYtd = ExpenseSummary.Sum(row => row.Ytd);
        // An expense counts as uncoded when its category id is missing, unknown or has a blank
        // name. It is counted year to date, and also for the period when dated on or after
        // StartDate.
        var uncoded = ytd.Where(item => string.IsNullOrWhiteSpace(CategoryName(names, item))).ToList();
        UncodedExpenseYtdCount = uncoded.Count;
        UncodedExpenseYtdAmount = uncoded.Sum(item => item.Amount);
        UncodedExpenseCount = uncoded.Count(item => item.DateOccurred >= StartDate.Date);
        UncodedExpenseAmount = uncoded.Where(item => item.DateOccurred >= StartDate.Date).Sum(item => item.Amount);
        HasUncodedExpenses = UncodedExpenseYtdCount > 0;
    }

    /// <summary>
    /// Incomes with no fund, or a fund not belonging to this organization, are totalled under
    /// "Unassigned".
    /// </summary>
    private async Task BuildFundTotalsAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
    {
        var names = await LoadNamesAsync(db, _currentOrgId, cancellationToken);
        var incomes = await PeriodIncomesAsync(db, StartDate, EndDate, cancellationToken);
        FundTotals = new ObservableCollection<FundTotalRow>(incomes
            .GroupBy(item => FundName(names, item))
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new FundTotalRow { Fund = group.Key, Total = group.Sum(item => item.Amount) }));
    }

    /// <summary>
    /// The selected account's deposits (income) and payments (expenses) from the period start, with
    /// the balance of everything recorded before it carried in.
    /// </summary>
    private async Task BuildCheckRegisterAsync(CancellationToken cancellationToken)
    {
        // Rows are cleared first, so with no account selected the register is empty.
        CheckRegisterRows.Clear();
        if (SelectedBankAccount is not { } account)
            return;
        await using var db = await _sessions.OpenAsync(cancellationToken);
        var end = EndDate.Date.AddDays(1);
        // The filter uses DonationDate, but the register dates and orders each income by
        // DepositDate when one is set.
        var incomes = await db.Incomes.AsNoTracking()
            .Where(item => item.OrganizationId == _currentOrgId && !item.IsDeleted && item.BankAccountId == account.BankAccountId && item.DonationDate < end)
            .Select(item => new { Date = item.DepositDate ?? item.DonationDate, item.Amount, Description = item.Notes ?? "Deposit" })
            .ToListAsync(cancellationToken);
        var expenses = await db.BudgetExpenses.AsNoTracking()
            .Where(item => item.OrganizationId == _currentOrgId && !item.IsDeleted && item.BankAccountId == account.BankAccountId && item.DateOccurred < end)
            .Select(item => new { Date = item.DateOccurred, Amount = -item.Amount, Description = item.Vendor ?? item.Description ?? "Payment" })
            .ToListAsync(cancellationToken);
        // OrderBy is stable, so on the same date deposits stay ahead of payments.
        var entries = incomes.Concat(expenses).OrderBy(item => item.Date).ToList();
        // Everything before the period start is carried in; for example, a 500 deposit and a 200
        // payment before the start give a starting balance of 300.
        var balance = entries.Where(item => item.Date < StartDate.Date).Sum(item => item.Amount);
        CheckRegisterStartingBalance = balance;
        foreach (var entry in entries.Where(item => item.Date >= StartDate.Date))
        {
            balance += entry.Amount;
            CheckRegisterRows.Add(new CheckRegisterRow
            {
                Date = entry.Date,
                Description = entry.Description,
                Deposit = Math.Max(entry.Amount, 0m),
                Withdrawal = Math.Max(-entry.Amount, 0m),
                RunningBalance = balance
            });
        }
        CheckRegisterPeriodDeposits = CheckRegisterRows.Sum(row => row.Deposit);
        CheckRegisterPeriodWithdrawals = CheckRegisterRows.Sum(row => row.Withdrawal);
        CheckRegisterEndingBalance = balance;
    }

    /// <summary>
    /// Maps ids to display data. Funds, budget categories and income types are limited to the
    /// organization; members, payment methods and donor types are loaded in full.
    /// </summary>
    private sealed record ReportNames(
        IReadOnlyDictionary<string, MemberEntity> Members,
        IReadOnlyDictionary<string, string> Types,
        IReadOnlyDictionary<string, string> Funds,
        IReadOnlyDictionary<string, string> Methods,
        IReadOnlyDictionary<string, string> DonorTypes,
        IReadOnlyDictionary<string, string> Categories);

    /// <summary>
    /// The six queries are awaited one after another on the same context, since a DbContext does
    /// not run operations concurrently.
    /// </summary>
    private static async Task<ReportNames> LoadNamesAsync(CharitySyncDbContext db, string organizationId, CancellationToken cancellationToken) => new(
        await db.Members.AsNoTracking().ToDictionaryAsync(item => item.MemberId, cancellationToken),
        await LoadIncomeTypeNamesAsync(db, organizationId, cancellationToken),
        await db.Funds.AsNoTracking().Where(item => item.OrganizationId == organizationId).ToDictionaryAsync(item => item.FundId, item => item.Name, cancellationToken),
        await db.PaymentMethods.AsNoTracking().ToDictionaryAsync(item => item.PaymentMethodId, item => item.Name, cancellationToken),
        await db.DonorTypes.AsNoTracking().ToDictionaryAsync(item => item.DonorTypeId, item => item.Name, cancellationToken),
        await db.BudgetCategories.AsNoTracking().Where(item => item.OrganizationId == organizationId).ToDictionaryAsync(item => item.BudgetCategoryId, item => item.Name, cancellationToken));

    /// <summary>The expense's budget category name; null when it has no category (uncoded).</summary>
    private static string? CategoryName(ReportNames names, BudgetExpenseEntity expense) =>
        names.Categories.GetValueOrDefault(expense.BudgetCategoryId ?? string.Empty);

    /// <summary>
    /// Gives "Unassigned" when the fund id is null or not among this organization's funds.
    /// </summary>
    private static string FundName(ReportNames names, IncomeEntity income) =>
        names.Funds.GetValueOrDefault(income.FundId ?? string.Empty, "Unassigned");

    /// <summary>
    /// Both dates are inclusive: times are dropped from them, and the upper bound is midnight after
    /// the end day.
    /// </summary>
    private Task<List<IncomeEntity>> PeriodIncomesAsync(CharitySyncDbContext db, DateTime start, DateTime end, CancellationToken cancellationToken) =>
        db.Incomes.AsNoTracking()
            .Where(item => item.OrganizationId == _currentOrgId && !item.IsDeleted
                && item.DonationDate >= start.Date && item.DonationDate < end.Date.AddDays(1))
            .ToListAsync(cancellationToken);
}
