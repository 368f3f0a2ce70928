/*
 * Lists roles from the injected permission view model and opens RoleSelectionView for a chosen
 * role. While visible, the page tells the badge service it is active and acknowledges roles
 * navigation, and it clears the active flag when it disappears. On appearing it sets its own
 * active flag first and then may open the roles help prompt. If the user asks to configure
 * permissions there, the page pushes the selection view for the first listed role.
 */
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class RolesView : ContentPage
{
    private readonly PermissionManagementViewModel _viewModel;
    private readonly IDialogService _dialogService;
    private readonly BadgeNotificationService _badgeService;
    private bool _isViewActive;

    public RolesView(PermissionManagementViewModel viewModel, IDialogService dialogService, BadgeNotificationService badgeService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _dialogService = dialogService;
        _badgeService = badgeService;
        BindingContext = _viewModel;

        HelpButton.IsVisible = _dialogService.ShouldShowHelpPrompt(HelpContent.Roles);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _isViewActive = true;
        // Registered under the page's type name; OnDisappearing sends false for the same key.
        _badgeService.SetViewActive(nameof(RolesView), true);
        _badgeService.AcknowledgeRolesNavigation();
        if (ShouldShowHelpOnAppear())
        {
            HelpButton_Clicked(HelpButton, EventArgs.Empty);
        }
    }

    protected override void OnDisappearing()
    {
        _isViewActive = false;
        _badgeService.SetViewActive(nameof(RolesView), false);
        base.OnDisappearing();
    }

    private async void HelpButton_Clicked(object? sender, EventArgs e)
    {
        if (_dialogService.ShouldShowHelpPrompt(HelpContent.Roles))
        {
            var (configurePermissions, dontShowAgain) = await _dialogService.ShowHelpPromptAsync(HelpContent.Roles);

            if (dontShowAgain)
                await _dialogService.SetHelpPromptSuppressedAsync(HelpContent.Roles, true);

            HelpButton.IsVisible = _dialogService.ShouldShowHelpPrompt(HelpContent.Roles);

            if (configurePermissions)
            {
                // An empty Roles list skips navigation even when the user asked to configure
                // permissions; Content is passed only if it is a Grid, otherwise null is passed.
                if (_viewModel.Roles.FirstOrDefault() is { } defaultRole)
                    await Navigation.PushAsync(new RoleSelectionView(defaultRole.Role.Name, this.Content as Grid));
            }
        }
    }

    private async void OnRoleTapped(object? sender, TappedEventArgs e)
    {
        // Taps whose parameter is not a RoleWithCount are ignored.
        if (e.Parameter is not RoleWithCount row)
            return;

        await Navigation.PushAsync(new RoleSelectionView(row.Role.Name));
    }


    private bool ShouldShowHelpOnAppear()
    {
        return _isViewActive && HelpButton.IsVisible && _dialogService.ShouldShowHelpPrompt(HelpContent.Roles);
    }
}
