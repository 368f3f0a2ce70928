/*
 * Financial reports page: the constructor builds the XAML-defined controls and binds them to the
 * injected view model, and a shared static list pairs display labels with report tabs.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    /// <summary>
    /// Seven label-to-tab pairs in display order, shared by every instance of the page.
    /// </summary>
    private static readonly IReadOnlyList<ReportOption> ReportOptions =
    [
        new("Income report", FinancialReportTab.Income),
        new("Budget expenses", FinancialReportTab.Budget),
        new("Financial summary", FinancialReportTab.Summary),
        new("Treasurer's report", FinancialReportTab.Treasurer),
        new("Check register", FinancialReportTab.Register),
        new("Member donations", FinancialReportTab.MemberDonations),
        new("Donation statements", FinancialReportTab.DonationStatements)
    ];

    public FinancialReportsView(FinancialReportsViewModel viewModel)
    {
        InitializeComponent();
        // Set after InitializeComponent so the XAML bindings resolve against the view model once
        // the controls exist.
        BindingContext = viewModel;
    }
}
