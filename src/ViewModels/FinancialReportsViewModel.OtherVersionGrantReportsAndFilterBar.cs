/*
 * Loads and exports the financial report sections for the organization whose id is stored in
 * Preferences under SelectedOrganizationId. LoadReportsAsync runs the section loaders in turn;
 * each queries AppDbContext with LINQ or raw SQL and replaces an observable collection, while
 * income, payroll and budget go through child view models. Each section has a busy flag, and most
 * loaders do nothing when no organization is selected. An organization change message starts a
 * full reload, or queues one while a load runs. SaveStandardReportCommand and the Download methods
 * turn loaded rows or fresh queries into CSV or PDF files.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CharitySync.Helpers;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels;

public partial class FinancialReportsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// Set only by LoadDonationSummarySafeAsync; each group key is a month number, and the Weekly
    /// Donations export writes one CSV row per group.
    /// </summary>
    [ObservableProperty]
    private IEnumerable<IGrouping<int, WeeklyDonationRow>> _groupedWeeklyRows = Array.Empty<IGrouping<int, WeeklyDonationRow>>();

    /// <summary>
    /// Drives the expense SQL year filter and the budget report, and its January 1 is the month
    /// passed to the payroll report in LoadReportsAsync.
    /// </summary>
    [ObservableProperty]
    private int _budgetYear = DateTime.Today.Year;

    /// <summary>
    /// Replaced by BudgetReport.Status each time the budget section loads with an organization
    /// selected.
    /// </summary>
    [ObservableProperty]
    private string _budgetStatus = "Load financial reports to calculate budget performance.";

    /// <summary>
    /// Keeps LoadReportsAsync from running twice at once; when it drops back to false,
    /// OnIsLoadingChanged starts any reload queued by Receive.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Each section flag is true while that section loads, and the matching Load command returns at
    /// once while its flag is set.
    /// </summary>
    [ObservableProperty]
    private bool _isDonationSummaryLoading;

    [ObservableProperty]
    private bool _isAnnualExpenseSummaryLoading;

    [ObservableProperty]
    private bool _isIncomeReportLoading;

    [ObservableProperty]
    private bool _isBudgetPerformanceLoading;

    [ObservableProperty]
    private bool _isBankInterestLoading;

    [ObservableProperty]
    private decimal _totalPeriodInterest;

    [ObservableProperty]
    private decimal _totalYtdInterest;

    [ObservableProperty]
    private decimal _totalPeriodStatement;

    // Header totals shown above the Budget Performance table.
    // Each is recomputed after the report loads.
    [ObservableProperty]
    private decimal _budgetIncomeActual;

    [ObservableProperty]
    private decimal _budgetIncomePlanned;

    [ObservableProperty]
    private decimal _budgetExpenseActual;

    [ObservableProperty]
    private decimal _budgetExpensePlanned;

    /// <summary>
    /// Starts as the first day of the current month, with EndDate as today; together they bound the
    /// income report and the bank interest period.
    /// </summary>
    [ObservableProperty]
    private DateTime _startDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    [ObservableProperty]
    private DateTime _endDate = DateTime.Today;

    /// <summary>
    /// Filled newest first with one row per deposit date; GroupedWeeklyRows is built from these
    /// same rows.
    /// </summary>
    public ObservableCollection<WeeklyDonationRow> WeeklyRows { get; } = [];

    public ObservableCollection<GrantRequestReportRow> GrantRequests { get; } = [];

    public ObservableCollection<ExpenseSummaryRow> ExpenseRows { get; } = [];
    /// <summary>
    /// Holds the same row objects as BudgetReport.Rows after each budget load.
    /// </summary>
    public ObservableCollection<BudgetReportRow> BudgetRows { get; } = [];
    public ObservableCollection<BankInterestRow> BankInterestRows { get; } = [];

    public IncomeFinancialReportViewModel IncomeReport { get; } = new();

    public PayrollFinancialReportViewModel PayrollReport { get; } = new();

    public BudgetFinancialReportViewModel BudgetReport { get; } = new();

    // Set by MainPage after its shared SearchFilterBarView is bound to this VM
    // so the report's own filter row can drive the export-visible-rows Toggle.
    public bool IsExportVisibleRowsOnly => _searchFilterBarVM?.IsExportVisibleRowsOnly ?? false;

    /// <summary>
    /// Null until AttachFilterBarVM runs; while it is null, IsExportVisibleRowsOnly reads false and
    /// the three source methods below set nothing.
    /// </summary>
    private SearchFilterBarViewModel? _searchFilterBarVM;
    public void AttachFilterBarVM(SearchFilterBarViewModel standard) => _searchFilterBarVM = standard;

    // Provides a collection view source (for grouped lists) that integrates with
    // the shared filter bar's "Export visible rows" toggle.
    public CollectionGroupSearchFilterSource GetCollectionGroupSearchFilterSource<TGroup, TItem>(IEnumerable<TGroup> items, Func<TGroup, TItem, bool> filterPredicate)
        where TGroup : class
        where TItem : class
    {
        _searchFilterBarVM?.IsExportVisibleRowsOnly = true;
        return new CollectionGroupSearchFilterSource(items, filterPredicate);
    }

    // Provides a flat-collection search source that integrates with the shared
    // filter bar's "Export visible rows" toggle.
    public CollectionSearchFilterSource GetCollectionSearchFilterSource<T>(IEnumerable<T> items) where T : class
    {
        _searchFilterBarVM?.IsExportVisibleRowsOnly = true;
        return new CollectionSearchFilterSource(items);
    }

    // Provides a query source (for PDF reports whose full filtered query should
    // be exported rather than only the visible page). Sets the shared filter
    // bar's "Export visible rows" toggle to false.
    public QuerySearchFilterSource<T> GetQuerySearchFilterSource<T>(IQueryable<T> query) where T : class
    {
        _searchFilterBarVM?.IsExportVisibleRowsOnly = false;
        return new QuerySearchFilterSource<T>(query, IFileSaveService.Current.GetDefaultFolder());
    }

    /// <summary>
    /// Runs one export chosen by the report title string passed as the command parameter.
    /// </summary>
    public ICommand SaveStandardReportCommand { get; }

    public FinancialReportsViewModel()
    {
        // Registers for SelectedOrganizationChangedMessage so Receive runs on organization
        // changes; the weak messenger does not keep this instance alive.
        WeakReferenceMessenger.Default.Register(this);

        SaveStandardReportCommand = new AsyncRelayCommand<string?>(async title =>
        {
            if (string.IsNullOrEmpty(title)) return;

            // Weekly Donations (report-level inline filters) — export visible rows
            // with the report's column headers.
            if (title == "Weekly Donations")
            {
                // A group passes the filter when its month key, as text, contains the search text,
                // as tested by FilterMatches.
                var source = new CollectionGroupSearchFilterSource(GroupedWeeklyRows.Select(g => g), (g, r) => FilterMatches(g.Key.ToString(), r));
                // Each group becomes one CSV row: the month key fills the Week column, each fund
                // is summed with N2 and the row count uses N0, so two rows with CurrentAmount 100
                // and 50 give Current Fund 150.00 and Offering Count 2.
                await TableExportService.Instance.ExportCollectionGroupToCsvAsync(
                    "Weekly Donations",
                    source,
                    ["Week", "Current Fund", "Benevolent Fund", "Designated Fund", "Total", "Offering Count"],
                    row => [row.Key.ToString(), row.Sum(d => d.CurrentAmount).ToString("N2"), row.Sum(d => d.BenevolentAmount).ToString("N2"), row.Sum(d => d.DesignatedAmount).ToString("N2"), row.Sum(d => d.TotalAmount).ToString("N2"), row.Count().ToString("N0")],
                    false);
                return;
            }

            // Budget Performance (report-level inline filters) — export visible rows
            // with the report's column headers.
            if (title == "Budget Performance")
            {
                var source = new CollectionSearchFilterSource(BudgetRows.Select(r => (BudgetReportRow)r));
                await TableExportService.Instance.ExportCollectionToCsvAsync(
                    "Budget Performance",
                    source,
                    ["Category", "Actual YTD", "Planned YTD", "Variance", "Current Annual Budget", "Actual Remaining"],
                    row => [row.Category, row.YtdTotalDisplay, row.YtdPlannedBudgetDisplay, row.BudgetVarianceDisplay, row.AnnualBudgetDisplay, row.ActualRemainingDisplay],
                    false);
                return;
            }

            // Any other title goes through this switch; Budget Performance never reaches it
            // because the branch above returns. Grant Requests is exported without a header list,
            // and an unknown title writes a Financial Export file with a single Error header and
            // no rows.
            await (title switch
            {
                "Grant Requests" => TableExportService.Instance.ExportAsync(
                    title,
                    GrantRequests.Select(a => new[]
                    {
                        GrantReportViewModel.FormatContactDisplayName(a.ContactNamePrefix, a.ContactFirstName, a.ContactMiddleName, a.ContactLastName, a.ContactNameSuffix),
                        a.Organization,
                        a.RequestType,
                        a.AmountRequested.ToString("C"),
                        a.Status,
                        a.RequestDate.ToShortDateString(),
                        a.GrantTerm
                    })),
                "Expense Summary" => TableExportService.Instance.ExportAsync(
                    title,
                    ExpenseRows.Select(r => new string[] { r.Category, r.Amount.ToString("N2") }),
                    ["Category", "Total Expenses"]),
                "Budget Performance (By Month)" => TableExportService.Instance.ExportAsync(
                    title,
                    BudgetRows.Select(r => new[]
                    {
                        r.Category, r.MonthlyDisplay, r.JanDisplay, r.FebDisplay, r.MarDisplay,
                        r.AprDisplay, r.MayDisplay, r.JunDisplay, r.JulDisplay, r.AugDisplay,
                        r.SepDisplay, r.OctDisplay, r.NovDisplay, r.DecDisplay,
                        r.YtdTotalDisplay, r.YtdPlannedBudgetDisplay, r.BudgetVarianceDisplay,
                        r.AnnualBudgetDisplay, r.ActualRemainingDisplay
                    }),
                    ["Category", "Current month", "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December", "Actual YTD", "Planned YTD", "Variance", "Current Annual Budget", "Actual Remaining"]),
                "Bank Interest & Statements" => TableExportService.Instance.ExportAsync(
                    title,
                    BankInterestRows.Select(r => new string[]
                    {
                        r.AccountName, r.AccountType, r.BankName,
                        r.PeriodInterest.ToString("C"), r.YtdInterest.ToString("C"), r.PeriodStatementTotal.ToString("C")
                    }),
                    ["Account", "Type", "Bank", "This Month", "YTD Interest", "Statement Total"]),
                _ => TableExportService.Instance.ExportAsync("Financial Export", Array.Empty<string[]>(), ["Error"])
            });
        });
    }

    /// <summary>
    /// Builds the monthly contribution PDF for a year from data fetched by IncomeReportService;
    /// with no selected organization it returns without output.
    /// </summary>
    public async Task DownloadMonthlyContributionSummaryPdfAsync(int year)
    {
        var orgId = Preferences.Default.Get("SelectedOrganizationId", "");
        if (string.IsNullOrEmpty(orgId)) return;

        var data = await IncomeReportService.Instance.GetMonthlyContributionSummaryReportDataAsync(year, orgId);
        var generator = new MonthlyContributionSummaryReportGenerator();
        await PdfExportService.Instance.GeneratePdfAsync($"Monthly Contribution Summary {year}", ct => generator.GeneratePdfAsync(data, ct));
    }

    /// <summary>
    /// Builds the grants analysis PDF for activities whose RequestDate lies between startDate and
    /// endDate, with both ends inclusive.
    /// </summary>
    public async Task DownloadGrantsAnalysisPdfAsync(DateTime startDate, DateTime endDate)
    {
        var orgId = Preferences.Default.Get("SelectedOrganizationId", "");
        if (string.IsNullOrEmpty(orgId)) return;

        // A deferred query: each SumAsync and ToListAsync below sends its own database query, so
        // three round trips read the same filter.
        var filteredQuery = AppDbContext.Instance.GrantActivities
            .Where(a => a.OrganizationId == orgId && a.RequestDate >= startDate && a.RequestDate <= endDate)
            .OrderByDescending(a => a.RequestDate);

        // An activity with no GrantAward adds 0 to TotalAwarded, and Activities come newest first
        // from the query's ordering.
        var data = new GrantAnalysisReportData
        {
            StartDate = startDate,
            EndDate = endDate,
            TotalRequested = await filteredQuery.SumAsync(a => (decimal)a.AmountRequested),
            TotalAwarded = await filteredQuery.Select(a => a.GrantAward).SumAsync(s => (decimal)(s == null ? 0m : s.AwardAmount)),
            Activities = await filteredQuery.ToListAsync()
        };

        var generator = new GrantAnalysisReportGenerator();
        await PdfExportService.Instance.GeneratePdfAsync(
            $"Grants Analysis {startDate:yyyy-MM-dd} to {endDate:yyyy-MM-dd}",
            ct => generator.GeneratePdfAsync(data, ct));
    }

    /// <summary>
    /// Skips the call while a donation summary load is running; the inner loader catches every
    /// exception, so the flag is reset afterwards.
    /// </summary>
    [RelayCommand]
    private async Task LoadWeeklyReportAsync()
    {
        if (IsDonationSummaryLoading) return;
        IsDonationSummaryLoading = true;
        await LoadDonationSummarySafeAsync();
        IsDonationSummaryLoading = false;
    }

    /// <summary>
    /// Unlike the other section commands, this one sets no busy flag, so a second invocation starts
    /// a second grant load.
    /// </summary>
    [RelayCommand]
    private async Task LoadGrantReportAsync()
    {
        await LoadGrantReportSafeAsync();
    }

    [RelayCommand]
    private async Task LoadExpenseReportAsync()
    {
        if (IsAnnualExpenseSummaryLoading) return;
        IsAnnualExpenseSummaryLoading = true;
        await LoadAnnualExpenseSummarySafeAsync();
        IsAnnualExpenseSummaryLoading = false;
    }

    [RelayCommand]
    private async Task LoadIncomeReportAsync()
    {
        await LoadIncomeReportSafeAsync();
    }

    [RelayCommand]
    private async Task LoadBudgetReportAsync()
    {
        if (IsBudgetPerformanceLoading) return;
        IsBudgetPerformanceLoading = true;
        await LoadBudgetPerformanceSafeAsync();
        IsBudgetPerformanceLoading = false;
    }

    [RelayCommand]
    private async Task LoadBankInterestReportAsync()
    {
        if (IsBankInterestLoading) return;
        IsBankInterestLoading = true;
        await LoadBankInterestSafeAsync();
        IsBankInterestLoading = false;
    }

    /// <summary>
    /// Reloads every section in sequence; a call while IsLoading is true returns at once, and in
    /// that case Receive queues a reload instead.
    /// </summary>
    [RelayCommand]
    private async Task LoadReportsAsync()
    {
        if (IsLoading) return;
        IsLoading = true;

        // Payroll is loaded for January 1 of BudgetYear, not for StartDate.
        var month = new DateTime(BudgetYear, 1, 1);
        var orgId = Preferences.Default.Get("SelectedOrganizationId", "");

        // These four loaders read the selected organization themselves and catch their own
        // exceptions, so they run even when none is selected and then leave their rows unchanged.
        await LoadWeeklyReportSafeAsync();
        await LoadGrantReportSafeAsync();
        await LoadAnnualExpenseSummarySafeAsync();
        await LoadBudgetPerformanceSafeAsync();

        // This early return is outside the try, so IsLoading has to be cleared here directly.
        if (string.IsNullOrEmpty(orgId))
        {
            IsLoading = false;
            return;
        }

        // Income and payroll are called directly rather than through the wrapper methods, so
        // IsIncomeReportLoading stays false, and an exception from them ends the method after the
        // finally clears IsLoading, skipping the later steps.
        try
        {
            await IncomeReport.LoadAsync(StartDate, EndDate);
            await PayrollReport.LoadAsync(month);
            await LoadBankInterestSafeAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool _reloadPending;

    /// <summary>
    /// Generated change hook for IsLoading. It acts only on a change to false with a reload queued,
    /// and clears the flag first so that one queued change starts exactly one unawaited reload.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        if (value || !_reloadPending) return;
        _reloadPending = false;
        _ = LoadReportsAsync();
    }

    /// <summary>
    /// Same as the donation command but without the busy check, so LoadReportsAsync always runs it;
    /// no finally is needed because the inner method catches every exception.
    /// </summary>
    private async Task LoadWeeklyReportSafeAsync()
    {
        IsDonationSummaryLoading = true;
        await LoadDonationSummarySafeAsync();
        IsDonationSummaryLoading = false;
    }

    /// <summary>
    /// Rebuilds WeeklyRows and GroupedWeeklyRows from offering deposits; a failing query leaves the
    /// previous rows in place because Clear runs after it, and the error goes only to debug output.
    /// </summary>
    private async Task LoadDonationSummarySafeAsync()
    {
        try
        {
            var weeklyOrgId = Preferences.Default.Get("SelectedOrganizationId", "");

            if (!string.IsNullOrEmpty(weeklyOrgId))
            {
                // Groups by the calendar date of each deposit, so each row sums one deposit day's
                // three funds and WeekStart holds that date.
                var weeklyRowsData = await AppDbContext.Instance.OfferingDeposits
                    .Where(d => d.OrganizationId == weeklyOrgId)
                    .GroupBy(d => d.DepositDate.Date)
                    .AsNoTracking()
                    .Select(g => new WeeklyDonationRow
                    {
                        WeekStart = g.Key,
                        BenevolentAmount = g.Sum(d => d.BenevolentAmount),
                        CurrentAmount = g.Sum(d => d.CurrentAmount),
                        DesignatedAmount = g.Sum(d => d.DesignatedAmount)
                    })
                    .AsSplitQuery()
                    .OrderByDescending(x => x.WeekStart)
                    .ToListAsync();

                WeeklyRows.Clear();
                foreach (var row in weeklyRowsData) WeeklyRows.Add(row);

                // From day 1 to 15 of the month, only the current and previous month are shown;
                // from the 16th on, every loaded row is grouped.
                if (DateTime.Now.Day <= 15)
                {
                    // A row belongs to last month when adding one month lands in today's month and
                    // year, so in January this picks December of the previous year.
                    var lastMonth = WeeklyRows.Where(r => r.WeekStart.Date.AddMonths(1).Month == DateTime.Now.Month && r.WeekStart.Date.AddMonths(1).Year == DateTime.Now.Year);
                    var thisMonth = WeeklyRows.Where(r => r.WeekStart.Date.Month == DateTime.Now.Month && r.WeekStart.Date.Year == DateTime.Now.Year);
                    // Current-month rows are concatenated first, and GroupBy keeps keys in
                    // first-appearance order, so the current month's group comes before last
                    // month's.
                    GroupedWeeklyRows = thisMonth.Concat(lastMonth).GroupBy(x => x.WeekStart.Month);
                }
                else
                {
                    // The key is the month number alone, so rows from the same month of different
                    // years share one group; groups follow the newest-first row order.
                    GroupedWeeklyRows = WeeklyRows.GroupBy(x => x.WeekStart.Month);
                }
            }
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"LoadWeeklyReportSafeAsync error: {ex.Message}"); }
    }

    /// <summary>
    /// Replaces GrantRequests with the organization's grant activities, newest request first;
    /// exceptions go only to debug output.
    /// </summary>
    private async Task LoadGrantReportSafeAsync()
    {
        try
        {
            var grantOrgId = Preferences.Default.Get("SelectedOrganizationId", "");

            if (!string.IsNullOrEmpty(grantOrgId))
            {
                // Contact name parts are copied separately and joined later by
                // FormatContactDisplayName in the export; GrantTerm reads Pending when the
                // activity has no award.
                var grantData = await AppDbContext.Instance.GrantActivities
                    .Where(a => a.OrganizationId == grantOrgId)
                    .AsNoTracking()
                    .Select(a => new GrantRequestReportRow
                    {
                        ContactNamePrefix = a.GrantContact.NamePrefix,
                        ContactFirstName = a.GrantContact.FirstName,
                        ContactMiddleName = a.GrantContact.MiddleName,
                        ContactLastName = a.GrantContact.LastName,
                        ContactNameSuffix = a.GrantContact.NameSuffix,
                        Organization = a.OrganizationName,
                        RequestType = a.RequestType,
                        AmountRequested = (decimal)a.AmountRequested,
                        Status = a.Status,
                        RequestDate = a.RequestDate,
                        GrantTerm = a.GrantAward != null ? a.GrantAward.Term.ToString() : "Pending",
                    })
                    .OrderByDescending(x => x.RequestDate)
                    .ToListAsync();

                GrantRequests.Clear();
                foreach (var row in grantData) GrantRequests.Add(row);
            }
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"LoadGrantReportSafeAsync error: {ex.Message}"); }
    }

    /// <summary>
    /// Sums expenses per category for BudgetYear with raw SQL; the finally clears the busy flag
    /// even when the query throws.
    /// </summary>
    private async Task LoadAnnualExpenseSummarySafeAsync()
    {
        try
        {
            IsAnnualExpenseSummaryLoading = true;
            var expenseOrgId = Preferences.Default.Get("SelectedOrganizationId", "");
            if (!string.IsNullOrEmpty(expenseOrgId))
            {
                using var db = AppDbContext.Instance.GetDbContext();
                // The year filter compares strftime('%Y', record_date) with BudgetYear as
                // four-digit text. A missing category becomes Uncategorized, and all such rows
                // share one group; the largest total comes first.
                const string sql = @"
SELECT COALESCE(ec.name, 'Uncategorized') AS Category, SUM(e.amount) AS Amount
FROM expenses e
LEFT JOIN expenses_categories ec ON e.expenses_categories_id = ec.id
WHERE e.organization_id = {0} AND strftime('%Y', e.record_date) = {1}
GROUP BY ec.name ORDER BY Amount DESC";

                // The two values fill the {0} and {1} placeholders as parameters, and columns map
                // onto ExpenseSummaryRow through the Category and Amount aliases.
                var expenseData = await db.Database.SqlQueryRaw<ExpenseSummaryRow>(sql, expenseOrgId, BudgetYear.ToString()).ToListAsync();
                ExpenseRows.Clear();
                foreach (var row in expenseData) ExpenseRows.Add(row);
            }
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"LoadAnnualExpenseSummarySafeAsync error: {ex.Message}"); }
        finally { IsAnnualExpenseSummaryLoading = false; }
    }

    private async Task LoadIncomeReportSafeAsync()
    {
        IsIncomeReportLoading = true;
        try
        {
            await IncomeReport.LoadAsync(StartDate, EndDate);
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"LoadIncomeReportSafeAsync error: {ex.Message}"); }
        finally { IsIncomeReportLoading = false; }
    }

    /// <summary>
    /// Runs the budget child view model for BudgetYear, copies its rows and status, and sets the
    /// four header totals from its summary rows.
    /// </summary>
    private async Task LoadBudgetPerformanceSafeAsync()
    {
        try
        {
            IsBudgetPerformanceLoading = true;
            var budgetOrgId = Preferences.Default.Get("SelectedOrganizationId", "");
            if (!string.IsNullOrEmpty(budgetOrgId))
            {
                // The year must be copied before the load command runs, since the child loads for
                // its own BudgetYear.
                BudgetReport.BudgetYear = BudgetYear;
                await BudgetReport.LoadCommand.ExecuteAsync(null);
                BudgetRows.Clear();
                foreach (var row in BudgetReport.Rows)
                    BudgetRows.Add(row);
                BudgetStatus = BudgetReport.Status;

                // Header totals come from the summary rows whose Category is exactly TOTAL INCOME
                // or TOTAL SPENDING; if either row is missing, its actual and planned totals
                // become 0.
                var income = BudgetRows.FirstOrDefault(r => r.IsSummary && r.Category == "TOTAL INCOME");
                var expense = BudgetRows.FirstOrDefault(r => r.IsSummary && r.Category == "TOTAL SPENDING");
                BudgetIncomeActual = income?.YtdTotal ?? 0;
                BudgetIncomePlanned = income?.YtdPlannedBudget ?? 0;
                BudgetExpenseActual = expense?.YtdTotal ?? 0;
                BudgetExpensePlanned = expense?.YtdPlannedBudget ?? 0;
            }
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"LoadBudgetPerformanceSafeAsync error: {ex.Message}"); }
        finally { IsBudgetPerformanceLoading = false; }
    }

    /// <summary>
    /// Lists each enabled bank account of the organization with its period interest, year-to-date
    /// interest and period statement total, then sums each column into the header totals.
    /// </summary>
    private async Task LoadBankInterestSafeAsync()
    {
        IsBankInterestLoading = true;
        try
        {
            var bankInterestOrgId = Preferences.Default.Get("SelectedOrganizationId", "");
            if (!string.IsNullOrEmpty(bankInterestOrgId))
            {
                using var db = AppDbContext.Instance.GetDbContext();

                // Each sum is a correlated subquery over one account's adjustments. Interest rows
                // have a description starting with Interest and containing for this month;
                // statement rows start with Statement. COALESCE turns an account with no matching
                // rows into 0.
                const string bankInterestSql = @"
SELECT ba.name AS AccountName,
       ba.account_type AS AccountType,
       b.name AS BankName,
       COALESCE((SELECT SUM(a.amount) FROM adjustments a WHERE a.bank_accounts_id = ba.id AND a.organization_id = {0} AND a.description LIKE 'Interest%' AND a.description LIKE '%for this month%' AND a.record_date >= {1} AND a.record_date <= {2}), 0) AS PeriodInterest,
       COALESCE((SELECT SUM(a2.amount) FROM adjustments a2 WHERE a2.bank_accounts_id = ba.id AND a2.organization_id = {0} AND a2.description LIKE 'Interest%' AND a2.description LIKE '%for this month%' AND a2.record_date >= {3} AND a2.record_date <= {2}), 0) AS YtdInterest,
       COALESCE((SELECT SUM(a3.amount) FROM adjustments a3 WHERE a3.bank_accounts_id = ba.id AND a3.organization_id = {0} AND a3.description LIKE 'Statement%' AND a3.record_date >= {1} AND a3.record_date <= {2}), 0) AS PeriodStatementTotal
FROM bank_accounts ba
JOIN banks b ON ba.banks_id = b.id
WHERE ba.organization_id = {0} AND ba.enabled = 1
ORDER BY b.name, ba.name";

                // The placeholders are {0} the organization, {1} StartDate, {2} the day after
                // EndDate and {3} January 1 of EndDate's year, all as yyyy-MM-dd text. With
                // StartDate on the 1st and EndDate on the 31st, the period runs through the 1st of
                // the next month inclusive, and YTD interest uses the same upper bound.
                var bankInterestData = await db.Database.SqlQueryRaw<BankInterestRow>(bankInterestSql,
                    bankInterestOrgId, StartDate.ToString("yyyy-MM-dd"), EndDate.AddDays(1).ToString("yyyy-MM-dd"), new DateTime(EndDate.Year, 1, 1).ToString("yyyy-MM-dd")).ToListAsync();

                BankInterestRows.Clear();
                foreach (var row in bankInterestData) BankInterestRows.Add(row);

                TotalPeriodInterest = bankInterestData.Sum(r => r.PeriodInterest);
                TotalYtdInterest = bankInterestData.Sum(r => r.YtdInterest);
                TotalPeriodStatement = bankInterestData.Sum(r => r.PeriodStatementTotal);
            }
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"LoadBankInterestSafeAsync error: {ex.Message}"); }
        finally { IsBankInterestLoading = false; }
    }

    /// <summary>
    /// Builds the giving summary PDF of non-retired donors, with each donor's income total and
    /// latest income date in the inclusive range, largest total first.
    /// </summary>
    public async Task DownloadGivingSummaryPdfAsync(DateTime startDate, DateTime endDate)
    {
        var orgId = Preferences.Default.Get("SelectedOrganizationId", "");
        if (string.IsNullOrEmpty(orgId)) return;

        // Deferred and never run alone; it is composed into the donor projection below as
        // per-donor subqueries.
        var incomeQuery = AppDbContext.Instance.Incomes
            .Where(i => i.OrganizationId == orgId && !i.IsRetired && i.RecordDate >= startDate && i.RecordDate <= endDate);

        // LastTransaction orders a donor's matching incomes by date ascending and takes the last
        // one, which is the latest date.
        var data = await AppDbContext.Instance.Donors
            .Where(d => d.OrganizationId == orgId && !d.IsRetired)
            .AsNoTracking()
            .Select(d => new GivingSummaryReportRow
            {
                Name = d.Name,
                City = d.City.Municipality,
                Amount = incomeQuery.Where(i => i.Source.Person.Id == d.Id).Select(i => i.Amount).Sum(),
                LastTransaction = incomeQuery.Where(i => i.Source.Person.Id == d.Id).OrderBy(i => i.RecordDate).Select(i => i.RecordDate).LastOrDefault()
            })
            .OrderByDescending(x => x.Amount)
            .ToListAsync();

        var generator = new GivingSummaryReportGenerator();
        await PdfExportService.Instance.GeneratePdfAsync($"Giving Summary {startDate:MM-dd-yyyy} to {endDate:MM-dd-yyyy}", ct => generator.GeneratePdfAsync(startDate, endDate, data, ct));
    }

    /// <summary>
    /// Writes one tax certificate PDF per selected non-retired donor. A null list means all such
    /// donors, while an empty list matches none and produces no files.
    /// </summary>
    public async Task DownloadTaxCertificatePdfAsync(int year, List<string>? selectedMemberIds = null)
    {
        var orgId = Preferences.Default.Get("SelectedOrganizationId", "");
        if (string.IsNullOrEmpty(orgId)) return;

        var orgName = Preferences.Default.Get("OrganizationName", "Unknown Organization");
        var streetName = Preferences.Default.Get("OrganizationStreetName", "");
        var stateName = Preferences.Default.Get("OrganizationStateName", "");
        var cityName = Preferences.Default.Get("OrganizationCityName", "");
        var languageName = Preferences.Default.Get("OrganizationLanguageName", "");

        var query = AppDbContext.Instance.Donors
            .Where(d => d.OrganizationId == orgId && !d.IsRetired)
            .AsNoTracking();

        if (selectedMemberIds != null)
        {
            var distinctIds = selectedMemberIds.Distinct();
            query = query.Where(d => distinctIds.Contains(d.Id));
        }

        var donors = await query.ToListAsync();

        foreach (var donor in donors)
        {
            // This is a deferred query handed to the generator, which runs it. Each row's Address
            // is the donor's city and state; a donor with no address gets an empty one.
            var donorAddress = donor.City == null ? "" : $"{donor.City.Municipality}, {donor.City.StateProvince?.Name}";
            var donationData = AppDbContext.Instance.Incomes
                .Where(i => i.OrganizationId == orgId && !i.IsRetired && i.RecordDate.Year == year && i.Source.Person.Id == donor.Id)
                .AsNoTracking()
                .Select(i => new TaxReportRow
                {
                    DonorName = donor.Name,
                    Address = donorAddress,
                    Amount = (decimal?)i.Amount,
                    IncomeType = (IncomeType?)i.IncomeType,
                    TransactionId = i.Id
                });

            // A PDF is requested for every donor in the list, whether or not the deferred query
            // finds any income for that donor in the year.
            var generator = new TaxReportGenerator();
            await PdfExportService.Instance.GeneratePdfAsync($"{donor.Name} {year} Tax Certificate", ct => generator.GeneratePdfAsync(orgName, streetName, cityName, stateName, languageName, year, donationData, ct));
        }
    }

    /// <summary>
    /// Shows a toast naming the sources of the organization's income for a year and donor type.
    /// With no selected organization, or a donor type outside DonationStatementDonorTypes, it
    /// returns without a toast.
    /// </summary>
    public async Task PreviewDonationStatementAsync(int year, string donorType)
    {
        var orgId = Preferences.Default.Get("SelectedOrganizationId", "");
        if (string.IsNullOrEmpty(orgId) || !DonationStatementDonorTypes.Contains(donorType)) return;
        await using var db = AppDbContext.Instance.GetDbContext();
        // One name is read per matching income, so a source with several incomes appears, and is
        // counted, once per income.
        var donorNames = await db.Incomes.Where(i => i.OrganizationId == orgId && !i.IsRetired && i.RecordDate.Year == year && i.Source.DonorType == donorType).Select(i => i.Source.Name).ToListAsync();
        // The noun follows the donor type: Member gives person and any other allowed type gives
        // organization, with s added unless exactly one name was found. Names are listed one per
        // line, indented two spaces.
        await Toast.Make(donorNames.Count == 0 ? "No donations or notable transactions." : $"You had donations and/or notable transactions this year with {donorNames.Count} {(donorType == "Member" ? "person" : "organization")}{(donorNames.Count == 1 ? "" : "s")}:\r\n{string.Join("\r\n", donorNames.Select(n => $"  {n}"))}").Show();
    }

    /// <summary>
    /// Writes one donation statement PDF per distinct income source of the chosen donor type with
    /// income in the context year, or only for the selected member when one is set.
    /// </summary>
    [RelayCommand]
    private async Task DownloadDonationStatementAsync()
    {
        // Takes Year and OrganizationId from DonationStatementContext; a null context or an empty
        // organization id ends the command.
        if (DonationStatementContext is not { Year: var year, OrganizationId: var orgId } || string.IsNullOrEmpty(orgId)) return;
        var donorType = DonationStatementDonorType ?? "Member";
        if (!DonationStatementDonorTypes.Contains(donorType)) return;
        await using var db = AppDbContext.Instance.GetDbContext();

        // When accountant names are already cached in Preferences, the database lookup is skipped
        // and organizationName also comes from Preferences.
        var accountantNames = Preferences.Default.Get("AccountantNames", "");
        var organizationName = Preferences.Default.Get("OrganizationName", "Unknown Organization");

        if (string.IsNullOrEmpty(accountantNames))
        {
            // Fetch org data
            var organization = await db.Organizations
                .Where(o => o.Id == orgId)
                .Select(o => new { o.Name, o.StreetName, o.AccountantNames })
                .FirstOrDefaultAsync();

            organizationName = organization?.Name ?? "Unknown Organization";
            accountantNames = organization?.AccountantNames ?? "";

            if (string.IsNullOrWhiteSpace(accountantNames))
            {
                await Toast.Make("Please enter the accountant names in Organization Settings before generating donation statements.").Show();
                return;
            }

            // Non-blank names are cached, so later runs skip the lookup.
            Preferences.Default.Set("AccountantNames", accountantNames);
        }

        var donorQuery = db.Incomes
            .Where(i => i.OrganizationId == orgId && !i.IsRetired && i.RecordDate.Year == year && i.Source.DonorType == donorType)
            .AsNoTracking()
            .Select(i => i.Source);

        var donorId = DonationStatementSelectedMemberId;
        if (!string.IsNullOrWhiteSpace(donorId))
        {
            donorQuery = donorQuery.Where(d => d.Id == donorId);
        }

        // Distinct leaves each income source once, even when it has several incomes in the year.
        var donors = await donorQuery.Distinct().ToListAsync();

        foreach (var donor in donors)
        {
            // A donor needs a City whose StateProvince is a State; otherwise a toast names the
            // donor, no PDF is written for that donor, and the loop continues.
            if (donor.City == null)
                await Toast.Make($"Donor {donor.Name} has no address, so skipping this donor.").Show();
            else if (donor.City.StateProvince is not State state)
                await Toast.Make($"Donor {donor.Name} has an address with no state or province, so skipping this donor.").Show();
            else
            {
                var donationData = DataRefreshService.Instance.IncomeDetailsQuery
                    .Where(i => i.OrganizationId == orgId && !i.IsRetired && i.RecordDate.Year == year && i.Source.Person.Id == donor.Id);

                var generator = new DonationStatementGenerator();
                await PdfExportService.Instance.GeneratePdfAsync($"{donor.Name} {year} Donation Statement", ct => generator.GeneratePdfAsync(organizationName, donor, state, year, DonationStatementSelectedLanguageCode, donationData, accountantNames, donorIncludesBenevolent: !DonationStatementNoBenevolentFund, ct));
            }
        }
    }

    public void Receive(SelectedOrganizationChangedMessage message)
    {
        // This runs without being awaited. A change that arrives during a load is queued and
        // reloaded once that load ends.
        if (IsLoading)
        {
            _reloadPending = true;
            return;
        }
        _ = LoadReportsAsync();
    }

    /// <summary>
    /// Ordinal, case-insensitive substring test: a month key of 11 matches the search 1, while 12
    /// does not match 3.
    /// </summary>
    private static bool FilterMatches(string field, string search) => field.Contains(search, StringComparison.OrdinalIgnoreCase);
}

