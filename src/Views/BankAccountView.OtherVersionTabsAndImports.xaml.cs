/*
 * Code-behind for a bank account page that switches between a details tab and a history tab, binds
 * a view model filled with supporters from the database, and starts Google and folder imports
 * without blocking the UI. The bound view model is the shared state: loading replaces it, and the
 * selection, import and busy handlers all read it through BindingContext. Import work runs on a
 * pool thread, and control updates go back through Dispatcher.Dispatch. Search and filter changes
 * are debounced, then reload the accounts.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    /// <summary>
    /// Passed to every view model this page creates, both in LoadAccounts and when OnAppearing has
    /// to build a fallback.
    /// </summary>
    private readonly DatabaseService _databaseService;
    /// <summary>
    /// Set after the first load attempt returns, even if it failed. Later appearances then keep the
    /// current binding instead of reloading.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// Non-null only while a debounced reload is pending. Each filter change replaces it.
    /// </summary>
    private IAppDispatcherTimer? _filterDebounceTimer;

    public BankAccountView(DatabaseService databaseService)
    {
        _databaseService = databaseService;
        InitializeComponent();

        TransactionsCollectionView.SelectionChanged += TransactionsCollectionView_OnSelectionChanged;
        DetailsTabButton.Clicked += DetailsTabButton_Clicked;
        HistoryTabButton.Clicked += HistoryTabButton_Clicked;
        FilterBarControl.SearchTextChanged += FilterBarControl_SearchTextChanged;
        // Search text and filter changes share one debounced handler, so either kind of change
        // leads to the same reload.
        FilterBarControl.FiltersChanged += FilterBarControl_SearchTextChanged;

        // Starts on the details tab so that button, divider and filter visibility begin in a known
        // state.
        ShowDetailsPanel();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (_isLoaded)
        {
            // A view model created here gets no supporters. Only LoadAccounts calls SetSupporters.
            var viewModel = BindingContext as BankAccountViewModel ?? new BankAccountViewModel(_databaseService);
            BindingContext = viewModel;
            return;
        }

        LoadAccounts();
        _isLoaded = true;
    }

    private void DetailsTabButton_Clicked(object? sender, EventArgs e)
    {
        ShowDetailsPanel();
    }

    private void HistoryTabButton_Clicked(object? sender, EventArgs e)
    {
        ShowHistoryPanel();
    }

    /// <summary>
    /// The busy state is recomputed after the details buttons are hidden, so that its visibility
    /// checks see the history layout.
    /// </summary>
    private void ShowHistoryPanel()
    {
        DetailsPageButtons.IsVisible = false;
        UpdateImportBusyState();
        HistoryPageButtons.IsVisible = true;
        HistoryTabButton.Opacity = 1.0;
        DetailsTabButton.Opacity = 0.6;
        HistoryHorizontalDivider.IsVisible = false;
        DetailsHorizontalDivider.IsVisible = true;
        FilterButtonsContainer.IsVisible = false;
        HistoryFilterBar.IsVisible = true;
    }

    private void ShowDetailsPanel()
    {
        // Details page: Add + Edit only
        DetailsActionsBar.Remove(AddTransactionButton);
        // Removing and then adding leaves each of the three controls in the bar once, at the end,
        // in Add, Edit, indicator order. UpdateImportBusyState later checks that Edit is in the
        // bar.
        DetailsActionsBar.Remove(EditTransactionButton);
        DetailsActionsBar.Remove(ImportProgressIndicator);
        DetailsActionsBar.Add(AddTransactionButton);
        DetailsActionsBar.Add(EditTransactionButton);
        DetailsActionsBar.Add(ImportProgressIndicator);

        HistoryPageButtons.IsVisible = false;
        UpdateImportBusyState();
        DetailsPageButtons.IsVisible = true;
        DetailsTabButton.Opacity = 1.0;
        HistoryTabButton.Opacity = 0.6;
        HistoryHorizontalDivider.IsVisible = true;
        DetailsHorizontalDivider.IsVisible = false;
        FilterButtonsContainer.IsVisible = true;
        HistoryFilterBar.IsVisible = false;
    }

    private void LoadAccounts()
    {
        try
        {
            // If loading throws, no view model is bound and the error text goes to the status
            // label.
            var supporters = _databaseService.LoadSupporters();
            // Every call binds a fresh view model, so any earlier selection or import state on the
            // old one is dropped.
            var viewModel = new BankAccountViewModel(_databaseService);
            BindingContext = viewModel;
            viewModel.SetSupporters(supporters);
        }
        catch (Exception ex)
        {
            ShowImportResult($"Could not load bank accounts: {ex.Message}");
        }
    }

    private void TransactionsCollectionView_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // This is null when the selection is cleared or when the first selected item is not a
        // BankTransactionLine.
        var selected = e.CurrentSelection.OfType<BankTransactionLine>().FirstOrDefault();
        UpdateSelectionSummary(selected);

        if (BindingContext is BankAccountViewModel viewModel)
        {
            viewModel.SelectedLine = selected;
            // The command's CanExecute depends on SelectedLine, so it is re-evaluated after the
            // assignment.
            viewModel.ApplySelectedLineCommand.NotifyCanExecuteChanged();
        }
    }

    private void UpdateSelectionSummary(BankTransactionLine? line)
    {
        if (line is null)
        {
            SelectionSummaryLabel.Text = "Select a transaction to allocate it to a contact and fund.";
            return;
        }

        // Any direction other than CashIn is described as money out.
        SelectionSummaryLabel.Text = line.Direction == BankTransactionDirection.CashIn
            ? $"Selected money in: {line.Description}. Allocate it to the supporter or donor who sent it."
            : $"Selected money out: {line.Description}. Allocate it to the beneficiary or vendor paid.";
    }

    private void RunImportsButton_Clicked(object? sender, EventArgs e)
    {
        if (Services.BusySuppressionScope.IsEnabled) return;
        RunImports();
    }

    private void RunImports()
    {
        if (BindingContext is not BankAccountViewModel viewModel)
        {
            return;
        }

        // Without a selected account, no controls change and no import starts.
        if (viewModel.SelectedConnectedAccount is null)
        {
            ShowImportResult("Select a bank account first.");
            return;
        }

        ImportStatusLabel.Text = "Sync requested. Google will be used first; manual exports can be imported from Donor Entry.";
        ImportProgressIndicator.IsVisible = true;
        ImportProgressIndicator.IsRunning = true;
        RunImportsButton.IsEnabled = false;
        RunImportsButton.IsVisible = false;
        AddTransactionButton.IsVisible = false;
        EditTransactionButton.IsVisible = false;

        // The task is not awaited, so the handler returns at once. Errors are caught inside the
        // method.
        _ = RunImportsInBackgroundAsync(viewModel);
    }

    private async Task<string> RunImportsInBackgroundAsync(BankAccountViewModel viewModel)
    {
        try
        {
            // Both imports run in sequence on a pool thread. If the Google import throws, the
            // folder import is skipped.
            await Task.Run(() =>
            {
                viewModel.ImportFromGoogle();
                viewModel.ImportFromFolder();
            });

            Dispatcher.Dispatch(() =>
            {
                ImportStatusLabel.Text = viewModel.LastImportMessage;
                viewModel.ApplyFundToAllocationsCommand.NotifyCanExecuteChanged();
                ShowImportResult(viewModel.LastImportMessage);
            });
        }
        catch (Exception ex)
        {
            Dispatcher.Dispatch(() =>
            {
                ShowImportResult(ex.Message);
            });
        }
        finally
        {
            // This runs after success and after a caught failure alike, so the indicator and
            // buttons are always restored.
            Dispatcher.Dispatch(() =>
            {
                ImportProgressIndicator.IsVisible = false;
                ImportProgressIndicator.IsRunning = false;
                RunImportsButton.IsEnabled = true;
                // The sync button is hidden only while the view model still reports busy and
                // suppression is off; Add and Edit show exactly when it is shown.
                RunImportsButton.IsVisible = !viewModel.IsBusy || ShouldSuppressBusy(viewModel);
                AddTransactionButton.IsVisible = RunImportsButton.IsVisible;
                EditTransactionButton.IsVisible = RunImportsButton.IsVisible;
                RunImportsButton.Text = viewModel.IsBusy ? "Syncing..." : "Sync";
            });
        }

        // The catch does not rethrow, so this string is returned in both cases.
        return "Google sync and local folder import completed.";
    }

    private void ShowImportResult(string message)
    {
        ImportStatusLabel.Text = message;
    }

    private void UpdateImportBusyState()
    {
        // Busy means a view model is bound, an import is running or the indicator is spinning, and
        // suppression is off.
        var importBusy = BindingContext is BankAccountViewModel viewModel
                         && (viewModel.IsImportInProgress || ImportProgressIndicator.IsRunning)
                         && !ShouldSuppressBusy(viewModel);

        // For example, a visible sync button with busy true becomes disabled. With busy false it
        // stays enabled and the indicator shows without running.
        RunImportsButton.IsEnabled = !RunImportsButton.IsVisible || !importBusy;
        ImportProgressIndicator.IsVisible = RunImportsButton.IsEnabled || importBusy;
        ImportProgressIndicator.IsRunning = importBusy;

        // Add and Edit are shown only while Edit sits in the details bar.
        var showExportAction = DetailsActionsBar.Contains(EditTransactionButton);
        AddTransactionButton.IsVisible = showExportAction && (RunImportsButton.IsEnabled || !importBusy);
        EditTransactionButton.IsVisible = showExportAction && (RunImportsButton.IsEnabled || !importBusy);
    }

    /// <summary>
    /// True only when a view model is given and global busy suppression is enabled.
    /// </summary>
    private static bool ShouldSuppressBusy(BankAccountViewModel? viewModel)
        => viewModel is not null && Services.BusySuppressionScope.IsEnabled;

    private void AddTransactionButton_Clicked(object? sender, EventArgs e)
    {
        if (BindingContext is BankAccountViewModel viewModel)
        {
            viewModel.ImportTransactionFile();
        }
    }

    private void FilterBarControl_SearchTextChanged(object? sender, EventArgs e)
    {
        // The pending timer is stopped so that only the last change triggers a reload. For
        // example, three keystrokes 100 ms apart cause one reload 400 ms after the last one.
        _filterDebounceTimer?.Stop();
        _filterDebounceTimer = Dispatcher.CreateTimer();
        _filterDebounceTimer.Interval = TimeSpan.FromMilliseconds(400);
        _filterDebounceTimer.IsRepeating = false;
        _filterDebounceTimer.Tick += (s, _) =>
        {
            // The field is cleared before reloading, so the next change starts a new timer.
            _filterDebounceTimer = null;
            LoadAccounts();
        };
        _filterDebounceTimer.Start();
    }
}
