using CommunityToolkit.Mvvm.Input;
using CharitySync.Services;
using CharitySync.ViewModels;
using System.ComponentModel;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    private readonly BankAccountViewModel _viewModel;

    public BankAccountView()
    {
        InitializeComponent();
        _viewModel = ViewModelLocator.BankAccounts;
        BindingContext = _viewModel;
    }

    /// <summary>
    /// This is an async void override, so any exception from LoadAsync is not caught here and
    /// escapes to the UI thread.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // When the previous open of this page stopped at the client picker,
        // restore that waiting state instead of loading again, so the picker
        // is not reopened after the user cancelled it.
        if (_viewModel.State == PageLoadState.Cancelled
            && _viewModel.IsClientSelectionVisible)
        {
            _viewModel.ApplyClientSelectionOverlay();
            return;
        }

        await _viewModel.LoadAsync();
    }

    private async void OnViewBatchClicked(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not DepositBatch batch)
        {
            return;
        }

        BankDepositDetailViewModel viewModel;
        try
        {
            // The current client id is passed explicitly so that a user scoped to
            // several clients can still open a specific client's deposit.
            viewModel = ViewModelLocator.CreateBankDepositDetail(batch.Id, _viewModel.SelectedClientId);
        }
        catch (DepositBatchNotFoundException)
        {
            await DisplayAlertAsync(
                "View Batch",
                "This batch could not be found.",
                "OK");
            // The list is reloaded so that a batch that no longer exists drops out of it. The
            // reload is not awaited, so the handler returns at once.
            _ = _viewModel.LoadAsync();
            return;
        }
        catch (DepositBatchAccessDeniedException)
        {
            await DisplayAlertAsync(
                "View Batch",
                "You do not have permission to view this batch.",
                "OK");
            // The list is not reloaded on an access failure, because the batch still exists and
            // the rows stay as they are.
            return;
        }
        catch (InvalidOperationException)
        {
            await DisplayAlertAsync(
                "View Batch",
                "This batch could not be opened right now. Please try again.",
                "OK");
            return;
        }
        catch
        {
            // Defensive net so an unexpected exception never propagates from an
            // async void Clicked handler (which would crash the app).
            await DisplayAlertAsync(
                "View Batch",
                "This batch could not be opened right now. Please try again.",
                "OK");
            return;
        }

        // Navigation happens only after a detail view model was built. It is handed over under the
        // "ViewModel" key, so the detail page must read that same key.
        await Shell.Current.GoToAsync(nameof(BankDepositDetailView), new Dictionary<string, object>
        {
            ["ViewModel"] = viewModel
        });
    }

    private void OnSelectAllCandidatesClicked(object? sender, EventArgs e)
    {
        _viewModel.SelectAllCandidatesCommand.Execute(null);
    }

    private void OnClearCandidateSelectionClicked(object? sender, EventArgs e)
    {
        _viewModel.ClearDepositCandidateSelectionCommand.Execute(null);
    }

    // Row-level double-tap: opens the batch's detail page, the same
    // destination as the per-row "View" button.
    private async void OnDepositRowDoubleTapped(object? sender, EventArgs e)
    {
        // The sender is the element that carries the gesture. Only a row whose binding context is
        // a DepositBatch opens anything, and every other sender is ignored.
        if (sender is not VisualElement element
            || element.BindingContext is not DepositBatch batch)
        {
            return;
        }

        BankDepositDetailViewModel viewModel;
        try
        {
            // See the comment on OnViewBatchClicked for why clientId is passed
            // explicitly.
            viewModel = ViewModelLocator.CreateBankDepositDetail(batch.Id, _viewModel.SelectedClientId);
        }
        catch (DepositBatchNotFoundException)
        {
            await DisplayAlertAsync(
                "View Batch",
                "This batch could not be found.",
                "OK");
            _ = _viewModel.LoadAsync();
            return;
        }
        catch (DepositBatchAccessDeniedException)
        {
            await DisplayAlertAsync(
                "View Batch",
                "You do not have permission to view this batch.",
                "OK");
            return;
        }
        catch (InvalidOperationException)
        {
            await DisplayAlertAsync(
                "View Batch",
                "This batch could not be opened right now. Please try again.",
                "OK");
            return;
        }
        catch
        {
            await DisplayAlertAsync(
                "View Batch",
                "This batch could not be opened right now. Please try again.",
                "OK");
            return;
        }

        await Shell.Current.GoToAsync(nameof(BankDepositDetailView), new Dictionary<string, object>
        {
            ["ViewModel"] = viewModel
        });
    }

    /// <summary>
    /// Handles a keyboard shortcut on the Bank Account page: Ctrl+S records
    /// the selected batch, Ctrl+D deletes the selected batch.
    /// </summary>
    private void OnPageKeyDown(object? sender, KeyPickerKeyDownEventArgs e)
    {
        // The modifiers are compared exactly, so Ctrl+Shift and other combinations do nothing.
        // Key-up events are skipped, so each press triggers at most one command.
        if (!e.IsDown || e.Modifiers != KeyModifiers.Ctrl)
        {
            return;
        }

        // The comparison ignores case, so the shortcut still works with Caps Lock or Shift
        // producing an upper-case letter.
        if (string.Equals(e.KeyChar, "s", StringComparison.OrdinalIgnoreCase))
        {
            // The command is not awaited, so the event is marked handled right away and the key
            // does not go on to other handlers.
            _ = _viewModel.RecordSelectedBatchAsync();
            e.Handled = true;
            return;
        }

        if (string.Equals(e.KeyChar, "d", StringComparison.OrdinalIgnoreCase))
        {
            _ = _viewModel.DeleteSelectedBatchAsync();
            e.Handled = true;
        }
    }

    // Row template for the pending deposit candidates: selection, date,
    // description and amount are edited in place; editing follows the
    // page's edit access.
    private DataTemplate CreateDepositCandidateTemplate()
    {
        // The page view model is captured here because each row's binding context is the
        // candidate, not the page. The IsEnabled bindings below need an explicit source to reach
        // Access.CanEdit.
        var viewModel = _viewModel;
        return new DataTemplate(() =>
        {
            var selected = new CheckBox();
            // The checkbox is not tied to Access.CanEdit, so candidates can still be selected
            // without edit rights.
            selected.SetBinding(CheckBox.IsCheckedProperty,
                new Binding(nameof(BankAccountViewModel.DepositBatchCandidate.IsSelected), BindingMode.TwoWay));

            var transactionDate = new DatePicker();
            transactionDate.SetBinding(DatePicker.DateProperty,
                new Binding(nameof(BankAccountViewModel.DepositBatchCandidate.TransactionDate), BindingMode.TwoWay));
            transactionDate.SetBinding(IsEnabledProperty,
                new Binding("Access.CanEdit", source: viewModel));

            var description = new Entry();
            description.SetBinding(Entry.TextProperty,
                new Binding(nameof(BankAccountViewModel.DepositBatchCandidate.Description), BindingMode.TwoWay));
            description.SetBinding(IsEnabledProperty,
                new Binding("Access.CanEdit", source: viewModel));

            // The numeric keyboard only shapes on-screen input. The text still reaches Amount
            // through the two-way binding.
            var amount = new Entry { Keyboard = Keyboard.Numeric };
            amount.SetBinding(Entry.TextProperty,
                new Binding(nameof(BankAccountViewModel.DepositBatchCandidate.Amount), BindingMode.TwoWay));
            amount.SetBinding(IsEnabledProperty,
                new Binding("Access.CanEdit", source: viewModel));

            // Description takes the remaining width, and the other three columns size to their
            // content.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            // The column indices must stay in step with the column definitions above.
            row.Add(selected, 0, 0);
            row.Add(transactionDate, 1, 0);
            row.Add(description, 2, 0);
            row.Add(amount, 3, 0);
            return row;
        });
    }
}
