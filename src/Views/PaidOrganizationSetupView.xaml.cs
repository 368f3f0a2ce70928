namespace CharitySync.Views;

using CharitySync.Services;
using CharitySync.ViewModels;

public partial class PaidOrganizationSetupView : ContentPage
{
    private readonly PaidOrganizationSetupViewModel _viewModel;
    private readonly IAccountOnboardingService _onboarding;
    private readonly IFirebaseUserSession _firebase;

    // The Firebase user identity and session revision captured when this view appears, so that
    // leaving the view only signs out the session it was opened for.
    private string? _uid;
    private long _revision;

    public PaidOrganizationSetupView(
        PaidOrganizationSetupViewModel viewModel,
        IAccountOnboardingService onboarding,
        IFirebaseUserSession firebase)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
        _onboarding = onboarding;
        _firebase = firebase;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Captured before awaiting activation, so a session that changes during ActivateAsync is
        // not taken as the one this page serves.
        _uid = _firebase.UserId;
        _revision = _firebase.SessionRevision;
        await _viewModel.ActivateAsync();
    }

    protected override void OnDisappearing()
    {
        _viewModel.Deactivate();
        // Leaving the page by any route signs out the session captured in OnAppearing, if still owned.
        if (_uid is not null)
        {
            _onboarding.SignOutIfOwned(_uid, _revision);
        }
        // Cleared so that a further disappearance without a new OnAppearing signs nothing out.
        _uid = null;
        base.OnDisappearing();
    }

    private async void Back_Clicked(object sender, EventArgs e)
    {
        _viewModel.Deactivate();
        if (_uid is not null)
        {
            _onboarding.SignOutIfOwned(_uid, _revision);
        }
        // Clearing the identity before navigating means the OnDisappearing that this navigation
        // raises skips a second sign-out.
        _uid = null;
        await Shell.Current.GoToAsync("///LoginView");
    }
}
