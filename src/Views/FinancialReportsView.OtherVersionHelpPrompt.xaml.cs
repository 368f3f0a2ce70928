/*
 * Hosts the financial reports page, binds it to the injected view model, and runs its help prompt
 * through the dialog service. The help button's visibility follows the service's show-prompt
 * check, which is read in the constructor and again after each prompt. OnAppearing sets the active
 * flag first. Then, if the button is visible and the prompt is still due, the page opens the
 * prompt itself. The prompt can turn itself off and can send the user to the admin menu.
 */
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    private readonly IDialogService _dialogService;
    private readonly Microsoft.Maui.ApplicationModel.DataTransfer.IShare _shareService;
    private bool _isViewActive;

    public FinancialReportsView(FinancialReportsViewModel viewModel, IDialogService dialogService, Microsoft.Maui.ApplicationModel.DataTransfer.IShare shareService)
    {
        InitializeComponent();
        BindingContext = viewModel;

        _dialogService = dialogService;
        _shareService = shareService;

        HelpButton.IsVisible = _dialogService.ShouldShowHelpPrompt(HelpContent.FinancialReports);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Must be set before ShouldShowHelpOnAppear runs, since that check returns false while
        // this flag is false.
        _isViewActive = true;
        if (ShouldShowHelpOnAppear())
        {
            // HelpButton_Clicked is async void, so OnAppearing returns without waiting for the
            // prompt to close.
            HelpButton_Clicked(HelpButton, EventArgs.Empty);
        }
    }

    protected override void OnDisappearing()
    {
        _isViewActive = false;
        base.OnDisappearing();
    }

    private async void HelpButton_Clicked(object? sender, EventArgs e)
    {
        if (_dialogService.ShouldShowHelpPrompt(HelpContent.FinancialReports))
        {
            var (configureRoles, dontShowAgain) = await _dialogService.ShowHelpPromptAsync(HelpContent.FinancialReports);

            if (dontShowAgain)
                await _dialogService.SetHelpPromptSuppressedAsync(HelpContent.FinancialReports, true);

            // Read again after a possible suppression, so the button hides as soon as the prompt
            // is turned off.
            HelpButton.IsVisible = _dialogService.ShouldShowHelpPrompt(HelpContent.FinancialReports);

            if (configureRoles) 
                await Shell.Current.GoToAsync(nameof(AdminMenuView));
        }
    }


    private bool ShouldShowHelpOnAppear()
    {
        return _isViewActive && HelpButton.IsVisible && _dialogService.ShouldShowHelpPrompt(HelpContent.FinancialReports);
    }
}
