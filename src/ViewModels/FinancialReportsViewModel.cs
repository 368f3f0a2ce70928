/*
 * View-model state and commands for the donation-statements part of the financial reports page: it
 * loads donor choices and a year list, builds a statement report through
 * IDonationStatementService, shows a capped preview, and exports Word, PDF or Excel files. Loading
 * fetches member options before the report, because that step can replace the selected member that
 * the report then uses. Property changes made during setup and reloads run with
 * _suppressAutomaticReload held true. Export snapshots its inputs and rechecks them, along with
 * _isPageActive and _organizationChangePending, after each await, so results for a stale selection
 * are dropped.
 */
using CharitySync.Data.Entities;
using CharitySync.Data;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.Views.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace CharitySync.ViewModels;

public partial class FinancialReportsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    // State for the Donation statements tab.
    // The selected year defaults to the current calendar year.
    [ObservableProperty] private ObservableCollection<int> donationStatementYears = [];

    // Lists the current donor records that can be selected for a member statement.
    [ObservableProperty] private ObservableCollection<DonationStatementMemberOption> donationStatementMembers = [];

    // Links the selected member option from the statement controls.
    [ObservableProperty] private DonationStatementMemberOption? selectedStatementMember;

    // Builds the preview list for the loaded statement context.
    [ObservableProperty] private ObservableCollection<DonationStatementPreviewRow> donationStatementPreviews = [];

    // Shows the selected statement totals beside the preview controls.
    [ObservableProperty] private string donationStatementSummary = string.Empty;

    // Reports statement warnings, unassigned entries, and preview limits.
    [ObservableProperty] private string donationStatementNotice = string.Empty;

    /// <summary>
    /// CanExecute gate for the export command; it is true only while the donation statements tab is
    /// active.
    /// </summary>
    public bool IsDonationStatementReport => ActiveTab == FinancialReportTab.DonationStatements;

    /// <summary>
    /// The toolkit generates an ExportWordCommand from this method; it runs the shared export path
    /// with the "Word" format.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsDonationStatementReport))]
    private Task ExportWordAsync()
        => ExportDonationStatementsAsync("Word");

    /// <summary>
    /// Runs the whole export: guard, snapshot inputs, build the report, confirm the selection is
    /// unchanged, publish the preview, write the file, then offer to open it. The format string
    /// picks the writer and the completion wording.
    /// </summary>
    private async Task ExportDonationStatementsAsync(string format)
    {
        // Prevents a second export, or any overlapping busy operation, from starting while one is
        // running.
        if (_exportingDonationStatements || OperationStatus.IsBusy)
            return;

        if (!_isPageActive || _organizationChangePending || string.IsNullOrWhiteSpace(OrganizationId))
        {
            OperationStatus.ShowWarning("Choose an organization and load its donation statements before exporting.");
            return;
        }

        // These snapshots are compared against live values after the awaits; any difference means
        // the user changed the selection mid-build.
        var organizationId = OrganizationId;
        var year = DonationStatementYear;
        var household = GroupStatementsByHousehold;
        var memberId = SelectedStatementMember?.MemberId;
        var acknowledgmentText = DonationAcknowledgmentText;

        // The flag is cleared in finally, so a thrown build or export can't leave exports blocked.
        _exportingDonationStatements = true;
        OperationStatus.Begin($"Creating {format} donation statements…");
        try
        {
            var report = await _donationStatements.BuildAsync(
                organizationId,
                year,
                household,
                memberId,
                acknowledgmentText);

            // A stale report is discarded without a message; the finally block then clears the
            // busy status only if the page still shows the same organization.
            if (organizationId != OrganizationId
                || year != DonationStatementYear
                || household != GroupStatementsByHousehold
                || memberId != SelectedStatementMember?.MemberId
                || !_isPageActive
                || _organizationChangePending)
            {
                return;
            }

            if (report.Recipients.Count == 0)
            {
                // An empty result produces no file and no dialog.
                OperationStatus.ShowEmpty("No identified donors have contribution records for this selection.");
                return;
            }

            // Publishing here makes the on-screen preview match the exported file.
            PublishDonationStatements(report);
            // For example, year 2024 grouped by household gives
            // "CharitySync-donation-statements-2024-households"; the base name carries no
            // extension here.
            var fileName = $"CharitySync-donation-statements-{year}-{(household ? "households" : "members")}";
            // Any format other than "Word" or "PDF" falls through to the Excel writer.
            var path = format switch
            {
                "Word" => await _donationStatementExports.ExportWordAsync(report, fileName),
                "PDF" => await _donationStatementExports.ExportPdfAsync(report, fileName),
                _ => await _donationStatementExports.ExportExcelAsync(report, fileName)
            };
            // The file already exists at this point; only the completion messages are skipped if
            // the context changed.
            if (organizationId != OrganizationId || !_isPageActive || _organizationChangePending)
                return;

            // For example, 3 Word recipients gives "3 Word statement(s) created. Each recipient
            // starts on a separate page."
            var completionMessage =
                $"{report.Recipients.Count:N0} {format} statement(s) created. " +
                (format == "Excel"
                    ? "Each recipient has a separate printable worksheet."
                    : "Each recipient starts on a separate page.");
            OperationStatus.Complete(completionMessage);
            var page = AppPage.Current;
            // The alert returns true only when "Open" is chosen; the launcher then hands the saved
            // path to the system's default app.
            if (page is not null
                && await page.DisplayAlertAsync(
                    "Statements created",
                    completionMessage + "\n\nSaved to:\n" + path,
                    "Open",
                    "OK"))
            {
                await Launcher.Default.OpenAsync(new OpenFileRequest(
                    "Open " + format + " statements",
                    new ReadOnlyFile(path)));
            }
        }
        catch (Exception ex)
        {
            // Failures are reported only if the page still shows the same organization, using the
            // action text plus a user-facing fallback message.
            if (organizationId == OrganizationId && _isPageActive && !_organizationChangePending)
                OperationStatus.Fail(ReportError(ex, $"exporting {format} donation statements", "The statements could not be created. Check the year and donor selection, then try again."));
        }
        finally
        {
            _exportingDonationStatements = false;
            // This covers return paths that left the status busy without a final message; it
            // completes with an empty message.
            if (OperationStatus.IsBusy
                && organizationId == OrganizationId
                && _isPageActive
                && !_organizationChangePending)
            {
                OperationStatus.Complete(string.Empty);
            }
        }
    }

    private void InitializeDonationStatements(IServiceProvider? services)
    {
        // Services resolve from the provider when one is given; otherwise concrete instances are
        // built, the statement service using the context's factory.
        _donationStatements = services?.GetService(typeof(IDonationStatementService))
            as IDonationStatementService
            ?? new DonationStatementService(_context.GetFactory());
        _donationStatementExports = services?.GetService(typeof(IDonationStatementExportService))
            as IDonationStatementExportService
            ?? new DonationStatementExportService();
        // Seeds the year picker with the current year so it has a valid value before any database
        // load.
        DonationStatementYears.Add(DateTime.Today.Year);
        DonationStatementYear = DateTime.Today.Year;
    }

    /// <summary>
    /// Clearing the cache key forces the next load to requery member options. The suppress flag
    /// stays true while the properties are cleared and is released in finally, even if a setter
    /// throws.
    /// </summary>
    private void ResetDonationStatements()
    {
        _statementOptionsOrganizationId = null;
        _donationStatementReport = null;
        _suppressAutomaticReload = true;
        try
        {
            DonationAcknowledgmentText = string.Empty;
            SelectedStatementMember = null;
            DonationStatementMembers.Clear();
            DonationStatementPreviews.Clear();
            DonationStatementSummary = string.Empty;
            DonationStatementNotice = string.Empty;
        }
        finally
        {
            _suppressAutomaticReload = false;
        }
    }

    private async Task LoadDonationStatementsAsync(CancellationToken cancellationToken)
    {
        // Members load first because that step may reset SelectedStatementMember, which the report
        // build below reads.
        await LoadDonationStatementMembersAsync(cancellationToken);
        var report = await _donationStatements.BuildAsync(
            OrganizationId,
            DonationStatementYear,
            GroupStatementsByHousehold,
            SelectedStatementMember?.MemberId,
            DonationAcknowledgmentText,
            cancellationToken);

        PublishDonationStatements(report);
    }

    private async Task LoadDonationStatementMembersAsync(CancellationToken cancellationToken)
    {
        var organizationId = OrganizationId;
        var year = DonationStatementYear;
        // The range check runs before the cache check, so an invalid year throws even for a cached
        // organization.
        if (year is < 1900 or > 9998)
        {
            throw new InvalidOperationException("Choose a year between 1900 and 9998.");
        }

        // Options are cached per organization and year; a repeat call for the same pair skips all
        // queries.
        if (_statementOptionsOrganizationId == organizationId && _statementOptionsYear == year)
        {
            return;
        }

        // A fresh session per load, disposed asynchronously when the method exits.
        await using var dbContext = await _sessions.OpenAsync(cancellationToken);
        // Half-open interval: year 2024 covers 2024-01-01 up to, but excluding, 2025-01-01.
        var yearStart = new DateTime(year, 1, 1);
        var yearEnd = yearStart.AddYears(1);
        // Eligible ids are approved, non-deleted memberships plus donors with non-deleted gifts in
        // the year. Union removes duplicates, and the query is composed here and runs as a
        // subquery inside the Contains below.
        var eligibleMemberIds = dbContext.OrganizationMemberships
            .AsNoTracking()
            .Where(row => row.OrganizationId == organizationId
                && !row.IsDeleted
                && row.Status == OrganizationMembershipStatus.Approved)
            .Select(row => row.MemberId)
            .Union(dbContext.Incomes
                .AsNoTracking()
                .Where(row => row.OrganizationId == organizationId
                    && !row.IsDeleted
                    && row.DonorId != null
                    && row.DonationDate >= yearStart
                    && row.DonationDate < yearEnd)
                .Select(row => row.DonorId!));
        // IgnoreQueryFilters keeps members whom the model's global filters would hide, as long as
        // their id is eligible.
        var members = await dbContext.Members
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(row => eligibleMemberIds.Contains(row.MemberId))
            .Select(row => new
            {
                row.MemberId,
                row.FirstName,
                row.LastName
            })
            .ToListAsync(cancellationToken);
        // Years come from every non-deleted income of the organization, not just the selected
        // year.
        var donationYears = await dbContext.Incomes
            .AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && !row.IsDeleted)
            .Select(row => row.DonationDate.Year)
            .Distinct()
            .ToListAsync(cancellationToken);
        // Checked before any bound state changes, so a cancelled load leaves the existing options
        // in place.
        cancellationToken.ThrowIfCancellationRequested();
        var selectedId = SelectedStatementMember?.MemberId;
        _suppressAutomaticReload = true;
        try
        {
            // Trim removes the stray space when a first or last name is empty; sorting ignores
            // case under the current culture.
            var options = members
                .Select(row => new DonationStatementMemberOption(row.MemberId, $"{row.FirstName} {row.LastName}".Trim()))
                .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // The null-id entry at index 0 stands for all donors.
            options.Insert(0, new DonationStatementMemberOption(null, "All donors with recorded giving"));
            DonationStatementMembers = new(options);
            // Restores the previous member by id when it is still listed, otherwise falls back to
            // the all-donors entry.
            SelectedStatementMember = options.FirstOrDefault(row => row.MemberId == selectedId) ?? options[0];
            // For example, donation years {2022, 2023}, today in 2025 and selected 2024 give 2025,
            // 2024, 2023, 2022.
            DonationStatementYears = new(donationYears
                .Append(DateTime.Today.Year)
                .Append(year)
                .Where(value => value is >= 1900 and <= 9998)
                .Distinct()
                .OrderDescending());
        }
        finally
        {
            _suppressAutomaticReload = false;
        }

        // The cache key is recorded only after success, so a thrown load retries on the next call.
        _statementOptionsOrganizationId = organizationId;
        _statementOptionsYear = year;
    }

    private void PublishDonationStatements(DonationStatementReport report)
    {
        // The report is kept in _donationStatementReport; ResetDonationStatements clears it.
        _donationStatementReport = report;
        // The total covers every recipient, not only the 100 shown in the preview.
        var total = report.Recipients.Sum(row => row.NetRecordedMonetaryTotal);
        DonationStatementSummary =
            $"{report.Recipients.Count:N0} statement(s) · {total:C} recorded monetary contributions";
        // Preview rows hold preformatted strings; each recipient's warnings are joined with spaces
        // into one notice cell.
        DonationStatementPreviews = new ObservableCollection<DonationStatementPreviewRow>(
            report.Recipients.Take(100)
                .Select(row => new DonationStatementPreviewRow(
                    row.Name,
                    row.Members,
                    row.NetRecordedMonetaryTotal.ToString("C"),
                    $"{row.Lines.Count:N0} entry/entries",
                    string.Join(" ", row.Warnings))));
        // ToList copies the warnings, so notices added below stay out of report.Warnings.
        var notices = report.Warnings.ToList();
        if (report.UnassignedDonationCount > 0)
            notices.Add($"{report.UnassignedDonationCount:N0} unassigned donation entry/entries totaling {report.UnassignedDonationTotal:C} need donor review before individual statements can include them.");
        // For example, 150 recipients shows 100 preview rows plus this notice.
        if (report.Recipients.Count > 100)
            notices.Add("The preview shows the first 100 recipients. The export includes every selected recipient.");
        DonationStatementNotice = string.Join(Environment.NewLine, notices);
    }
    /// <summary>
    /// Null until an organization is detected; OrganizationId then reports an empty string, which
    /// the export guard rejects.
    /// </summary>
    private string? _currentOrgId;
    public string OrganizationId => _currentOrgId ?? string.Empty;
    private readonly DatabaseContext _context;
    private readonly IApplicationDataSessionFactory _sessions;
    private readonly IHouseholdDonationReportService _householdDonationReports;
    private readonly IOperationErrorReporter? _errorReporter;
    private bool _isPageActive = true;
    private bool _exportingDonationStatements;
    private IFinancialReportExportService _financialReportExports;
    private IDonationStatementService _donationStatements = null!;
    private IDonationStatementExportService _donationStatementExports = null!;

    public FinancialReportsViewModel(
        DatabaseContext context,
        IApplicationDataSessionFactory sessions,
        IHouseholdDonationReportService householdDonationReports,
        IServiceProvider? services = null,
        IOperationErrorReporter? errorReporter = null)
    {
        // Suppression covers all the default assignments below and is released on the
        // constructor's last line.
        _suppressAutomaticReload = true;
        _context = context;
        _sessions = sessions;
        _householdDonationReports = householdDonationReports;
        _errorReporter = errorReporter;
        // Resolved the same way as the statement services: from the provider if present, else a
        // new concrete instance.
        _financialReportExports = services?.GetService(typeof(IFinancialReportExportService))
            as IFinancialReportExportService
            ?? new FinancialReportExportService();
        InitializeDonationStatements(services);

        // Defaults to the previous full month; for 2025-03-15 that is 2025-02-01 through
        // 2025-02-28.
        var today = DateTime.Today;
        var currentMonthStart = new DateTime(today.Year, today.Month, 1);
        _startDate = currentMonthStart.AddMonths(-1);
        _endDate = currentMonthStart.AddDays(-1);
        IncomeReportStartDate = _startDate;
        IncomeReportEndDate = _endDate;

        var defaultBudgetPeriod = GetDefaultBudgetPeriod(today);
        BudgetStartDate = defaultBudgetPeriod.Start;
        BudgetEndDate = defaultBudgetPeriod.End;
        // Year follows the previous month, so in January it is the prior year.
        Year = _startDate.Year;
        SelectedYear = Year;
        // A weak registration, so the messenger itself does not keep this view model alive.
        WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this);
        TryDetectInitialOrg();
        ReportMonthOptions = new ObservableCollection<int>(Enumerable.Range(1, 12));
        // Month names come from the current culture.
        TreasurerMonthOptions = new ObservableCollection<TreasurerMonthOption>(Enumerable.Range(1, 12)
            .Select(month => new TreasurerMonthOption(month, CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month))));
        SelectedReportMonth = _startDate.Month;
        // First cannot throw, because the options cover every month from 1 to 12.
        SelectedTreasurerMonth = TreasurerMonthOptions.First(option => option.Month == SelectedReportMonth);
        EnsureYearOption(SelectedYear);
        _suppressAutomaticReload = false;
    }

    public OperationStatus OperationStatus { get; } = new();

    public FinancialReportTab ActiveTab { get; private set; }

    public string ReportBasisDescription => GetReportBasisDescription(ActiveTab);

    /// <summary>
    /// Income, member donation and statement tabs use donation date, the register uses bank-account
    /// dates, and every other tab uses the mixed transaction-date text.
    /// </summary>
    internal static string GetReportBasisDescription(FinancialReportTab tab)
        => tab is FinancialReportTab.Income or FinancialReportTab.MemberDonations or FinancialReportTab.DonationStatements
            ? "Basis: donation date. This is management reporting, not a cash-deposit or accrual-basis financial statement."
            : tab == FinancialReportTab.Register
                ? "Basis: cash-account activity. Deposits and payments are shown by their recorded bank-account dates."
                : "Basis: transaction-date management reporting. Income uses donation date, expenses use transaction date, and adjustments use effective date; this is not a cash or accrual-basis financial statement.";

    /// <summary>
    /// Reads the shell's selected organization at construction. Errors become a warning instead of
    /// escaping the constructor.
    /// </summary>
    private void TryDetectInitialOrg()
    {
        try
        {
            if (AppPage.Current is AppShell shell && shell.SelectedOrganization is not null)
            {
                _currentOrgId = shell.SelectedOrganization.OrganizationId;
            }
        }
        catch (Exception ex)
        {
            OperationStatus.ShowWarning(ReportError(ex, "detecting the selected organization", "The selected organization could not be detected."));
        }
    }

    [ObservableProperty] private ObservableCollection<int> reportMonthOptions = [];
    [ObservableProperty] private int selectedReportMonth;

    /// <summary>
    /// For example, Year 2025 and month 2 gives "February 2025", formatted in the current culture.
    /// </summary>
    public string ReportPeriodDisplay => new DateTime(Year, SelectedReportMonth, 1).ToString("MMMM yyyy");
    [ObservableProperty] private ObservableCollection<WeeklyDonationRow> weeklyDonations = [];
    /// <summary>
    /// A single instance that is never replaced; only its contents change.
    /// </summary>
    private readonly ObservableCollection<BankInterestRow> _bankInterestRows = [];
    public ObservableCollection<BankInterestRow> BankInterestRows => _bankInterestRows;
    [ObservableProperty] private int year;
    [ObservableProperty] private ObservableCollection<int> yearOptions = [];
    [ObservableProperty] private int selectedYear;
    [ObservableProperty] private ObservableCollection<BudgetReportRow> rows = [];
    [ObservableProperty] private DateTime budgetStartDate;
    [ObservableProperty] private DateTime budgetEndDate;

    /// <summary>
    /// For example, any day in 2025 gives 2025-01-01 through 2025-12-31.
    /// </summary>
    internal static (DateTime Start, DateTime End) GetDefaultBudgetPeriod(DateTime today)
        => (new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31));
}

/// <summary>
/// MemberId is passed null for the all-donors entry.
/// </summary>
public sealed record DonationStatementMemberOption(string MemberId, string Name);

/// <summary>
/// All values are display strings already formatted for currency and counts.
/// </summary>
public sealed record DonationStatementPreviewRow(string Name, string Members, string Total, string Entries, string Notice);
