/*
 * Lets the user pick one of seven financial reports and shows only that report's bordered section,
 * while telling the view model which tab is active. The constructor fills the picker, selects the
 * first entry and builds the report sections and list row templates. Appearing and disappearing
 * toggle a page-active flag and activate or deactivate the view model, and picker changes are
 * ignored while the flag is false. Each switch finds the section borders by name, hides all but
 * the chosen one, then awaits the view model's tab change.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    private bool _isPageActive;

    /// <summary>
    /// Entry order sets the picker order, so index 0 makes Income &amp; Expense the initial choice.
    /// </summary>
    private static readonly IReadOnlyList<ReportOption> ReportOptions =
    [
        new("Income & Expense", FinancialReportTab.Income),
        new("Budget", FinancialReportTab.Budget),
        new("Summary", FinancialReportTab.Summary),
        new("Treasurer Report", FinancialReportTab.Treasurer),
        new("Account Register", FinancialReportTab.Register),
        new("Member Donations", FinancialReportTab.MemberDonations),
        new("Donation Statements", FinancialReportTab.DonationStatements),
    ];

    public FinancialReportsView()
    {
        InitializeComponent();
        ReportPicker.ItemsSource = ReportOptions.ToList();
        ReportPicker.ItemDisplayBinding = new Binding(nameof(ReportOption.Name));
        // If this raises the selection handler, it returns early because _isPageActive is still
        // false at construction.
        ReportPicker.SelectedIndex = 0;
        ReportSectionsHost.Content = CreateReportSections();
        BudgetComparisonList.ItemTemplate = CreateBudgetComparisonRowTemplate();
        WeeklyDonationsList.ItemTemplate = CreateWeeklyDonationRowTemplate();
        BankInterestList.ItemTemplate = CreateBankInterestRowTemplate();
        MemberBreakdownList.ItemTemplate = CreateContributorBreakdownTemplate();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the controls and templates exist before the view
    /// model is bound.
    /// </summary>
    public FinancialReportsView(FinancialReportsViewModel vm) : this()
    {
        BindingContext = vm;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Set before awaiting activation, so picker changes made during activation are already
        // handled.
        _isPageActive = true;

        if (BindingContext is FinancialReportsViewModel vm)
        {
            await vm.ActivateAsync();
        }
    }

    protected override void OnDisappearing()
    {
        _isPageActive = false;

        if (BindingContext is FinancialReportsViewModel vm)
        {
            vm.Deactivate();
        }

        base.OnDisappearing();
    }

    private async void OnReportSelectionChanged(object sender, EventArgs e)
    {
        if (!_isPageActive)
        {
            return;
        }

        if (ReportPicker.SelectedItem is ReportOption option)
        {
            await ShowTabAsync(option.Tab);
        }
    }

    private async Task ShowTabAsync(FinancialReportTab tab)
    {
        // A name with no matching element gives null, and the loop skips it.
        var tabs = new Dictionary<FinancialReportTab, Border>
        {
            [FinancialReportTab.Income] = this.FindByName<Border>("IncomeBorder"),
            [FinancialReportTab.Budget] = this.FindByName<Border>("BudgetBorder"),
            [FinancialReportTab.Summary] = this.FindByName<Border>("SummaryBorder"),
            [FinancialReportTab.Treasurer] = this.FindByName<Border>("TreasurerBorder"),
            [FinancialReportTab.Register] = this.FindByName<Border>("RegisterBorder"),
            [FinancialReportTab.MemberDonations] = this.FindByName<Border>("MemberDonationsBorder"),
            [FinancialReportTab.DonationStatements] = this.FindByName<Border>("DonationStatementsBorder"),
        };

        foreach (var entry in tabs)
        {
            if (entry.Value != null)
            {
                // For example, choosing Budget leaves only BudgetBorder visible and hides the
                // other six.
                entry.Value.IsVisible = entry.Key == tab;
            }
        }

        // Visibility switches before the view model is told, so the section appears without
        // waiting on this call.
        if (BindingContext is FinancialReportsViewModel vm)
        {
            await vm.SelectTabAsync(tab);
        }
    }

    /// <summary>
    /// ItemDisplayBinding shows Name in the picker, and Tab picks the section.
    /// </summary>
    private sealed record ReportOption(string Name, FinancialReportTab Tab);
}
