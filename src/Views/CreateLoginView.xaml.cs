/*
 * Runs a sign-up form. It checks the email, password and confirmation as the user types and again
 * on submit, then calls the onboarding service to register and reports the outcome through
 * RegistrationStatus. Each registration attempt gets its own generation number and cancellation
 * source. Leaving the page or going back raises the generation and cancels the attempt, so
 * IsCurrent discards a late result instead of letting it update the page. While a request runs,
 * SetRegistrationBusy locks the inputs and the button, and its flag also blocks double submits and
 * live revalidation.
 */
using CharitySync.Services;

namespace CharitySync.Views;

public partial class CreateLoginView
{
    private readonly IAccountOnboardingService _onboarding;
    private readonly IOperationErrorReporter _errors;
    private CancellationTokenSource? _registrationCancellation;
    /// <summary>
    /// Raised for each new attempt and by InvalidateOperation. An awaited call acts on its result
    /// only if the value it captured still matches.
    /// </summary>
    private long _generation;
    /// <summary>
    /// True between OnAppearing and OnDisappearing. The click handlers do nothing while it is
    /// false.
    /// </summary>
    private bool _active;
    private bool _registrationInProgress;

    public OperationStatus RegistrationStatus { get; } = new();

    public CreateLoginView(IAccountOnboardingService onboarding, IOperationErrorReporter errors)
    {
        InitializeComponent();
        _onboarding = onboarding;
        _errors = errors;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _active = true;
        SetRegistrationBusy(false);
        RegistrationStatus.Clear();
        (Shell.Current as AppShell)?.ResetLoggedOutState();
    }

    protected override void OnDisappearing()
    {
        _active = false;
        // Cancels any pending registration before signing out, so its continuation finds itself
        // stale and leaves the status and busy state alone.
        InvalidateOperation();
        _onboarding.SignOut();
        PasswordEntry.Text = string.Empty;
        ConfirmPasswordEntry.Text = string.Empty;
        base.OnDisappearing();
    }

    private async void CreateAccount_Clicked(object? sender, EventArgs e)
    {
        if (!_active || _registrationInProgress) return;
        if (!ValidateRegistrationFields(showRequiredErrors: true))
        {
            RegistrationStatus.ShowWarning("Correct the highlighted fields before creating the account.");
            return;
        }
        var email = EmailEntry.Text?.Trim() ?? string.Empty;
        var password = PasswordEntry.Text ?? string.Empty;
        // For example, the first attempt takes generation 1. If the page disappears during the
        // await, _generation becomes 2, IsCurrent fails, and the result is dropped.
        var generation = ++_generation;
        var cancellation = new CancellationTokenSource();
        _registrationCancellation = cancellation;
        SetRegistrationBusy(true);
        RegistrationStatus.Begin("Creating your secure sign-in…");
        try
        {
            var result = await _onboarding.RegisterAsync(email, password, cancellation.Token);
            if (!IsCurrent(generation, cancellation)) return;
            if (!result.Success)
            {
                RegistrationStatus.ShowWarning(result.Message);
                return;
            }
            PasswordEntry.Text = string.Empty;
            ConfirmPasswordEntry.Text = string.Empty;
            RegistrationStatus.Complete(result.Message);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!IsCurrent(generation, cancellation)) return;
            RegistrationStatus.Fail(_errors.Report(ex, "creating an online sign-in", "Sign-in creation could not be confirmed. Check your email or return to account setup; do not repeatedly submit the same request."));
        }
        finally
        {
            // Only the current attempt clears the busy state, so a stale attempt cannot unlock
            // controls that belong to a newer attempt or to a page that was reset. Either way,
            // this attempt disposes its own source.
            if (IsCurrent(generation, cancellation))
            {
                _registrationCancellation = null;
                SetRegistrationBusy(false);
            }
            cancellation.Dispose();
        }
    }

    private void RegistrationField_Changed(object? sender, TextChangedEventArgs e)
    {
        if (!_registrationInProgress) ValidateRegistrationFields(showRequiredErrors: false);
    }

    private bool ValidateRegistrationFields(bool showRequiredErrors)
    {
        var email = EmailEntry.Text?.Trim() ?? string.Empty;
        var password = PasswordEntry.Text ?? string.Empty;
        var confirmation = ConfirmPasswordEntry.Text ?? string.Empty;
        // While the user is typing, an empty field shows no message. The "required" messages
        // appear only on submit, so the form does not flag fields the user has not reached yet.
        var emailMessage = email.Length == 0
            ? showRequiredErrors ? "Enter your email address." : string.Empty
            : !IsValidEmail(email) ? "Enter a valid email address, such as name@example.com." : string.Empty;
        var passwordMessage = password.Length == 0
            ? showRequiredErrors ? "Enter a password." : string.Empty
            : !MeetsPasswordRequirements(password) ? "Use 8 or more characters with uppercase, lowercase, and a number." : string.Empty;
        var confirmationMessage = confirmation.Length == 0
            ? showRequiredErrors ? "Re-enter your password." : string.Empty
            : !string.Equals(password, confirmation, StringComparison.Ordinal) ? "Passwords do not match." : string.Empty;
        SetFieldError(EmailErrorLabel, emailMessage);
        SetFieldError(PasswordErrorLabel, passwordMessage);
        SetFieldError(ConfirmPasswordErrorLabel, confirmationMessage);
        // Focus moves to the first field with an error, checked in the order email, password,
        // confirmation.
        if (showRequiredErrors)
        {
            if (emailMessage.Length > 0) EmailEntry.Focus();
            else if (passwordMessage.Length > 0) PasswordEntry.Focus();
            else if (confirmationMessage.Length > 0) ConfirmPasswordEntry.Focus();
        }
        // Lengths are checked again because when showRequiredErrors is false, an empty field
        // produces no message but must still fail.
        return email.Length > 0 && password.Length > 0 && confirmation.Length > 0 &&
            emailMessage.Length == 0 && passwordMessage.Length == 0 && confirmationMessage.Length == 0;
    }

    private void SetRegistrationBusy(bool busy)
    {
        _registrationInProgress = busy;
        CreateAccountButton.IsEnabled = !busy;
        EmailEntry.IsEnabled = !busy;
        PasswordEntry.IsEnabled = !busy;
        ConfirmPasswordEntry.IsEnabled = !busy;
    }

    private bool IsCurrent(long generation, CancellationTokenSource cancellation)
    {
        // All four conditions must hold: the page is still shown, no newer attempt has started,
        // this source is still the registered one, and it has not been cancelled.
        return _active && generation == _generation && ReferenceEquals(_registrationCancellation, cancellation) && !cancellation.IsCancellationRequested;
    }

    private void InvalidateOperation()
    {
        _generation++;
        var cancellation = _registrationCancellation;
        // The field is cleared before Cancel, so any continuation that Cancel runs synchronously
        // already sees the attempt as stale.
        _registrationCancellation = null;
        cancellation?.Cancel();
        SetRegistrationBusy(false);
    }

    private static bool MeetsPasswordRequirements(string value)
        => value.Length is >= 8 and <= 128 && value.Any(char.IsUpper) && value.Any(char.IsLower) && value.Any(char.IsDigit);
    private static bool IsValidEmail(string value)
    {
        try
        {
            // MailAddress also accepts forms such as a display name followed by an address in
            // angle brackets. Requiring the parsed Address to equal the input rejects those forms,
            // and any parse exception returns false.
            return value.Length <= 254 && new System.Net.Mail.MailAddress(value).Address.Equals(value, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void SetFieldError(Label label, string message)
    {
        label.Text = message;
        // An empty or whitespace-only message hides the label.
        label.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    private async void BackToSetup_Clicked(object? sender, EventArgs e)
    {
        if (!_active) return;
        // Cancels any running registration before signing out and navigating up one level.
        InvalidateOperation();
        _onboarding.SignOut();
        try { await Shell.Current.GoToAsync(".."); }
        catch (Exception ex) { RegistrationStatus.Fail(_errors.Report(ex, "returning to account setup", "Return navigation could not complete. Use the back button to return to sign-in.")); }
    }
}
