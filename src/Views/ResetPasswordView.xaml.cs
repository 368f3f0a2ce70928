/*
 * Reads an email and passwords from the page's entries, checks them locally, then passes them to
 * the injected AuthService and shows its (success, message) result in an alert. Success returns to
 * the login route, while failure keeps the user here.
 */
using CharitySync.Services;

namespace CharitySync.Views;

public partial class ResetPasswordView : ContentPage
{
    private readonly AuthService _authService;

    public ResetPasswordView(AuthService authService)
    {
        InitializeComponent();
        _authService = authService;
    }

    private async void OnSubmitClicked(object sender, EventArgs e)
    {
        // Only the email is trimmed, so passwords reach the service exactly as typed.
        var email = EmailEntry.Text?.Trim() ?? string.Empty;
        var currentPassword = CurrentPasswordEntry.Text ?? string.Empty;
        var newPassword = NewPasswordEntry.Text ?? string.Empty;
        var confirm = ConfirmPasswordEntry.Text ?? string.Empty;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(currentPassword) || string.IsNullOrWhiteSpace(newPassword) || string.IsNullOrWhiteSpace(confirm))
        {
            await DisplayAlertAsync("Error", "Email, current password, and new password fields are required.", "OK");
            return;
        }

        // The comparison is ordinal and case-sensitive, so "Abc" and "abc" count as a mismatch.
        if (newPassword != confirm)
        {
            await DisplayAlertAsync("Error", "New passwords do not match.", "OK");
            return;
        }

        var (success, message) = await _authService.ResetPasswordAsync(email, currentPassword, newPassword);
        if (!success)
        {
            await DisplayAlertAsync("Error", message, "OK");
            return;
        }

        await DisplayAlertAsync("Success", $"{message} Please log in with the new password.", "OK");
        // The leading "///" makes this an absolute Shell route, replacing the current navigation
        // stack.
        await Shell.Current.GoToAsync("///LoginView");
    }

    private async void OnBackToLoginClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("///LoginView");
    }

    private async void OnSendFirebaseResetClicked(object sender, EventArgs e)
    {
        // The raw entry text goes to the service without the trimming or empty-field checks used
        // on submit.
        var (success, message) = await _authService.SendPasswordResetEmailAsync(EmailEntry.Text ?? string.Empty);
        await DisplayAlertAsync(success ? "Password Reset Request Accepted" : "Password Reset Email Failed", message, "OK");

        if (success)
        {
            await Shell.Current.GoToAsync("///LoginView");
        }
    }
}
