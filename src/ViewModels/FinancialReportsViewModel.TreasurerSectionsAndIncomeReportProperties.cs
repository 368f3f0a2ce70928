/*
 * Holds the bindable state for two report views: a monthly treasurer's report and an income report
 * over a date range. The treasurer's titles and dates are computed from SelectedYear and
 * SelectedReportMonth. The income report's summary, rotated and donation-detail views are chosen
 * by two flags. Most members are source-generated observable properties, and read-only properties
 * compute display text and view flags from them. CurrentIncomeReportSource hands back the cached
 * income source only while its organization, dates and breakdown still match the current
 * selections. Weekly totals, bank accounts and check register rows are also kept here.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CharitySync.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;

namespace CharitySync.ViewModels;

public partial class FinancialReportsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    [ObservableProperty]
    public partial decimal TreasurerCurrentReceipts { get; set; }

    [ObservableProperty]
    public partial decimal TreasurerCurrentDifference { get; set; }

    [ObservableProperty]
    public partial decimal TreasurerCurrentReimbursements { get; set; }

    [ObservableProperty]
    public partial string TreasurerDataNote { get; set; } = string.Empty;

    /// <summary>
    /// Built from the first day of the selected month, so year 2024 with month 3 formats as "March
    /// 2024".
    /// </summary>
    public string TreasurerReportTitle =>
        $"Treasurer's Report - {new DateTime(SelectedYear, SelectedReportMonth, 1):MMMM yyyy}";

    /// <summary>
    /// Adding one month to the first day and then subtracting one day gives the last day of the
    /// selected month, so February ends on the 28th or 29th as the year requires.
    /// </summary>
    public string TreasurerPeriodEndDisplay =>
        new DateTime(SelectedYear, SelectedReportMonth, 1)
            .AddMonths(1)
            .AddDays(-1)
            .ToString("MMMM d, yyyy");

    /// <summary>
    /// The day before the month starts is the last day of the previous month; for January this
    /// falls in December of the prior year.
    /// </summary>
    public string TreasurerBeginningDateDisplay =>
        new DateTime(SelectedYear, SelectedReportMonth, 1)
            .AddDays(-1)
            .ToString("M/d/yyyy");

    /// <summary>
    /// Get-only, so this one collection instance lasts as long as the view model; the two commands
    /// below set IsExpanded on every section it holds at call time.
    /// </summary>
    public ObservableCollection<TreasurerReportSection> TreasurerSections { get; } = [];

    /// <summary>
    /// Changing this also raises a change notification for TreasurerExportLayoutDescription, so the
    /// layout text follows the toggle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TreasurerExportLayoutDescription))]
    public partial bool SplitTreasurerExportSections { get; set; }

    public string TreasurerExportLayoutDescription =>
        SplitTreasurerExportSections
            ? "PDF: each section starts on a new page. Excel: each section has its own worksheet."
            : "PDF: sections flow together, with extra pages only as needed. Excel: all sections on one worksheet.";

    [RelayCommand]
    private void ExpandTreasurerSections()
    {
        foreach (var section in TreasurerSections)
            section.IsExpanded = true;
    }

    [RelayCommand]
    private void CollapseTreasurerSections()
    {
        foreach (var section in TreasurerSections)
            section.IsExpanded = false;
    }

    public ObservableCollection<string> IncomeBreakdownOptions { get; } =
    [
        LedgerIncomeBreakdown.Category,
        LedgerIncomeBreakdown.Account
    ];

    /// <summary>
    /// The last two options are the ones IncomeDonationFilter maps to true or false; the two
    /// built-in categories fall through to null there.
    /// </summary>
    public ObservableCollection<string> IncomeCategoryOptions { get; } =
    [
        BuiltInCategories.Donation,
        BuiltInCategories.Tithe,
        DonationsIncomeCategory,
        OtherIncomeCategory
    ];

    [ObservableProperty]
    public partial string SelectedIncomeBreakdown { get; set; } = LedgerIncomeBreakdown.Category;

    [ObservableProperty]
    public partial string SelectedIncomeCategory { get; set; } = OtherIncomeCategory;

    /// <summary>
    /// The default range runs from January 1 of the current year through today.
    /// </summary>
    [ObservableProperty]
    public partial DateTime IncomeReportStartDate { get; set; } = new(DateTime.Today.Year, 1, 1);

    [ObservableProperty]
    public partial DateTime IncomeReportEndDate { get; set; } = DateTime.Today;

    [ObservableProperty]
    public partial bool ShowIncomeDonationDetails { get; set; }

    [ObservableProperty]
    public partial bool ShowIncomeRotatedSummary { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<IncomeReportSummaryRow> IncomeReportSummaryRows { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<IncomeReportDonationRow> IncomeReportDonationRows { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<IncomeReportRotatedColumn> IncomeReportRotatedColumns { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<IncomeReportRotatedRow> IncomeReportRotatedRows { get; set; } = [];

    [ObservableProperty]
    public partial IncomeReportRotatedRow? IncomeReportRotatedTotalRow { get; set; }

    [ObservableProperty]
    public partial string? IncomeReportAttendanceGroupName { get; set; }

    [ObservableProperty]
    public partial string? IncomeReportAttendanceNotice { get; set; }

    [ObservableProperty]
    public partial int IncomeReportAttendanceTotal { get; set; }

    [ObservableProperty]
    public partial bool HasIncomeReportOtherUnrestricted { get; set; }

    [ObservableProperty]
    public partial decimal IncomeReportTotal { get; set; }

    [ObservableProperty]
    public partial int IncomeReportEntryCount { get; set; }

    [ObservableProperty]
    public partial string? IncomeReportPeriodError { get; set; }

    /// <summary>
    /// Detail view wins over the rotated flag: the rotated summary shows only when details are off
    /// and ShowIncomeRotatedSummary is on.
    /// </summary>
    public bool IsIncomeSummaryView => !ShowIncomeDonationDetails;
    public bool IsIncomeDetailView => ShowIncomeDonationDetails;
    public bool IsIncomeStandardSummaryView => IsIncomeSummaryView && !ShowIncomeRotatedSummary;
    public bool IsIncomeRotatedSummaryView => IsIncomeSummaryView && ShowIncomeRotatedSummary;
    public bool HasIncomeReportPeriodError => !string.IsNullOrWhiteSpace(IncomeReportPeriodError);

    /// <summary>
    /// Guarded against zero entries, which yields 0 rather than a divide-by-zero error; a total of
    /// 300 over 4 entries gives 75.
    /// </summary>
    public decimal IncomeReportAverage =>
        IncomeReportEntryCount != 0
            ? IncomeReportTotal / IncomeReportEntryCount
            : 0;

    public string IncomeReportRangeDisplay =>
        $"{IncomeReportStartDate:MMM d, yyyy} – {IncomeReportEndDate:MMM d, yyyy}";

    public string IncomeReportSortDisplay =>
        IsIncomeRotatedSummaryView
            ? "Rotated view sorted oldest to newest; digital income is shown as a separate monthly row."
            : "Sorted newest to oldest";

    /// <summary>
    /// Compares only the Date part of the pickers, so time of day does not invalidate the source. A
    /// null cache gives null. SelectedIncomeCategory is not part of the match, so changing only the
    /// category keeps the cached source.
    /// </summary>
    private IncomeReportSource? CurrentIncomeReportSource =>
        _incomeReportSource is { } source
        && source.OrganizationId == _currentOrgId
        && source.Start == IncomeReportStartDate.Date
        && source.End == IncomeReportEndDate.Date
        && source.Breakdown == SelectedIncomeBreakdown
            ? source
            : null;

    /// <summary>
    /// Three-way filter: the donations category gives true, the other-income category gives false,
    /// and any other selection gives null.
    /// </summary>
    private bool? IncomeDonationFilter =>
        SelectedIncomeCategory switch
        {
            DonationsIncomeCategory => true,
            OtherIncomeCategory => false,
            _ => null
        };

    /// <summary>
    /// Hand-written with private setters; PropertyChanged is raised only when the new value differs
    /// from the stored one.
    /// </summary>
    public decimal WeeklyCurrentTotal { get => _weeklyCurrentTotal; private set { if (_weeklyCurrentTotal != value) { _weeklyCurrentTotal = value; OnPropertyChanged(nameof(WeeklyCurrentTotal)); } } }

    public decimal WeeklyBenevolentTotal { get => _weeklyBenevolentTotal; private set { if (_weeklyBenevolentTotal != value) { _weeklyBenevolentTotal = value; OnPropertyChanged(nameof(WeeklyBenevolentTotal)); } } }

    public decimal WeeklyDesignatedTotal { get => _weeklyDesignatedTotal; private set { if (_weeklyDesignatedTotal != value) { _weeklyDesignatedTotal = value; OnPropertyChanged(nameof(WeeklyDesignatedTotal)); } } }

    public decimal WeeklyGrandTotal { get => _weeklyGrandTotal; private set { if (_weeklyGrandTotal != value) { _weeklyGrandTotal = value; OnPropertyChanged(nameof(WeeklyGrandTotal)); } } }

    [ObservableProperty]
    public partial ObservableCollection<BankAccountEntity> BankAccounts { get; set; } = [];

    /// <summary>
    /// Nullable, so no account is selected until one is assigned.
    /// </summary>
    [ObservableProperty]
    public partial BankAccountEntity? SelectedBankAccount { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<CheckRegisterRow> CheckRegisterRows { get; set; } = [];
}
