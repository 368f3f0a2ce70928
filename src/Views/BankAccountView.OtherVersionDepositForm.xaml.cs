/*
 * Code-behind for a page that lists deposits, filtered by the filter bar's date range and search
 * text, and lets the user add bank accounts and enter deposits through a dialog. Handlers read and
 * check the dialog's controls, then pass the values to the view model, which saves and filters.
 * Tapping a deposit row asks the app to navigate to a transaction view for that row's account.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    private readonly BankAccountViewModel _vm;

    public BankAccountView(BankAccountViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
        FilterBarControl.SetFilterActionText("New Deposit Entry");
        ApplyFilter();
    }

    private async void OnAddBankAccountClicked(object? sender, EventArgs e)
    {
        var name = await DisplayPromptAsync("Add Bank Account", "Enter account name:");
        if (string.IsNullOrWhiteSpace(name)) return;

        var accountId = await _vm.AddAccountAsync(name);
        // Only a positive id counts as created; otherwise no message is shown.
        if (accountId > 0)
            await DisplayAlert("Success", $"Bank account '{name}' created.", "OK");
    }

    private void OnNewDepositClick(object? sender, EventArgs e)
        => ShowDepositForm();

    private void OnFilterActionRequested(object? sender, EventArgs e)
        => ShowDepositForm();

    private void ShowDepositForm()
    {
        // Clears the last entry before the view model prepares fresh form data.
        DepositFormDialog.Reset();
        DepositSaveButton.IsEnabled = true;
        _vm.PrepareDepositFormCommand.Execute(null);
        // The show task is discarded, so this method returns while the dialog is still open.
        _ = DepositFormDialog.ShowAsync();
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        var date = DepositFormDialog.DatePicker.Date ?? DateTime.Today;
        var description = DepositFormDialog.DescriptionEntry.Text?.Trim() ?? string.Empty;
        var reference = DepositFormDialog.ReferenceEntry.Text?.Trim();
        var amount = DepositFormDialog.AmountEntry.Decimal ?? 0m;
        var donationType = DepositFormDialog.DonationTypePicker.SelectedItem as DonationTypePickerOption;

        // Invalid input returns silently: an empty description, a zero or negative amount, or no
        // donation type stops the save with no message.
        if (string.IsNullOrEmpty(description) || amount <= 0 || donationType is null) return;

        // Disabling Save during the await stops a second tap from creating a duplicate deposit;
        // the finally block re-enables it even if the call throws.
        DepositSaveButton.IsEnabled = false;
        try
        {
            var success = await _vm.CreateDepositAsync(date, description, reference, amount, donationType.Id);
            // The form is reset only on success, so a failed save keeps the entries for another
            // try.
            if (success)
                DepositFormDialog.Reset();
        }
        finally
        {
            DepositSaveButton.IsEnabled = true;
        }
    }

    private void OnFilterChanged(object? sender, EventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        _vm.ApplyFilter(
            FilterBarControl.DateFrom,
            FilterBarControl.DateTo,
            FilterBarControl.SearchText);
    }

    private void OnDepositRowTapped(object? sender, TappedEventArgs e)
    {
        if (e.Parameter is not CharitySync.ViewModels.BankAccountViewModel.DepositBatchRow depositRow) return;
        DepositsList.SelectedItem = e.Parameter;
        App.NavigationRequest.RequestNavigation(
            depositRow.BankAccountID,
            (m, d) => new TransactionView(m, d));
    }
}
