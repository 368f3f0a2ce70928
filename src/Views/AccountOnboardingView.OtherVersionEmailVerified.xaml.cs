/*
 * Sends a signed-in user whose email is verified on to paid organization setup, and signs them out
 * if that page cannot open.
 */
using CharitySync.Services;

namespace CharitySync.Views;

public partial class AccountOnboardingView : ContentPage
{
    private async void EmailVerifiedControl_Changed(object? sender, EventArgs eventArgs)
    {
        if (!_active || _busy) return;
        // A null session also returns here.
        if (_onboarding.Current?.Identity.EmailVerified != true) return;
        InvalidateOperation();
        SetupPasswordEntry.Text = string.Empty;
        try
        {
            // This is null when the page has no handler or MAUI context yet, and the next line
            // turns that into a failure.
            var paidOrganizationSetupView = Handler?.MauiContext?.Services.GetRequiredService<PaidOrganizationSetupView>();
            if (paidOrganizationSetupView is null)
                throw new InvalidOperationException("Secure purchase setup is unavailable in this build.");
            // The flag is set only while the push is awaited, and finally clears it either way.
            _movingToPaidSetup = true;
            await Navigation.PushAsync(paidOrganizationSetupView);
        }
        catch (Exception exception)
        {
            _onboarding.SignOut();
            ShowSignedOut();
            SetupStatus.Fail(_errors.Report(exception, "opening secure purchase setup", "Secure purchase setup could not be opened. Sign in and retry; no purchase was started."));
        }
        finally { _movingToPaidSetup = false; }
    }
}
