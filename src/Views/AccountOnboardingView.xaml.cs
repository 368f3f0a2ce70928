/*
 * Runs a page where a user signs in to preview an account's plan catalog and licenses, then moves
 * on to registration, paid organization setup or the organization sign-in route. Each load records
 * a generation number and its own CancellationTokenSource. InvalidateOperation bumps the number
 * and cancels the load, and IsCurrent rejects late results, so a stale response never fills the
 * view. Appearing and most exits sign the onboarding service out and reset the UI through
 * ShowSignedOut. Only the push to paid setup keeps the session, which OnDisappearing learns from
 * _movingToPaidSetup.
 */
using System.Linq;
using System.Net.Mail;
using CharitySync.Services;

namespace CharitySync.Views;

public partial class AccountOnboardingView : ContentPage
{
    private readonly IAccountOnboardingService _onboarding;
    private readonly IOperationErrorReporter _errors;
    /// <summary>
    /// Source of the in-flight load. IsCurrent compares it by reference, so an older load's finally
    /// block cannot clear a newer load's state.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Bumped by every load start and every InvalidateOperation. A load keeps its own value and
    /// applies results only while that value still matches.
    /// </summary>
    private long _generation;
    private bool _active;
    private bool _busy;
    /// <summary>
    /// True only across the PushAsync in PaidSetup_Clicked, so OnDisappearing, which runs during
    /// that push, skips signing out.
    /// </summary>
    private bool _movingToPaidSetup;

    public OperationStatus SetupStatus { get; } = new();

    public AccountOnboardingView(IAccountOnboardingService onboarding, IOperationErrorReporter errors)
    {
        InitializeComponent();
        _onboarding = onboarding;
        _errors = errors;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _active = true;
        InvalidateOperation();
        // Every appearance starts signed out, including a return from the paid setup page.
        _onboarding.SignOut();
        (Shell.Current as AppShell)?.ResetLoggedOutState();
        ShowSignedOut();
    }

    protected override void OnDisappearing()
    {
        _active = false;
        InvalidateOperation();
        if (!_movingToPaidSetup) _onboarding.SignOut();
        SetupPasswordEntry.Text = string.Empty;
        ClearAccountPreview();
        base.OnDisappearing();
    }

    private async void SignIn_Clicked(object? sender, System.EventArgs e) => await LoadAccountAsync(true);
    private async void SetupPassword_Completed(object? sender, System.EventArgs e) => await LoadAccountAsync(true);
    private async void Refresh_Clicked(object? sender, System.EventArgs e) => await LoadAccountAsync(false);

    private async Task LoadAccountAsync(bool signingIn)
    {
        // The Sign in button, the password Enter key and Refresh all enter here, and _busy lets
        // only one load run at a time.
        if (!_active || _busy) return;
        var email = SetupEmailEntry.Text?.Trim() ?? string.Empty;
        var password = SetupPasswordEntry.Text ?? string.Empty;
        // Refresh skips input checks because it relies on the session the service already holds.
        if (signingIn && (!ValidEmail(email) || string.IsNullOrWhiteSpace(password)))
        {
            SetupStatus.ShowWarning("Enter your email address and password to check this account.");
            if (!ValidEmail(email)) SetupEmailEntry.Focus(); else SetupPasswordEntry.Focus();
            return;
        }
        // For example, if load 5 is awaiting and the user signs out, _generation becomes 6, so
        // load 5's result fails IsCurrent and is dropped.
        var generation = ++_generation;
        var cancellation = new CancellationTokenSource();
        _operationCancellation = cancellation;
        SetBusy(true);
        ClearAccountPreview();
        SetupSignOutButton.IsVisible = true;
        SetupStatus.Begin(signingIn ? "Verifying your account…" : "Refreshing your license status…");
        try
        {
            var result = signingIn
                ? await _onboarding.SignInAsync(email, password, cancellation.Token)
                : await _onboarding.RefreshAsync(cancellation.Token);
            // The result is also dropped if the service's current identity no longer has the
            // result's uid.
            if (!IsCurrent(generation, cancellation) || _onboarding.Current?.Identity.Uid != result.Identity.Uid) return;
            ShowAccount(result);
            SetupStatus.Complete("Verified account. Open secure purchase and organization setup to check availability or resume an existing purchase.");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Only a current load signs out and reports. An InvalidOperationException message is
            // shown as written, and any other exception gets generic text.
            if (!IsCurrent(generation, cancellation)) return;
            _onboarding.SignOut();
            ShowSignedOut();
            SetupStatus.Fail(_errors.Report(ex, "checking account setup",
                ex is InvalidOperationException ? ex.Message : "Account setup could not be checked. Your organization data was not changed. Try again when online."));
        }
        finally
        {
            // A superseded load leaves busy state and the field alone, because InvalidateOperation
            // already reset them and a newer load may own them.
            if (IsCurrent(generation, cancellation))
            {
                SetupPasswordEntry.Text = string.Empty;
                _operationCancellation = null;
                SetBusy(false);
            }
            cancellation.Dispose();
        }
    }

    private void ShowAccount(AccountOnboardingContext context)
    {
        VerifiedEmailLabel.Text = context.Identity.Email;
        // The four-module line sums the module prices. For example, 1000 + 500 + 700 + 300 cents
        // shows as "$25/month".
        BindableLayout.SetItemsSource(PlanCards, context.Catalog.Select(plan => new AccountPlanPreview(
            $"Up to {plan.ActivePeopleLimit:N0} active people",
            $"{plan.ManagingUserLimit} named managing users · {plan.OrganizationLimit} organization",
            "People/Membership: " + Price(plan.PeopleMonthlyCents) + "/month",
            "All four modules: " + Price(plan.PeopleMonthlyCents + plan.MessagingMonthlyCents + plan.FinanceMonthlyCents + plan.OperationsMonthlyCents) + "/month",
            $"Messaging includes {plan.IncludedEmailUnits:N0} recipient emails/month. SMS credits are separate.")).ToArray());
        // Each license card shows tier and id, current status, module labels, assignment, and a
        // term end converted from Unix milliseconds to a local short date.
        BindableLayout.SetItemsSource(LicenseCards, context.Licenses.Select(license => new AccountLicensePreview(
            license.TierId + " · " + license.LicenseId,
            $"{(license.IsCurrent ? "Current" : "Not current")} · {license.Status} · {string.Join(", ", license.Modules.Select(ModuleLabel))}",
            string.IsNullOrWhiteSpace(license.AssignedOrganizationId)
                ? "Not assigned to an organization. Open secure purchase and organization setup to check whether this license is eligible."
                : "Assigned organization: " + license.AssignedOrganizationId + ". This workspace does not grant access to its data.",
            "License term ends " + System.DateTimeOffset.FromUnixTimeMilliseconds(license.ValidUntilUtc).ToLocalTime().ToString("d"))).ToArray());
        LicenseSummaryLabel.Text = context.Licenses.Count == 0
            ? "No licenses are associated with this account. A new sign-in does not include a purchased organization."
            : context.Licenses.Count + " license(s) associated with this account. License status is read-only here.";
        SetupSignInPanel.IsVisible = false;
        VerifiedAccountPanel.IsVisible = true;
        SetupSignOutButton.IsVisible = true;
    }

    /// <summary>
    /// Not gated on _busy, so signing out also cancels a running load.
    /// </summary>
    private void SignOut_Clicked(object? sender, System.EventArgs e)
    {
        if (!_active) return;
        InvalidateOperation();
        _onboarding.SignOut();
        ShowSignedOut();
        SetupStatus.Complete("Signed out of account setup.");
    }

    private async void Register_Clicked(object? sender, System.EventArgs e)
    {
        if (!_active || _busy) return;
        InvalidateOperation();
        // Registration starts from a signed-out state.
        _onboarding.SignOut();
        ShowSignedOut();
        try { await Shell.Current.GoToAsync("CreateLoginView"); }
        catch (Exception ex) { SetupStatus.Fail(_errors.Report(ex, "opening sign-in registration", "Sign-in registration could not be opened. Please retry.")); }
    }

    private async void PaidSetup_Clicked(object? sender, System.EventArgs e)
    {
        // Paid setup needs a current session whose email is verified, and no load may be running.
        if (!_active || _busy || _onboarding.Current?.Identity.EmailVerified != true) return;
        InvalidateOperation();
        // Keep the active authentication session for the paid setup page; only
        // the password field is cleared before navigation.
        SetupPasswordEntry.Text = string.Empty;
        try
        {
            // The page comes from the MAUI service container. A missing handler or context throws,
            // so the catch signs out instead of pushing.
            var page = Handler?.MauiContext?.Services.GetRequiredService<PaidOrganizationSetupView>()
                ?? throw new InvalidOperationException("Secure purchase setup is unavailable in this build.");
            // Set just before the push. The finally block clears it whether or not the push
            // succeeds.
            _movingToPaidSetup = true;
            await Navigation.PushAsync(page);
        }
        catch (Exception ex)
        {
            // A failed handoff signs out, so no live session stays on this page.
            _onboarding.SignOut();
            ShowSignedOut();
            SetupStatus.Fail(_errors.Report(ex, "opening secure purchase setup", "Secure purchase setup could not be opened. Sign in and retry; no purchase was started."));
        }
        finally { _movingToPaidSetup = false; }
    }

    private async void BackToSignIn_Clicked(object? sender, System.EventArgs e)
    {
        if (!_active) return;
        InvalidateOperation();
        _onboarding.SignOut();
        ShowSignedOut();
        try { await Shell.Current.GoToAsync("///LoginView"); }
        catch (Exception ex) { SetupStatus.Fail(_errors.Report(ex, "returning to organization sign-in", "Return navigation could not complete. Use the back button to return to sign-in.")); }
    }

    /// <summary>
    /// Also clears busy state, so every signed-out view is fully enabled.
    /// </summary>
    private void ShowSignedOut()
    {
        ClearAccountPreview();
        SetupPasswordEntry.Text = string.Empty;
        SetupSignInPanel.IsVisible = true;
        SetupSignOutButton.IsVisible = false;
        SetBusy(false);
    }

    private void ClearAccountPreview()
    {
        VerifiedAccountPanel.IsVisible = false;
        VerifiedEmailLabel.Text = string.Empty;
        LicenseSummaryLabel.Text = string.Empty;
        BindableLayout.SetItemsSource(PlanCards, null);
        BindableLayout.SetItemsSource(LicenseCards, null);
    }

    /// <summary>
    /// Cancels and forgets the running load and clears status, but does not sign out. Callers do
    /// that themselves.
    /// </summary>
    private void InvalidateOperation()
    {
        _generation++;
        var previous = _operationCancellation;
        // The field is cleared before Cancel, so the cancelled load already fails IsCurrent's
        // reference check.
        _operationCancellation = null;
        previous?.Cancel();
        SetBusy(false);
        SetupStatus.Clear();
    }

    /// <summary>
    /// A load's work counts only while the page is active, its generation is the latest, its source
    /// is still the stored one, and it was not cancelled.
    /// </summary>
    private bool IsCurrent(long generation, CancellationTokenSource cancellation)
        => _active && generation == _generation && ReferenceEquals(_operationCancellation, cancellation) && !cancellation.IsCancellationRequested;

    /// <summary>
    /// The sign-out button is not disabled, so a running load can still be abandoned.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        SetupSignInButton.IsEnabled = !busy;
        SetupRegisterButton.IsEnabled = !busy;
        SetupRefreshButton.IsEnabled = !busy;
        SetupPaidButton.IsEnabled = !busy;
        SetupEmailEntry.IsEnabled = !busy;
        SetupPasswordEntry.IsEnabled = !busy;
    }

    /// <summary>
    /// Turns integer cents into whole US dollars whatever the device culture, and C0 rounds. For
    /// example, 1999 cents gives "$20".
    /// </summary>
    private static string Price(int cents) => (cents / 100m).ToString("C0", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
    /// <summary>
    /// Unknown module ids are shown as they are.
    /// </summary>
    private static string ModuleLabel(string module) => module switch { "people" => "People/Membership", "messaging" => "Messaging", "finance" => "Finance", "operations" => "Operations", _ => module };
    private static bool ValidEmail(string value)
    {
        try { return value.Length <= 254 && new MailAddress(value).Address.Equals(value, System.StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}
