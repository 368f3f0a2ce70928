/*
 * Keeps the financial reports page's Treasurer's Report bar and check register running balances in
 * step with its view model. The constructor binds the view model, hides the navigation bars, and
 * subscribes to the view model, its check register collection and each row in it. An edit to a
 * row's date, description, deposit or withdrawal recomputes every running balance and refreshes
 * the bar. Depending on view model state, the bar shows the loading status, a month-end balance
 * summary, or the action panel. Button clicks are passed through RunStaticHandler along with the
 * handler's name and sender.
 */
using CharitySync.Helpers;
using CharitySync.Services;
using CharitySync.ViewModels;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls.Shapes;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    /// <summary>
    /// Injected through the constructor and held for the page's lifetime.
    /// </summary>
    private readonly CommitteeService _committeeService;
    private readonly SettingsService _settingsService;
    private readonly SettingsViewModel _settingsViewModel;
    private readonly IReportExportService _reportExportService;

    public FinancialReportsView(FinancialReportsViewModel viewModel, CommitteeService committeeService, SettingsService settingsService, SettingsViewModel settingsViewModel, IReportExportService reportExportService)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _committeeService = committeeService;
        _settingsService = settingsService;
        _settingsViewModel = settingsViewModel;
        _reportExportService = reportExportService;
        NavigationPage.SetHasNavigationBar(this, false);
        Shell.SetNavBarIsVisible(this, false);
        // The AI document summary is refreshed when the document list or the combo box selection
        // changes, and once here so it is right before either event fires.
        viewModel.AvailableDocuments.CollectionChanged += (_, _) => UpdateAiDocumentSummary();
        sourceDocumentsComboBox.SelectionChanged += (_, _) => UpdateAiDocumentSummary();
        UpdateAiDocumentSummary();
        viewModel.PropertyChanged += ViewModelPropertyChanged;
        // The collection is subscribed before the existing rows are attached, so rows added later
        // still get a row handler through CheckRegisterRows_CollectionChanged.
        viewModel.CheckRegisterRows.CollectionChanged += CheckRegisterRows_CollectionChanged;
        AttachCheckRegisterRows();
        UpdateTreasurerReportBar();
    }

    private void ViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FinancialReportsViewModel.CheckRegisterRows))
        {
            // A replaced collection brings new rows that have no handler yet, and its later
            // changes must be followed too.
            if (sender is FinancialReportsViewModel replacedViewModel)
            {
                // Removing before adding leaves exactly one subscription even if the same
                // collection is announced more than once.
                replacedViewModel.CheckRegisterRows.CollectionChanged -= CheckRegisterRows_CollectionChanged;
                replacedViewModel.CheckRegisterRows.CollectionChanged += CheckRegisterRows_CollectionChanged;
            }
            AttachCheckRegisterRows();
            UpdateTreasurerReportBar();
        }
        // These properties feed UpdateTreasurerReportBar directly, so any change to them can
        // switch the bar's state or text.
        if (e.PropertyName is nameof(FinancialReportsViewModel.TreasurerReportAccountBalance)
            or nameof(FinancialReportsViewModel.TreasurerReportHasAccurateBalance)
            or nameof(FinancialReportsViewModel.IsLoading)
            or nameof(FinancialReportsViewModel.MonthlyCustomDateRange))
        {
            UpdateTreasurerReportBar();
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        var viewModel = BindingContext as FinancialReportsViewModel;
        if (viewModel is not null)
        {
            // This runs on every appearance of the page, not only the first.
            viewModel.NotifyRestrictedFundsAfterImport();
        }
    }

    private void CheckRegisterRows_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        AttachCheckRegisterRows();
        UpdateTreasurerReportBar();
    }

    private void OpenTaxCenter_Click(object? sender, EventArgs e)
    {
        // The three click handlers pass their own name and the sender to RunStaticHandler together
        // with the call to make.
        RunStaticHandler(() => TaxCenter_Click(sender, e), nameof(OpenTaxCenter_Click), sender);
    }

    private void OpenTreasurerReportRunDialog_Click(object? sender, EventArgs e)
    {
        RunStaticHandler(() => TreasurerReportRunDialog_Click(sender, e), nameof(OpenTreasurerReportRunDialog_Click), sender);
    }

    private void OpenTreasurerReportHelp_Click(object? sender, EventArgs e)
    {
        RunStaticHandler(() => TreasurerReportHelp_Click(sender, e), nameof(OpenTreasurerReportHelp_Click), sender);
    }

    private void AttachCheckRegisterRows()
    {
        if (BindingContext is not FinancialReportsViewModel viewModel)
        {
            return;
        }

        foreach (var row in viewModel.CheckRegisterRows)
        {
            // Unsubscribing first makes repeated calls harmless, since every collection change
            // walks all rows again and each row must end up with exactly one handler.
            row.PropertyChanged -= CheckRegisterRow_PropertyChanged;
            row.PropertyChanged += CheckRegisterRow_PropertyChanged;
        }
    }

    private void CheckRegisterRow_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // RunningBalance is not in this list, so the balances written by
        // RecalculateRunningBalances do not start another recalculation.
        if (e.PropertyName is nameof(FinancialReportsViewModel.CheckRegisterRow.Date)
            or nameof(FinancialReportsViewModel.CheckRegisterRow.Description)
            or nameof(FinancialReportsViewModel.CheckRegisterRow.Deposit)
            or nameof(FinancialReportsViewModel.CheckRegisterRow.Withdrawal))
        {
            RecalculateRunningBalances();
            UpdateTreasurerReportBar();
        }
    }

    private void UpdateTreasurerReportBar()
    {
        if (BindingContext is not FinancialReportsViewModel viewModel)
        {
            return;
        }

        // Loading takes priority over a known balance, so the bar shows the view model's status
        // text until loading ends.
        if (viewModel.IsLoading)
        {
            TreasurerReportActionPanel.IsVisible = false;
            TreasurerReportStatusPanel.IsVisible = true;
            TreasurerReportStatusText.Text = viewModel.Status;
            return;
        }

        // With a balance of 1234.5 and an accurate balance, the text ends "Month-end bank account
        // balance: 1,234.50" formatted as currency in the current culture, followed by " Check
        // register balance matches."
        if (viewModel.TreasurerReportAccountBalance is { } accountBalance)
        {
            TreasurerReportActionPanel.IsVisible = false;
            TreasurerReportStatusPanel.IsVisible = true;
            var matchText = viewModel.TreasurerReportHasAccurateBalance ? " Check register balance matches." : string.Empty;
            TreasurerReportStatusText.Text = $"Treasurer's Report showing {viewModel.MonthlyCustomDateRange}. Month-end bank account balance: {accountBalance:C2}.{matchText}";
            return;
        }

        // With no balance and no loading, the action panel replaces the status panel.
        TreasurerReportActionPanel.IsVisible = true;
        TreasurerReportStatusPanel.IsVisible = false;
    }

    private static void RecalculateRunningBalances()
    {
        // Balances accumulate in collection order, not date order: a deposit of 100 followed by a
        // withdrawal of 30 gives running balances of 100 and then 70.
        var balance = 0m;
        foreach (var row in FindAllCheckRegisterRows())
        {
            balance = balance + row.Deposit - row.Withdrawal;
            row.RunningBalance = balance;
        }
    }

    private static IEnumerable<FinancialReportsViewModel.CheckRegisterRow> FindAllCheckRegisterRows()
    {
        // When the first window's page is not a NavigationPage, no rows are returned and no
        // running balance changes.
        if (Application.Current?.Windows.FirstOrDefault()?.Page is not NavigationPage navigationPage)
        {
            yield break;
        }

        foreach (var page in navigationPage.Navigation.NavigationStack)
        {
            // The rows come from the first FinancialReportsView found on the navigation stack,
            // which need not be the page whose row raised the event.
            if (page is not FinancialReportsView generalAccountingView || generalAccountingView.BindingContext is not FinancialReportsViewModel viewModel)
            {
                continue;
            }

            foreach (var row in viewModel.CheckRegisterRows)
            {
                yield return row;
            }

            // The search stops after the first matching page, so rows of any later
            // FinancialReportsView on the stack are left alone.
            yield break;
        }
    }
}
