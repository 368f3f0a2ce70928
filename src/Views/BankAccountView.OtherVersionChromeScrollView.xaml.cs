using CharitySync.ViewModels;
using CharitySync.Services;
using Microsoft.Maui.Dispatching;
using System.ComponentModel;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    public BankAccountView(BankAccountViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        viewModel.PropertyChanged += BankAccountView_PropertyChanged;
        viewModel.RequestScrollToUpdateResult = () =>
        {
            // Queued on the main thread because the view model may call this from a background
            // continuation. The returned scroll task is discarded, so any failure in it goes
            // unobserved.
            MainThread.BeginInvokeOnMainThread(() =>
                _ = BankAccountChromeScrollView.ScrollToAsync(0, 0, animated:
                    true));
        };

        // Fire-and-forget: the constructor cannot await, so the page appears before the data
        // loads.
        _ = viewModel.LoadDataAsync();
    }

    /// <summary>
    /// When <see cref="BankAccountViewModel.FinancialPostingStatusMessage"/>
    /// changes, scrolls page chrome to top only if the change was triggered
    /// while the settings sheet is open (so outcome messages are visible
    /// without manual scrolling).
    /// </summary>
    /// <param name="sender">Event source.</param>
    /// <param name="e">Property change args.</param>
    private void BankAccountView_PropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        if (e.PropertyName !=
            nameof(BankAccountViewModel.FinancialPostingStatusMessage))
        {
            return;
        }

        // Guards against the binding context being replaced after construction.
        if (BindingContext is not BankAccountViewModel vm)
        {
            return;
        }

        // Caller sets this on MainThread immediately before the update.
        if (!vm.ScrollChromeToTopOnNextResultUpdate)
        {
            return;
        }

        // Clear the flag before scrolling so that a single armed request causes a single scroll.
        // Later status message changes return early until the caller sets the flag again.
        vm.ScrollChromeToTopOnNextResultUpdate = false;
        MainThread.BeginInvokeOnMainThread(() =>
            _ = BankAccountChromeScrollView.ScrollToAsync(0, 0, animated:
                true));
    }
}
