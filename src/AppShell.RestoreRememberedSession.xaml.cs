/*
 * Restores a remembered sign-in at startup, then sets view-access flags, loads organizations,
 * opens the first page, activates the session and starts synchronization, in that order. Each
 * failure path, including any thrown exception, logs out, clears the local cache and puts the
 * login page back to manual sign-in with a message.
 */
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.Views;

namespace CharitySync;

public partial class AppShell : Shell
{
    private async Task RestoreRememberedSessionAsync()
    {
        try
        {
            // With nothing remembered there is no failure to report, so manual sign-in is shown
            // with a null message.
            if (!_auth.IsRemembered())
            {
                (CurrentPage as LoginView)?.ShowManualSignIn(null);

                return;
            }

            (CurrentPage as LoginView)?.ShowRememberedSignIn();
            bool restored = await _auth.TryRestoreRememberedSessionAsync();

            if (!restored)
            {
                await LogoutAndClearLocalCacheAsync();
                (CurrentPage as LoginView)?.ShowManualSignIn("Your saved sign-in could not be restored. Please sign in again.");

                return;
            }

            string? memberId = _auth.GetCurrentMemberId();
            // A restored session without a usable member id is handled like a failed restore,
            // because the later steps all take the id.
            if (string.IsNullOrWhiteSpace(memberId))
            {
                await LogoutAndClearLocalCacheAsync();
                (CurrentPage as LoginView)?.ShowManualSignIn("Your saved sign-in could not be restored. Please sign in again.");

                return;
            }

            if (!_auth.IsOfflineSession)
            {
                await PromptForOrganizationInvitationsAsync();
            }

            HasLandingAccess = true;
            // Each flag below is set by looking up an exact view name in the returned list, so a
            // name missing from it leaves that flag false.
            var accessibleViews = await _auth.GetAccessibleViewsForCurrentUserAsync();
            HasMemberAccess = accessibleViews.Contains("MemberView");
            HasMessageAccess = accessibleViews.Contains("MessagingView");
            HasIncomeAccess = accessibleViews.Contains("IncomeView");
            HasBylawsAccess = accessibleViews.Contains("BylawsPage");
            HasBudgetAccess = accessibleViews.Contains("BudgetView");
            HasExpensesAccess = accessibleViews.Contains("ExpensesView");
            HasAttendanceAccess = accessibleViews.Contains("AttendanceView");
            HasMinutesAccess = accessibleViews.Contains("MinutesPage");
            HasEventsCalendarAccess = accessibleViews.Contains("EventsCalendarView");
            HasAdminDataExplorerAccess = accessibleViews.Contains("AdminDataExplorerView");
            HasOrganizationAccess = accessibleViews.Contains("OrganizationAccessView");
            HasFinancialReportsAccess = accessibleViews.Contains("FinancialReportsView");
            HasBankAccountAccess = accessibleViews.Contains("BankAccountView");
            HasTrainingAccess = accessibleViews.Contains("TrainingView");
            HasMaintenanceAccess = accessibleViews.Contains("MaintenanceView");
            // Runs only after every flag is set, so group visibility uses the complete set of
            // flags.
            RecomputeGroupVisibility();

            IReadOnlyList<OrganizationEntity> memberships = await _auth.GetOrganizationsForCurrentUserAsync();
            await InitializeOrganizationsAsync(memberId, memberships);
            await NavigateToInitialPageAsync(memberId);

            ActivateAuthenticatedSession();
            await RestoreRememberedPageAsync(memberId);
            // This call is not awaited, so the synchronization below starts without waiting for
            // it.
            PromptForWindowsUpdateAfterLoginAsync();
            await RunInitialSynchronizationAsync(memberId);
        }
        catch (Exception)
        {
            await LogoutAndClearLocalCacheAsync();
            (CurrentPage as LoginView)?.ShowManualSignIn("Your saved sign-in could not be restored. Please sign in again.");
        }
    }
}
