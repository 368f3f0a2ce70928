/*
 * Runs the sign-in page. The constructor shows either a remembered-session panel or the manual
 * fields, depending on AuthService.IsRemembered. Login_Clicked checks the fields, marks the page
 * busy and awaits LoginAsync. LoginAsync authenticates and handles forced password changes and
 * account-setup notices. It then rebuilds the AppShell access flags from the accessible view
 * names, navigates, and starts synchronization. The _loginInProgress flag is shared by login,
 * account setup and live validation, so a second operation cannot start while one runs. A failed
 * login logs out and resets the shell before the reported message reaches LoginStatus.
 */
using CharitySync.Services;

namespace CharitySync.Views;

public partial class LoginView : ContentPage
{
    private readonly AuthService _authService;
    private readonly IRemoteSyncMonitorService _syncMonitor;
    private readonly IOperationErrorReporter _errors;
    /// <summary>
    /// Changed only through SetLoginBusy; it blocks both Login_Clicked and AccountSetup_Clicked and
    /// pauses live field validation while set.
    /// </summary>
    private bool _loginInProgress;
    public OperationStatus LoginStatus { get; } = new();

    // Constructor to initialize the LoginPage
    public LoginView(AuthService authService, IRemoteSyncMonitorService syncMonitor, IOperationErrorReporter errors)
    {
        // Initialize the components defined in the XAML file
        InitializeComponent();
        
        // Store the injected AuthService and SyncMonitor
        _authService = authService;
        _syncMonitor = syncMonitor;
        _errors = errors;

        // Starts false, so if IsRemembered throws, the page falls back to manual sign-in and the
        // checkbox keeps its XAML value.
        bool rememberedSession = false;
        try
        {
            rememberedSession = _authService.IsRemembered();
            RememberMeCheckbox.IsChecked = rememberedSession;
        }
        catch
        {
        }

        if (rememberedSession)
            ShowRememberedSignIn();
        else
            ShowManualSignIn();
    }

    /// <summary>
    /// Shows the running indicator and remembered-session panel and hides the manual fields;
    /// nothing here starts a sign-in.
    /// </summary>
    public void ShowRememberedSignIn()
    {
        RememberedSessionIndicator.IsRunning = true;
        RememberedSessionContent.IsVisible = true;
        ManualLoginContent.IsVisible = false;
    }

    /// <summary>
    /// A null or blank message only switches panels and leaves the current status untouched.
    /// </summary>
    public void ShowManualSignIn(string? message = null)
    {
        RememberedSessionIndicator.IsRunning = false;
        RememberedSessionContent.IsVisible = false;
        ManualLoginContent.IsVisible = true;
        if (!string.IsNullOrWhiteSpace(message))
            LoginStatus.ShowWarning(message);
    }

    /// <summary>
    /// Pressing Enter in the password field goes through Login_Clicked, so the same busy guard and
    /// validation apply.
    /// </summary>
    private async void Password_Completed(object sender, EventArgs e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            Login_Clicked(sender, e);
        });
    }

    private void TogglePasswordVisibility_Clicked(object sender, EventArgs e)
    {
        try
        {
            // If the named entry is found, IsPassword is flipped and the button icon matches it:
            // hidden text shows eye.png and visible text shows eye_off.png.
            Entry? passwordEntry = this.FindByName<Entry>("PasswordEntry");
            if (passwordEntry != null)
            {
                passwordEntry.IsPassword = !passwordEntry.IsPassword;
                (sender as ImageButton)!.Source = passwordEntry.IsPassword ? "eye.png" : "eye_off.png";
            }
        }
        catch
        {
        }
    }

    private async void Login_Clicked(object sender, EventArgs e)
    {
        // Returns quietly while a login or account setup runs, so Enter followed by a click cannot
        // start two sign-ins.
        if (_loginInProgress)
            return;

        // Full validation shows required-field messages and moves focus to the first bad field.
        if (!ValidateLoginFields())
        {
            LoginStatus.ShowWarning("Correct the highlighted fields and try again.");
            return;
        }

        SetLoginBusy(true);
        // The monitor is told the session is not ready before any authentication work begins.
        _syncMonitor.SetSessionReady(false);
        LoginStatus.Begin("Signing in…");
        try
        {
            await LoginAsync();
        }
        catch (Exception ex)
        {
            // Any exception from LoginAsync logs out and resets the shell, so access flags or
            // session state set before the failure are cleared; GetLoginFailureMessage supplies
            // the user text handed to the reporter.
            _authService.Logout();
            if (Shell.Current is AppShell readyShell)
                readyShell.ResetLoggedOutState();
            LoginStatus.Fail(_errors.Report(ex,
                "completing login",
                GetLoginFailureMessage(ex)));
        }
        finally
        {
            // Runs on every path, including the early returns inside LoginAsync, so the buttons
            // are always re-enabled.
            SetLoginBusy(false);
        }
    }

    private void SetLoginBusy(bool isBusy)
    {
        _loginInProgress = isBusy;
        LoginButton.IsEnabled = !isBusy;
        AccountSetupButton.IsEnabled = !isBusy;
    }

    /// <summary>
    /// The Keychain message needs both Mac Catalyst and a matching exception; keychain-like text on
    /// other platforms gets the general message.
    /// </summary>
    internal static string GetLoginFailureMessage(Exception exception)
    {
        if (OperatingSystem.IsMacCatalyst() && IsMacKeychainFailure(exception))
        {
            return "Login could not complete because this Mac installation cannot access its secure Keychain. Install the latest CharitySync update and try again. Your online data was not changed.";
        }

        return "Login could not complete. CharitySync could not prepare its local offline data. Your online data was not changed. Close and reopen the app, then try again.";
    }

    internal static bool IsMacKeychainFailure(Exception exception)
    {
        // Walks the exception and each InnerException in turn, and a match at any level returns
        // true; for example, a wrapper whose inner message contains "SecItemAdd" counts. Words
        // match case-insensitively, while the numeric code matches ordinally.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            string message = current.Message;
            if (message.Contains("Keychain", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Missing Entitlement", StringComparison.OrdinalIgnoreCase)
                || message.Contains("MissingEntitlement", StringComparison.OrdinalIgnoreCase)
                || message.Contains("errSecMissingEntitlement", StringComparison.OrdinalIgnoreCase)
                || message.Contains("SecItemAdd", StringComparison.OrdinalIgnoreCase)
                || message.Contains("NSOSStatusErrorDomain", StringComparison.OrdinalIgnoreCase)
                || message.Contains("-34018", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private async Task LoginAsync()
    {
        // The email is trimmed but the password is not, so spaces at either end of the password
        // are sent as typed.
        var email = UserNameEntry.Text?.Trim() ?? string.Empty;
        var password = PasswordEntry.Text ?? string.Empty;
        // If the checkbox cannot be found, rememberMe is false.
        CheckBox? rememberMeCheckbox = this.FindByName<CheckBox>("RememberMeCheckbox");
        var rememberMe = rememberMeCheckbox?.IsChecked ?? false;

        AppShell? appShell = Shell.Current as AppShell;
        // The access flags live on AppShell, so without it the method fails before calling
        // AuthenticateUser.
        if (appShell == null)
        {
            LoginStatus.Fail("The application navigation is not ready. Close and reopen CharitySync, then try again.");
            return;
        }

        bool isAuthenticated;
        List<string> accessibleViews;
        // Authentication repeats only when the user picks Retry after an account-setup notice;
        // every other path breaks out or returns.
        while (true)
        {
            bool mustChangePassword;
            (isAuthenticated, accessibleViews, mustChangePassword) =
                await _authService.AuthenticateUser(email, password, rememberMe);

            // A required password change wins over every other outcome and leaves without setting
            // any access.
            if (mustChangePassword)
            {
                await DisplayAlertAsync("Password Reset", "You must set a new password before continuing.", "OK");
                LoginStatus.Clear();
                await Shell.Current.GoToAsync("ResetPasswordView");
                return;
            }

            // An authenticated offline session continues at once, even if a notice is set.
            if (isAuthenticated && _authService.IsOfflineSession)
                break;

            // With no notice, success continues and failure shows the credentials message. With a
            // notice, even an authenticated online result goes through the alert and the action
            // sheet.
            if (string.IsNullOrWhiteSpace(_authService.FirebaseIdentityNotice))
            {
                if (isAuthenticated)
                    break;
                LoginStatus.Fail("The email address or password was not accepted. Check both fields and try again.");
                return;
            }

            await DisplayAlertAsync("Account setup", _authService.FirebaseIdentityNotice!, "Continue");
            var repairChoice = await DisplayActionSheetAsync(
                "Choose the next action",
                "Return to Login",
                "Close Application",
                "Retry");
            // Retry calls AuthenticateUser again with the same email, password and rememberMe
            // values.
            if (string.Equals(repairChoice, "Retry", StringComparison.Ordinal))
                continue;

            // Every choice other than Retry clears the session, the password and the status before
            // returning, so no half-finished sign-in is left behind.
            _authService.Logout();
            appShell.ResetLoggedOutState();
            PasswordEntry.Text = string.Empty;
            LoginStatus.Clear();
            // Close Application closes the first open window if there is one; any other choice
            // just leaves the cleared login page in place.
            if (string.Equals(repairChoice, "Close Application", StringComparison.Ordinal))
            {
                var repairWindow = Application.Current?.Windows.FirstOrDefault();
                if (repairWindow != null)
                    Application.Current.CloseWindow(repairWindow);
            }
            return;
        }

        // Only an online session prompts for invitations. If the prompt returns true, the view
        // list from AuthenticateUser is replaced by a fresh one from
        // GetAccessibleViewsForCurrentUserAsync.
        bool refreshAccessibleViews = isAuthenticated && !_authService.IsOfflineSession;
        if (refreshAccessibleViews)
            refreshAccessibleViews = await appShell.PromptForOrganizationInvitationsAsync();

        if (refreshAccessibleViews)
        {
            accessibleViews = await _authService.GetAccessibleViewsForCurrentUserAsync();
        }
        // Every flag is reset first, with landing on, so rights from an earlier session do not
        // carry over; only names in accessibleViews turn flags back on.
        appShell.HasMessageAccess = false;
        appShell.HasLandingAccess = true;
        appShell.HasMemberAccess = false;
        appShell.HasIncomeAccess = false;
        appShell.HasBylawsAccess = false;
        appShell.HasBudgetAccess = false;
        appShell.HasExpensesAccess = false;
        appShell.HasAttendanceAccess = false;
        appShell.HasMinutesAccess = false;
        appShell.HasEventsCalendarAccess = false;
        appShell.HasAdminDataExplorerAccess = false;
        appShell.HasOrganizationAccess = false;
        appShell.HasMaintenanceAccess = false;
        appShell.HasTrainingAccess = false;
        appShell.HasFinancialReportsAccess = false;
        appShell.HasBankAccountAccess = false;

        if (isAuthenticated)
        {
            // Names must equal the view type name exactly. Unknown names are ignored and
            // duplicates are harmless; for example, ["MemberView", "BudgetView"] turns on only
            // member and budget access.
            foreach (string viewName in accessibleViews)
            {
                if (viewName == nameof(MemberView))
                    appShell.HasMemberAccess = true;
                if (viewName == nameof(MessagingView))
                    appShell.HasMessageAccess = true;
                if (viewName == nameof(IncomeView))
                    appShell.HasIncomeAccess = true;
                if (viewName == nameof(BylawsPage))
                    appShell.HasBylawsAccess = true;
                if (viewName == nameof(BudgetView))
                    appShell.HasBudgetAccess = true;
                if (viewName == nameof(ExpensesView))
                    appShell.HasExpensesAccess = true;
                if (viewName == nameof(EventsCalendarView))
                    appShell.HasEventsCalendarAccess = true;
                if (viewName == nameof(AttendanceView))
                    appShell.HasAttendanceAccess = true;
                if (viewName == nameof(MinutesPage))
                    appShell.HasMinutesAccess = true;
                if (viewName == nameof(AdminDataExplorerView))
                    appShell.HasAdminDataExplorerAccess = true;
                if (viewName == nameof(OrganizationAccessView))
                    appShell.HasOrganizationAccess = true;
                if (viewName == nameof(FinancialReportsView))
                    appShell.HasFinancialReportsAccess = true;
                if (viewName == nameof(BankAccountView))
                    appShell.HasBankAccountAccess = true;
                if (viewName == nameof(TrainingView))
                    appShell.HasTrainingAccess = true;
                if (viewName == nameof(MaintenanceView))
                    appShell.HasMaintenanceAccess = true;
            }

            var availableOrganizations = await _authService.GetOrganizationsForCurrentUserAsync();
            string? currentMemberId = _authService.GetCurrentMemberId();
            // Organizations are set up only when there is a non-blank member id.
            if (!string.IsNullOrWhiteSpace(currentMemberId))
                await appShell.InitializeOrganizationsAsync(currentMemberId, availableOrganizations);
            // The member id is used as the organization id for navigation, page restore and
            // synchronization below.
            string? organizationId = currentMemberId;

            // The initial page is shown before the session is activated, and the remembered page
            // is restored over it afterwards.
            await appShell.NavigateToInitialPageAsync(organizationId);
            appShell.ActivateAuthenticatedSession();
            await appShell.RestoreRememberedPageAsync(organizationId);
            appShell.PromptForWindowsUpdateAfterLoginAsync();
            LoginStatus.Complete(_authService.IsOfflineSession
                ? "Signed in offline. Cached data is available; changes will synchronize when internet returns."
                : "Signed in.");

            // Synchronization runs last and only with a non-blank id; because Login_Clicked awaits
            // this method, the buttons stay disabled until it finishes.
            if (!string.IsNullOrWhiteSpace(organizationId))
                await appShell.RunInitialSynchronizationAsync(organizationId);
        }
    }

    /// <summary>
    /// Clears the session, shell state and password before opening onboarding, under the same busy
    /// guard as login.
    /// </summary>
    private async void AccountSetup_Clicked(object sender, EventArgs e)
    {
        if (_loginInProgress)
            return;

        SetLoginBusy(true);
        try
        {
            _syncMonitor.SetSessionReady(false);
            _authService.Logout();
            (Shell.Current as AppShell)?.ResetLoggedOutState();
            PasswordEntry.Text = string.Empty;
            await Shell.Current.GoToAsync("AccountOnboardingView");
        }
        catch (Exception ex)
        {
            LoginStatus.Fail(_errors.Report(ex, "opening account setup", "Account setup could not be opened. Please retry."));
        }
        finally
        {
            SetLoginBusy(false);
        }
    }

    private void ResetPassword_Clicked(object sender, EventArgs e)
    {
        Shell.Current.GoToAsync("ResetPasswordView");
    }

    private void LoginField_Changed(object sender, TextChangedEventArgs e)
    {
        // Live checks hide the required-field messages, so clearing a field removes its error
        // while a malformed email still shows one.
        if (!_loginInProgress)
            ValidateLoginFields(showRequiredErrors: false);
    }

    private bool ValidateLoginFields(bool showRequiredErrors = true)
    {
        string username = UserNameEntry.Text?.Trim() ?? string.Empty;
        string password = PasswordEntry.Text ?? string.Empty;
        string usernameError = string.Empty;
        string passwordError = string.Empty;

        if (string.IsNullOrWhiteSpace(username))
        {
            usernameError = showRequiredErrors ? "Enter your email address." : string.Empty;
        }
        else if (!IsValidEmail(username))
        {
            usernameError = "Enter a valid email address, such as name@example.com.";
        }

        // A blank password passes only if AuthService.IsDebugEmptyPasswordAllowed accepts it.
        if (string.IsNullOrWhiteSpace(password) && !AuthService.IsDebugEmptyPasswordAllowed(password))
        {
            passwordError = showRequiredErrors ? "Enter your password." : string.Empty;
        }

        SetFieldError(EmailErrorLabel, usernameError);
        SetFieldError(PasswordErrorLabel, passwordError);

        if (showRequiredErrors)
        {
            if (!string.IsNullOrEmpty(usernameError))
                UserNameEntry.Focus();
            else if (!string.IsNullOrEmpty(passwordError))
                PasswordEntry.Focus();
        }

        // The blank checks are repeated because, when showRequiredErrors is false, blank fields
        // leave the error strings empty; the error strings alone would let empty input pass.
        return string.IsNullOrEmpty(usernameError)
            && string.IsNullOrEmpty(passwordError)
            && !string.IsNullOrWhiteSpace(username)
            && (!string.IsNullOrWhiteSpace(password) || AuthService.IsDebugEmptyPasswordAllowed(password));
    }

    private static bool IsValidEmail(string value)
    {
        try
        {
            var address = new System.Net.Mail.MailAddress(value);
            return address.Address.Equals(value, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An empty or whitespace message hides the label as well as clearing it.
    /// </summary>
    private static void SetFieldError(Label label, string message)
    {
        label.Text = message;
        label.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    private async void Privacy_Clicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("PrivacyView");
    }

    private async void Landing_Clicked(object sender, EventArgs e)
    {
        // The "///" prefix navigates to the landing page as an absolute Shell route.
        await Shell.Current.GoToAsync("///LandingPage");
    }
}
