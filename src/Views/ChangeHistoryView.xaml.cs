/*
 * Code-behind for a change-history page: it loads the view model whenever the page appears, and
 * restores a record only after the user confirms through the dialog service.
 */
using CharitySync.ViewModels;
using CharitySync.Services;

namespace CharitySync.Views;

public partial class ChangeHistoryView : ContentPage
{
    private readonly ChangeHistoryViewModel _viewModel;
    private readonly IConfirmationDialogService _confirmation;

    public ChangeHistoryView(
        ChangeHistoryViewModel viewModel,
        IConfirmationDialogService confirmation)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
        _confirmation = confirmation;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so the list reloads when the user returns to the page.
        await _viewModel.LoadAsync();
    }

    private async void OnRestoreClicked(
        object? sender,
        EventArgs e)
    {
        // The tapped button's binding context supplies the row; taps from any other source are
        // ignored.
        if (sender is not Button button
            || button.BindingContext is not ChangeHistoryRow row)
        {
            return;
        }

        var confirmed = await _confirmation.ConfirmAsync(
            "Restore earlier version",
            $"Restore the record to its state before this change?\n\n{row.Summary}",
            "Restore",
            "Cancel");

        // If the user cancels, RestoreAsync is never called and the record stays unchanged.
        if (confirmed)
        {
            await _viewModel.RestoreAsync(row);
        }
    }
}
