/*
 * Keeps the shell's sign-in state and its per-view access flags for the chosen organization, and
 * drives flyout, picker and page visibility from them. The per-flag change callbacks each
 * recompute the one group summary (finance, people and messaging, meetings, other, admin) that
 * contains that flag. Choosing an organization while signed in fetches the allowed view names,
 * reassigns every flag, recomputes the groups, and then notifies pages and may send the user back
 * to Dashboard. A generation counter drops the result of an older refresh that finishes after a
 * newer one has started. Logout clears the local cache where it can, signs out, cancels a pending
 * update prompt and resets all flags and organization state, while static helpers collapse
 * duplicate organization rows and pick the first selection.
 */
using System.Net.Http;
using CommunityToolkit.Mvvm.Messaging;
using System;
using CharitySync.Messages;
using CharitySync.Services;

namespace CharitySync;

public partial class AppShell : Shell
{
    public bool IsLogged
    {
        get => (bool)GetValue(IsLoggedProperty);
        set
        {
            SetValue(IsLoggedProperty, value);
            // This is raised on every assignment, even when the value is unchanged, so bindings to
            // HasSelfCheckInAccess re-read it after sign-in and sign-out.
            OnPropertyChanged(nameof(HasSelfCheckInAccess));
        }
    }

    /// <summary>
    /// Only RefreshAccessForOrganizationAsync (true) and ResetLoggedOutState (false) assign this
    /// flag. It belongs to no group, which is why its change callback is empty.
    /// </summary>
    public bool HasLandingAccess
    {
        get => (bool)GetValue(HasLandingAccessProperty);
        set => SetValue(HasLandingAccessProperty, value);
    }

    /// <summary>
    /// This property and the other HasAny* group properties are derived. A direct assignment is
    /// overwritten the next time one of their member flags changes or RecomputeGroupVisibility
    /// runs.
    /// </summary>
    public bool HasAnyFinanceAccess
    {
        get => (bool)GetValue(HasAnyFinanceAccessProperty);
        set => SetValue(HasAnyFinanceAccessProperty, value);
    }

    public bool HasAnyPeopleMessagingAccess
    {
        get => (bool)GetValue(HasAnyPeopleMessagingAccessProperty);
        set => SetValue(HasAnyPeopleMessagingAccessProperty, value);
    }

    public bool HasAnyMeetingsAccess
    {
        get => (bool)GetValue(HasAnyMeetingsAccessProperty);
        set => SetValue(HasAnyMeetingsAccessProperty, value);
    }

    public bool HasAnyOtherAccess
    {
        get => (bool)GetValue(HasAnyOtherAccessProperty);
        set => SetValue(HasAnyOtherAccessProperty, value);
    }

    public bool HasAnyAdminAccess
    {
        get => (bool)GetValue(HasAnyAdminAccessProperty);
        set => SetValue(HasAnyAdminAccessProperty, value);
    }

    public bool HasMemberAccess
    {
        get => (bool)GetValue(HasMemberAccessProperty);
        set => SetValue(HasMemberAccessProperty, value);
    }

    public bool HasMessageAccess
    {
        get => (bool)GetValue(HasMessageAccessProperty);
        set => SetValue(HasMessageAccessProperty, value);
    }

    public bool HasIncomeAccess
    {
        get => (bool)GetValue(HasIncomeAccessProperty);
        set => SetValue(HasIncomeAccessProperty, value);
    }

    public bool HasBylawsAccess
    {
        get => (bool)GetValue(HasBylawsAccessProperty);
        set => SetValue(HasBylawsAccessProperty, value);
    }

    public bool HasMinutesAccess
    {
        get => (bool)GetValue(HasMinutesAccessProperty);
        set => SetValue(HasMinutesAccessProperty, value);
    }

    public bool HasBudgetAccess
    {
        get => (bool)GetValue(HasBudgetAccessProperty);
        set => SetValue(HasBudgetAccessProperty, value);
    }

    public bool HasExpensesAccess
    {
        get => (bool)GetValue(HasExpensesAccessProperty);
        set => SetValue(HasExpensesAccessProperty, value);
    }

    public bool HasAttendanceAccess
    {
        get => (bool)GetValue(HasAttendanceAccessProperty);
        set => SetValue(HasAttendanceAccessProperty, value);
    }

    public bool HasEventsCalendarAccess
    {
        get => (bool)GetValue(HasEventsCalendarAccessProperty);
        set => SetValue(HasEventsCalendarAccessProperty, value);
    }

    public bool HasAdminDataExplorerAccess
    {
        get => (bool)GetValue(HasAdminDataExplorerAccessProperty);
        set => SetValue(HasAdminDataExplorerAccessProperty, value);
    }

    public bool HasOrganizationAccess
    {
        get => (bool)GetValue(HasOrganizationAccessProperty);
        set => SetValue(HasOrganizationAccessProperty, value);
    }

    public bool HasFinancialReportsAccess
    {
        get => (bool)GetValue(HasFinancialReportsAccessProperty);
        set => SetValue(HasFinancialReportsAccessProperty, value);
    }

    public bool HasBankAccountAccess
    {
        get => (bool)GetValue(HasBankAccountAccessProperty);
        set => SetValue(HasBankAccountAccessProperty, value);
    }

    public bool HasTrainingAccess
    {
        get => (bool)GetValue(HasTrainingAccessProperty);
        set => SetValue(HasTrainingAccessProperty, value);
    }

    public bool HasMaintenanceAccess
    {
        get => (bool)GetValue(HasMaintenanceAccessProperty);
        set => SetValue(HasMaintenanceAccessProperty, value);
    }

    /// <summary>
    /// ResetLoggedOutState replaces this with a new empty list on logout, and OnOrgOverflowClicked
    /// treats null as empty.
    /// </summary>
    public System.Collections.Generic.List<CharitySync.Data.Entities.OrganizationEntity> Organizations
    {
        get => (System.Collections.Generic.List<CharitySync.Data.Entities.OrganizationEntity>)GetValue(OrganizationsProperty);
        set => SetValue(OrganizationsProperty, value);
    }

    /// <summary>
    /// Assigning a non-null organization while signed in starts an access refresh through
    /// SelectedOrganization_PropertyChanged. Assigning null starts none.
    /// </summary>
    public CharitySync.Data.Entities.OrganizationEntity? SelectedOrganization
    {
        get => (CharitySync.Data.Entities.OrganizationEntity?)GetValue(SelectedOrganizationProperty);
        set => SetValue(SelectedOrganizationProperty, value);
    }

    /// <summary>
    /// The result is true if any one of the five finance flags is set. For example, budget alone
    /// gives true, and all five false gives false, which hides the finance group.
    /// </summary>
    private void RecomputeHasAnyFinanceAccess()
    {
        HasAnyFinanceAccess = HasIncomeAccess || HasBudgetAccess || HasExpensesAccess
                              || HasBankAccountAccess || HasFinancialReportsAccess;
    }

    private void RecomputeHasAnyPeopleMessagingAccess()
    {
        HasAnyPeopleMessagingAccess = HasMemberAccess || HasMessageAccess;
    }

    private void RecomputeHasAnyMeetingsAccess()
    {
        HasAnyMeetingsAccess = HasAttendanceAccess || HasMinutesAccess || HasTrainingAccess;
    }

    private void RecomputeHasAnyOtherAccess()
    {
        HasAnyOtherAccess = HasBylawsAccess || HasEventsCalendarAccess || HasMaintenanceAccess;
    }

    private void RecomputeHasAnyAdminAccess()
    {
        // Only the data explorer and organization access flags count toward the admin group.
        HasAnyAdminAccess = HasAdminDataExplorerAccess || HasOrganizationAccess;
    }

    /// <summary>
    /// Notifies the self check-in state and recomputes all header group summary
    /// booleans after a batch of individual access flag assignments.
    /// </summary>
    private void RecomputeGroupVisibility()
    {
        // Every group is recomputed after a batch of assignments, so the end state does not depend
        // on which per-flag callbacks actually fired during the batch.
        OnPropertyChanged(nameof(HasSelfCheckInAccess));
        RecomputeHasAnyFinanceAccess();
        RecomputeHasAnyPeopleMessagingAccess();
        RecomputeHasAnyMeetingsAccess();
        RecomputeHasAnyOtherAccess();
        RecomputeHasAnyAdminAccess();
    }

    /// <summary>
    /// This is the static change callback for IsLogged. Any exception is swallowed, so the new
    /// sign-in state stays in place even if one of the UI updates fails.
    /// </summary>
    private static void IsLogged_PropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        try
        {
            var shell = (AppShell)bindable;
            var isLogged = (bool)newValue;
            // When signed out, the flyout is disabled so the menu cannot be opened from the login
            // screen.
            shell.FlyoutBehavior = isLogged ? FlyoutBehavior.Flyout : FlyoutBehavior.Disabled;
            // The flyout's organization and Sync now card is shown while signed in.
            if (shell.FindByName<Border>("FlyoutOrganizationCard") is { } card)
                card.IsVisible = isLogged;
            // Home opens before the session is activated, so it is rebuilt for what the signed-in
            // person may open.
            (shell.CurrentPage as Views.LandingPage)?.RefreshHomeForAccess();

            // The picker is shown only when signed in and not on a phone. A signed-in tablet shows
            // it, while a signed-in phone hides it and uses the overflow action sheet in
            // OnOrgOverflowClicked instead.
            var picker = shell.FindByName<Picker>("ShellOrgPicker");
            if (picker != null)
            {
                var isPhone = Microsoft.Maui.Devices.DeviceInfo.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Phone;
                picker.IsVisible = isLogged && !isPhone;
            }
        }
        catch { }
    }

    /// <summary>
    /// Each of these callbacks recomputes only the group its flag belongs to. Member and messaging
    /// go to people and messaging; income, budget, expenses, bank account and reports go to
    /// finance; attendance, minutes and training go to meetings; bylaws, events calendar and
    /// maintenance go to other; and organization and data explorer go to admin.
    /// </summary>
    private static void HasMemberAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyPeopleMessagingAccess(); }
    private static void HasLandingAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { }
    private static void HasMessageAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyPeopleMessagingAccess(); }
    private static void HasIncomeAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyFinanceAccess(); }
    private static void HasBylawsAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyOtherAccess(); }
    private static void HasMinutesAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyMeetingsAccess(); }
    private static void HasBudgetAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyFinanceAccess(); }
    private static void HasExpensesAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyFinanceAccess(); }
    private static void HasAttendanceAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyMeetingsAccess(); }
    private static void HasEventsCalendarAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyOtherAccess(); }
    private static void HasOrganizationAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyAdminAccess(); }
    private static void HasFinancialReportsAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyFinanceAccess(); }
    private static void HasAdminDataExplorerAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyAdminAccess(); }
    private static void HasBankAccountAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyFinanceAccess(); }
    private static void HasTrainingAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyMeetingsAccess(); }
    private static void HasMaintenanceAccess_PropertyChanged(BindableObject bindable, object oldValue, object newValue) { ((AppShell)bindable).RecomputeHasAnyOtherAccess(); }

    private static void SelectedOrganization_PropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var shell = (AppShell)bindable;
        // Null or any other type returns here, so clearing the selection in ResetLoggedOutState
        // starts no refresh.
        if (newValue is not CharitySync.Data.Entities.OrganizationEntity org) return;

        // Refresh access flags when the organization changes.
        if (shell.IsLogged)
            shell.RefreshAccessForOrganizationAsync(org.OrganizationId, true, true, true);
    }

    /// <summary>
    /// Asks the auth service which view names the current user may open in the organization and
    /// maps each name onto one flag. It then recomputes the groups and optionally notifies pages,
    /// remembers the choice per member, and redirects away from a page that is no longer allowed.
    /// </summary>
    private async Task RefreshAccessForOrganizationAsync(
        string organizationId,
        bool enforceCurrentPage,
        bool persistSelection,
        bool notifyPages = true)
    {
        // A blank id returns before the active organization, the counter or any flag is touched.
        if (string.IsNullOrWhiteSpace(organizationId))
            return;

        // The page type is captured before any await, so the later redirect check judges the page
        // that was open when the refresh began.
        var routeBeforeAccessRefresh = CurrentPage?.GetType().Name;
        _incrementalSync.SetActiveOrganization(organizationId);
        // Each call takes a new number. If refresh A gets 1 and refresh B gets 2 before A's await
        // completes, A sees the counter at 2 and returns without applying its now outdated flags.
        var generation = System.Threading.Interlocked.Increment(ref _organizationAccessRefreshGeneration);

        try
        {
            var allowed = await _auth.GetAccessibleViewsForCurrentUserAsync(organizationId);
            if (generation != System.Threading.Volatile.Read(ref _organizationAccessRefreshGeneration))
                return;

            HasLandingAccess = true; // Dashboard/LandingPage is the safe landing page; no per-view permission yet.
            // Each name is matched exactly, so a view missing from the returned list turns its
            // flag off. Each assignment may recompute its own group along the way, and the full
            // recompute follows the batch.
            HasMemberAccess = allowed.Contains("MemberView");
            HasMessageAccess = allowed.Contains("MessagingView");
            HasIncomeAccess = allowed.Contains("IncomeView");
            HasBylawsAccess = allowed.Contains("BylawsPage");
            HasBudgetAccess = allowed.Contains("BudgetView");
            HasExpensesAccess = allowed.Contains("ExpensesView");
            HasAttendanceAccess = allowed.Contains("AttendanceView");
            HasMinutesAccess = allowed.Contains("MinutesPage");
            HasEventsCalendarAccess = allowed.Contains("EventsCalendarView");
            HasAdminDataExplorerAccess = allowed.Contains("AdminDataExplorerView");
            HasOrganizationAccess = allowed.Contains("OrganizationAccessView");
            HasFinancialReportsAccess = allowed.Contains("FinancialReportsView");
            HasBankAccountAccess = allowed.Contains("BankAccountView");
            HasTrainingAccess = allowed.Contains("TrainingView");
            HasMaintenanceAccess = allowed.Contains("MaintenanceView");
            // Recompute the group summaries and self check-in state (see RecomputeGroupVisibility).
            RecomputeGroupVisibility();

            // ── NOW notify pages ──────────────────────────────────────────────
            // All access flags are set — group flags are up to date.
            // Only fire after the refresh is complete so pages don't receive
            // intermediate state where HasMessageAccess=true but HasAnyXxxAccess
            // (shell group) hasn't been recomputed yet.
            if (notifyPages)
                WeakReferenceMessenger.Default.Send(new SelectedOrganizationChangedMessage(organizationId));

            // The selection is remembered only for a known member, together with the current
            // selection's name, which may be null.
            var memberId = _auth.GetCurrentMemberId();
            if (persistSelection && !string.IsNullOrWhiteSpace(memberId))
                _pageUsage.SetLastOrganization(memberId, organizationId, SelectedOrganization?.Name);

            var currentRoute = routeBeforeAccessRefresh;
            // A redirect happens only when the caller asked for it, the route was known, it is
            // restorable, and the new role cannot open it. For example, a user on BudgetView who
            // switches to an organization without BudgetView is taken to Dashboard and shown the
            // alert.
            if (enforceCurrentPage && !string.IsNullOrWhiteSpace(currentRoute)
                && _pageUsage.IsRestorableRoute(currentRoute)
                && !CanAccessRoute(currentRoute))
            {
                // The text falls back to a generic phrase when no organization is selected.
                var organizationName = SelectedOrganization?.Name ?? "the selected organization";
                // The "///" prefix makes this an absolute Shell route, so the navigation stack is
                // replaced rather than pushed onto.
                await GoToAsync("///LandingPage");
                await DisplayAlertAsync(
                    "Dashboard opened",
                    currentRoute + " is not available for your role in " +
                    organizationName + ". You were returned to Dashboard.", "OK");
            }
        }
        catch (Exception) { /* ignore and keep the current access flags */ }
    }

    public async Task RunInitialSynchronizationAsync(string memberId)
    {
        // Without a selected organization there is nothing to sync, so the session is marked ready
        // straight away.
        var organizationId = SelectedOrganization?.OrganizationId;
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            _syncMonitor.SetSessionReady(true);
            return;
        }

        try
        {
            // Ensure this device marks+pushes changes under the active org.
            _incrementalSync.SetActiveOrganization(organizationId);
            // The active organization is set before the post-login tasks run. A failure is
            // recorded through SyncStatus instead of being thrown to the caller.
            await _auth.RunPostLoginTasksAsync(memberId, organizationId);
        }
        catch (Exception error)
        {
            await SyncStatus.MarkSyncFailedAsync(error);
        }
        finally
        {
            // The session is marked ready only if the user is still signed in, so a logout during
            // the sync does not leave a signed-out session marked ready.
            if (IsLogged)
                _syncMonitor.SetSessionReady(true);
        }
    }

    public async Task PromptForWindowsUpdateAfterLoginAsync()
    {
        // The checks short-circuit in order, so the started flag is flipped from 0 to 1 only when
        // all the earlier conditions pass. That allows one prompt per sign-in, and
        // ResetLoggedOutState sets the flag back to 0.
        if (!IsLogged
            || !string.Equals(_updates.PlatformKey, "windows", StringComparison.OrdinalIgnoreCase)
            || !_updatePreferences.PromptOnLogin
            || Interlocked.Exchange(ref _loginUpdateCheckStarted, 1) != 0)
            return;

        var cancellation = new CancellationTokenSource();
        // The new source replaces any source already stored, and the previous one is disposed.
        Interlocked.Exchange(ref _loginUpdateCheckCancellation, cancellation)?.Dispose();
        try
        {
            var result = await _updates.CheckAsync(cancellation.Token);
            // Sign-in is checked again after the await because a logout may finish while the check
            // is running.
            if (!IsLogged || result.State != AppUpdateState.UpdateAvailable)
                return;

            // A blank LatestVersion gives the generic wording; otherwise the version string is
            // shown after the app name.
            var versionDescription = string.IsNullOrWhiteSpace(result.LatestVersion)
                ? "A new version of CharitySync"
                : $"CharitySync {result.LatestVersion}";
            var openUpdates = await DisplayAlertAsync(
                "Update available",
                $"{versionDescription} is available. Would you like to open About & updates now?",
                "Open updates",
                "Not now");
            // Sign-in is checked again because the user may have logged out while the alert was
            // open.
            if (openUpdates && IsLogged)
                await GoToAsync("///AboutUpdatesView");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Keep sign-in reliable even if release metadata is temporarily unavailable.
        }
        finally
        {
            // The source is disposed only if it is still the stored one. If ResetLoggedOutState
            // already swapped it out, that path cancelled and disposed it, and this exchange
            // returns null, so it is not disposed again here.
            if (Interlocked.CompareExchange(ref _loginUpdateCheckCancellation, null, cancellation) == cancellation)
                cancellation.Dispose();
        }
    }

    private async void OnLogoutClicked(object sender, EventArgs e)
    {
        // This is an async void event handler, and the flag ignores repeated clicks while a logout
        // is still being awaited.
        if (_logoutInProgress)
            return;

        _logoutInProgress = true;
        try
        {
            await LogoutAndClearLocalCacheAsync();
            FlyoutIsPresented = false;
            await GoToAsync("///LoginView", false);
        }
        catch (Exception)
        {
            // Logout already reset state in its finally block. Running the reset again ensures the
            // signed-out state even if the failure happened after that point.
            ResetLoggedOutState();
            await DisplayAlertAsync("Logout", "You were logged out, but the login page could not be displayed. Please restart CharitySync.", "OK");
        }
        finally
        {
            _logoutInProgress = false;
        }
    }

    /// <summary>
    /// The order matters: first the pending update check is cancelled, then the session is made not
    /// ready, sign-in is cleared, every flag is cleared and the groups are recomputed, and finally
    /// the organization list, the selection and the active organization are emptied.
    /// </summary>
    public void ResetLoggedOutState()
    {
        // Cancel an in-flight deferred background update check (started when you logged in) so
        // it can't show an "Update available" alert over the login screen after logging out.
        Interlocked.Exchange(ref _loginUpdateCheckStarted, 0);
        // Swapping in null hands the source to this path alone, so
        // PromptForWindowsUpdateAfterLoginAsync's finally block will not dispose it a second time.
        var pendingCheck = Interlocked.Exchange(ref _loginUpdateCheckCancellation, null);
        pendingCheck?.Cancel();
        pendingCheck?.Dispose();

        _syncMonitor.SetSessionReady(false);
        IsLogged = false;
        // The flyout is also set here because the IsLogged change callback does not run when
        // IsLogged was already false.
        FlyoutBehavior = FlyoutBehavior.Disabled;

        HasLandingAccess = false;
        HasMemberAccess = false;
        HasMessageAccess = false;
        HasIncomeAccess = false;
        HasBylawsAccess = false;
        HasBudgetAccess = false;
        HasExpensesAccess = false;
        HasAttendanceAccess = false;
        HasMinutesAccess = false;
        HasEventsCalendarAccess = false;
        HasAdminDataExplorerAccess = false;
        HasOrganizationAccess = false;
        HasFinancialReportsAccess = false;
        HasBankAccountAccess = false;
        HasTrainingAccess = false;
        HasMaintenanceAccess = false;
        // Recompute the group summaries and self check-in state (see RecomputeGroupVisibility).
        RecomputeGroupVisibility();

        Organizations = new System.Collections.Generic.List<CharitySync.Data.Entities.OrganizationEntity>();
        // The null selection returns early in SelectedOrganization_PropertyChanged, so no access
        // refresh starts.
        SelectedOrganization = null;
        _incrementalSync.SetActiveOrganization(null);
    }

    /// <summary>
    /// Logout: best-effort clear local operational data, then always sign out
    /// and reset the shell state, so the user can still log out even when the
    /// SQLite cache can't be fully cleared.
    /// </summary>
    private async Task LogoutAndClearLocalCacheAsync()
    {
        // 1. Stop pushing org-scoped logs/changes under the old org.
        _incrementalSync.SetActiveOrganization(null);

        // Whether cleanup is skipped or throws, the finally block still signs out and resets the
        // shell.
        try
        {
            // The local cache is only cleared when licensed access is not enabled.
            if (!_auth.LicensedAccessEnabled)
                await _localDataCleanup.ClearLocalCacheForLogoutAsync();
        }
        catch (Exception)
        {
            // Cache cleanup is best-effort; the session is still ended in
            // the finally block below.
        }
        finally
        {
            // The sign-out runs before the reset so the session is gone before flags and
            // organizations are cleared.
            _auth.Logout();
            ResetLoggedOutState();
        }
    }

    // Overflow menu handler for phones where temporary Shell flyout items are less reliable.
    private void OnOrgOverflowClicked(object sender, EventArgs e)
    {
        try
        {
            // Without the named picker nothing happens, even on a phone.
            var picker = this.FindByName<Picker>("ShellOrgPicker");
            if (picker == null) return;

            if (Microsoft.Maui.Devices.DeviceInfo.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Phone)
            {
                var orgs = Organizations ?? new System.Collections.Generic.List<CharitySync.Data.Entities.OrganizationEntity>();
                var options = orgs.Select(o => o.Name).ToArray();
                // With no organizations there is nothing to offer, so no action sheet is shown.
                if (options.Length == 0) return;
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
                {
                    var choice = await DisplayActionSheetAsync("Select Organization", "Cancel", null, options);
                    // Dismissing the sheet returns the cancel text or null, and either one leaves
                    // the selection unchanged.
                    if (string.IsNullOrWhiteSpace(choice) || choice == "Cancel") return;
                    // The chosen name is matched exactly and case-sensitively, and the first match
                    // wins when names repeat. Assigning the match starts an access refresh.
                    var match = orgs.FirstOrDefault(o => o.Name == choice);
                    if (match != null) SelectedOrganization = match;
                });
                return;
            }

            // Non-phone fallback: focus the Picker so users can still choose an organization.
            picker.Focus();
        }
        catch { }
    }

    /// <summary>
    /// Reduces raw organization rows to one choice per normalized name, case-insensitive. For
    /// example, from rows a1 "Food Bank" created at 200, c3 " food  bank " created at 100, and d4
    /// with an empty name, the result is c3 (older) and d4 (keyed "#d4"). If a1 is remembered, the
    /// result is a1 and d4. Groups keep the order in which their first row appeared.
    /// </summary>
    internal static IReadOnlyList<CharitySync.Data.Entities.OrganizationEntity> CollapseOrganizationChoices(
        IEnumerable<CharitySync.Data.Entities.OrganizationEntity>? organizations,
        string? rememberedOrganizationId)
    {
        // Null and deleted rows and rows with blank ids are dropped. DistinctBy then keeps the
        // first row for each id, compared case-insensitively.
        var rows = (organizations ?? Enumerable.Empty<CharitySync.Data.Entities.OrganizationEntity>())
            .Where(organization => organization is not null && !organization.IsDeleted
                && !string.IsNullOrWhiteSpace(organization.OrganizationId))
            // One row per organization identifier.
            .DistinctBy(organization => organization.OrganizationId, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The choices are grouped by case-insensitive name while preserving an exact remembered
        // identifier and otherwise choosing the deterministic oldest/smallest row.
        return rows
            .GroupBy(organization => string.IsNullOrWhiteSpace(NormalizeOrganizationName(organization.Name))
                ? $"#{organization.OrganizationId}"
                : NormalizeOrganizationName(organization.Name), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.FirstOrDefault(organization => string.Equals(
                    organization.OrganizationId, rememberedOrganizationId, StringComparison.OrdinalIgnoreCase))
                ?? group.OrderBy(organization => organization.CreatedAtUtc ?? long.MaxValue)
                    .ThenBy(organization => organization.OrganizationId, StringComparer.OrdinalIgnoreCase).First())
            .ToList();
    }

    /// <summary>
    /// Normalizes organization names for duplicate-name collapse and remembered-title matching.
    /// Collapses any consecutive internal/leading/trailing whitespace (including
    /// non-breaking spaces, tabs, newlines) to a single space, then trims. Used
    /// only for display-name comparison — never written back to storage.
    /// </summary>
    internal static string NormalizeOrganizationName(string? name) =>
        string.Join(' ', (name ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// The order is: an exact id match, case-insensitive, first; then a normalized name match, used
    /// only when a name is remembered; then the first choice. An empty list returns null. For
    /// example, a stale id with a remembered name of "Food Bank" still finds the row named " food
    /// bank ".
    /// </summary>
    internal static CharitySync.Data.Entities.OrganizationEntity? ChooseInitialOrganization(
        IReadOnlyList<CharitySync.Data.Entities.OrganizationEntity> choices, string? rememberedOrganizationId, string? rememberedOrganizationName)
        => choices.FirstOrDefault(organization => string.Equals(
               organization.OrganizationId, rememberedOrganizationId, StringComparison.OrdinalIgnoreCase))
           ?? choices.FirstOrDefault(organization => !string.IsNullOrWhiteSpace(rememberedOrganizationName)
               && string.Equals(NormalizeOrganizationName(organization.Name),
                  NormalizeOrganizationName(rememberedOrganizationName), StringComparison.OrdinalIgnoreCase))
           ?? choices.FirstOrDefault();

    /// <summary>
    /// A remembered organization id is only trusted when its display title is
    /// known; otherwise no remembered id is used.
    /// </summary>
    internal static string? ResolveTrustedRememberedId(string? rememberedId, string? rememberedName)
        => string.IsNullOrWhiteSpace(rememberedName) ? null : rememberedId;
}
