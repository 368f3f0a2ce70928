/*
 * Fills the usage, identity-audit and organization-lifecycle parts of the organization access
 * page, and puts each destructive action behind a typed confirmation and password
 * re-authentication. Lifecycle work shares several fields: the local assessment from the lifecycle
 * service, the remote closure-request state from the gateway, and two SHA-256 hashes that are set
 * when a closure backup is prepared and cleared once a closure request is submitted.
 * RenderRemoteLifecycleState turns that remote state, the admin flag and edit access into button
 * visibility, so every handler that changes remote state stores the returned state and then
 * re-renders. Closure moves from a prepared backup to a submitted request, then to admin approval
 * or rejection, then to archive and later restore. The review, archive and restore handlers each
 * return unless the current request has the status their step expects.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CharitySync.Views;

public partial class OrganizationAccessView
{
    /// <summary>
    /// Shows the usage panel and writes each count with N0 formatting, which adds group separators
    /// and drops decimals; 1234 becomes "1,234" in an English culture. The changes label reads
    /// "Unavailable" when the report says activity data is missing, so that a zero is not shown as
    /// a real count. Each control is looked up by name and skipped if it is not found.
    /// </summary>
    private void UpdateUserUsageSummary(AdminUserUsageReport usage)
    {
        if (FindByName("UserUsageSummaryRoot") is View summaryRoot)
            summaryRoot.IsVisible = true;
        if (FindByName("ActiveUsersLast30DaysLabel") is Label activeLabel)
            activeLabel.Text = $"{usage.ActiveUsersLast30Days:N0}";
        if (FindByName("RecordedChangesLast30DaysLabel") is Label changeLabel)
            changeLabel.Text = usage.IsActivityAvailable ? $"{usage.RecordedChangesLast30Days:N0}" : "Unavailable";
        if (FindByName("NeverSignedInUsersLabel") is Label neverSignedInLabel)
            neverSignedInLabel.Text = $"{usage.NeverSignedInUsers:N0}";
    }

    /// <summary>
    /// Resets the identity-audit part of the usage view when it is cleared. The cancellation source
    /// is taken out with Interlocked.Exchange, so the source is removed atomically and only the
    /// caller that receives it cancels the running audit.
    /// </summary>
    private void ClearUserUsageUi()
    {
        _identityAuditScope.Invalidate();
        Interlocked.Exchange(ref _identityAuditCancellation, null)?.Cancel();
        // With this id null, both the selection handler and DisableOrphanIdentityBtn_Clicked
        // refuse to act, because they require it to equal the selected organization; a new audit
        // has to run first.
        _identityAuditOrganizationId = null;
        if (FindByName("UserUsageSummaryRoot") is View summaryRoot)
            summaryRoot.IsVisible = false;
        // The selection and the list are both cleared so that no stale identity stays selected for
        // the disable action.
        if (FindByName("FirebaseIdentityAuditList") is CollectionView audit)
            { audit.SelectedItem = null; audit.ItemsSource = null; }
        if (FindByName("DisableOrphanIdentityBtn") is Button disableButton)
            disableButton.IsEnabled = false;
        if (FindByName("FirebaseIdentityAuditStatus") is Label status)
            status.Text = string.Empty;
    }

    /// <summary>
    /// The disable button is enabled only for an application admin with edit access, whose selected
    /// identity can be disabled, and only when the audit was run for the organization selected now.
    /// A null selection leaves the button disabled, because null?.CanDisable == true is false.
    /// </summary>
    private void FirebaseIdentityAuditList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var item = e.CurrentSelection.FirstOrDefault() as FirebaseIdentityAuditItem;
        if (FindByName("DisableOrphanIdentityBtn") is Button disableButton)
            disableButton.IsEnabled = _isApplicationAdmin &&
                Access.CanEdit &&
                item?.CanDisable == true &&
                string.Equals(_identityAuditOrganizationId, _selectedOrgId, System.StringComparison.Ordinal);
        // When the audited identity maps to a loaded member, the temporary-password picker is
        // pointed at that member, so a follow-up action targets the same person.
        if (item?.MemberId is { } memberId &&
            _orgMembers.FirstOrDefault(candidate => candidate.MemberId == memberId) is { } member &&
            FindByName("TempPasswordMemberPicker") is Picker picker)
        {
            picker.SelectedItem = member;
        }
    }

    /// <summary>
    /// Checks the admin flag, the audit organization, edit access and the selection before asking
    /// for confirmation. Because the dialog and re-authentication are awaited, the organization,
    /// selection and edit access are checked again before the disable call is made.
    /// </summary>
    private async void DisableOrphanIdentityBtn_Clicked(object sender, EventArgs e)
    {
        if (!_isApplicationAdmin ||
            string.IsNullOrWhiteSpace(_identityAuditOrganizationId) ||
            !string.Equals(_identityAuditOrganizationId, _selectedOrgId,
                System.StringComparison.Ordinal))
            return;
        // The audited organization id is captured here so that it can be compared with the
        // selected organization after the awaits below.
        var administeredOrganizationId = _identityAuditOrganizationId!;
        if (!RequireOrganizationEdit("disable an orphan sign-in")) return;
        var audit = FindByName("FirebaseIdentityAuditList") as CollectionView;
        if (audit?.SelectedItem is not FirebaseIdentityAuditItem item ||
            !item.CanDisable || _identityAdministration == null)
            return;

        var confirmation = await _adminConfirmation.RequestAsync(
            "Disable orphan sign-in",
            $"Disable the orphaned sign-in for {item.Email}? Active sessions will be revoked. The account is retained so an administrator can review or restore it later.",
            "DISABLE " + item.Email,
            "Confirm destructive action");
        if (confirmation == null) return;
        // The password typed into the confirmation dialog must re-authenticate the current user;
        // otherwise nothing is changed.
        if (!await _auth.ReauthenticateCurrentUserAsync(confirmation.Password))
        {
            await DisplayAlert("Cancelled", "Re-authentication failed. The sign-in account was not changed.", "OK");
            return;
        }
        try
        {
            // Returns without a message if the user switched organization, changed the selection
            // or lost edit access while the dialogs were open.
            if (!string.Equals(
                    administeredOrganizationId,
                    _selectedOrgId,
                    System.StringComparison.Ordinal) ||
                !ReferenceEquals(audit?.SelectedItem, item) ||
                !Access.CanEdit)
                return;
            await _identityAdministration.DisableOrphanAsync(item.Uid);
            await DisplayAlert("Orphan Login Disabled", $"{item.Email} was disabled and its active sessions were revoked.", "OK");
            // Reruns the audit by calling its click handler directly with a null sender, so that
            // the list shows the identity's new state.
            AuditFirebaseIdentitiesBtn_Clicked(null, EventArgs.Empty);
        }
        catch (System.Exception ex) { await DisplayAlert("Disable Failed", ex.Message, "OK"); }
    }

    /// <summary>
    /// Pushes only the membership and member-role tables, and does nothing when neither sync
    /// service exists. A sync failure is shown as a warning rather than thrown, because the local
    /// save has already happened.
    /// </summary>
    private async Task PublishMembershipChangesAsync()
    {
        if (_incrementalSync == null && _firebaseSync == null) return;
        try
        {
            await SyncIncrementalOrLegacyAsync(new[] { "OrganizationMemberships", "OrganizationMemberRoles" });
        }
        catch (System.Exception ex)
        {
            await DisplayAlert(
                "Membership Saved Locally",
                "The organization membership was saved on this device, but synchronization did not complete: " + ex.Message,
                "OK");
        }
    }

    /// <summary>
    /// Loads the local assessment into the lifecycle panel, then loads the remote state. With no
    /// selected organization it clears the assessment and returns without touching the labels or
    /// the remote state.
    /// </summary>
    private async Task LoadOrganizationLifecycleAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_selectedOrgId))
        {
            _lifecycleAssessment = null;
            return;
        }
        var assessment = await _organizationLifecycle.AssessAsync(_selectedOrgId, cancellationToken);
        // Checked after the await so that the result of a superseded load, such as one for an
        // organization the user has since left, is not stored or rendered.
        cancellationToken.ThrowIfCancellationRequested();
        _lifecycleAssessment = assessment;
        if (FindByName("LifecycleReadinessLabel") is Label readiness)
            readiness.Text = assessment.ReadinessText;
        if (FindByName("LifecycleMemberCountLabel") is Label members)
            members.Text = assessment.ApprovedMemberCount.ToString();
        if (FindByName("LifecycleAdminCountLabel") is Label admins)
            admins.Text = assessment.AdministratorCount.ToString();
        // Pending sync items and unresolved conflicts are shown as one number; 3 pending and 1
        // conflict show "4".
        if (FindByName("LifecycleSyncCountLabel") is Label sync)
            sync.Text = (assessment.PendingSyncCount + assessment.UnresolvedConflictCount).ToString();
        // Financial and activity records are summed into one retention count.
        if (FindByName("LifecycleRetentionCountLabel") is Label retention)
            retention.Text = (assessment.FinancialRecordCount + assessment.ActivityRecordCount).ToString();
        if (FindByName("LifecycleAdministratorsList") is CollectionView administrators)
            administrators.ItemsSource = assessment.Administrators;
        if (FindByName("LifecycleFindingsList") is CollectionView findings)
            findings.ItemsSource = assessment.Findings;
        if (FindByName("LifecycleSuccessorPicker") is Picker successor)
        {
            // The previous choice is remembered by id and matched again in the new candidate list,
            // because the reloaded options are new objects. If that member is no longer a
            // candidate, the selection becomes null.
            var selectedMemberId = (successor.SelectedItem as OrganizationLifecycleMemberOption)?.MemberId;
            successor.ItemsSource = assessment.SuccessorCandidates.ToList();
            successor.SelectedItem = assessment.SuccessorCandidates
                .FirstOrDefault(item => item.MemberId == selectedMemberId);
        }
        if (FindByName("LifecycleAdminRolePicker") is Picker role)
        {
            var selectedRoleId = (role.SelectedItem as OrganizationLifecycleRoleOption)?.RoleId;
            role.ItemsSource = assessment.AdministratorRoles.ToList();
            role.SelectedItem = assessment.AdministratorRoles.FirstOrDefault(item => item.RoleId == selectedRoleId);
        }
        // Assigning needs edit access, at least one successor candidate and at least one
        // administrator role.
        if (FindByName("AssignLifecycleSuccessorBtn") is Button assignButton)
            assignButton.IsEnabled = Access.CanEdit && assessment.SuccessorCandidates.Count > 0 &&
                assessment.AdministratorRoles.Count > 0;
        // The remote state loads last and uses the same token, so a cancelled load stops here too.
        await LoadRemoteLifecycleStateAsync(cancellationToken);
    }

    /// <summary>
    /// Assigns the chosen member the chosen organization-administrator role, first locally and then
    /// through membership sync.
    /// </summary>
    private async void AssignLifecycleSuccessorBtn_Clicked(object sender, EventArgs e)
    {
        if (!RequireOrganizationEdit("assign an organization administrator") ||
            string.IsNullOrWhiteSpace(_selectedOrgId)) return;
        var member =
            (FindByName("LifecycleSuccessorPicker") as Picker)?.SelectedItem as OrganizationLifecycleMemberOption;
        var role =
            (FindByName("LifecycleAdminRolePicker") as Picker)?.SelectedItem as OrganizationLifecycleRoleOption;
        if (member == null || role == null)
        {
            OperationStatus.ShowWarning("Choose an approved member and an organization-administrator role.");
            return;
        }

        try
        {
            // Revalidate immediately before mutation; the displayed assessment may have become stale.
            var currentAssessment = await _organizationLifecycle.AssessAsync(_selectedOrgId);
            // Both the member and the role must still appear in the fresh assessment, matched by
            // id, before anything is written.
            if (!currentAssessment.SuccessorCandidates.Any(item => item.MemberId == member.MemberId) ||
                !currentAssessment.AdministratorRoles.Any(item => item.RoleId == role.RoleId))
            {
                OperationStatus.Fail("The selected member or role is no longer eligible. Refresh the assessment and try again.");
                return;
            }
            if (!await DisplayAlert("Assign administrator",
                    $"Give {member.DisplayName} the {role.RoleName} role for {currentAssessment.OrganizationName}?",
                    "Assign", "Cancel")) return;
            // The mutation scope stays open until the end of the try block, so it covers the local
            // write, the sync and the reload.
            using var mutationScope = Access.BeginMutation();
            // The local write comes first. If the sync below fails, the role stays saved on the
            // device and only a warning is shown.
            await _db.AddOrUpdateOrganizationRoleAsync(_selectedOrgId, member.MemberId, role.RoleId);
            try
            {
                await SyncIncrementalOrLegacyAsync(new[] { "OrganizationMemberships", "OrganizationMemberRoles" });
                OperationStatus.Complete($"{member.DisplayName} now has the {role.RoleName} role. The change was synchronized.");
            }
            catch (System.Exception syncEx)
            {
                OperationStatus.ShowWarning("The role was saved on this device and remains queued for synchronization: " + syncEx.Message);
            }
            // Reloads after either sync outcome so that the pickers, counts and administrator list
            // show the new role.
            await LoadOrganizationLifecycleAsync();
        }
        catch (System.Exception ex)
        {
            // ReportError's return value is used as the failure message.
            OperationStatus.Fail(ReportError(
                ex,
                "assigning administrator succession",
                "The administrator role could not be assigned."));
        }
    }

    /// <summary>
    /// Prepares for closure without changing data. It needs a loaded assessment, the typed
    /// confirmation and re-authentication, then takes a fresh assessment, creates a verified backup
    /// and records hashes of the backup and of the report.
    /// </summary>
    private async void PrepareClosureBackupBtn_Clicked(object sender, EventArgs e)
    {
        if (!RequireOrganizationEdit("prepare an organization closure backup") || string.IsNullOrWhiteSpace(_selectedOrgId)
            || _lifecycleAssessment == null) return;
        var confirmation = await _adminConfirmation.RequestAsync(
            "Prepare organization closure",
            "This creates a verified encrypted backup and a readiness report. It does not archive or delete the organization or cloud data.",
            "PREPARE ORGANIZATION CLOSURE",
            "Create verified backup");
        if (confirmation == null) return;
        if (!await _auth.ReauthenticateCurrentUserAsync(confirmation.Password))
        {
            OperationStatus.Fail("Re-authentication failed. No backup was created and no data was changed.");
            return;
        }
        try
        {
            var currentAssessment = await _organizationLifecycle.AssessAsync(_selectedOrgId);
            var backupPath = await _verifiedBackup.CreateAsync();
            var report = currentAssessment.CreateReport();
            // The backup file is hashed as a stream and written as lowercase hex, so a SHA-256
            // hash becomes 64 characters.
            await using (var backupStream = File.OpenRead(backupPath))
            {
                var backupHash = Convert.ToHexString(
                        await System.Security.Cryptography.SHA256.HashDataAsync(backupStream))
                    .ToLowerInvariant();
                // This field and the assessment hash below are what enable the submit button, and
                // they are the values sent with a closure request.
                _preparedLifecycleBackupSha256 = backupHash;
            }
            // The hash is taken over the UTF-8 bytes of the same report text that is copied to the
            // clipboard next, so the submitted hash matches the copied report.
            _preparedLifecycleAssessmentSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(report))).ToLowerInvariant();
            await Clipboard.Default.SetTextAsync(report);
            if (FindByName("LifecycleBackupPathLabel") is Label pathLabel)
            {
                pathLabel.Text = "Verified backup: " + backupPath;
                pathLabel.IsVisible = true;
            }
            // Blockers change only the wording of the message; the backup and hashes are kept
            // either way.
            OperationStatus.Complete(currentAssessment.HasBlockers
                ? "A verified backup was created and the readiness report was copied. Local blockers still require attention; no organization data was archived or deleted."
                : "A verified backup was created and the readiness report was copied. No organization data was archived or deleted.");
            // Re-renders so that the submit button reflects the newly set hashes.
            RenderRemoteLifecycleState();
        }
        catch (System.Exception ex)
        {
            OperationStatus.Fail(ReportError(
                ex,
                "creating closure-readiness backup",
                "The verified backup could not be created. No organization data was changed."));
        }
    }

    /// <summary>
    /// Copies the report from the cached assessment without reassessing, so it needs an assessment
    /// that has already loaded.
    /// </summary>
    private async void CopyLifecycleReportBtn_Clicked(object sender, EventArgs e)
    {
        if (_lifecycleAssessment == null)
        {
            OperationStatus.ShowWarning("Refresh the lifecycle assessment before copying the report.");
            return;
        }
        await Clipboard.Default.SetTextAsync(_lifecycleAssessment.CreateReport());
        OperationStatus.Complete("The local lifecycle assessment was copied. It contains no passwords or authentication tokens.");
    }
    /// <summary>
    /// Only HttpRequestException and TimeoutException are turned into a fallback state. Other
    /// exceptions, including cancellation, reach the caller.
    /// </summary>
    private async Task LoadRemoteLifecycleStateAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_selectedOrgId)) return;
        try
        {
            _remoteLifecycleState = await _organizationLifecycleGateway.GetAsync(
                _selectedOrgId, cancellationToken);
        }
        catch (System.Exception ex) when (
            ex is System.Net.Http.HttpRequestException ||
            ex is System.TimeoutException)
        {
            // Builds a local state with a null current request and zero history instead of failing
            // the load, and the render below still runs.
            _remoteLifecycleState = new OrganizationLifecycleRemoteState(null, 0, false, false);
        }
        RenderRemoteLifecycleState();
    }

    /// <summary>
    /// Maps the cached remote state onto the labels and buttons without any I/O. A null state is
    /// handled like an unavailable one.
    /// </summary>
    private void RenderRemoteLifecycleState()
    {
        var state = _remoteLifecycleState;
        var request = state?.Current;
        // Chooses one of three messages: unavailable when the state is missing or not available, a
        // no-request message, or the request's own status text.
        if (FindByName("LifecycleCloudStatusLabel") is Label status)
            status.Text = state?.IsAvailable != true
                ? "Cloud closure workflow is unavailable in this build or environment. Local assessment and backup remain available."
                : request == null
                    ? "No server closure request exists for this organization."
                    : request.StatusText;
        if (FindByName("LifecycleCloudRequestDetailsLabel") is Label details)
        {
            details.IsVisible = request != null;
            // RequestedAtUtc is read as Unix milliseconds. The backup hash is cut to its first 12
            // characters plus an ellipsis; Math.Min keeps a hash shorter than 12 characters whole.
            details.Text = request == null
                ? string.Empty
                : $"Request {request.RequestId} • submitted {System.DateTimeOffset.FromUnixTimeMilliseconds(request.RequestedAtUtc):g} • by member {request.RequestedByMemberId}"
                    + (string.IsNullOrWhiteSpace(request.BackupSha256)
                        ? string.Empty
                        : " • backup proof " + request.BackupSha256[..System.Math.Min(12, request.BackupSha256.Length)] + "…")
                    + (string.IsNullOrWhiteSpace(request.Reason) ? string.Empty : "\nReason: " + request.Reason);
        }
        if (FindByName("LifecycleHistoryLabel") is Label history)
            history.Text = state?.IsAvailable == true ? $"Prior requests retained: {state.HistoryCount}" : string.Empty;
        // A request counts as pending only when its status is exactly "Pending", compared
        // case-sensitively.
        var pending = request?.Status == "Pending";
        // Submitting needs an available remote service, no pending request, and both hashes from a
        // prepared backup.
        if (FindByName("SubmitClosureRequestBtn") is Button submit)
            submit.IsEnabled = Access.CanEdit &&
                state?.IsAvailable == true && !pending &&
                _preparedLifecycleBackupSha256 != null && _preparedLifecycleAssessmentSha256 != null;
        if (FindByName("CancelClosureRequestBtn") is Button cancel)
        {
            cancel.IsVisible = pending;
            cancel.IsEnabled = Access.CanEdit && pending;
        }
        // Approve and reject are shown and enabled only for application admins while a request is
        // pending.
        foreach (var name in new[] { "ApproveClosureRequestBtn", "RejectClosureRequestBtn" })
            if (FindByName(name) is Button review)
            {
                review.IsVisible = _isApplicationAdmin && pending;
                review.IsEnabled = _isApplicationAdmin && pending;
            }
        // Archive is offered only for an approved request and restore only for an archived one;
        // each button is enabled exactly when it is visible.
        if (FindByName("ArchiveOrganizationBtn") is Button archive)
        {
            archive.IsVisible = _isApplicationAdmin && request?.Status == "ApprovedForClosure";
            archive.IsEnabled = archive.IsVisible;
        }
        if (FindByName("RestoreOrganizationBtn") is Button restore)
        {
            restore.IsVisible = _isApplicationAdmin && request?.Status == "Archived";
            restore.IsEnabled = restore.IsVisible;
        }
    }

    /// <summary>
    /// Sends the prepared hashes and an optional reason as a closure request.
    /// </summary>
    private async void SubmitClosureRequestBtn_Clicked(object sender, EventArgs e)
    {
        // The same warning about a fresh backup is shown when any of these checks fails, including
        // when edit access is missing.
        if (!RequireOrganizationEdit("submit an organization closure request") ||
            string.IsNullOrWhiteSpace(_selectedOrgId) || _lifecycleAssessment == null ||
            _preparedLifecycleBackupSha256 == null || _preparedLifecycleAssessmentSha256 == null)
        { OperationStatus.ShowWarning("Create a fresh verified pre-closure backup before submitting a closure request."); return; }
        // Blockers are read from the cached assessment, not from a fresh one.
        if (_lifecycleAssessment.HasBlockers)
        { OperationStatus.Fail("Resolve all lifecycle blockers before submitting a closure request."); return; }
        var confirmation = await _adminConfirmation.RequestAsync("Request organization closure",
            "Submit the verified-backup and assessment hashes for Application Admin review? No organization data will be archived or deleted.",
            "REQUEST ORGANIZATION CLOSURE", "Submit closure request");
        if (confirmation == null) return;
        if (!await _auth.ReauthenticateCurrentUserAsync(confirmation.Password))
        { OperationStatus.Fail("Re-authentication failed. No closure request was submitted."); return; }
        try
        {
            // The reason may be null when the entry is missing or empty.
            var reason =
                (FindByName("LifecycleClosureReasonEntry") as Entry)?.Text;
            // Submit only the hashes of the exact state prepared above.
            var state = await _organizationLifecycleGateway.RequestClosureAsync(
                _selectedOrgId, _preparedLifecycleBackupSha256,
                _preparedLifecycleAssessmentSha256, reason);
            _remoteLifecycleState = state;
            // The hashes are cleared only after success, so another request needs a new backup;
            // after a failure they remain and the user can retry.
            _preparedLifecycleBackupSha256 = null;
            _preparedLifecycleAssessmentSha256 = null;
            RenderRemoteLifecycleState();
            OperationStatus.Complete("The closure request was submitted for Application Admin review. The organization remains active.");
        }
        catch (System.Exception ex)
        {
            OperationStatus.Fail(ReportError(
                ex,
                "submitting closure request",
                "The closure request was not submitted."));
        }
    }

    /// <summary>
    /// The request is captured before the dialogs, and its id is the one that gets cancelled after
    /// re-authentication.
    /// </summary>
    private async void CancelClosureRequestBtn_Clicked(object sender, EventArgs e)
    {
        var request = _remoteLifecycleState?.Current;
        if (!RequireOrganizationEdit("cancel an organization closure request") ||
            string.IsNullOrWhiteSpace(_selectedOrgId) || request?.Status != "Pending") return;
        var confirmation = await _adminConfirmation.RequestAsync("Cancel closure request",
            "Cancel the pending closure request? The organization will remain active.",
            "CANCEL ORGANIZATION CLOSURE", "Cancel closure request");
        if (confirmation == null) return;
        if (!await _auth.ReauthenticateCurrentUserAsync(confirmation.Password))
        { OperationStatus.Fail("Re-authentication failed. The closure request was not changed."); return; }
        try
        {
            var state = await _organizationLifecycleGateway.CancelAsync(
                _selectedOrgId, request.RequestId);
            _remoteLifecycleState = state;
            RenderRemoteLifecycleState();
            OperationStatus.Complete("The closure request was cancelled. The organization remains active.");
        }
        catch (System.Exception ex)
        {
            OperationStatus.Fail(ReportError(
                ex,
                "cancelling closure request",
                "The closure request was not cancelled."));
        }
    }
    /// <summary>
    /// Handles both approve and reject; the flag chooses the title, the message, the phrase to type
    /// and the gateway decision. It is gated by the application-admin flag and a pending request.
    /// </summary>
    private async Task ReviewClosureRequestAsync(bool approve)
    {
        var request = _remoteLifecycleState?.Current;
        if (!_isApplicationAdmin || string.IsNullOrWhiteSpace(_selectedOrgId) || request?.Status != "Pending") return;
        var typed = approve ? "APPROVE ORGANIZATION CLOSURE" : "REJECT ORGANIZATION CLOSURE";
        var confirmation = await _adminConfirmation.RequestAsync(approve ? "Approve closure request" : "Reject closure request",
            approve ? "Approve this request for a future closure operation? Approval does not archive or delete organization data."
                    : "Reject this closure request? The organization will remain active.",
            typed, approve ? "Approve for closure" : "Reject request");
        if (confirmation == null) return;
        if (!await _auth.ReauthenticateCurrentUserAsync(confirmation.Password))
        { OperationStatus.Fail("Re-authentication failed. The closure request was not changed."); return; }
        try
        {
            // The gateway returns the updated state, which replaces the cached state before
            // rendering.
            var state = await _organizationLifecycleGateway.ReviewAsync(
                _selectedOrgId, request.RequestId, approve);
            _remoteLifecycleState = state;
            RenderRemoteLifecycleState();
            OperationStatus.Complete(approve
                ? "The request was approved for closure review. The organization remains active; no archive was executed."
                : "The closure request was rejected. The organization remains active.");
        }
        catch (System.Exception ex)
        {
            OperationStatus.Fail(ReportError(ex, "reviewing closure request", "The closure request was not changed."));
        }
    }

    /// <summary>
    /// Archives or restores through the gateway, then mirrors the result into the local database
    /// and the shell.
    /// </summary>
    private async Task ChangeOrganizationArchiveStateAsync(bool archive)
    {
        var request = _remoteLifecycleState?.Current;
        // Archiving needs a request in "ApprovedForClosure", and restoring needs one in
        // "Archived".
        var expected = archive ? "ApprovedForClosure" : "Archived";
        if (!_isApplicationAdmin || string.IsNullOrWhiteSpace(_selectedOrgId) || request?.Status != expected) return;
        var confirmation = await _adminConfirmation.RequestAsync(
            archive ? "Archive organization" : "Restore organization access",
            archive ? "Suspend normal cloud access for this organization? No organization records or documents will be deleted, and an Application Admin can restore access."
                    : "Restore normal cloud access for this organization? Members will regain their authorized access after authorization refresh.",
            archive ? "ARCHIVE ORGANIZATION" : "RESTORE ORGANIZATION", archive ? "Archive organization" : "Restore access");
        if (confirmation == null) return;
        if (!await _auth.ReauthenticateCurrentUserAsync(confirmation.Password))
        { OperationStatus.Fail("Re-authentication failed. Organization access was not changed."); return; }
        try
        {
            var state = archive
                ? await _organizationLifecycleGateway.ArchiveAsync(
                    _selectedOrgId, request.RequestId)
                : await _organizationLifecycleGateway.RestoreAsync(
                    _selectedOrgId, request.RequestId);
            _remoteLifecycleState = state;
            var updated = _remoteLifecycleState.Current;
            // Local lifecycle fields and the shell's organization list are updated only when the
            // response carries a current request.
            if (updated != null)
            {
                await _db.ApplyServerOrganizationLifecycleAsync(
                    _selectedOrgId, updated.Status, updated.ArchivedAtUtc, updated.ArchivedByMemberId,
                    updated.RestoredAtUtc, updated.RestoredByMemberId);
                // The organization list is refreshed only when the current shell is an AppShell.
                if (Shell.Current is AppShell shell) await shell.RefreshOrganizationsAsync(_selectedOrgId);
            }
            RenderRemoteLifecycleState();
            OperationStatus.Complete(archive
                ? "The organization was archived. Normal cloud access is suspended; no data was deleted."
                : "Organization access was restored. Authorization caches will refresh automatically.");
        }
        catch (System.Exception ex)
        {
            OperationStatus.Fail(ReportError(ex,
                archive ? "archiving organization" : "restoring organization",
                "Organization access was not changed."));
        }
    }
}
