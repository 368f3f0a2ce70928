/*
 * Command handlers for one admin screen: local encrypted backups, portable recovery packages, the
 * cached user directory, per-user synchronization quotas and Application Administrator access.
 * Most destructive actions follow the same order: an edit-access or selection guard, a typed
 * confirmation dialog, re-authentication with the password returned by that dialog, the service
 * call, a reload of the affected list, and reselection of the changed item by its key. Each
 * handler reports its outcome in a status string, such as BackupCatalogStatus,
 * SyncUsageLimitStatus or AdminAccountActionStatus, instead of throwing. Failures are shown
 * through GetRootErrorMessage, so the caller sees a message and not an exception.
 */
using System.Collections.ObjectModel;
using System;
using System.Diagnostics;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;

namespace CharitySync.ViewModels;

public partial class AdminDataExplorerViewModel : ObservableObject
{
    /// <summary>
    /// Creates a manual backup and selects it. The reason text is cleared only after creation
    /// succeeds, so a failed attempt keeps what the user typed for a retry.
    /// </summary>
    [RelayCommand]
    private async Task CreateManualBackupAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "create a verified database backup")) return;
        BackupCatalogStatus = "Creating and verifying an encrypted local backup...";
        try
        {
            var created = await _backupCatalog.CreateManualAsync(ManualBackupReason);
            ManualBackupReason = string.Empty;
            // The catalog is reloaded first because the new entry only appears after a reload. It
            // is then matched by path, ignoring case; if no path matches, SelectedBackup becomes
            // null.
            await LoadBackupCatalogAsync();
            SelectedBackup = BackupCatalog.FirstOrDefault(item =>
                string.Equals(item.FullPath, created.FullPath, StringComparison.OrdinalIgnoreCase));
            BackupCatalogStatus = $"Verified encrypted backup created at {created.CreatedText}. No Firebase request was made.";
        }
        catch (Exception ex) { BackupCatalogStatus = $"Verified backup could not be created: {GetRootErrorMessage(ex)}"; }
    }

    /// <summary>
    /// Needs no edit access, because it only reads the selected entry's path. Clipboard failures
    /// are caught and reported rather than propagated.
    /// </summary>
    [RelayCommand]
    private async Task CopySelectedBackupPathAsync()
    {
        if (SelectedBackup is null) { BackupCatalogStatus = "Select a backup before copying its local path."; return; }
        try
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(SelectedBackup.FullPath);
            BackupCatalogStatus = "The selected backup path was copied to the clipboard.";
        }
        catch (Exception ex) { BackupCatalogStatus = $"The backup path could not be copied: {GetRootErrorMessage(ex)}"; }
    }

    /// <summary>
    /// The guards run from cheapest to most intrusive: access, selection, eligibility, confirmation
    /// dialog, then re-authentication. The user is only asked for a password once the backup is
    /// known to be restorable.
    /// </summary>
    [RelayCommand]
    private async Task PrepareSelectedBackupRestoreAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "prepare a local database restore")) return;
        if (SelectedBackup is null)
        {
            BackupCatalogStatus = "Select a verified backup before preparing a restore.";
            return;
        }
        if (!SelectedBackup.CanPrepareRestore)
        {
            BackupCatalogStatus = "The selected backup is not eligible for restore.";
            return;
        }

        var confirmation = await _adminConfirmation.RequestAsync(
            "Prepare database restore",
            "The selected encrypted backup will replace this device's local database the next time CharitySync starts. The current database will first be preserved as another verified backup. Firebase will not be changed.",
            "RESTORE LOCAL DATABASE",
            "Prepare restore for next restart");
        if (confirmation is null)
        {
            BackupCatalogStatus = "Restore preparation cancelled.";
            return;
        }
        // The password entered in the confirmation dialog is checked against the signed-in
        // account. A wrong password stops the flow before any file is touched.
        if (!await _authService.ReauthenticateCurrentUserAsync(confirmation.Password))
        {
            BackupCatalogStatus = "Restore preparation cancelled: re-authentication failed.";
            return;
        }

        try
        {
            await _backupCatalog.PrepareRestoreAsync(SelectedBackup.FullPath);
            // The reload lets the catalog show the pending restore that was just prepared.
            await LoadBackupCatalogAsync();
            BackupCatalogStatus = "Restore prepared. Close CharitySync normally, then reopen it to apply the verified recovery point.";
        }
        catch (Exception ex) { BackupCatalogStatus = $"Restore could not be prepared: {GetRootErrorMessage(ex)}"; }
    }

    /// <summary>
    /// The service returns false when nothing was pending, so the status can tell a real
    /// cancellation apart from a no-op.
    /// </summary>
    [RelayCommand]
    private async Task CancelPendingRestoreAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "cancel a prepared local database restore")) return;
        try
        {
            var cancelled = await _backupCatalog.CancelPendingRestoreAsync();
            await LoadBackupCatalogAsync();
            BackupCatalogStatus = cancelled ? "The prepared restore was cancelled. The active database was not changed." : "No prepared restore was waiting to run.";
        }
        catch (Exception ex) { BackupCatalogStatus = $"The prepared restore could not be cancelled: {GetRootErrorMessage(ex)}"; }
    }

    /// <summary>
    /// Export takes two passwords in order: the account password for re-authentication, then a new
    /// recovery password that protects the package. Cancelling either step leaves no file behind.
    /// </summary>
    [RelayCommand]
    private async Task ExportPortableRecoveryAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "export a portable recovery package")) return;
        var confirmation = await _adminConfirmation.RequestAsync(
            "Export portable recovery package",
            "This package contains the complete local CharitySync database. It remains encrypted, but anyone with the recovery password can restore it. Firebase will not be contacted.",
            "EXPORT RECOVERY PACKAGE",
            "Continue to recovery password");
        if (confirmation is null)
        {
            BackupCatalogStatus = "Portable recovery export cancelled.";
            return;
        }
        if (!await _authService.ReauthenticateCurrentUserAsync(confirmation.Password))
        {
            BackupCatalogStatus = "Portable recovery export cancelled: re-authentication failed.";
            return;
        }
        var recoveryPassword = await _recoveryPasswords.RequestNewPasswordAsync();
        if (recoveryPassword is null)
        {
            BackupCatalogStatus = "Portable recovery export cancelled.";
            return;
        }

        // Starts as null so the finally block has nothing to delete when creation throws before
        // returning a path.
        string? packagePath = null;
        try
        {
            BackupCatalogStatus = "Creating a verified password-protected recovery package...";
            packagePath = await _portableRecovery.CreateAsync(recoveryPassword);
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(
                new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest(
                    "Save CharitySync portable recovery package",
                    new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFile(packagePath, "application/octet-stream")));
            // The share target may read the file after the sheet returns, so it is kept once shared.
            packagePath = null;
            BackupCatalogStatus = "The portable recovery package is ready. Keep it and its recovery password in separate secure locations.";
        }
        catch (Exception ex) { BackupCatalogStatus = $"Portable recovery export failed: {GetRootErrorMessage(ex)}"; }
        finally
        {
            // Clearing the local only drops this reference to the password. The exported package
            // file is deleted when the share request fails. TryDelete receives null if creation
            // failed before a path was returned or the share request was made.
            recoveryPassword = string.Empty;
            Services.SensitiveExportStorage.TryDelete(packagePath);
        }
    }

    /// <summary>
    /// Import only adds a re-encrypted entry to the catalog; replacing the active database still
    /// needs the separate prepare-restore command. The picker filter differs by platform: an
    /// extension on Windows, MIME types on Android and uniform type identifiers on Apple platforms.
    /// </summary>
    [RelayCommand]
    private async Task ImportPortableRecoveryAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "import a portable recovery package")) return;
        var file = await Microsoft.Maui.Storage.FilePicker.Default.PickAsync(new Microsoft.Maui.Storage.PickOptions
        {
            PickerTitle = "Select a CharitySync portable recovery package",
            FileTypes = new Microsoft.Maui.Storage.FilePickerFileType(new Dictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>>
            {
                [Microsoft.Maui.Devices.DevicePlatform.WinUI] = [".csrecovery"],
                [Microsoft.Maui.Devices.DevicePlatform.Android] = ["application/zip", "application/octet-stream"],
                [Microsoft.Maui.Devices.DevicePlatform.iOS] = ["public.archive", "public.data"],
                [Microsoft.Maui.Devices.DevicePlatform.MacCatalyst] = ["public.archive", "public.data"]
            })
        });
        // The picker returns null when the user dismisses it, so this is treated as a
        // cancellation, not an error.
        if (file is null) { BackupCatalogStatus = "Portable recovery import cancelled."; return; }
        var confirmation = await _adminConfirmation.RequestAsync(
            "Import portable recovery package",
            "The package will be validated and re-encrypted for this device, then added to the local backup catalog. It will not replace the active database until you separately prepare a restore.",
            "IMPORT RECOVERY PACKAGE",
            "Continue to recovery password");
        if (confirmation is null) { BackupCatalogStatus = "Portable recovery import cancelled."; return; }
        if (!await _authService.ReauthenticateCurrentUserAsync(confirmation.Password))
        {
            BackupCatalogStatus = "Portable recovery import cancelled: re-authentication failed.";
            return;
        }
        var recoveryPassword = await _recoveryPasswords.RequestExistingPasswordAsync();
        if (recoveryPassword is null) { BackupCatalogStatus = "Portable recovery import cancelled."; return; }
        try
        {
            BackupCatalogStatus = "Validating and securing the portable recovery package for this device...";
            // The await using disposes the picked file's stream when the try block exits, on
            // success and on failure alike.
            await using var content = await file.OpenReadAsync();
            var importedPath = await _portableRecovery.ImportAsync(content, recoveryPassword);
            await LoadBackupCatalogAsync();
            // The imported entry is found by the path ImportAsync returned, ignoring case, so the
            // user lands on the package they just brought in.
            SelectedBackup = BackupCatalog.FirstOrDefault(item =>
                string.Equals(item.FullPath, importedPath, StringComparison.OrdinalIgnoreCase));
            BackupCatalogStatus = "Portable recovery package imported and verified. Inspect it, then use Prepare restore if this is the intended recovery point.";
        }
        catch (Exception ex) { BackupCatalogStatus = $"Portable recovery import failed: {GetRootErrorMessage(ex)}"; }
        finally { recoveryPassword = string.Empty; }
    }

    /// <summary>
    /// Also refreshes access rights, because the directory's command states depend on them. The
    /// summary counters come from the snapshot, while the visible list comes from
    /// ApplyAdminUserFilter over _allAdminUsers.
    /// </summary>
    [RelayCommand]
    private async Task LoadAdminUserDirectoryAsync()
    {
        AdminUserDirectoryStatus = "Loading the bounded local user directory...";
        try
        {
            string? organizationId = null;
            // Finding the shell's selected organization may throw. The error is reported, but
            // loading continues with a null organization id.
            try { organizationId = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId; }
            catch (Exception ex) { AdminUserDirectoryStatus = $"The selected organization could not be detected. {Services.DiagnosticPrivacy.Sanitize(ex.Message)}"; }
            await Access.RefreshAsync(organizationId);
            // Runs right after the access refresh so the repair and admin-toggle buttons reflect
            // the new rights before the user list arrives.
            RefreshSelectedAdminUserCommandState();
            var snapshot = await _adminUsers.LoadAsync();
            _allAdminUsers = snapshot.Users;
            AdminUserCountText = $"{snapshot.TotalMembers:N0} users";
            AdminUserApprovedText = $"{snapshot.ApprovedUsers:N0} approved";
            AdminUserPendingText = $"{snapshot.PendingUsers:N0} pending";
            // The attention count is computed from the loaded rows, unlike the other counters,
            // which come from the snapshot's totals.
            AdminUserAttentionText = $"{snapshot.Users.Count(user => user.NeedsAttention):N0} need attention";
            AdminUserAdminText = $"{snapshot.ApplicationAdministrators:N0} application admins";
            ApplyAdminUserFilter();
            AdminUserDirectoryStatus = snapshot.IsLimited
                ? $"Showing the first {500:N0} locally cached users. Refine the directory in a future paged server search for larger installations."
                : $"Loaded {snapshot.TotalMembers:N0} users from this device. No Firebase request was made.";
        }
        catch (Exception ex) { AdminUserDirectoryStatus = $"User directory could not be loaded: {GetRootErrorMessage(ex)}"; }
    }

    /// <summary>
    /// Loads the central usage report and rebuilds the list while keeping the current selection
    /// where possible. Unlike the directory loader, organization lookup errors are swallowed
    /// silently here.
    /// </summary>
    [RelayCommand]
    private async Task LoadSyncUsageAsync()
    {
        SyncUsageStatus = "Loading the central per-user synchronization report...";
        try
        {
            string? organizationId = null;
            try { organizationId = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId; } catch { }
            await Access.RefreshAsync(organizationId);
            // With no access at all, the method stops before any report request; the existing list
            // stays as it was.
            if (Access.AccessLevel == Data.Entities.ViewAccessLevel.None) { SyncUsageStatus = "This account does not have access to Data administration."; return; }
            // The uid is captured before the collection is replaced, because the new collection
            // holds new objects and the old reference would no longer match anything.
            var selectedUid = SelectedSyncUsageUser?.Uid;
            var report = await _syncUsageAdministration.LoadAsync();
            SyncUsageUsers = new ObservableCollection<Services.FirebaseSyncUsageUser>(report.Users);
            SyncUsageUserCountText = $"{report.ActiveUsersToday:N0} active today";
            SyncUsageRequestCountText = $"{report.RequestsToday:N0} requests";
            SyncUsageDownloadedText = Services.FirebaseSyncUsageUser.FormatBytes(report.DownloadedToday);
            SyncUsageAttentionText = $"{report.UsersNeedingAttention:N0} near limit";
            // Reselects by uid using ordinal equality. A blank previous uid, or a user missing
            // from the new report, leaves nothing selected.
            SelectedSyncUsageUser = string.IsNullOrWhiteSpace(selectedUid) ? null
                : SyncUsageUsers.FirstOrDefault(user => user.Uid == selectedUid);
            // GeneratedAtUtc is Unix milliseconds and is shown in local time in the short "g"
            // date-time format; the quota defaults are formatted through FormatBytes.
            SyncUsageStatus = $"Usage through {DateTimeOffset.FromUnixTimeMilliseconds(report.GeneratedAtUtc).ToLocalTime():g}. " +
                              $"Installed-user defaults are {report.DefaultDailyRequestLimit:N0} requests and {Services.FirebaseSyncUsageUser.FormatBytes(report.DefaultDailyResponseByteLimit)} per UTC day. " +
                              $"Debug/live testing remains capped at {report.DebugDailyRequestLimit:N0} requests and {Services.FirebaseSyncUsageUser.FormatBytes(report.DebugDailyResponseByteLimit)}.";
        }
        catch (Exception ex) { SyncUsageStatus = $"Synchronization usage could not be loaded: {GetRootErrorMessage(ex)}"; }
    }

    /// <summary>
    /// The generation number guards against stale responses. If another details load began, or the
    /// selection moved to another uid while this one was awaiting, the result is dropped so it
    /// cannot overwrite the newer view.
    /// </summary>
    private async Task LoadSyncUsageDetailsAsync(string uid, int generation)
    {
        try
        {
            var details = await _syncUsageAdministration.LoadDetailsAsync(uid);
            if (generation != Volatile.Read(ref _syncUsageDetailsGeneration) ||
                !string.Equals(SelectedSyncUsageUser?.Uid, uid, StringComparison.Ordinal))
                return;
            // At most 25 requests are shown. With 40 recorded, the status reads "Showing 25 of the
            // 40 most recent payload requests".
            var requests = details.Requests.Take(25).ToArray();
            SyncUsageRequestDetails = new ObservableCollection<Services.FirebaseSyncUsageRequestDetail>(requests);
            SyncUsageDetailsStatus = details.Requests.Count == 0
                ? "No detailed requests have been recorded for this account yet. New requests will appear after this update is deployed."
                : $"Showing {requests.Length:N0} of the {details.Requests.Count:N0} most recent payload requests. Snapshot entries represent table/page requests, not complete database copies.";
        }
        catch (Exception ex)
        {
            // Errors only check the generation, not the uid, so a failure from a superseded load
            // stays silent while a current one is reported.
            if (generation == Volatile.Read(ref _syncUsageDetailsGeneration))
                SyncUsageDetailsStatus = $"Request details could not be loaded: {GetRootErrorMessage(ex)}";
        }
    }

    /// <summary>
    /// Both fields are parsed with the current culture, so "1,500" is accepted as 1500 in cultures
    /// that use a comma for grouping. Values outside 100–50,000 requests or 16–5,120 MiB are
    /// rejected before any dialog is shown.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageSelectedSyncUsage))]
    private async Task SaveSelectedSyncUsageLimitAsync()
    {
        var user = SelectedSyncUsageUser;
        if (user is null) return;
        if (!int.TryParse(SelectedSyncDailyRequestLimitText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var requestLimit) ||
            !double.TryParse(SelectedSyncDailyDownloadLimitMiBText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var downloadLimitMiB) ||
            requestLimit is < 100 or > 50_000 || downloadLimitMiB is < 16 or > 5_120)
        {
            SyncUsageLimitStatus = "Enter 100-50,000 daily requests and 16-5,120 MiB of daily downloads.";
            return;
        }
        // Converts MiB to bytes: 256 MiB becomes 256 × 1,048,576 = 268,435,456. The 5,120 MiB
        // ceiling gives 5,368,709,120, which needs a long rather than an int.
        var responseByteLimit = checked((long)Math.Round(downloadLimitMiB * 1024 * 1024));
        var confirmation = await _adminConfirmation.RequestAsync(
            "Change synchronization limit",
            $"Set {user.AccountName}'s daily synchronization limit to {requestLimit:N0} requests and {Services.FirebaseSyncUsageUser.FormatBytes(responseByteLimit)}? A limit below today's usage pauses further downloads until midnight UTC, but does not prevent local work.",
            "CHANGE SYNC LIMIT",
            "Save limit");
        if (confirmation is null)
        {
            SyncUsageLimitStatus = "Synchronization limit change cancelled.";
            return;
        }
        if (!await _authService.ReauthenticateCurrentUserAsync(confirmation.Password))
        {
            SyncUsageLimitStatus = "Synchronization limit change cancelled: re-authentication failed.";
            return;
        }
        try
        {
            SyncUsageLimitStatus = $"Saving {user.AccountName}'s synchronization limit...";
            // The final false marks this as a custom limit; the restore-default command makes the
            // same call with true.
            await _syncUsageAdministration.SetLimitAsync(user.Uid, requestLimit, responseByteLimit, false);
            // The reload replaces SyncUsageUsers, so the user is looked up again by uid to keep
            // the row selected.
            await LoadSyncUsageAsync();
            SelectedSyncUsageUser = SyncUsageUsers.FirstOrDefault(item => item.Uid == user.Uid);
            SyncUsageLimitStatus = $"Custom synchronization limit saved for {user.AccountName}.";
        }
        catch (Exception ex) { SyncUsageLimitStatus = $"Synchronization limit was not saved: {GetRootErrorMessage(ex)}"; }
    }

    /// <summary>
    /// Sends the row's current limits back with the default flag set to true. The numbers passed
    /// are whatever the row already shows, not newly entered values.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageSelectedSyncUsage))]
    private async Task RestoreSelectedSyncUsageLimitAsync()
    {
        var user = SelectedSyncUsageUser;
        if (user is null) return;
        var confirmation = await _adminConfirmation.RequestAsync(
            "Restore default synchronization limit",
            $"Remove {user.AccountName}'s custom synchronization limit and use the installed-user defaults?",
            "RESTORE SYNC DEFAULT",
            "Restore default");
        if (confirmation is null)
        {
            SyncUsageLimitStatus = "Default restoration cancelled.";
            return;
        }
        if (!await _authService.ReauthenticateCurrentUserAsync(confirmation.Password))
        {
            SyncUsageLimitStatus = "Default restoration cancelled: re-authentication failed.";
            return;
        }
        try
        {
            SyncUsageLimitStatus = $"Restoring the default limit for {user.AccountName}...";
            // The confirmation and re-authentication above must succeed first; a cancelled dialog
            // leaves the custom limit in place.
            await _syncUsageAdministration.SetLimitAsync(user.Uid, user.DailyRequestLimit, user.DailyResponseByteLimit, true);
            await LoadSyncUsageAsync();
            SelectedSyncUsageUser = SyncUsageUsers.FirstOrDefault(item => item.Uid == user.Uid);
            SyncUsageLimitStatus = $"The default synchronization limit now applies to {user.AccountName}.";
        }
        catch (Exception ex) { SyncUsageLimitStatus = $"The default limit was not restored: {GetRootErrorMessage(ex)}"; }
    }

    /// <summary>
    /// Each precondition writes its own message and returns before any dialog: edit access, a
    /// selected user, a primary email, and a non-emulator endpoint.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRepairSelectedAdminUser))]
    private async Task RepairSelectedAdminLoginAsync()
    {
        var user = SelectedAdminUser;
        if (!Access.CanEdit)
        {
            AdminAccountActionStatus = "Login repair is unavailable because this account does not have edit access to Data administration.";
            return;
        }
        if (user is null)
        {
            AdminAccountActionStatus = "Select a user before sending a password-reset link.";
            return;
        }
        if (!user.HasEmail)
        {
            AdminAccountActionStatus = "Add a primary email to this user before sending a password-reset link.";
            return;
        }
        // An emulator endpoint cannot deliver mail, so the flow stops before confirmation rather
        // than reporting a reset that never reaches anyone.
        if (IsUsingLocalFirebaseEmulator())
        {
            AdminAccountActionStatus = "Debug mode is connected to the local Firebase emulator. It cannot deliver a real password-reset email. Use the installed production app, or explicitly enable the production backend for this debug session and restart the app.";
            return;
        }

        try
        {
            // Unlike the other handlers, the confirmation and re-authentication run inside the
            // try, so errors from them are also turned into status text.
            AdminAccountActionStatus = $"Waiting for confirmation to repair {user.DisplayName}'s login...";
            var confirmation = await _adminConfirmation.RequestAsync(
                "Repair user login",
                $"CharitySync will reconcile the sign-in account for {user.DisplayName} ({user.PrimaryEmail}) and email that address a password-reset link. The administrator never sees or sets the user's password.",
                "RESET LOGIN",
                "Repair login and send reset");
            if (confirmation is null)
            {
                AdminAccountActionStatus = "Login repair cancelled.";
                return;
            }
            if (!await _authService.ReauthenticateCurrentUserAsync(confirmation.Password))
            {
                AdminAccountActionStatus = "Login repair cancelled: re-authentication failed.";
                return;
            }

            AdminAccountActionStatus = $"Repairing {user.DisplayName}'s login...";
            // The member id and primary email are read from the row captured when the command
            // started, even if the selection changes while the dialogs are open.
            await _memberIdentityService.RepairAndSendPasswordResetAsync(user.MemberId, user.PrimaryEmail);
            AdminAccountActionStatus = $"Login repaired. Firebase accepted a password-reset email for {user.PrimaryEmail}.";
        }
        catch (Exception ex)
        {
            AdminAccountActionStatus = $"Login repair could not be completed: {GetRootErrorMessage(ex)}";
        }
    }

    /// <summary>
    /// Raises change notifications for the computed selection properties and re-queries CanExecute
    /// on both user commands. Call it whenever access or the selection changes, or the buttons keep
    /// stale enabled states.
    /// </summary>
    private void RefreshSelectedAdminUserCommandState()
    {
        OnPropertyChanged(nameof(CanManageSelectedAdminUser));
        OnPropertyChanged(nameof(CanRepairSelectedAdminUser));
        OnPropertyChanged(nameof(ApplicationAdminActionText));
        RepairSelectedAdminLoginCommand.NotifyCanExecuteChanged();
        ToggleSelectedApplicationAdministratorCommand.NotifyCanExecuteChanged();
    }

    private bool IsUsingLocalFirebaseEmulator() =>
        Uri.TryCreate(_firebaseOptions.MemberIdentityReconciliationEndpoint, UriKind.Absolute, out var endpoint) &&
        (endpoint.IsLoopback || string.Equals(endpoint.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The action flips the user's current flag. The acting member id is trimmed and compared
    /// ordinally with the target, so an administrator cannot remove their own access.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageSelectedAdminUser))]
    private async Task ToggleSelectedApplicationAdministratorAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "change Application Administrator access")) return;
        var user = SelectedAdminUser;
        if (user is null) return;
        // Without a linked member id the change cannot be attributed to an acting administrator,
        // so the command stops before any dialog.
        var actingMemberId = _authService.GetCurrentMemberId()?.Trim();
        if (string.IsNullOrWhiteSpace(actingMemberId))
        {
            AdminAccountActionStatus = "Your linked member identity is unavailable. Sign in again before changing administrator access.";
            return;
        }
        var enable = !user.IsApplicationAdmin;
        if (!enable && string.Equals(actingMemberId, user.MemberId, StringComparison.Ordinal))
        {
            AdminAccountActionStatus = "You cannot remove your own Application Administrator access.";
            return;
        }

        var confirmation = await _adminConfirmation.RequestAsync(
            enable ? "Grant Application Administrator" : "Remove Application Administrator",
            enable
                ? $"This gives {user.DisplayName} platform-wide administrative access across CharitySync. Organization-specific access should be managed in Organization administration."
                : $"This removes {user.DisplayName}'s platform-wide administrative access. Their organization memberships and organization roles are not changed.",
            enable ? "GRANT ADMIN" : "REMOVE ADMIN",
            enable ? "Grant platform access" : "Remove platform access");
        if (confirmation is null)
        {
            AdminAccountActionStatus = "Administrator access change cancelled.";
            return;
        }
        if (!await _authService.ReauthenticateCurrentUserAsync(confirmation.Password))
        {
            AdminAccountActionStatus = "Administrator access change cancelled: re-authentication failed.";
            return;
        }

        try
        {
            AdminAccountActionStatus = $"Updating {user.DisplayName}'s administrator access...";
            // The context reports whether anything actually changed. Synchronization is attempted
            // only for a real change and only when a sync service is present.
            var changed = await _context.SetApplicationAdministratorAsync(actingMemberId, user.MemberId, enable);
            var selectedMemberId = user.MemberId;
            var syncCompleted = false;
            string? syncFailure = null;
            if (changed && _incrementalSyncService != null)
            {
                // A sync failure is captured rather than rethrown, because the local change has
                // already been saved; the user sees a "queued" message instead of a failure.
                try
                {
                    await _incrementalSyncService.SynchronizeGlobalAsync();
                    syncCompleted = true;
                }
                catch (Exception ex)
                {
                    syncFailure = GetRootErrorMessage(ex);
                }
            }
            // The directory reload runs in every outcome, and the user is reselected by MemberId
            // because the reload replaces the row objects.
            await LoadAdminUserDirectoryAsync();
            SelectedAdminUser = AdminUsers.FirstOrDefault(item => item.MemberId == selectedMemberId);
            if (!changed)
            {
                AdminAccountActionStatus = $"No administrator access change was needed for {user.DisplayName}.";
                return;
            }

            if (syncCompleted)
                AdminAccountActionStatus = $"Application Administrator access was {(enable ? "granted to" : "removed from")} {user.DisplayName}.";
            else
                AdminAccountActionStatus = "Administrator access was saved on this device and queued for synchronization. Immediate synchronization did not complete" +
                                           (string.IsNullOrWhiteSpace(syncFailure) ? "." : ": " + syncFailure);
        }
        catch (Exception ex)
        {
            AdminAccountActionStatus = $"Administrator access could not be changed: {GetRootErrorMessage(ex)}";
        }
    }

    /// <summary>
    /// Returns the search text to empty and the filter to "All users", the same state the directory
    /// starts from.
    /// </summary>
    [RelayCommand]
    private void ClearAdminUserFilter()
    {
        AdminUserSearchText = string.Empty;
        SelectedAdminUserFilter = "All users";
    }

}
