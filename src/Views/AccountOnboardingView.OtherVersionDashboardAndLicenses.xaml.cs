/*
 * Builds an account-setup page entirely in code, with a sign-in panel and a verified-account panel
 * that holds license and plan cards. ShowSignIn, ShowUnavailable and ShowVerified switch between
 * these panels. On non-Windows devices only a blocked status is shown. Otherwise the constructor
 * either loads the dashboard for an existing subscription or shows sign-in. Sign-in, register and
 * refresh all go through RefreshDashboardAsync, which re-checks the server session, caches the
 * dashboard and license summary, and renders them. After a successful sign-in or register it also
 * opens the paid-setup modal unless license access is already granted.
 */
using System.Text.RegularExpressions;
using CharitySync.Data;
using CharitySync.Services;
using CharitySync.Views.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using static Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page;
using UIModalPresentationStyle = Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle;

namespace CharitySync.Views;

public partial class AccountOnboardingView : ContentPage
{
    /// <summary>
    /// Set for the whole run of the sign-in, register, refresh and paid-setup handlers, so repeated
    /// clicks are ignored. Each handler clears it in a finally block, so a thrown error cannot
    /// leave the buttons dead. Sign-out only reads it.
    /// </summary>
    private bool isBusy;
    /// <summary>
    /// Null until a refresh succeeds. OpenCurrentPaidSetupAsync treats null as "refresh first", and
    /// the render methods treat it as "nothing loaded".
    /// </summary>
    private SubscriptionCenterDashboard? lastDashboard;
    /// <summary>
    /// Drives IsCompletingAccountSetup and is passed to SubscriptionCenterView when the paid setup
    /// opens.
    /// </summary>
    private LicenseSummary? lastLicenseSummary;

    /// <summary>
    /// These controls are created in InitializeComponent, so the constructor must call it before
    /// any Show method touches them.
    /// </summary>
    private Border SetupSignInPanel;
    private Entry SetupEmailEntry;
    private Entry SetupPasswordEntry;
    private Button SetupSignInButton;
    private Button SetupRegisterButton;
    private VerticalStackLayout VerifiedAccountPanel;
    private Label VerifiedEmailLabel;
    private Button SetupRefreshButton;
    private Button SetupPaidButton;
    private Label LicenseSummaryLabel;
    private VerticalStackLayout LicenseCards;
    private VerticalStackLayout PlanCards;
    private Button SetupSignOutButton;

    public AccountOnboardingView()
    {
        InitializeComponent();
        // AppUiStyles.Dictionary is merged only after InitializeComponent has run. Styles looked
        // up during construction therefore come from application resources or stay null. The
        // render methods run later and can see this dictionary.
        Resources.MergedDictionaries.Add(AppUiStyles.Dictionary);
        ControlStyling.Apply(this);
        SetupStatus = OperationStatus.Checking("Preparing account setup...");
        EnableSetupCloseForBackHardwareKey();

        // Returns before any session check, leaving both panels hidden and both sign-in buttons
        // disabled by ShowUnavailable.
        if (!OperatingSystem.IsWindows())
        {
            ShowUnavailable("Account setup is not available on this device.");
            return;
        }

        if (CharitySyncDbServices.CurrentSubscription is not null)
        {
            // Not awaited, because a constructor cannot await. The "Preparing" status stays
            // visible until LoadDashboardAsync replaces it.
            _ = LoadDashboardAsync();
        }
        else
        {
            ShowSignIn();
        }
    }

    /// <summary>
    /// Starts with the sign-in panel visible, and the verified panel and sign-out button hidden.
    /// The Show methods flip these flags later.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Account setup";
        Style = FindStaticStyle("AppPageStyle");
        Shell.SetFlyoutBehavior(this, FlyoutBehavior.Disabled);
        SafeAreaEdges = SafeAreaEdges.All;

        var content = new VerticalStackLayout
        {
            Padding = DeviceInfo.Idiom == DeviceIdiom.Phone ? new Thickness(20, 24, 20, 36) : new Thickness(24),
            MaximumWidthRequest = 940,
            HorizontalOptions = LayoutOptions.Fill,
            Spacing = 18
        };

        var header = new VerticalStackLayout { Spacing = 6 };
        header.Children.Add(new Label { Text = "Welcome to CharitySync", Style = FindStaticStyle("AppPageTitleStyle") });
        header.Children.Add(new Label { Text = "Set up your sign-in before purchasing a plan or joining a team. This workspace does not open any organization's data.", Style = FindStaticStyle("AppSecondaryTextStyle") });
        content.Children.Add(header);

        var noticeStack = new VerticalStackLayout { Spacing = 6 };
        noticeStack.Children.Add(new Label { Text = "Verified account setup", FontAttributes = FontAttributes.Bold });
        noticeStack.Children.Add(new Label { Text = "Verify your sign-in here, then open secure purchase and organization setup to check server availability. New-user invitation acceptance is not available yet.", LineBreakMode = LineBreakMode.WordWrap });
        noticeStack.Children.Add(new Label { Text = "A sign-in does not include an organization license. Each purchased license covers one organization; invited team members will not need their own subscription.", Style = FindStaticStyle("AppSecondaryTextStyle") });
        content.Children.Add(new Border { Style = FindStaticStyle("AppPanelStyle"), AutomationId = "AccountSetupAvailabilityNotice", Content = noticeStack });

        var statusView = new OperationStatusView();
        statusView.SetBinding(BindingContextProperty, new Binding(nameof(SetupStatus), source: this));
        content.Children.Add(statusView);

        var signInStack = new VerticalStackLayout { Spacing = 12, MaximumWidthRequest = 560, HorizontalOptions = LayoutOptions.Fill };
        signInStack.Children.Add(new Label { Text = "Sign in to account setup", Style = FindStaticStyle("AppSectionTitleStyle") });
        signInStack.Children.Add(new Label { Text = "Use a verified email address. This does not sign you in to an organization's workspace.", Style = FindStaticStyle("AppSecondaryTextStyle") });
        signInStack.Children.Add(new Label { Text = "Email address", Style = FindStaticStyle("AppFieldLabelStyle") });
        SetupEmailEntry = new Entry { Placeholder = "you@example.com", Keyboard = Keyboard.Email, ReturnType = ReturnType.Next, MaxLength = 254, AutomationId = "AccountSetupEmail" };
        signInStack.Children.Add(SetupEmailEntry);
        signInStack.Children.Add(new Label { Text = "Password", Style = FindStaticStyle("AppFieldLabelStyle") });
        SetupPasswordEntry = new Entry { Placeholder = "Password", IsPassword = true, ReturnType = ReturnType.Go, MaxLength = 128, AutomationId = "AccountSetupPassword" };
        SetupPasswordEntry.Completed += SetupPassword_Completed;
        signInStack.Children.Add(SetupPasswordEntry);
        SetupSignInButton = new Button { Text = "Sign in to account setup", AutomationId = "AccountSetupSignIn" };
        SetupSignInButton.Clicked += SignIn_Clicked;
        signInStack.Children.Add(SetupSignInButton);
        SetupRegisterButton = new Button { Text = "Create a sign-in account", Style = FindStaticStyle("AppSecondaryButtonStyle"), AutomationId = "AccountSetupRegister" };
        SetupRegisterButton.Clicked += Register_Clicked;
        signInStack.Children.Add(SetupRegisterButton);
        SetupSignInPanel = new Border { Style = FindStaticStyle("AppPanelStyle"), Content = signInStack };
        content.Children.Add(SetupSignInPanel);

        VerifiedAccountPanel = new VerticalStackLayout { IsVisible = false, Spacing = 18 };

        var accountStack = new VerticalStackLayout { Spacing = 8 };
        accountStack.Children.Add(new Label { Text = "Your verified account", Style = FindStaticStyle("AppSectionTitleStyle") });
        VerifiedEmailLabel = new Label { FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.CharacterWrap, AutomationId = "AccountSetupVerifiedEmail" };
        accountStack.Children.Add(VerifiedEmailLabel);
        accountStack.Children.Add(new Label { Text = "No organization access has been granted by this check. Existing organization members should return to the normal sign-in screen.", Style = FindStaticStyle("AppSecondaryTextStyle") });
        SetupRefreshButton = new Button { Text = "Refresh license status", Style = FindStaticStyle("AppSecondaryButtonStyle"), HorizontalOptions = LayoutOptions.Start, AutomationId = "AccountSetupRefresh" };
        SetupRefreshButton.Clicked += Refresh_Clicked;
        accountStack.Children.Add(SetupRefreshButton);
        SetupPaidButton = new Button { Text = "Purchase or finish organization setup", AutomationId = "AccountSetupPaidSetup" };
        SetupPaidButton.Clicked += PaidSetup_Clicked;
        accountStack.Children.Add(SetupPaidButton);
        VerifiedAccountPanel.Children.Add(new Border { Style = FindStaticStyle("AppPanelStyle"), Content = accountStack });

        var licenseSection = new VerticalStackLayout { Spacing = 10 };
        licenseSection.Children.Add(new Label { Text = "Your licenses", Style = FindStaticStyle("AppSectionTitleStyle") });
        LicenseSummaryLabel = new Label { Style = FindStaticStyle("AppSecondaryTextStyle"), AutomationId = "AccountSetupLicenseSummary" };
        licenseSection.Children.Add(LicenseSummaryLabel);
        LicenseCards = new VerticalStackLayout { Spacing = 10, AutomationId = "AccountSetupLicenseList" };
        licenseSection.Children.Add(LicenseCards);
        VerifiedAccountPanel.Children.Add(licenseSection);

        var planSection = new VerticalStackLayout { Spacing = 10 };
        planSection.Children.Add(new Label { Text = "Proposed organization plans", Style = FindStaticStyle("AppSectionTitleStyle") });
        planSection.Children.Add(new Label { Text = "Draft monthly USD prices, not offers for purchase. Each plan includes one organization and up to 10 named managing users, including its owner. SMS, taxes and separately disclosed charges are additional.", Style = FindStaticStyle("AppSecondaryTextStyle") });
        PlanCards = new VerticalStackLayout { Spacing = 10, AutomationId = "AccountSetupPlanList" };
        planSection.Children.Add(PlanCards);
        VerifiedAccountPanel.Children.Add(planSection);

        content.Children.Add(VerifiedAccountPanel);

        var footer = new VerticalStackLayout { Spacing = 8 };
        SetupSignOutButton = new Button { Text = "Sign out of account setup", IsVisible = false, Style = FindStaticStyle("AppSecondaryButtonStyle"), AutomationId = "AccountSetupSignOut" };
        SetupSignOutButton.Clicked += SignOut_Clicked;
        footer.Children.Add(SetupSignOutButton);
        var backButton = new Button { Text = "Back to organization sign-in", Style = FindStaticStyle("AppSecondaryButtonStyle"), AutomationId = "AccountSetupBackToLogin" };
        backButton.Clicked += BackToSignIn_Clicked;
        footer.Children.Add(backButton);
        content.Children.Add(footer);

        Content = new ScrollView
        {
            SafeAreaEdges = new SafeAreaEdges(SafeAreaRegions.SoftInput),
            Content = content
        };
    }

    /// <summary>
    /// Looks in the page's own resources first, then in the application's. For example, a key
    /// missing from both, or one holding a non-Style value, gives null, so the control simply keeps
    /// its default look.
    /// </summary>
    private Style? FindStaticStyle(string key) =>
        Resources.TryGetValue(key, out var value) || (Application.Current?.Resources.TryGetValue(key, out value) ?? false)
            ? value as Style
            : null;

    private async Task LoadDashboardAsync()
    {
        // Any non-authenticated status clears the stored session. The block is shown as temporary
        // only when the status is Unknown, meaning the outcome could not be determined.
        SetupStatus = OperationStatus.Checking("Checking sign-in...");
        var session = await CharitySyncDbServices.RequireAuthenticatedServerSessionAsync().ConfigureAwait(true);
        if (session.Status != SessionStatus.Authenticated || session.VerifiedSession is null)
        {
            CharitySyncDbServices.ClearServerSession();
            ShowSignIn("Please sign in to continue account setup.", session.Status == SessionStatus.Unknown);
            return;
        }

        await RefreshDashboardAsync(false).ConfigureAwait(true);
    }

    /// <summary>
    /// openInitialStep is true only after sign-in or register. In that case the paid-setup modal
    /// opens right after rendering.
    /// </summary>
    private async Task RefreshDashboardAsync(bool openInitialStep)
    {
        try
        {
            SetupStatus = OperationStatus.Checking("Checking account setup...");
            var session = await CharitySyncDbServices.RequireAuthenticatedServerSessionAsync().ConfigureAwait(true);
            if (session.Status != SessionStatus.Authenticated || session.VerifiedSession is null)
            {
                CharitySyncDbServices.ClearServerSession();
                ShowSignIn("Please sign in to continue account setup.", session.Status == SessionStatus.Unknown);
                return;
            }

            // Both values are cached before ShowVerified, because RenderLicenses and RenderPlans
            // read the fields rather than taking arguments. A throw from either call lands in the
            // catch and hides both panels.
            lastDashboard = await SubscriptionServices.GetSubscriptionCenterDashboardAsync().ConfigureAwait(true);
            lastLicenseSummary = await SubscriptionServices.GetCurrentLicenseSummaryAsync().ConfigureAwait(true);
            // Prefers a freshly fetched verified session and falls back to the one returned by the
            // earlier check.
            ShowVerified(await CharitySyncDbServices.VerifiedSessionAsync().ConfigureAwait(true) ?? session.VerifiedSession);

            // Skips the automatic modal when the license summary already reports AccessGranted.
            if (openInitialStep && !IsCompletingAccountSetup)
            {
                await OpenCurrentPaidSetupAsync().ConfigureAwait(true);
            }
        }
        catch (Exception error)
        {
            // Both panels are hidden, leaving only the status and the footer. "Back to
            // organization sign-in" brings the sign-in panel back.
            ShowUnavailable(ServerErrorMessages.From(error), true);
        }
    }

    private bool IsCompletingAccountSetup =>
        lastLicenseSummary?.LicenseAccess == LicenseAccess.AccessGranted;

    /// <summary>
    /// async void because this is an event handler. Errors are caught here so they do not escape to
    /// the UI thread.
    /// </summary>
    private async void SignIn_Clicked(object? sender, EventArgs e)
    {
        if (isBusy) return;
        isBusy = true;
        try
        {
            SetupStatus = OperationStatus.Checking("Signing in...");
            var result = await CharitySyncDbServices.LoginToServerWorkspaceAsync(
                SetupEmailEntry.Text ?? string.Empty, SetupPasswordEntry.Text ?? string.Empty).ConfigureAwait(true);
            if (!result.Success)
            {
                // A failure counts as temporary when its message mentions connectivity or the
                // server. For example, "Server unavailable" is temporary, while "Invalid password"
                // is not.
                ShowSignIn(result.Message, IsTemporaryServerFailure(result.Message));
                return;
            }

            // The password is cleared only on success, so a failed attempt keeps both entries for
            // retrying.
            SetupPasswordEntry.Text = string.Empty;
            await RefreshDashboardAsync(true).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            ShowSignIn(ServerErrorMessages.From(error), true);
        }
        finally
        {
            isBusy = false;
        }
    }

    private async void Register_Clicked(object? sender, EventArgs e)
    {
        if (isBusy) return;
        isBusy = true;
        try
        {
            SetupStatus = OperationStatus.Checking("Checking sign-up...");
            var result = await CharitySyncDbServices.RegisterOnServerWorkspaceAsync(
                SetupEmailEntry.Text ?? string.Empty, SetupPasswordEntry.Text ?? string.Empty).ConfigureAwait(true);
            if (!result.Success)
            {
                // Registration failures are always shown as non-temporary, with the server message
                // appended to a fixed prefix.
                ShowSignIn($"Both secure email confirmation and this account data foundation are required. {result.Message}");
                return;
            }

            SetupPasswordEntry.Text = string.Empty;
            await RefreshDashboardAsync(true).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            ShowSignIn(ServerErrorMessages.From(error), true);
        }
        finally
        {
            isBusy = false;
        }
    }

    private async void Refresh_Clicked(object? sender, EventArgs e)
    {
        if (isBusy) return;
        isBusy = true;
        try
        {
            await RefreshDashboardAsync(false).ConfigureAwait(true);
        }
        finally
        {
            isBusy = false;
        }
    }

    private async void PaidSetup_Clicked(object? sender, EventArgs e)
    {
        if (isBusy) return;
        isBusy = true;
        try
        {
            await OpenCurrentPaidSetupAsync().ConfigureAwait(true);
        }
        finally
        {
            isBusy = false;
        }
    }

    private async void SignOut_Clicked(object? sender, EventArgs e)
    {
        if (isBusy) return;
        // Does not set isBusy, so the confirmation can appear while no handler is running.
        var confirmed = await DisplayAlertAsync(
            "Sign out",
            "Sign out of the current account workspace?",
            "Sign out",
            "Cancel");
        if (!confirmed) return;

        CharitySyncDbServices.Logout();
        ShowSignIn("Signed out. Sign in to continue account setup.");
    }

    private void BackToSignIn_Clicked(object? sender, EventArgs e)
    {
        // Stays on this page and only resets it to the sign-in panel without a message.
        CharitySyncDbServices.ClearServerSession();
        ShowSignIn();
    }

    private void SetupPassword_Completed(object? sender, EventArgs e)
    {
        // Pressing Go on the password entry takes the same path as the button, including the
        // isBusy guard.
        SignIn_Clicked(sender, EventArgs.Empty);
    }

    private async Task OpenCurrentPaidSetupAsync()
    {
        // Loads the dashboard once on demand. The call passes false so it cannot re-enter this
        // method. If the load fails, the error or sign-in view is already showing, so the method
        // returns.
        if (lastDashboard is null)
        {
            await RefreshDashboardAsync(false).ConfigureAwait(true);
            if (lastDashboard is null) return;
        }

        SetupStatus = OperationStatus.Checking("Checking secure setup...");
        var page = new SubscriptionCenterView(AccountSetupMode.OrganizationSetup, lastLicenseSummary, "Account setup");
        // Presents full screen on iOS. Other platforms ignore this setting.
        page.On<iOS>().SetModalPresentationStyle(UIModalPresentationStyle.FullScreen);

        await Navigation.PushModalAsync(new NavigationPage(page) { BarBackgroundColor = Colors.Transparent, BarTextColor = Colors.White }, true).ConfigureAwait(true);
        // Runs only after the modal push completes, replacing the "Checking secure setup" status.
        SetupStatus = OperationStatus.Idle();
    }

    private void ShowSignIn(string? message = null, bool isTemporary = false)
    {
        SetupSignInPanel.IsVisible = true;
        VerifiedAccountPanel.IsVisible = false;
        SetupSignOutButton.IsVisible = false;
        // The buttons stay disabled off Windows, matching the constructor's early exit.
        SetupSignInButton.IsEnabled = OperatingSystem.IsWindows();
        SetupRegisterButton.IsEnabled = OperatingSystem.IsWindows();
        // A null or whitespace message gives an idle status instead of an empty blocked one.
        SetupStatus = string.IsNullOrWhiteSpace(message) ? OperationStatus.Idle() : OperationStatus.Blocked(message, isTemporary);
    }

    /// <summary>
    /// The panels are hidden and both sign-in buttons disabled. ShowSignIn re-enables them on
    /// Windows when the sign-in panel is shown again.
    /// </summary>
    private void ShowUnavailable(string message, bool isTemporary = false)
    {
        SetupSignInPanel.IsVisible = false;
        VerifiedAccountPanel.IsVisible = false;
        SetupSignInButton.IsEnabled = false;
        SetupRegisterButton.IsEnabled = false;
        SetupStatus = OperationStatus.Blocked(message, isTemporary);
    }

    private void ShowVerified(VerifiedServerSession? verifiedSession)
    {
        // Without a verified session the sign-in panel is shown with no message.
        if (verifiedSession is null)
        {
            ShowSignIn();
            return;
        }

        SetupSignInPanel.IsVisible = false;
        VerifiedAccountPanel.IsVisible = true;
        // A blank email shows the fixed "Verified account" text. Otherwise the surrounding
        // whitespace is trimmed.
        VerifiedEmailLabel.Text = string.IsNullOrWhiteSpace(verifiedSession.Email) ? "Verified account" : verifiedSession.Email.Trim();
        RenderLicenses();
        RenderPlans();
        SetupSignOutButton.IsVisible = true;
        SetupStatus = OperationStatus.Idle();
    }

    private void RenderLicenses()
    {
        var accessSummary = LicenseCenterViewModel.FromSummary(lastLicenseSummary);
        // The label is hidden when the summary uses the legacy form or has no detail text.
        LicenseSummaryLabel.Text = accessSummary.UsesLegacySummary ? null : accessSummary.Detail;
        LicenseSummaryLabel.IsVisible = !string.IsNullOrWhiteSpace(LicenseSummaryLabel.Text);
        LicenseCards.Children.Clear();

        // A null dashboard is treated as having no licenses, so the placeholder label is shown.
        // Unlike FindStaticStyle, the Resources indexer throws if a style key is missing.
        var licenses = lastDashboard?.Licenses.ToList() ?? [];
        if (licenses.Count == 0)
        {
            LicenseCards.Children.Add(new Label { Text = "You do not have a paid or invited organization license yet.", Style = (Style)Resources["AppSecondaryTextStyle"] });
            return;
        }

        foreach (var license in licenses)
        {
            var border = new Border { Style = (Style)Resources["AppPanelStyle"] };
            var stack = new VerticalStackLayout { Spacing = 6 };
            stack.Children.Add(new Label { Text = $"{license.PlanName} for {license.OrganizationName}", Style = (Style)Resources["AppSectionTitleStyle"] });
            stack.Children.Add(new Label { Text = $"{license.EffectiveStatus} | {BillingLabelMapper.Summarize(license)}", Style = (Style)Resources["AppSecondaryTextStyle"] });
            // Both dates are rendered through LocalTime.Format with a date-only pattern.
            stack.Children.Add(new Label { Text = $"Renews {LocalTime.Format(license.RenewsAtUtc, "yyyy-MM-dd")} | Grace ends {LocalTime.Format(license.GraceEndsAtUtc, "yyyy-MM-dd")}", Style = (Style)Resources["AppSecondaryTextStyle"] });
            border.Content = stack;
            LicenseCards.Children.Add(border);
        }
    }

    private void RenderPlans()
    {
        PlanCards.Children.Clear();
        // These built-in draft plans are used when the dashboard or its plan list is null. The
        // prices are minor-unit amounts formatted by FormatMoney.
        var plans = lastDashboard?.Plans ?? (IReadOnlyList<SubscriptionPlanSummary>)
        [
            new(Guid.Empty, "Starter", "Starter wording pending", "USD", 19000, "Draft", "Starter", 1, 10, 20, 0, 1000, true, false),
            new(Guid.Empty, "Growth", "Growth wording pending", "USD", 42000, "Draft", "Growth", 2, 10, 20, 0, 1000, true, false),
            new(Guid.Empty, "Multi-site", "Multi-site wording pending", "USD", 79000, "Draft", "Multi-site", 3, 10, 20, 0, 2500, true, false)
        ];

        foreach (var plan in plans)
        {
            var border = new Border { Style = (Style)Resources["AppPanelStyle"] };
            var stack = new VerticalStackLayout { Spacing = 7 };
            stack.Children.Add(new Label { Text = plan.Name, Style = (Style)Resources["AppSectionTitleStyle"] });
            stack.Children.Add(new Label { Text = plan.Description, Style = (Style)Resources["AppSecondaryTextStyle"] });
            stack.Children.Add(new Label { Text = $"{SubscriptionCenterViewModel.FormatMoney(plan.MonthlyPriceMinor, plan.CurrencyCode)} monthly draft price | 1 organization", Style = (Style)Resources["AppSecondaryTextStyle"] });
            stack.Children.Add(new Label { Text = "Includes the organization owner plus up to 10 named managing users", Style = (Style)Resources["AppSecondaryTextStyle"] });
            border.Content = stack;
            PlanCards.Children.Add(border);
        }
    }

    private static bool IsTemporaryServerFailure(string? message)
    {
        // Matching is case-insensitive and on whole words only. For example, "Cannot reach the
        // server" matches twice, while "servers" alone does not match because of the word
        // boundary.
        return message is not null && new Regex(@"\b(internet|connection|connected|server|temporarily|later|503|network|reach)\b", RegexOptions.IgnoreCase).IsMatch(message);
    }

    private void EnableSetupCloseForBackHardwareKey()
    {
        // The flag ensures the hardware back key pops the modal at most once for this page
        // instance.
        var closed = false;
        Task CloseVisibleModalAsync()
        {
            if (closed) return Task.CompletedTask;

            closed = true;
            return MainThread.InvokeOnMainThreadAsync(() => Navigation.PopModalAsync(false));
        }

        SetupWindowBackHardwareKeyBinding.Install(this, CloseVisibleModalAsync);
        // A static lambda avoids capturing the page. It removes the key binding each time the page
        // disappears.
        Disappearing += static (sender, _) =>
        {
            if (sender is AccountOnboardingView view) SetupWindowBackHardwareKeyBinding.Remove(view);
        };
    }
}
