/*
 * Holds the command handlers for an administrator screen: loading the user directory and
 * per-member sync usage, editing and auditing individual monthly sync limits, repairing logins and
 * toggling the application-administrator role, pruning the sync outbox and resolved conflicts,
 * resolving sync conflicts, and running historical financial repairs. Most handlers capture a
 * scope snapshot first, open a short-lived database context, hand the real work to an injected
 * service, and then publish the result into observable state and StatusMessage. Conflict loads,
 * reviews and protected repairs pass a generation object into their publish step so the result can
 * be tied to the load that produced it. Financial mutations run inside a mutation scope. The
 * confirm flows refresh usage and diagnostics and record an audit entry last.
 */
using CharitySync.Views;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels;

/// <summary>General administrative data explorer. Shows all core table records with search,
/// pagination, and per-row actions. Respects the current organization in non-admin mode.</summary>
public partial class AdminDataExplorerViewModel : ObservableObject
{
    [RelayCommand]
    private async Task LoadAdminUserDirectoryAsync()
    {
        // The loading message is shown before any database work, so the user sees progress while
        // the queries below run.
        StatusMessage = Loc.Get("AdminUserDirectoryLoading");
        try
        {
            // The snapshot supplies the current user, linked member, organization and non-admin
            // flag for the whole load, so the values do not change between awaits.
            var loadSnapshot = CaptureAdminUserDirectoryScope();
            using var db = databaseService.CreateContext();

            // Ensure admin exists
            var adminExists = await db.Users.AnyAsync(u => u.Role == "Administrator" && u.IsActive);
            // The default administrator is created only when no active user with the Administrator
            // role exists, and it uses the same context as the directory query that follows.
            if (!adminExists)
                await authenticationService.EnsureDefaultAdminAsync(db);

            // Visibility rules belong to the access service. The currently selected member id is
            // passed so the service can take the existing selection into account, and the search
            // text comes from AdminUserDirectoryQuery.
            var members = await adminUserDirectoryAccessService.LoadVisibleMembersAsync(db, loadSnapshot.CurrentUser, loadSnapshot.LinkedMemberId, loadSnapshot.Organization!.Id, loadSnapshot.NonAdminMode, ResolveSelectedAdminMemberId(), AdminUserDirectoryQuery, cancellationToken: CancellationToken.None);
            // The observable collection is cleared and refilled in place rather than replaced, so
            // bindings to AdminMembers stay attached.
            AdminMembers.Clear();
            foreach (var m in members) AdminMembers.Add(m);
            FilteredAdminMembersCount = members.Count;

            // The usage load comes after AdminMembers is refilled because LoadSyncUsageAsync
            // builds its rows from that collection.
            await LoadSyncUsageAsync();
            // The selected member's details are refreshed against the new list once both members
            // and usage are in place.
            RefreshSelectedAdminDetails(false);
            // The count in the message is the number of members the service returned. For example,
            // 12 visible members give the loaded text formatted with 12.
            StatusMessage = string.Format(
                Loc.Get("AdminUserDirectoryLoaded"),
                members.Count);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>
    /// Builds the sync-usage rows for the members now in AdminMembers. This command can run alone
    /// and is also called by the directory load and the confirm flows. Any exception only replaces
    /// StatusMessage.
    /// </summary>
    [RelayCommand]
    private async Task LoadSyncUsageAsync()
    {
        try
        {
            var loadSnapshot = CaptureAdminUserDirectoryScope();
            // A copy of the member list is taken, so the usage projection works on a fixed set
            // even if AdminMembers is refilled while this method awaits.
            var membersForUsage = AdminMembers.ToList();

            // The users page must not fail to open because a device has not
            // created its local settings store yet.  Shared organization limits
            // are presented here; client-owned settings stay in Settings.
            if (loadSnapshot.Organization is not null)
            {
                var appSettings = settingsService.Get();
                // The organization's shared limit is written into local settings only when it
                // differs. For example, an organization limit of 500 and a stored value of 300
                // triggers one save of 500; equal values cause no write.
                if (loadSnapshot.Organization.MonthlySyncLimit != appSettings.AdminMonthlySyncLimit)
                {
                    await settingsService.SaveAsync(settings =>
                        settings.AdminMonthlySyncLimit = loadSnapshot.Organization.MonthlySyncLimit);
                }
            }

            // The projection applies the same user, member, organization and non-admin scope as
            // the directory, so usage rows match what the caller may see.
            var refreshed = await syncUsageProjectionService.LoadVisibleUsageAsync(membersForUsage, loadSnapshot.CurrentUser, loadSnapshot.LinkedMemberId, loadSnapshot.Organization, loadSnapshot.NonAdminMode, cancellationToken: CancellationToken.None);

            // Only the first UsageDisplayLimit rows go onto the page. The paging state is reset to
            // page 1, and TotalCount is the full count: 120 projected rows with a limit of 50 show
            // 50 rows and report 120 in total.
            ApplyPage(
                AdminSyncUsageStates,
                refreshed.Take(adminSyncSettings.UsageDisplayLimit).ToList(),
                CapturePagingState(AdminSyncUsageStates),
                s =>
                {
                    s.Page = 1;
                    s.TotalCount = refreshed.Count;
                });

        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Parses the typed limit, applies it to the selected usage row in memory, and then persists
    /// and audits it through PersistSelectedSyncCounterAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageSelectedSyncUsage))]
    private async Task SaveSelectedSyncUsageLimitAsync()
    {
        // With no selected usage row, or a row without a member, the command does nothing and
        // leaves StatusMessage alone.
        if (SelectedAdminSyncUsageState?.Member is not Member member) return;

        // Both steps must succeed. A selected row with no effective limit, or text that
        // TryCreateOverride rejects against that limit, shows the invalid-limit message and
        // changes nothing.
        if (ResolveEffectiveSyncCounterLimit(SelectedAdminSyncUsageState) is not int effective
            || !adminSyncSettings.TryCreateOverride(
                AdminSyncUsageLimitText,
                effective,
                out var updatedLimit))
        {
            StatusMessage = Loc.Get("IndividualSyncLimitInvalid");
            return;
        }

        // The mutation scope is captured at call time. The administration service receives the row
        // state and the current UtcNow, so the stored change carries this moment's timestamp.
        ApplyUsageMutation(
            CaptureUsageMutationScope(),
            SelectedAdminSyncUsageState,
            state => syncCounterAdministrationService.ApplyOverride(state, updatedLimit, UtcNow),
            Loc.Get("IndividualSyncLimitSaved"));
        // Persisting comes after the in-memory change so the reload and audit in
        // PersistSelectedSyncCounterAsync see the result of ApplyOverride.
        await PersistSelectedSyncCounterAsync(member);
    }

    [RelayCommand(CanExecute = nameof(CanManageSelectedSyncUsage))]
    private async Task RestoreSelectedSyncUsageLimitAsync()
    {
        // Restoring needs no parsed text. It only resets the selected row to its default limit,
        // then persists and audits in the same way as a save.
        if (SelectedAdminSyncUsageState?.Member is not Member member) return;

        ApplyUsageMutation(
            CaptureUsageMutationScope(),
            SelectedAdminSyncUsageState,
            state => syncCounterAdministrationService.RestoreDefault(state, UtcNow),
            Loc.Get("IndividualSyncLimitRestored"));
        await PersistSelectedSyncCounterAsync(member);
    }

    /// <summary>
    /// Reloads the member's projected usage through a new context, swaps it into the selected row,
    /// refreshes the limit editor, and then writes a security audit entry. Both save and restore
    /// call this after their in-memory mutation.
    /// </summary>
    private async Task PersistSelectedSyncCounterAsync(Member member)
    {
        using var db = databaseService.CreateContext();
        // The scope is captured again here rather than reused from the caller, so the reload uses
        // the scope in effect when persistence runs.
        var loadSnapshot = CaptureAdminUserDirectoryScope();
        var persisted = await syncUsageProjectionService.LoadProjectedUsageAsync(db, member, loadSnapshot.CurrentUser, loadSnapshot.LinkedMemberId, loadSnapshot.Organization, cancellationToken: CancellationToken.None);
        // The reloaded projection replaces the selected row, so the editor refresh below shows
        // stored values rather than the values the mutation produced in memory.
        ReplaceUsageState(SelectedAdminSyncUsageState, persisted);
        RefreshSelectedSyncCounterEditor();
        // The audit target is the member whose limit changed.
        // The stored values are taken from the reloaded projection, not from the text that was
        // typed.
        await AuditSecuritySettingChangeAsync(
            SecuritySettingAuditChange.Create(
                SecuritySettingScope.IndividualMember,
                $"Member:{member.Id}",
                "SyncCounter.MonthlyOverride",
                persisted.EffectiveLimit,
                persisted?.MonthlyLimitOverride,
                persisted?.MonthlyLimitSource),
            CancellationToken.None);
    }

    /// <summary>
    /// Resolves the selected member through the repair service's permission check, then either
    /// moves the member to another organization after a danger confirmation or repairs the platform
    /// login. Both paths use the same trimmed PIN.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRepairSelectedAdminUser))]
    private async Task RepairSelectedAdminLoginAsync()
    {
        // The scope snapshot is taken before the try block, so the permission lookup and both
        // repair paths share one scope.
        if (SelectedAdminMember?.Member is not Member member) return;

        var loadSnapshot = CaptureAdminUserDirectoryScope();
        // The PIN is trimmed once, so surrounding spaces never reach either the organization
        // switch or the login repair.
        var newPin = AdminRepairPin.Trim();
        try
        {
            using var db = databaseService.CreateContext();
            var managedMember = await adminRepairService.GetManageableMemberAsync(db, member.Id, loadSnapshot.CurrentUser, loadSnapshot.LinkedMemberId, loadSnapshot.Organization, CancellationToken.None);
            // A null result from GetManageableMemberAsync means the current scope may not manage
            // this member, and the command stops with the permission-denied message.
            if (managedMember is null)
            {
                StatusMessage = Loc.Get("ProfilePermissionDenied");
                return;
            }
            // A member without a linked user is repaired with no user id, never against the
            // current user's own account.
            var repairUserId = managedMember.UserId;

            // The organization-switch path runs only when switching is allowed for the selected
            // member and the requested organization differs from the member's stored one.
            // Otherwise the flow falls through to the login repair.
            if (SelectedAdminMemberCanSwitchOrganization
                && SelectedAdminMemberRequestedOrganizationId != managedMember.OrganizationId)
            {
                // The warning names the member and the target organization. If the requested
                // organization is null, an empty name is formatted into the text.
                var confirmed = await AppDialogs.DisplayDangerConfirmationAsync(
                    Loc.Get("AdminRepairUserDialogTitle"),
                    string.Format(Loc.Get("AdminRepairOrganizationSwitchWarning"), managedMember.FullName, SelectedAdminMemberRequestedOrganization?.Name ?? string.Empty),
                    Loc.Get("AdminRepairSwitchOrganization"),
                    Loc.Get("AdminRepairCancelOperation"));
                // Cancelling the dialog returns without changing StatusMessage.
                if (!confirmed) return;
                // The switch carries the new PIN along with the move. A failed result shows the
                // service's message and skips completion.
                var result = await adminRepairService.SwitchMemberOrganizationAsync(db, managedMember, SelectedAdminMemberRequestedOrganizationId, loadSnapshot.CurrentUser, newPin, false, CancellationToken.None);
                if (!result.Succeeded) { StatusMessage = result.Message; return; }
                // After a successful switch the repair is completed with an empty string where the
                // login path passes the repaired email.
                CompleteSelectedAdminRepair(newPin, String.Empty);
                StatusMessage = result.Message;
                return;
            }

            var login = await adminRepairService.RepairPlatformLoginAsync(db, managedMember.Id, repairUserId, loadSnapshot.CurrentUser, loadSnapshot.LinkedMemberId, loadSnapshot.Organization, newPin, CancellationToken.None);
            // Any status other than Completed stops the flow. The completion step runs only for a
            // fully repaired login.
            if (login.Status != PlatformLoginRepairStatus.Completed)
            {
                // A permission denial that has no message of its own falls back to the localized
                // permission text. Any other failure shows the service's message.
                StatusMessage = login is { Status: PlatformLoginRepairStatus.PermissionDenied, Message: null }
                    ? Loc.Get("ProfilePermissionDenied") : login.Message;
                return;
            }

            // The repaired login's email and the new PIN go to the completion step before the
            // service's success message is shown.
            CompleteSelectedAdminRepair(newPin, login.Email);
            StatusMessage = login.Message;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Flips the selected member between application administrator and standard user after a danger
    /// confirmation. The change is made by the repair service, and the selected member is then
    /// reloaded.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageSelectedAdminUser))]
    private async Task ToggleSelectedApplicationAdministratorAsync()
    {
        if (SelectedAdminMember?.Member is not Member member) return;

        var loadSnapshot = CaptureAdminUserDirectoryScope();
        try
        {
            using var db = databaseService.CreateContext();
            var managedMember = await adminRepairService.GetManageableMemberAsync(
                db,
                member.Id,
                loadSnapshot.CurrentUser,
                loadSnapshot.LinkedMemberId,
                loadSnapshot.Organization,
                CancellationToken.None);

            // As with login repair, an unmanageable member stops the command with the
            // permission-denied message.
            if (managedMember is null)
            {
                StatusMessage = Loc.Get("ProfilePermissionDenied");
                return;
            }

            var currentUserId = managedMember.UserId ?? loadSnapshot.CurrentUser.Id;
            // The direction is the opposite of the member's current flag. The check below refuses
            // only the enabling direction when the resolved id equals the signed-in user's id;
            // restoring standard-user status is never blocked by it.
            var enableAdministration = !SelectedAdminMember.IsApplicationAdministrator;
            if (currentUserId == loadSnapshot.CurrentUser.Id && enableAdministration)
            {
                StatusMessage = Loc.Get("AdminRepairProtectedAccountReadOnly");
                return;
            }

            // The button text, dialog title and warning are all chosen from the same direction
            // flag, so the dialog always describes the change that will actually run.
            var operationName = enableAdministration
                ? Loc.Get("AdminRepairEnableApplicationAdministrator")
                : Loc.Get("AdminRepairRestoreStandardUser");
            var dialogTitle = enableAdministration
                ? Loc.Get("AdminRepairConfirmEnableAdministratorTitle")
                : Loc.Get("AdminRepairConfirmRestoreStandardUserTitle");
            var warning = enableAdministration
                ? Loc.Get("AdminRepairConfirmEnableAdministratorWarning")
                : Loc.Get("AdminRepairConfirmRestoreStandardUserWarning");
            // The warning text is formatted with the member's full name before the dialog is
            // shown.
            var confirmed = await AppDialogs.DisplayDangerConfirmationAsync(
                dialogTitle,
                string.Format(warning, managedMember.FullName),
                operationName,
                Loc.Get("AdminRepairCancelOperation"));
            if (!confirmed)
            {
                return;
            }

            // The predicate handed to the service selects accounts whose AggregateEmail is not
            // blank. How the service uses that predicate is decided inside
            // SetApplicationAdministratorAsync.
            var result = await adminRepairService.SetApplicationAdministratorAsync(
                db,
                managedMember,
                loadSnapshot.CurrentUser,
                enableAdministration,
                account => !string.IsNullOrWhiteSpace(account.AggregateEmail),
                CancellationToken.None);
            if (!result.Succeeded)
            {
                StatusMessage = result.Message;
                return;
            }

            // After a successful change the member is reloaded by id, so the displayed
            // administrator flag reflects the stored permission.
            ReloadSelectedMemberAfterSecurityPermissionChange(managedMember.Id);
            StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Deletes already-synced outbox entries for the active organization after confirmation, then
    /// reloads sync diagnostics and reports how many entries were removed.
    /// </summary>
    [RelayCommand]
    private async Task PruneSyncOutboxAsync()
    {
        // Comparing with true treats both a false and a null dialog result as a cancel.
        if (await AppDialogs.DisplayAlert(Loc.Get("PruneSyncOutbox"), Loc.Get("PruneSyncConfirm"), Loc.Get("Ok"), Loc.Get("Cancel")) != true)
            return;

        // The outbox scope is captured before any awaits, so the prune targets the organization
        // that was active when the user confirmed.
        var pruneScope = CaptureActiveOutboxScope();
        using var db = databaseService.CreateContext();
        var actorUserId = authenticationService.CurrentUser?.Id;
        var actorMemberId = authenticationService.CurrentMemberId;
        // The current device is registered, or looked up, first because the prune call needs its
        // id together with the acting user and member.
        var device = await deviceRegistrationService.EnsureCurrentDeviceAsync(db, actorUserId, actorMemberId, CancellationToken.None);
        var removed = await syncAdministrationService.PruneSyncedEntriesAsync(db, pruneScope.OrganizationId, device.Id, actorUserId, actorMemberId, CancellationToken.None);
        // Diagnostics are reloaded before the message is set, so the displayed outbox figures
        // already exclude the pruned entries.
        await LoadSyncDiagnosticsAsync();
        StatusMessage = string.Format(Loc.Get("PruneSyncDone"), removed);
    }

    /// <summary>
    /// Queries conflicts for the snapshot's organization, drops the result if the scope has
    /// changed, and projects and publishes the rest under a new load generation.
    /// </summary>
    [RelayCommand]
    private async Task LoadConflictsAsync()
    {
        StatusMessage = Loc.Get("SyncConflictsLoading");
        try
        {
            var loadSnapshot = CaptureConflictLoadSnapshot();
            using var db = databaseService.CreateContext();
            // The cleanup status and cache key come from conflictQueryPlan rather than from the
            // snapshot.
            var conflicts = await databaseService.GetConflictsAsync(
                loadSnapshot.Organization.Id,
                conflictQueryPlan.CleanupStatus,
                conflictQueryPlan.CacheKey,
                CancellationToken.None);
            // The check runs after the query returns. A snapshot that can no longer be applied
            // discards the results before a generation is started or anything is published.
            if (!CanApplyConflictLoad(loadSnapshot)) return;
            await using var loadGeneration = await BeginConflictLoadGenerationAsync();
            // The projection filters by ConflictTypeFilter, caps the list at ConflictDisplayLimit,
            // and uses the known device ids read from the same context to build device labels.
            var projected = conflictProjectionService.Project(
                conflicts,
                await knownConflictDeviceIdsAsync(db, loadSnapshot.Organization.Id, CancellationToken.None),
                ConflictTypeFilter,
                ConflictDisplayLimit);
            // The last argument is true when the projection filled the display limit exactly, for
            // example 100 items with a limit of 100. It is false for any smaller count.
            await PublishConflictLoadResultAsync(
                loadGeneration,
                loadSnapshot,
                new ConflictLoadResult(
                    projected.Items,
                    projected.RecoverableCount,
                    projected.ReferenceRepairCount,
                    projected.DeviceLabels,
                    projected.VisibleConflictIds),
                projected.Items.Count == ConflictDisplayLimit);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void SelectAllConflicts()
    {
        // Every loaded conflict is marked selected, and the dependent counts and pager commands
        // are refreshed afterwards.
        foreach (var c in Conflicts) c.IsSelected = true;
        RefreshConflictSelectionState();
    }

    [RelayCommand]
    private void ClearConflictSelection()
    {
        // Clearing also turns off AllowServerReplacement, so a conflict selected again later does
        // not carry an earlier server-replacement choice.
        foreach (var conflict in Conflicts)
        {
            conflict.IsSelected = false;
            conflict.AllowServerReplacement = false;
        }
        RefreshConflictSelectionState();
    }

    [RelayCommand(CanExecute = nameof(CanCloseFinancialGroupReview))]
    private void ClearFinancialGroupReview() => financialGroupReviewWorkspace.Close();

    [RelayCommand]
    private async Task ReviewFinancialGroupAsync()
    {
        // The review scope is captured first, and the permission check must pass before a review
        // generation is opened.
        var scope = CaptureFinancialGroupReviewScope();
        await financialRepairService.RequireCanAdministerFinancialRepairsAsync(scope);
        // The generation is tied to the selected conflict's id and disposed when the method ends.
        // SelectedConflict is assumed to be set here.
        await using var reviewGeneration = await financialGroupReviewWorkspace.BeginOpenAsync(
            SelectedConflict!.Conflict.Id,
            scope);
        var review = await financialGroupReviewWorkspace.LoadAsync(
            reviewGeneration,
            CancellationToken.None);
        // Publishing goes through the same generation, and activateApprovalTab switches the view
        // to the approval tab.
        await PublishFinancialGroupReviewAsync(
            reviewGeneration,
            review,
            activateApprovalTab: true);
    }

    [RelayCommand]
    private async Task AcceptServerFinancialGroupAsync()
    {
        if (SelectedConflict?.Conflict is not { } conflict) return;

        // The mutation scope stays open for the permission check, the approval load and the
        // acceptance, and is disposed when the method returns.
        await using var scope = await financialRepairService.BeginMutationScopeAsync();
        await financialRepairService.RequireCanAdministerFinancialRepairsAsync(scope.Value);
        // The review loaded for approval is passed back into AcceptServerAsync, so acceptance acts
        // on the review that was loaded inside this scope.
        var review = await financialGroupReviewWorkspace.LoadForApprovalAsync(
            conflict.Id,
            scope.Value,
            CancellationToken.None);
        var result = await financialGroupReviewWorkspace.AcceptServerAsync(
            conflict.Id,
            scope.Value,
            review,
            CancellationToken.None);
        await PublishFinancialGroupResolutionAsync(
            Loc.Get("FinancialConflictResolved"),
            result);
    }

    [RelayCommand]
    private async Task AcceptLocalFinancialGroupAsync()
    {
        if (SelectedConflict?.Conflict is not { } conflict) return;

        await using var scope = await financialRepairService.BeginMutationScopeAsync();
        await financialRepairService.RequireCanAdministerFinancialRepairsAsync(scope.Value);
        // Keeping the local side loads either the accepted history or a legacy preview, and that
        // review is then handed to AcceptLocalSnapshotAsync.
        var review = await financialGroupReviewWorkspace.LoadAcceptedHistoryOrLegacyPreviewAsync(
            conflict.Id,
            scope.Value,
            CancellationToken.None);
        var result = await financialGroupReviewWorkspace.AcceptLocalSnapshotAsync(
            conflict.Id,
            scope.Value,
            review,
            CancellationToken.None);
        await PublishFinancialGroupResolutionAsync(
            Loc.Get("FinancialGroupKeptLocal"),
            result);
    }

    [RelayCommand]
    private async Task AcceptServerConflictAsync()
    {
        if (SelectedConflict?.Conflict is not { } conflict) return;

        await using var scope = await financialRepairService.BeginMutationScopeAsync();
        await financialRepairService.RequireCanAdministerFinancialRepairsAsync(scope.Value);
        // A server preview is built first and passed into BeginServerResolutionAsync, so the
        // resolution is based on that preview.
        var preview = await conflictResolutionService.PreviewServerResolutionAsync(
            conflict.Id,
            scope.Value,
            CancellationToken.None);
        var resolution = await conflictResolutionService.BeginServerResolutionAsync(
            conflict.Id,
            scope.Value,
            preview,
            CancellationToken.None);
        // The notification ids cleared by the server replacement are kept in a field for use
        // elsewhere in this class.
        clearedNotificationIdsForServerReplacement = resolution.ClearedNotificationIds;
        await PublishConflictResolutionAsync(
            Loc.Get("SyncConflictResolved"),
            resolution.Result);
    }

    [RelayCommand]
    private async Task RetryLocalConflictAsync()
    {
        if (SelectedConflict?.Conflict is not { } conflict) return;

        await using var scope = await financialRepairService.BeginMutationScopeAsync();
        await financialRepairService.RequireCanAdministerFinancialRepairsAsync(scope.Value);
        // Requeuing receives whether the sync service is configured, so the service can take that
        // into account for the local change.
        var result = await conflictResolutionService.RequeueLocalChangeAsync(
            conflict.Id,
            scope.Value,
            syncService.IsConfigured,
            CancellationToken.None);
        await PublishConflictResolutionAsync(
            Loc.Get("SyncConflictLocalRetryReady"),
            result);
    }

    /// <summary>
    /// Deletes resolved conflicts older than the retention cutoff for the captured organization,
    /// then reloads the conflict list when anything was removed.
    /// </summary>
    [RelayCommand]
    private async Task PruneResolvedConflictsAsync()
    {
        if (await AppDialogs.DisplayAlert(Loc.Get("PruneResolvedConflicts"), Loc.Get("PruneResolvedConflictsConfirm"), Loc.Get("Ok"), Loc.Get("Cancel")) != true)
            return;

        var scope = CaptureConflictLifecycleScope();
        using var db = databaseService.CreateContext();
        var actorUserId = authenticationService.CurrentUser?.Id;
        var actorMemberId = authenticationService.CurrentMemberId;
        var device = await deviceRegistrationService.EnsureCurrentDeviceAsync(db, actorUserId, actorMemberId, CancellationToken.None);
        // The retention period depends on whether the current data scope is an administrator's.
        // Passing zeroMeansIndefinite as false means a zero period is not treated as indefinite.
        var retentionPeriod = retentionPolicyService.GetEffectivePeriod(appDataScopeService.IsAdministrator(), zeroMeansIndefinite: false);
        // The cutoff is computed from the scope's captured UtcNow, not from the current clock.
        var cutoff = retentionPolicyService.CalculateCutoff(scope.UtcNow, retentionPeriod);
        var removed = await conflictLifecycleService.DeleteResolvedConflictsAsync(db, scope.OrganizationId, cutoff, device.Id, actorUserId, actorMemberId, CancellationToken.None);
        // When nothing was removed, or the captured scope no longer applies, neither the reload
        // nor the completion message happens.
        if (removed > 0 && CanApplyConflictLifecycleScope(scope))
        {
            await LoadConflictsAsync();
            StatusMessage = string.Format(Loc.Get("PruneResolvedConflictsDone"), removed);
        }
    }

    /// <summary>
    /// Raises change notifications for the selection count and the selection flag and refreshes the
    /// pager command states. Callers run it after changing IsSelected on conflicts.
    /// </summary>
    private void RefreshConflictSelectionState()
    {
        OnPropertyChanged(nameof(SelectedConflictCount));
        OnPropertyChanged(nameof(HasConflictSelection));
        RaiseConflictPagerCommandStates();
    }

    [RelayCommand]
    private async Task ReviewFinancialEvidenceAsync()
    {
        // The sync-conflict workspace is put into edit mode before the review request is built
        // from the view name and the trimmed evidence reference.
        EditSyncConflictWorkspace();
        var result = await financialRepairOperationService.ReviewEvidenceAsync(
            new FinancialEvidenceReviewRequest(
                AssignedViewName,
                FinancialEvidenceReference.Trim()),
            CaptureFinancialRepairScope(),
            CancellationToken.None);
        PublishFinancialEvidenceReview(result);
    }

    [RelayCommand]
    private async Task RecordFinancialEvidenceReviewAsync()
    {
        // Recording uses the mutation scope's RepairScope, whereas the review above uses a freshly
        // captured repair scope.
        EditSyncConflictWorkspace();
        await using var scope = await financialRepairService.BeginMutationScopeAsync();
        var result = await financialRepairOperationService.RecordEvidenceReviewAsync(
            new FinancialEvidenceReviewRequest(
                AssignedViewName,
                FinancialEvidenceReference.Trim()),
            scope.Value.RepairScope,
            CancellationToken.None);
        await PublishConflictResolutionAsync(
            Loc.Get("FinancialEvidenceReviewRecorded"),
            result);
    }

    [RelayCommand]
    private async Task ReviewHistoricalFinancialRecoveryAsync()
    {
        // The recovery workspace is put into edit mode first. The review request passes no restore
        // approval, so it only reviews and restores nothing.
        EditFinancialRecoveryWorkspace();
        var result = await financialRepairOperationService.ReviewHistoricalRestoreAsync(
            new HistoricalFinancialRestoreRequest(
                AssignedViewName,
                FinancialRecoveryReference.Trim(),
                restoreApproval: null),
            CaptureFinancialRepairScope(),
            CancellationToken.None);
        PublishHistoricalFinancialReview(result);
    }

    [RelayCommand]
    private async Task RestoreHistoricalFinancialRecordsAsync()
    {
        // The restore generation begins before any database or service work, and it is passed into
        // the publish step below.
        await using var restoreGeneration = await BeginHistoricalFinancialRestoreGenerationAsync();
        using var db = databaseService.CreateContext();
        var actorUserId = authenticationService.CurrentUser?.Id;
        var actorMemberId = authenticationService.CurrentMemberId;
        var device = await deviceRegistrationService.EnsureCurrentDeviceAsync(db, actorUserId, actorMemberId, CancellationToken.None);
        var restoreScope = CaptureFinancialRepairScope();
        // The restore carries the selected approval and uses the repair scope captured just before
        // the call.
        var result = await financialRepairOperationService.RestoreHistoricalAsync(
            new HistoricalFinancialRestoreRequest(
                AssignedViewName,
                FinancialRecoveryReference.Trim(),
                SelectedHistoricalRestoreApproval),
            restoreScope.RepairScope,
            CancellationToken.None);
        // Usage and diagnostics are refreshed only when the publish step reports true, and the two
        // loads run concurrently.
        if (await PublishHistoricalFinancialRestoreAsync(
            restoreGeneration,
            result,
            restoreScope))
        {
            var refreshScope = CaptureDiagnosticsLoad();
            await Task.WhenAll(
                LoadSyncUsageAsync(),
                LoadSyncDiagnosticsAsync(refreshScope));
        }
    }

    [RelayCommand]
    private void OpenHistoricalReferenceRestore()
    {
        // A review that has a receipt restores by the receipt's reference number. Otherwise the
        // batch's number is used.
        var targetKind = historicalFinancialReview?.Receipt is not null
            ? FinancialRepairProtectedTargetKind.Receipt
            : FinancialRepairProtectedTargetKind.Batch;
        var target = targetKind == FinancialRepairProtectedTargetKind.Receipt
            ? historicalFinancialReview!.Receipt!.ReferenceNumber
            : historicalFinancialReview!.Batch!.BenevolentNumber;
        var plan = financialProtectedRepairWorkspace.CreateHistoricalReferenceRestoreStart(
            targetKind,
            target);
        ApplyProtectedHistoricalRepairPlan(plan);
        // The preview is started without being awaited, so the command returns as soon as the plan
        // is applied.
        _ = PreviewProtectedHistoricalRepairAsync();
    }

    [RelayCommand]
    private void ReturnToHistoricalSourceRepair()
    {
        // Returning to source repair uses the currently selected source kind to build the plan,
        // and then starts a preview in the same way.
        var plan = financialProtectedRepairWorkspace.ReturnToHistoricalSourceRepair(SelectedFinancialSourceKind);
        ApplyProtectedHistoricalRepairPlan(plan);
        _ = PreviewProtectedHistoricalRepairAsync();
    }

    [RelayCommand]
    private async Task PreviewHistoricalReferenceRestoreAsync()
    {
        // A preview keeps the existing preview visible while it loads, whereas a submit passes
        // clearPreview as true.
        await using var previewGeneration = await BeginProtectedHistoricalRepairGenerationAsync(clearPreview: false);
        var preview = await financialProtectedRepairWorkspace.PreviewAsync(
            ProtectedHistoricalRepairRequest(),
            CaptureFinancialRepairScope(),
            CancellationToken.None);
        await PublishProtectedHistoricalRepairPreviewAsync(previewGeneration, preview);
    }

    [RelayCommand]
    private async Task SubmitHistoricalReferenceRestoreAsync()
    {
        await using var previewGeneration = await BeginProtectedHistoricalRepairGenerationAsync(clearPreview: true);
        // Submitting publishes the preview that comes back with the submission, through the same
        // generation.
        var submission = await financialProtectedRepairWorkspace.SubmitAsync(
            ProtectedHistoricalRepairRequest(),
            CaptureFinancialRepairScope(),
            CancellationToken.None);
        await PublishProtectedHistoricalRepairPreviewAsync(previewGeneration, submission.Preview);
    }

    [RelayCommand]
    private async Task ConfirmHistoricalReferenceRestoreAsync()
    {
        await using var scope = await financialRepairService.BeginMutationScopeAsync();
        using PublishWorkgate publishWorkgate = await financialRepairService.BeginPublishAsync(scope);
        // This runs inside both the mutation scope and the publish workgate opened above, which
        // are released when the method ends.
        var confirmation = await financialProtectedRepairWorkspace.ConfirmAsync(
            ProtectedHistoricalRepairRequest(),
            scope.Value.RepairScope,
            CancellationToken.None);
        // No generation is passed, so the confirmed preview is published without being tied to a
        // preview load.
        await PublishProtectedHistoricalRepairPreviewAsync(clearedPreviewGeneration: null, confirmation.Preview);
        var refreshScope = CaptureDiagnosticsLoad();
        await Task.WhenAll(
            LoadSyncUsageAsync(),
            LoadSyncDiagnosticsAsync(refreshScope));
        // The reference-restore offer is reloaded after usage and diagnostics, so it is based on
        // the refreshed data.
        await LoadHistoricalReferenceRestoreOfferAsync();
        // A successful pending publication shows its message; otherwise the durable success
        // message is shown.
        StatusMessage = confirmation.PendingPublicationSucceeded
            ? confirmation.PendingPublicationMessage
            : confirmation.DurableSuccess!.Message;
        // The audit entry is written last, after the status is set, using the same mutation scope.
        await financialRepairService.AuditCompletedOperationAsync(
            confirmation.CompletedOperation,
            scope.Value,
            CancellationToken.None);
    }

    [RelayCommand]
    private void OpenHistoricalSourceRepair()
    {
        // Evidence is taken from the open review first, then from the first source-first snapshot,
        // and finally from the current repair plan.
        var evidence = historicalFinancialReview?.Evidence
            ?? historicalSourceFirstSnapshots.Select(snapshot => snapshot.Evidence).FirstOrDefault()
            ?? historicalFinancialRepairPlan?.Evidence;
        // When the workspace cannot build a source-repair plan from that evidence, the command
        // returns and changes nothing.
        if (!financialProtectedRepairWorkspace.TryCreateHistoricalSourceRepairStart(
            evidence,
            AssignedViewName,
            out var plan))
        {
            return;
        }
        ApplyProtectedHistoricalRepairPlan(plan);
        _ = PreviewProtectedHistoricalRepairAsync();
    }

    [RelayCommand]
    private async Task PreviewHistoricalSourceRepairAsync()
    {
        await using var previewGeneration = await BeginProtectedHistoricalRepairGenerationAsync(clearPreview: false);
        var preview = await financialProtectedRepairWorkspace.PreviewAsync(
            ProtectedHistoricalRepairRequest(),
            CaptureFinancialRepairScope(),
            CancellationToken.None);
        await PublishProtectedHistoricalRepairPreviewAsync(previewGeneration, preview);
    }

    [RelayCommand]
    private async Task SubmitHistoricalSourceRepairAsync()
    {
        await using var previewGeneration = await BeginProtectedHistoricalRepairGenerationAsync(clearPreview: true);
        var submission = await financialProtectedRepairWorkspace.SubmitAsync(
            ProtectedHistoricalRepairRequest(),
            CaptureFinancialRepairScope(),
            CancellationToken.None);
        await PublishProtectedHistoricalRepairPreviewAsync(previewGeneration, submission.Preview);
    }

    [RelayCommand]
    private async Task ConfirmHistoricalSourceRepairAsync()
    {
        await using var scope = await financialRepairService.BeginMutationScopeAsync();
        using PublishWorkgate publishWorkgate = await financialRepairService.BeginPublishAsync(scope);
        var confirmation = await financialProtectedRepairWorkspace.ConfirmAsync(
            ProtectedHistoricalRepairRequest(),
            scope.Value.RepairScope,
            CancellationToken.None);
        await PublishProtectedHistoricalRepairPreviewAsync(clearedPreviewGeneration: null, confirmation.Preview);
        var refreshScope = CaptureDiagnosticsLoad();
        await Task.WhenAll(
            LoadSyncUsageAsync(),
            LoadSyncDiagnosticsAsync(refreshScope));
        var referenceScope = CaptureFinancialRepairScope();
        // Any earlier unsupported-reference notice is cleared before the check, so it does not
        // survive a confirmation that no longer warrants it.
        SelectedConflict!.StandardHistoricalRepairUnsupportedReference = null;
        var referenceCheck = await financialRepairOperationService.NotifyStandardHistoricalRepairUnsupportedAsync(
            SelectedConflict.Conflict,
            referenceScope);
        // The notice is set only if the captured scope still applies, the service asks for the
        // notice, and standard historical repair is not available for the selection.
        if (CanApplyFinancialRepairScope(referenceScope)
            && referenceCheck.UnsupportedReferenceNoticeVisible
            && !CanRepairSelectedHistoricalFinancialData)
        {
            SelectedConflict.StandardHistoricalRepairUnsupportedReference
                = referenceCheck.UnsupportedReference
                    ?? ParseHistoricalSourceReferenceText(SelectedConflict.Conflict);
        }
        StatusMessage = confirmation.PendingPublicationSucceeded
            ? confirmation.PendingPublicationMessage
            : confirmation.DurableSuccess!.Message;
        await financialRepairService.AuditCompletedOperationAsync(
            confirmation.CompletedOperation,
            scope.Value,
            CancellationToken.None);
    }

    [RelayCommand]
    private void OpenProtectedHistoricalRepair()
    {
        // The tools entry point builds its plan without a source or target and then starts a
        // preview in the same way as the other open commands.
        var plan = financialProtectedRepairWorkspace.CreateToolsHistoricalRepairStart();
        ApplyProtectedHistoricalRepairPlan(plan);
        _ = PreviewProtectedHistoricalRepairAsync();
    }

    [RelayCommand]
    private async Task PreviewProtectedHistoricalRepairAsync()
    {
        await using var previewGeneration = await BeginProtectedHistoricalRepairGenerationAsync(clearPreview: false);
        var preview = await financialProtectedRepairWorkspace.PreviewAsync(
            ProtectedHistoricalRepairRequest(),
            CaptureFinancialRepairScope(),
            CancellationToken.None);
        await PublishProtectedHistoricalRepairPreviewAsync(previewGeneration, preview);
    }

    [RelayCommand]
    private async Task SubmitProtectedHistoricalRepairAsync()
    {
        await using var previewGeneration = await BeginProtectedHistoricalRepairGenerationAsync(clearPreview: true);
        var submission = await financialProtectedRepairWorkspace.SubmitAsync(
            ProtectedHistoricalRepairRequest(),
            CaptureFinancialRepairScope(),
            CancellationToken.None);
        await PublishProtectedHistoricalRepairPreviewAsync(previewGeneration, submission.Preview);
    }

    [RelayCommand]
    private async Task ConfirmProtectedHistoricalRepairAsync()
    {
        await using var scope = await financialRepairService.BeginMutationScopeAsync();
        using PublishWorkgate publishWorkgate = await financialRepairService.BeginPublishAsync(scope);
        var confirmation = await financialProtectedRepairWorkspace.ConfirmAsync(
            ProtectedHistoricalRepairRequest(),
            scope.Value.RepairScope,
            CancellationToken.None);
        await PublishProtectedHistoricalRepairPreviewAsync(clearedPreviewGeneration: null, confirmation.Preview);
        var refreshScope = CaptureDiagnosticsLoad();
        await Task.WhenAll(
            LoadSyncUsageAsync(),
            LoadSyncDiagnosticsAsync(refreshScope));
        // The selection is read once into a local, so every later step in this method uses the
        // same conflict even if the selection changes during the awaits.
        var selectedConflict = SelectedConflict;
        // The unsupported-reference check runs only for batch or receipt conflicts. For any other
        // selection it is skipped entirely.
        if (selectedConflict is not null
            && (FinancialRepairDiagnosticsClassifier.IsBatchConflict(selectedConflict.Conflict)
                || FinancialRepairDiagnosticsClassifier.IsReceiptConflict(selectedConflict.Conflict)))
        {
            selectedConflict.StandardHistoricalRepairUnsupportedReference = null;
            var referenceScope = CaptureFinancialRepairScope();
            var referenceCheck = await financialRepairOperationService.NotifyStandardHistoricalRepairUnsupportedAsync(
                selectedConflict.Conflict,
                referenceScope);
            if (CanApplyFinancialRepairScope(referenceScope)
                && referenceCheck.UnsupportedReferenceNoticeVisible
                && !CanRepairSelectedHistoricalFinancialData)
            {
                selectedConflict.StandardHistoricalRepairUnsupportedReference
                    = referenceCheck.UnsupportedReference
                        ?? ParseHistoricalReferenceText(selectedConflict.Conflict);
            }
        }
        StatusMessage = confirmation.PendingPublicationSucceeded
            ? confirmation.PendingPublicationMessage
            : confirmation.DurableSuccess!.Message;
        await financialRepairService.AuditCompletedOperationAsync(
            confirmation.CompletedOperation,
            scope.Value,
            CancellationToken.None);
    }

    /// <summary>
    /// Operator verification is delegated to the security service, which receives the PIN prompt as
    /// a callback and can request a PIN when it needs one.
    /// </summary>
    private Task AuthorizeFinancialRepairOperatorAsync(CancellationToken cancellationToken)
        => financialRepairSecurityService.VerifyCurrentOperatorAsync(
            RequestFinancialRepairOperatorPinAsync,
            cancellationToken);

    /// <summary>
    /// Recomputes which historical repairs the selected conflict offers, and then reloads the
    /// reference-restore offer.
    /// </summary>
    private async Task RefreshSelectedConflictActionsAsync(CancellationToken cancellationToken)
    {
        var update = await financialRepairOperationService.UpdateSelectedConflictActionsAsync(
            CaptureFinancialRepairScope(),
            cancellationToken);
        // The historical sources are marked on the workspace before the plan and confirmation
        // state are replaced.
        financialProtectedRepairWorkspace.MarkHistoricalSources(update.HistoricalSources);
        confirmHistoricalFinancialRepair = update.ConfirmHistoricalFinancialRepair;
        historicalFinancialRepairPlan = update.HistoricalFinancialRepairPlan;
        // Any earlier preview, review, form input and protected-repair state is cleared, so
        // nothing from a previous selection remains shown for the new one.
        historicalFinancialRepairPreview = null;
        historicalFinancialReview = null;
        ClearHistoricalRepairForm();
        protectedHistoricalRepairWorkspace.Clear();
        await LoadHistoricalReferenceRestoreOfferAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task CheckSavedFinancialOutcomeAsync()
    {
        // The active saved outcome is checked inside a mutation scope, and the result is published
        // before anything else happens.
        await using var scope = await financialRepairService.BeginMutationScopeAsync();
        var result = await financialRepairOperationService.CheckSavedFinancialOutcomeAsync(
            savedFinancialWorkspace.ActiveOutcome,
            scope.Value.RepairScope,
            CancellationToken.None);
        await PublishSavedFinancialOutcomeCheckAsync(result);
        // Without a success message the method stops after publishing. There is no refresh and no
        // audit, and StatusMessage is left as the publish step set it.
        if (result.SuccessMessage is null)
        {
            return;
        }
        var refreshScope = CaptureDiagnosticsLoad();
        await Task.WhenAll(
            LoadSyncUsageAsync(),
            LoadSyncDiagnosticsAsync(refreshScope));
        StatusMessage = result.SuccessMessage;
        // The completed operation is audited only on success, and a completed operation is assumed
        // to be present whenever a success message is.
        await financialRepairService.AuditCompletedOperationAsync(
            result.CompletedOperation!,
            scope.Value,
            CancellationToken.None);
    }
}
