using CharitySync.Services;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CharitySync.Messages;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
#if ANDROID
using Android.Content;
using AndroidXFileProvider = AndroidX.Core.Content.FileProvider;
#endif

namespace CharitySync.ViewModels;

public partial class FinancialReportsViewModel : ObservableObject,
    IRecipient<SelectedOrganizationChangedMessage>
{
    #region Fields

    private BudgetReportRow _summaryRow;
    private decimal _totalPeriodInterest;
    private decimal _totalYtdInterest;
    private DateTime _startDate;
    private DateTime _endDate;

    #endregion

    #region Public Properties — Budget Summary

    public BudgetReportRow SummaryRow
    {
        get => _summaryRow;
        set
        {
            if (ReferenceEquals(_summaryRow, value))
                return;
            _summaryRow = value;
            OnPropertyChanged();
        }
    }

    [ObservableProperty]
    public partial decimal GrandMonthlyBudget { get; set; }

    [ObservableProperty]
    public partial decimal GrandYtdExpenses { get; set; }

    [ObservableProperty]
    public partial decimal GrandAnnualBudget { get; set; }

    [ObservableProperty]
    public partial decimal GrandBudgetVariance { get; set; }

    #endregion

    #region Public Properties — Interest

    public decimal TotalPeriodInterest
    {
        get => _totalPeriodInterest;
        private set
        {
            if (_totalPeriodInterest == value)
                return;
            _totalPeriodInterest = value;
            OnPropertyChanged();
        }
    }

    public decimal TotalYtdInterest
    {
        get => _totalYtdInterest;
        private set
        {
            if (_totalYtdInterest == value)
                return;
            _totalYtdInterest = value;
            OnPropertyChanged();
        }
    }

    #endregion

    #region Public Properties — Date Range

    public DateTime StartDate
    {
        get => _startDate;
        set
        {
            if (_startDate == value)
                return;
            _startDate = value;
            OnPropertyChanged();
            ScheduleReload(350);
        }
    }

    public DateTime EndDate
    {
        get => _endDate;
        set
        {
            if (_endDate == value)
                return;
            _endDate = value;
            OnPropertyChanged();
            ScheduleReload(350);
        }
    }

    #endregion

    #region Observable Properties — Revenue

    [ObservableProperty]
    public partial ObservableCollection<RevenueSummaryRow> RevenueSummary
    {
        get;
        set;
    }

    #endregion

    #region Observable Properties — Expenses

    [ObservableProperty]
    public partial ObservableCollection<ExpenseSummaryRow2> ExpenseSummary
    {
        get;
        set;
    }

    #endregion

    #region Observable Properties — Fund Totals

    [ObservableProperty]
    public partial ObservableCollection<FundTotalRow> FundTotals { get; set; }

    #endregion

    #region Observable Properties — Totals

    [ObservableProperty]
    public partial decimal TotalRevenuePeriod { get; set; }

    [ObservableProperty]
    public partial decimal TotalRevenueYtd { get; set; }

    [ObservableProperty]
    public partial decimal TotalExpensesPeriod { get; set; }
    [ObservableProperty]
    public partial decimal TotalExpensesYtd { get; set; }
    #endregion

    #region Observable Properties — Treasurer Report
    [ObservableProperty]
    public partial int UncodedExpenseCount { get; set; }

    [ObservableProperty]
    public partial decimal UncodedExpenseAmount { get; set; }

    [ObservableProperty]
    public partial int UncodedExpenseYtdCount { get; set; }

    [ObservableProperty]
    public partial decimal UncodedExpenseYtdAmount { get; set; }

    [ObservableProperty]
    public partial bool HasUncodedExpenses { get; set; }
    #endregion

    #region Observable Properties — Net Income

    /// <summary>
    /// Net income for the selected date range.
    /// </summary>
    [ObservableProperty]
    public partial decimal NetIncomePeriod { get; set; }

    #endregion

    #region Observable Properties — Donations

    /// <summary>
    /// When true the donation breakdown table is split by member household name.
    /// When false it shows a single collated row per member.
    /// </summary>
    [ObservableProperty]
    public partial bool GroupDonationsByHousehold { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<ContributorDonationSummary> MemberDonationSummaries { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<ContributorDonationBreakdown> MemberDonationBreakdowns { get; set; } = [];

    [ObservableProperty]
    public partial decimal MemberDonationGrandTotal { get; set; }

    #endregion

    #region Observable Properties — Treasurer Report Month Picker
    [ObservableProperty]
    public partial ObservableCollection<TreasurerMonthOption> TreasurerMonthOptions { get; set; }

    [ObservableProperty]
    public partial TreasurerMonthOption SelectedTreasurerMonth { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<TreasurerReceiptRow> TreasurerReceiptRows { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<BankInterestRow> TreasurerInterestRows { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<TreasurerSpecialFundRow> TreasurerSpecialFundRows { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<TreasurerBudgetComparisonRow> TreasurerBudgetComparisonRows { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<TreasurerBalanceSummaryRow> TreasurerBalanceSummaryRows { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<TreasurerBankBalanceRow> TreasurerBankBalanceRows { get; set; } = [];

    [ObservableProperty]
    public partial decimal TreasurerCurrentExpenses { get; set; }

    #endregion
}
