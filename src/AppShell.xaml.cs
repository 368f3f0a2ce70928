/*
 * Hosts the app's Shell. It wires the injected services to the flyout commands, decides which
 * routes the signed-in member may open, keeps the organization list and selection, and reloads the
 * visible page when remote data changes. The constructor sets up the commands, the
 * RemoteDataChangedMessage handler and the Navigating/Navigated hooks, and the first Loaded event
 * restores a remembered session once. Flyout navigation, restored routes and Shell's own
 * Navigating event all check CanAccessRoute, which combines the role flags with the cached
 * licensed view level for the selected organization. Two single-slot semaphores stop remote
 * refreshes and manual syncs from overlapping; a second request is dropped, not queued.
 */
using System.Diagnostics.CodeAnalysis;
using CharitySync.Controls;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.ViewModels;
using CharitySync.Views;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace CharitySync;

public partial class AppShell : Shell
{
    /// <summary>
    /// Set by the first Loaded event so that any later Loaded event does not restore the session
    /// again.
    /// </summary>
    private bool _autoLoginAttempted;
    private bool _logoutInProgress;
    private int _loginUpdateCheckStarted;
    private CancellationTokenSource? _loginUpdateCheckCancellation;
    private long _organizationAccessRefreshGeneration;
    /// <summary>
    /// Static, so route registration happens once per process even if more than one AppShell is
    /// built; Interlocked.Exchange returns 0 only to the first caller.
    /// </summary>
    private static int _detailRoutesRegistered;
    private readonly AuthService _auth;
    private readonly IFirebaseIncrementalSyncService _incrementalSync;
    private readonly IRemoteSyncMonitorService _syncMonitor;
    private readonly IRemoteRefreshPolicy _remoteRefreshPolicy;
    private readonly IPageUsageService _pageUsage;
    private readonly IUiAccessibilityService _uiAccessibility;
    private readonly IAppUpdateService _updates;
    private readonly IAppUpdatePreferences _updatePreferences;
    private readonly IOrganizationInvitationService _organizationInvitations;
    private readonly IFirebaseMemberBootstrapService _memberBootstrap;
    private readonly ILocalDataCleanupService _localDataCleanup;

    /// <summary>
    /// Public because BindingContext is this shell, so XAML binds sync status through this
    /// property.
    /// </summary>
    public CharitySync.Services.IGlobalSyncStatusService SyncStatus { get; }

    public string CurrentPageTitle
    {
        get => (string)GetValue(CurrentPageTitleProperty);
        set => SetValue(CurrentPageTitleProperty, value);
    }

    public Command<string> NavigateCommand { get; }
    public Command LogoutCommand { get; }
    public Command RetrySyncCommand { get; }
    public Command OrgMenuCommand { get; }
    /// <summary>
    /// Both locks are taken with WaitAsync(0), which returns false at once when held, so a request
    /// made while another runs is skipped rather than waited on.
    /// </summary>
    private readonly SemaphoreSlim _remoteRefreshLock = new(1, 1);
    private readonly SemaphoreSlim _manualSyncLock = new(1, 1);

    public AppShell(
        AuthService auth,
        IFirebaseIncrementalSyncService incrementalSync,
        IRemoteRefreshPolicy remoteRefreshPolicy,
        IGlobalSyncStatusService syncStatus,
        IRemoteSyncMonitorService syncMonitor,
        IPageUsageService pageUsage,
        IUiAccessibilityService uiAccessibility,
        IAppUpdateService updates,
        IAppUpdatePreferences updatePreferences,
        IOrganizationInvitationService organizationInvitations,
        IFirebaseMemberBootstrapService memberBootstrap,
        ILocalDataCleanupService localDataCleanup)
    {
        _auth = auth;
        _incrementalSync = incrementalSync;
        _remoteRefreshPolicy = remoteRefreshPolicy;
        _syncMonitor = syncMonitor;
        _pageUsage = pageUsage;
        _uiAccessibility = uiAccessibility;
        _updates = updates;
        _updatePreferences = updatePreferences;
        _organizationInvitations = organizationInvitations;
        _memberBootstrap = memberBootstrap;
        _localDataCleanup = localDataCleanup;
        SyncStatus = syncStatus;
        // The async lambdas are fire-and-forget from the command's view; each awaited method
        // handles its own failures with alerts or catch blocks.
        NavigateCommand = new Command<string>(async route => await NavigateFromFlyoutAsync(route));
        LogoutCommand = new Command(() => OnLogoutClicked(this, EventArgs.Empty));
        RetrySyncCommand = new Command(async () => await RetrySyncAsync());
        OrgMenuCommand = new Command(() => OnOrgOverflowClicked(this, EventArgs.Empty));
        // InitializeComponent must run before FindByName below, because the named XAML elements
        // only exist after it.
        InitializeComponent();
        BindingContext = this;
        // The messenger holds the shell weakly, and the handler discards the task;
        // RefreshVisiblePageFromRemoteAsync catches its own exceptions inside the lock.
        WeakReferenceMessenger.Default.Register<RemoteDataChangedMessage>(
            this,
            (_, message) => _ = RefreshVisiblePageFromRemoteAsync(message));
        Navigated += OnShellNavigated;
        Navigating += OnShellNavigating;

        // ensure menu item handlers are attached after XAML controls are named
        try
        {
            // FindByName returns object; if the named element is missing the handler is skipped,
            // and a wrong type throws and is swallowed by the empty catch.
            var toolbarOrg = (BindableToolbarItem?)this.FindByName("OrgOverflowItem");
            if (toolbarOrg is not null)
                toolbarOrg.Clicked += OnOrgOverflowClickedInternal;
        }
        catch { }

        if (Interlocked.Exchange(ref _detailRoutesRegistered, 1) == 0)
        {
            Routing.RegisterRoute(nameof(CreateLoginView), typeof(CreateLoginView));
            Routing.RegisterRoute(nameof(AccountOnboardingView), typeof(AccountOnboardingView));
            Routing.RegisterRoute(nameof(ResetPasswordView), typeof(ResetPasswordView));
            Routing.RegisterRoute(nameof(PrivacyView), typeof(PrivacyView));
        }

        // The organization picker and label are only shown on non-phone idioms and only after the
        // session restore has set IsLogged.
        Loaded += async (_, __) =>
        {
            if (_autoLoginAttempted)
                return;

            _autoLoginAttempted = true;
            await RestoreRememberedSessionAsync();

            try
            {
                var isPhone = DeviceInfo.Idiom == DeviceIdiom.Phone;
                var titlePicker = this.FindByName("ShellOrgPicker") as Picker;
                var titleLabel = this.FindByName("ShellOrgLabel") as Label;
                if (titlePicker is not null) titlePicker.IsVisible = !isPhone && IsLogged;
                if (titleLabel is not null) titleLabel.IsVisible = !isPhone && IsLogged;
            }
            catch
            {
            }
        };
    }


    /// <summary>
    /// Keeps the title, the deferred-refresh flag, accessibility settings and the page-usage
    /// history in step with the page just shown. The title falls back to the page type name only
    /// when Title is null; an empty Title stays empty. The deferred refresh flag is cleared because
    /// it described the page that was left. The page type name is what gets recorded as the visited
    /// route for this member.
    /// </summary>
    private void OnShellNavigated(object? sender, ShellNavigatedEventArgs e)
    {
        try
        {
            var page = CurrentPage;
            CurrentPageTitle = page?.Title ?? page?.GetType().Name ?? string.Empty;
            SyncStatus.SetDeferredRefresh(false);
            var memberId = _auth.GetCurrentMemberId();
            var route = page?.GetType().Name;

            // Dispatched so the accessibility settings are applied after the navigation finishes
            // rather than during the Navigated event.
            if (page is not null)
                page.Dispatcher.Dispatch(() => _uiAccessibility.Apply(page));

            if (IsLogged && !string.IsNullOrWhiteSpace(memberId) && !string.IsNullOrWhiteSpace(route))
                _pageUsage.RecordVisit(memberId, route);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cancels Shell navigation to a page the member cannot use. The check only runs when licensing
    /// is enabled, a member is logged in and the navigation can be cancelled.
    /// </summary>
    private void OnShellNavigating(object? sender, ShellNavigatingEventArgs e)
    {
        if (!_auth.LicensedAccessEnabled || !IsLogged || !e.CanCancel)
        {
            return;
        }

        // Reduces the target URI to its final path segment. For example "///IncomeView?tab=2"
        // becomes "///IncomeView" after the query split, then ["IncomeView"], giving "IncomeView";
        // a bare "//" yields no segment and is let through.
        var lastSegment = e.Target.Location.OriginalString
            .Split('?', '#')[0]
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault();

        if (lastSegment is null)
        {
            return;
        }

        // LoginView is always allowed, and routes that are neither restorable nor SelfCheckInView
        // (for example pushed detail pages) are not checked here.
        if (string.Equals(lastSegment, nameof(LoginView), StringComparison.Ordinal)
            || (!_pageUsage.IsRestorableRoute(lastSegment)
                && !string.Equals(lastSegment, nameof(SelfCheckInView), StringComparison.Ordinal)))
        {
            return;
        }

        if (CanAccessRoute(lastSegment))
        {
            return;
        }

        // The alert is dispatched so it opens after this event handler returns instead of inside
        // the cancelled navigation.
        e.Cancel();
        Dispatcher.Dispatch(async () =>
            await DisplayAlertAsync(
                "Access needs refresh",
                "This page is unavailable with the current plan, role or offline access. Connect and select Sync now to refresh access. Saved changes remain on this device.",
                "OK"));
    }
    /// <summary>
    /// Goes to LandingPage as an absolute route, which resets the navigation stack; failures are
    /// ignored.
    /// </summary>
    private async void OnHomeImageClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync("///LandingPage");
        }
        catch { }
    }

    // Both organization pickers show Organizations; choosing one selects it for the shell.
    private void OnShellOrgChanged(object? sender, EventArgs e) => SelectOrganizationFromPicker(sender as Picker);

    private void OnFlyoutOrganizationChanged(object? sender, EventArgs e) => SelectOrganizationFromPicker(sender as Picker);

    /// <summary>
    /// Only an OrganizationEntity selection is applied; a cleared picker (null SelectedItem) leaves
    /// the current organization unchanged.
    /// </summary>
    private void SelectOrganizationFromPicker(Picker? picker)
    {
        if (picker?.SelectedItem is OrganizationEntity organization)
            SelectedOrganization = organization;
    }

    // Focuses the search box of the visible page, when it has one.
    private void OnTitleSearchClicked(object? sender, EventArgs e) =>
        CurrentPage?.GetVisualTreeDescendants().OfType<SearchBar>().FirstOrDefault()?.Focus();

    /// <summary>
    /// Forwards the toolbar item's click to the shared organization menu handler.
    /// </summary>
    private void OnOrgOverflowClickedInternal(object? sender, EventArgs e)
    {
        OnOrgOverflowClicked(sender!, e);
    }

    /// <summary>
    /// Asks about each pending invitation one by one and returns true if at least one acceptance
    /// was recorded. A failure to fetch the list returns false with no prompt. A failed response
    /// shows a sanitized error and moves to the next invitation. The member is hydrated once at the
    /// end, not per invitation. Example: accept A (response fails), decline B, accept C (succeeds)
    /// gives acceptedAny true and one hydrate call.
    /// </summary>
    internal async Task<bool> PromptForOrganizationInvitationsAsync()
    {
        IReadOnlyList<OrganizationInvitationSummary> invitations;
        try
        {
            invitations = await _organizationInvitations.GetPendingAsync();
        }
        catch (Exception)
        {
            return false;
        }

        var acceptedAny = false;
        foreach (var invitation in invitations)
        {
            var accept = await DisplayAlertAsync(
                "Organization invitation",
                $"An administrator invited you to join {invitation.OrganizationName}."
                + (string.IsNullOrWhiteSpace(invitation.InitialRoleName) ? string.Empty : $" Your initial role will be {invitation.InitialRoleName}.")
                + " Accepting shares only your name and sign-in email with that organization. Phone numbers and address details are not copied.",
                "Accept",
                "Decline");

            try
            {
                await _organizationInvitations.RespondAsync(invitation.InvitationId, accept);
                // Reached only when RespondAsync succeeded, so a failed acceptance does not count
                // as joined.
                acceptedAny |= accept;
            }
            catch (Exception error)
            {
                await DisplayAlertAsync("Invitation unavailable", DiagnosticPrivacy.Sanitize(error.GetBaseException().Message), "Continue");
            }
        }

        if (acceptedAny)
        {
            await _memberBootstrap.HydrateCurrentMemberAsync();
        }

        return acceptedAny;
    }

    /// <summary>
    /// Closes the flyout first so the access alert or the new page is not covered by it. Unknown or
    /// blocked routes show the access alert instead of navigating.
    /// </summary>
    private async Task NavigateFromFlyoutAsync(string route)
    {
        if (!IsLogged || string.IsNullOrWhiteSpace(route))
        {
            return;
        }

        FlyoutIsPresented = false;
        if (!CanAccessRoute(route))
        {
            await DisplayAlertAsync(
                "Access needs refresh",
                "This page is unavailable with the current plan, role or offline access. Connect and select Sync now to refresh access. Saved changes remain on this device.",
                "OK");
            return;
        }

        try
        {
            // PrivacyView is a registered detail route and is pushed relatively; every other
            // flyout route is a top-level route reached with "///", which replaces the stack.
            if (string.Equals(route, nameof(PrivacyView), StringComparison.Ordinal))
            {
                await GoToAsync(nameof(PrivacyView));
                return;
            }

            await GoToAsync($"///{route}");
        }
        catch (Exception)
        {
            await DisplayAlertAsync(
                "Page could not open",
                "CharitySync could not open that page. Your data was not changed. Return to Home and try again.",
                "OK");
        }
    }

    /// <summary>
    /// Reloads the visible page when remote changes arrive for the selected organization. Local
    /// echoes and messages for another organization are ignored. When both the selected id and the
    /// message id are null, string.Equals treats them as equal and the refresh proceeds.
    /// </summary>
    private async Task RefreshVisiblePageFromRemoteAsync(RemoteDataChangedMessage message)
    {
        if (!IsLogged || message.IsLocalEchoOnly)
        {
            return;
        }

        var selectedOrganizationId = SelectedOrganization?.OrganizationId;
        if (!string.Equals(selectedOrganizationId, message.OrganizationId, StringComparison.OrdinalIgnoreCase) ||
            !await _remoteRefreshLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Runs on the main thread because it reads CurrentPage and the loads update bound view
            // model state.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // The policy decides from the page, its view model and the changed table names
                // whether the page cares and whether reloading must wait; a deferred result only
                // sets the status flag, which the next navigation clears.
                var decision = _remoteRefreshPolicy.Evaluate(CurrentPage, CurrentPage?.BindingContext, message.TableNames);
                if (!decision.IsRelevant)
                {
                    return;
                }

                if (decision.ShouldDefer)
                {
                    SyncStatus.SetDeferredRefresh(true, decision.Reason);
                    return;
                }

                SyncStatus.SetDeferredRefresh(false);
                var bindingContext = CurrentPage?.BindingContext;

                // Cases with an IsBusy guard skip a view model that is already loading; cases
                // without a guard reload regardless.
                switch (bindingContext)
                {
                    case BudgetViewModel budget when !budget.IsBusy:
                        await budget.LoadAsync();
                        break;
                    case IncomeViewModel income when !income.IsBusy:
                        // preserveSort keeps the current sort order when the income page is
                        // reloaded.
                        await income.LoadPageAsync(preserveSort: true);
                        break;
                    case ExpensesViewModel expenses when !expenses.IsBusy:
                        await expenses.LoadAsync();
                        break;
                    case MessagingViewModel messaging when !messaging.IsBusy:
                        await messaging.LoadGroupPhoneNumbersAsync();
                        break;
                    case AttendanceViewModel attendance:
                        await attendance.LoadAsync();
                        break;
                    case MinutesViewModel minutes:
                        await minutes.LoadAsync();
                        break;
                    case EventsCalendarViewModel events when !events.IsBusy:
                        await events.LoadAsync();
                        break;
                    case TrainingViewModel training:
                        await training.LoadAsync();
                        break;
                    case BankAccountViewModel bankAccount when !bankAccount.IsBusy:
                        await bankAccount.LoadAsync();
                        break;
                    case FinancialReportsViewModel financialReports:
                        await financialReports.LoadAsync();
                        break;
                    case MaintenanceViewModel maintenance:
                        // Maintenance is re-initialized with the selected organization id and the
                        // group it already shows.
                        await maintenance.InitializeAsync(selectedOrganizationId, maintenance.GroupId);
                        break;
                }

                // Checked by page type rather than view model, so it runs after, and in addition
                // to, any view model case above.
                if (CurrentPage is OrganizationAccessView access)
                {
                    await access.RefreshFromRemoteAsync();
                }
            });
        }
        catch (Exception)
        {
            // Background refresh failures must never prevent page navigation or local use.
        }
        finally
        {
            _remoteRefreshLock.Release();
        }
    }

    /// <summary>
    /// Manual sync: offline shows the status detail without syncing. Otherwise entitlements are
    /// refreshed, the selected organization's access is reapplied without moving the user, saving
    /// the selection or notifying pages, and then the remote sync runs. Both outcomes update
    /// SyncStatus and report to the user: a result message on completion, and the status detail
    /// when an exception is thrown.
    /// </summary>
    private async Task RetrySyncAsync()
    {
        if (!IsLogged)
        {
            return;
        }

        if (SyncStatus.IsOffline)
        {
            await DisplayAlertAsync("Synchronization", SyncStatus.DetailText, "OK");
            return;
        }

        if (!await _manualSyncLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            await _auth.RefreshOrganizationEntitlementsAsync();
            if (SelectedOrganization is { } selectedOrganization)
            {
                // Apply the newly cached plan before the remote synchronization runs.
                await RefreshAccessForOrganizationAsync(selectedOrganization.OrganizationId, enforceCurrentPage: false, persistSelection: false, notifyPages: false);
            }

            var result = await _syncMonitor.SynchronizeNowAsync();
            if (result.Succeeded)
            {
                await SyncStatus.MarkSyncCompletedAsync();
            }
            else
            {
                await SyncStatus.MarkSyncFailedAsync(new InvalidOperationException(result.Message));
            }

            await DisplayAlertAsync(
                "Synchronization",
                result.Message,
                "OK");
        }
        catch (Exception error)
        {
            await SyncStatus.MarkSyncFailedAsync(error);
            await DisplayAlertAsync(
                "Synchronization",
                SyncStatus.DetailText,
                "OK");
        }
        finally
        {
            _manualSyncLock.Release();
        }
    }

    /// <summary>
    /// Idempotent: a second call while logged in does not start the sync status service again.
    /// </summary>
    public void ActivateAuthenticatedSession()
    {
        if (IsLogged)
        {
            return;
        }

        IsLogged = true;
        SyncStatus.Start();
    }

    /// <summary>
    /// Always lands on LandingPage without animation, whatever member id is passed.
    /// </summary>
    public async Task NavigateToInitialPageAsync(string memberId)
    {
        // LandingPage is a top-level Shell route.
        await GoToAsync("///LandingPage", false);
    }

    /// <summary>
    /// Returns the member to the last page they used, unless their startup choice is the dashboard.
    /// A remembered route that is empty or no longer accessible falls back to LandingPage, which
    /// needs no navigation. The navigation has a ten-second limit; on timeout or error LandingPage
    /// is recorded as the last visit, so the next start does not retry the same route.
    /// </summary>
    public async Task RestoreRememberedPageAsync(string memberId)
    {
        if (string.IsNullOrWhiteSpace(memberId) || _pageUsage.GetStartupDestination(memberId) == AppStartupDestination.Dashboard)
        {
            return;
        }

        var rememberedRoute = string.IsNullOrWhiteSpace(memberId) ? null : _pageUsage.GetLastRoute(memberId);
        var destinationRoute = !string.IsNullOrWhiteSpace(rememberedRoute) && CanAccessRoute(rememberedRoute) ? rememberedRoute : "LandingPage";
        if (string.Equals(destinationRoute, "LandingPage", StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            await GoToAsync($"///{destinationRoute}").WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception)
        {
            if (!string.IsNullOrWhiteSpace(memberId))
            {
                _pageUsage.RecordVisit(memberId, "LandingPage");
            }
        }
    }

    /// <summary>
    /// True when logged in and either licensing is off or the cached level for SelfCheckInView in
    /// the selected organization is at least Read.
    /// </summary>
    public bool HasSelfCheckInAccess
        => IsLogged && (!_auth.LicensedAccessEnabled
            || _auth.LimitCachedViewAccess("SelfCheckInView", SelectedOrganization?.OrganizationId, ViewAccessLevel.Read) >= ViewAccessLevel.Read);

    /// <summary>
    /// Two layers: the role flag for the route decides first, and unknown routes are false. When
    /// licensing is enabled, personal pages pass outright and the rest also need a cached licensed
    /// level of at least Read for the selected organization. Example: ChangeHistoryView needs
    /// HasAnyAdminAccess and then Read on OrganizationAccessView, because it is licensed under that
    /// view.
    /// </summary>
    public bool CanAccessRoute(string route)
    {
        var allowed = route switch
        {
            "LandingPage" => HasLandingAccess,
            "SelfCheckInView" => HasSelfCheckInAccess,
            "UserDetailsView" => IsLogged,
            "AppearanceView" => IsLogged,
            "PrivacyView" => IsLogged,
            "AboutUpdatesView" => IsLogged,
            "ChangeHistoryView" => HasAnyAdminAccess,
            "MemberView" => HasMemberAccess,
            "MessagingView" => HasMessageAccess,
            "IncomeView" => HasIncomeAccess,
            "BudgetView" => HasBudgetAccess,
            "ExpensesView" => HasExpensesAccess,
            "AttendanceView" => HasAttendanceAccess,
            "EventsCalendarView" => HasEventsCalendarAccess,
            "MinutesPage" => HasMinutesAccess,
            "BylawsPage" => HasBylawsAccess,
            "AdminDataExplorerView" => HasAdminDataExplorerAccess,
            "OrganizationAccessView" => HasOrganizationAccess,
            "FinancialReportsView" => HasFinancialReportsAccess,
            "BankAccountView" => HasBankAccountAccess,
            "TrainingView" => HasTrainingAccess,
            "MaintenanceView" => HasMaintenanceAccess,
            _ => false
        };

        if (!allowed || !_auth.LicensedAccessEnabled)
        {
            return allowed;
        }

        if (route is "LandingPage" or "UserDetailsView" or "AppearanceView" or "PrivacyView" or "AboutUpdatesView")
        {
            return true;
        }

        var licensedView = route == "ChangeHistoryView" ? "OrganizationAccessView" : route;
        return _auth.LimitCachedViewAccess(licensedView, SelectedOrganization?.OrganizationId, ViewAccessLevel.Read) >= ViewAccessLevel.Read;
    }

    /// <summary>
    /// Builds the organization list at sign-in. The remembered id is checked against the remembered
    /// name before it is preferred, the list is ordered by name, and the selection is looked up by
    /// id inside that ordered list, so SelectedOrganization is the same instance held in
    /// Organizations. Incremental sync is told the active organization even when it is null; access
    /// is refreshed with page notification only when an organization was chosen.
    /// </summary>
    public async Task InitializeOrganizationsAsync(string memberId, IEnumerable<OrganizationEntity> organizations)
    {
        var rememberedOrganizationId = _pageUsage.GetLastOrganization(memberId);
        var rememberedOrganizationName = _pageUsage.GetLastOrganizationName(memberId);
        var preferredRememberedId = ResolveTrustedRememberedId(rememberedOrganizationId, rememberedOrganizationName);
        var choices = CollapseOrganizationChoices(organizations, preferredRememberedId);
        var preferred = ChooseInitialOrganization(choices, preferredRememberedId, rememberedOrganizationName);

        Organizations = choices
            .OrderBy(organization => organization.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        SelectedOrganization = preferred is null
            ? null
            : Organizations.FirstOrDefault(organization => string.Equals(organization.OrganizationId, preferred.OrganizationId, StringComparison.OrdinalIgnoreCase));
        _incrementalSync.SetActiveOrganization(SelectedOrganization?.OrganizationId);
        if (SelectedOrganization is not null)
        {
            await RefreshAccessForOrganizationAsync(SelectedOrganization.OrganizationId, enforceCurrentPage: false, persistSelection: false, notifyPages: true);
        }
    }

    /// <summary>
    /// Reloads the member's organizations, keeping preferredOrganizationId, else the current
    /// selection. Without a member id it returns without a change. If that id is no longer present,
    /// the first organization by name is selected, or null when none remain. Unlike
    /// InitializeOrganizationsAsync, no access refresh runs here.
    /// </summary>
    public async Task RefreshOrganizationsAsync(string? preferredOrganizationId = null)
    {
        var memberId = _auth.GetCurrentMemberId();
        if (string.IsNullOrWhiteSpace(memberId))
        {
            return;
        }

        var organizations = await _auth.GetOrganizationsForCurrentUserAsync();
        var selectedId = !string.IsNullOrWhiteSpace(preferredOrganizationId)
            ? preferredOrganizationId
            : SelectedOrganization?.OrganizationId;
        var choices = CollapseOrganizationChoices(organizations, selectedId);
        var orderedOrganizations = choices.OrderBy(organization => organization.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var selected = orderedOrganizations.FirstOrDefault(organization =>
                string.Equals(organization.OrganizationId, selectedId, StringComparison.OrdinalIgnoreCase))
            ?? orderedOrganizations.FirstOrDefault();

        Organizations = orderedOrganizations;
        SelectedOrganization = selected;
        _incrementalSync.SetActiveOrganization(selected?.OrganizationId);
    }
}
