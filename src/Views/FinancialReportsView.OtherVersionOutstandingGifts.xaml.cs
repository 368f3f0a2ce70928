using CharitySync.Data;
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    public FinancialReportsView()
    {
        InitializeComponent();
    }

    // Reload outstanding gifts whenever the Actual Contributions tab
    // becomes visible, so edits show up on the next tab tap.
    private void OnTypeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (BindingContext is FinancialReportsViewModel vm
            && vm.IsOutstandingGiftsTab)
        {
            // Fire-and-forget so the selection handler stays synchronous; exceptions from the load
            // are not observed here.
            _ = vm.LoadOutstandingGiftsAsync();
        }
    }

    // Outstanding Gifts row tap → calendar popup for the tapped row's gift.
    // Posted to the dispatcher so the tap animation plays out before the
    // popup opens.
    private void OnOutstandingGiftTapped(object? sender, TappedEventArgs e)
    {
        // Taps on anything not bound to an OutstandingGiftRow are ignored.
        if (sender is not Element el || el.BindingContext is not OutstandingGiftRow row)
            return;
        if (BindingContext is not FinancialReportsViewModel vm)
            return;

        // Dispatching defers the popup past the current tap handling.
        Dispatcher.Dispatch(async () => await vm.OpenCalendarForGiftCommand.ExecuteAsync(row));
    }
}
