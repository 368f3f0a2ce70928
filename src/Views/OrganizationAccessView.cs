/*
 * Handles the administrator actions of an organization access page: inviting existing users,
 * listing and cancelling sent invitations, removing memberships, repairing a member's sign-in,
 * copying role templates, saving financial defaults and auditing sign-in identities. Most handlers
 * first check edit rights and the selected organization in _selectedOrgId, then find their
 * controls with FindByName, so a missing control is skipped instead of throwing. Progress and
 * results go to OperationStatus (Begin, then Complete or Fail) or to alerts. Several handlers
 * capture the organization id before an await and compare it with _selectedOrgId afterwards,
 * dropping results that belong to an earlier selection. Reference data edits go through
 * RequireReferenceDataEditAsync and CommitReferenceChangeAsync, followed by a reload.
 */
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class OrganizationAccessView
{
    /// <summary>
    /// Asks the invitation service to invite an email address to the selected organization,
    /// optionally with an initial role, then refreshes the sent-invitations list. The checks run in
    /// order (edit rights, selected organization, service present, valid email), and the first one
    /// that fails ends the handler.
    /// </summary>
    private async void InviteOrganizationUserBtn_Clicked(object sender, EventArgs e)
    {
        if (!RequireOrganizationEdit("invite an existing CharitySync user"))
            return;
        if (string.IsNullOrWhiteSpace(_selectedOrgId)) { OperationStatus.ShowWarning("Select an organization before sending an invitation."); return; }
        if (_organizationInvitationService == null)
        {
            OperationStatus.ShowWarning("Organization invitations are unavailable in this build.");
            return;
        }

        var emailEntry = FindByName("ExistingUserInvitationEmailEntry") as Entry;
        // The address is trimmed and lowercased before it is checked and sent. A missing entry or
        // empty text becomes an empty string, which TryCreate rejects.
        var email = (emailEntry?.Text ?? string.Empty).Trim().ToLowerInvariant();
        if (!System.Net.Mail.MailAddress.TryCreate(email, out var address) ||
            !string.Equals(address.Address, email, StringComparison.OrdinalIgnoreCase))
        {
            OperationStatus.ShowWarning("Enter a valid sign-in email address before sending the invitation.");
            emailEntry?.Focus();
            return;
        }

        OperationStatus.Begin("Submitting a private organization invitation...");
        try
        {
            var rolePicker = FindByName("InitialInvitationRolePicker") as Picker;
            // With no role picked, or a picked item that is not a RoleEntity, initialRoleId is
            // null and the invitation carries no role.
            var initialRoleId = (rolePicker?.SelectedItem as RoleEntity)?.RoleId;
            await _organizationInvitationService.RequestAsync(email, _selectedOrgId, initialRoleId);
            // The form is cleared only after RequestAsync succeeds, so a failed submission keeps
            // the typed email for a retry.
            if (emailEntry != null)
                emailEntry.Text = string.Empty;
            if (rolePicker != null)
                rolePicker.SelectedItem = null;
            await LoadSentOrganizationInvitationsAsync();
            // The completion text depends on whether a role was sent. Without one, the
            // administrator is told to assign roles after the member appears.
            OperationStatus.Complete(string.IsNullOrWhiteSpace(initialRoleId)
                ? "Invitation submitted. If the email belongs to an existing CharitySync user, they will be asked to accept after signing in. Assign roles after they appear in this organization's member list."
                : "Invitation submitted. If accepted, the selected organization role will be assigned automatically.");
        }
        catch (Exception ex)
        {
            // Any failure, including one from the list reload after a successful request, is
            // reported as an invitation failure through ReportError.
            OperationStatus.Fail(ReportError(ex, "sending an organization invitation", "The organization invitation could not be sent."));
        }
    }

    /// <summary>
    /// Replaces _sentOrganizationInvitations and rebinds the picker. Because the selection is
    /// cleared, the cancel button is always left disabled after a reload and waits for a new
    /// selection to enable it.
    /// </summary>
    private async Task LoadSentOrganizationInvitationsAsync(CancellationToken cancellationToken = default)
    {
        var picker = FindByName("SentOrganizationInvitationsPicker") as Picker;
        var cancelButton = FindByName("CancelOrganizationInvitationBtn") as Button;
        if (_organizationInvitationService == null || string.IsNullOrWhiteSpace(_selectedOrgId))
        {
            // With no service or no organization, an empty list is bound so invitations from a
            // previously selected organization do not stay visible.
            _sentOrganizationInvitations = new List<OrganizationSentInvitationSummary>();
            if (picker != null) picker.ItemsSource = _sentOrganizationInvitations;
            if (cancelButton != null) cancelButton.IsEnabled = false;
            return;
        }

        var invitations = await _organizationInvitationService.GetSentAsync(_selectedOrgId, cancellationToken);
        _sentOrganizationInvitations = invitations.ToList();
        if (picker != null)
        {
            picker.ItemsSource = _sentOrganizationInvitations;
            picker.SelectedItem = null;
            // The title acts as a placeholder: "No recent invitations" when the service returned
            // none, otherwise a prompt to select one.
            picker.Title = _sentOrganizationInvitations.Count == 0
                ? "No recent invitations"
                : "Select an invitation";
        }
        if (cancelButton != null) cancelButton.IsEnabled = false;
    }

    private async void CancelOrganizationInvitationBtn_Clicked(object sender, EventArgs e)
    {
        // This handler returns silently when the service or organization is missing, without the
        // warnings the invite handler shows.
        if (!RequireOrganizationEdit("cancel an organization invitation") || _organizationInvitationService == null || string.IsNullOrWhiteSpace(_selectedOrgId))
            return;
        var picker = FindByName("SentOrganizationInvitationsPicker") as Picker;
        if (picker?.SelectedItem is not OrganizationSentInvitationSummary invitation)
        {
            OperationStatus.ShowWarning("Select an invitation request to cancel.");
            return;
        }
        // Invitations in any of these four terminal statuses are refused locally. Any other status
        // string is treated as active and passed to CancelAsync.
        if (invitation.Status is "Accepted" or "Declined" or "Expired" or "Cancelled")
        {
            OperationStatus.ShowWarning("Only an active submitted invitation can be cancelled.");
            return;
        }
        // EmailHint is what the confirmation shows, so the full address does not need to be
        // present on the summary.
        if (!await DisplayAlert("Cancel invitation", $"Cancel the invitation for {invitation.EmailHint}?", "Cancel invitation", "Keep"))
            return;
        OperationStatus.Begin("Cancelling invitation...");
        try
        {
            // After cancelling, the list is reloaded so the picker shows the server's updated
            // statuses, and the stale selection is cleared.
            await _organizationInvitationService.CancelAsync(_selectedOrgId, invitation.InvitationId);
            await LoadSentOrganizationInvitationsAsync();
            OperationStatus.Complete("The invitation request was cancelled.");
        }
        catch (Exception ex)
        {
            OperationStatus.Fail(ReportError(ex, "cancelling an organization invitation", "The invitation request could not be cancelled."));
        }
    }

    /// <summary>
    /// Removes one member from the selected organization only, after showing them what access they
    /// keep, then reloads the member and role views and publishes the change.
    /// </summary>
    private async void RemoveMemberBtn_Clicked(object sender, EventArgs e)
    {
        if (!RequireOrganizationEdit("remove an organization member"))
            return;
        if (string.IsNullOrWhiteSpace(_selectedOrgId))
        {
            await DisplayAlert("Select org", "Select an organization first.", "OK");
            return;
        }
        var picker = FindByName("LinkedMembersPicker") as Picker;
        if (picker?.SelectedItem is not MemberEntity member)
        {
            await DisplayAlert("Select user", "Select a user to remove.", "OK");
            return;
        }
        // Describe the blast radius so an administrator can detect an accidental selection before removing
        // the user's only organization access.
        string impact;
        try
        {
            // Memberships and admin status are read only to build the impact text. For example, a
            // member of organizations A and B being removed from A sees "They will remain a member
            // of: B". If either lookup throws, the removal is not offered at all.
            var memberships = await _db.GetOrganizationMembershipsForMemberAsync(member.MemberId);
            var isAppAdmin = await _db.IsApplicationAdminAsync(member.MemberId);
            var otherOrganizations = memberships
                .Where(item => item.OrganizationId != _selectedOrgId)
                .Select(item => item.OrganizationName)
                .ToList();
            // Application admin status takes precedence over the other-organization count, because
            // admin access survives removal either way.
            impact = isAppAdmin
                ? "Their Application Admin access remains. They will no longer appear in this organization's People list unless added as a member again."
                : otherOrganizations.Count == 0
                ? "This is the member's last organization. Their person record and sign-in will remain, but they will have no organization access."
                : $"They will remain a member of: {string.Join(", ", otherOrganizations)}.";
        }
        catch (Exception ex)
        {
            await DisplayAlert("Membership Removal Failed", ex.Message, "OK");
            return;
        }
        if (!await DisplayAlert(
            "Remove Organization Membership",
            $"Remove {member.FullName} from only this organization?\n\n{impact}",
            "Remove Membership",
            "Cancel"))
            return;
        bool ok;
        try
        {
            // Only the removal call runs inside the mutation scope, and the scope is disposed
            // whether the call returns or throws.
            using (Access.BeginMutation())
            {
                ok = await _db.RemoveMemberFromOrganizationAsync(_selectedOrgId, member.MemberId, _auth.GetCurrentMemberId());
            }
        }
        catch (InvalidOperationException ex)
        {
            await DisplayAlert("Membership Removal Blocked", ex.Message, "OK");
            return;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Membership Removal Failed", ex.Message, "OK");
            return;
        }
        // When RemoveMemberFromOrganizationAsync returns false, nothing is reloaded and no message
        // is shown.
        if (ok)
        {
            // These reloads are awaited one after another, so the role toggles and link UI are
            // rebuilt from the refreshed members and roles before the change is published.
            await LoadMembersForOrgAsync();
            await LoadAllMembersAsync();
            await LoadOrganizationMemberRolesAsync();
            BuildMemberRolesToggleUI();
            UpdateOrganizationMemberLinksUI();
            await PublishMembershipChangesAsync();

            // If the removed member was the current user, purge any local caches they may have for this org
            // so the app disappears their org-specific data immediately.
            var currentUserId = _auth.GetCurrentMemberId();
            // The ids are compared case-insensitively. The purge runs only when a cleanup service
            // exists and the removed member is the signed-in user.
            if (!string.IsNullOrWhiteSpace(currentUserId) && string.Equals(currentUserId, member.MemberId, StringComparison.OrdinalIgnoreCase) && _cleanupService != null)
            {
                await _cleanupService.PurgeRevokedOrganizationCachesAsync(currentUserId);
            }
        }
    }

    /// <summary>
    /// Points a member's sign-in at their primary email and requests a password reset, after
    /// re-verifying the administrator's password. Either the incremental or the legacy sync service
    /// is enough for this to run.
    /// </summary>
    private async void RepairMemberLoginBtn_Clicked(object sender, EventArgs e)
    {
        if (!RequireOrganizationEdit("repair a member login"))
            return;
        // The organization id is captured here so each later await can be followed by a check that
        // the administrator has not switched organizations.
        var organizationId = _selectedOrgId;
        if (string.IsNullOrWhiteSpace(organizationId))
            return;
        if (_memberIdentityService == null || (_incrementalSync == null && _firebaseSync == null))
        {
            await DisplayAlert("Unavailable", "Member sign-in management is unavailable in this build.", "OK");
            return;
        }
        // The picked member must still be in _orgMembers. This rejects a selection left over from
        // another organization's list.
        if ((FindByName("TempPasswordMemberPicker") as Picker)?.SelectedItem is not MemberEntity member || !_orgMembers.Any(item => item.MemberId == member.MemberId))
        {
            await DisplayAlert("Select user", "Select a member whose login should be repaired.", "OK");
            return;
        }
        var email = await _db.GetPrimaryEmailForMemberAsync(member.MemberId);
        // The email lookup awaited, so if the selected organization changed in the meantime the
        // handler stops without any message.
        if (!string.Equals(organizationId, _selectedOrgId, StringComparison.Ordinal))
            return;
        if (string.IsNullOrWhiteSpace(email))
        {
            await DisplayAlert("Email required", "The member needs one primary email address before login can be repaired.", "OK");
            return;
        }
        var confirmation = await _adminConfirmation.RequestAsync(
            "Verify and repair member login",
            $"Update {member.FullName}'s sign-in email to {email} and send a password-reset email. This verifies that the administrator is still present before changing another user's account.",
            "SEND RESET",
            "Verify and send password reset");
        // A null confirmation means the administrator dismissed the dialog.
        if (confirmation == null)
            return;
        // Reauthentication happens before any sync or account change. A rejected password leaves
        // the member's sign-in untouched.
        if (!await _auth.ReauthenticateCurrentUserAsync(confirmation.Password))
        {
            await DisplayAlert("Authentication Failed", "The current password was not accepted. The member's sign-in was not changed.", "OK");
            return;
        }
        try
        {
            // These checks are repeated because the confirmation and reauthentication awaits may
            // have let the organization, membership or edit rights change.
            if (!string.Equals(organizationId, _selectedOrgId, StringComparison.Ordinal) ||
                !_orgMembers.Any(item => item.MemberId == member.MemberId) ||
                !Access.CanEdit)
                return;
            // Syncs the membership, email, organization and role tables first, so the repair works
            // from current data.
            await SyncIncrementalOrLegacyAsync(new[]
            {
                "Members",
                "EmailAddresses",
                "OrganizationMemberships",
                "OrganizationMemberRoles",
                "Organizations",
                "Roles",
                "RoleToMemberXref",
                "RoleToViewXref",
                "ViewNames"
            });
            // Checked again after the sync, since synced data can remove the member from
            // _orgMembers or revoke edit rights before the account is changed.
            if (!string.Equals(organizationId, _selectedOrgId, StringComparison.Ordinal) ||
                !_orgMembers.Any(item => item.MemberId == member.MemberId) ||
                !Access.CanEdit)
                return;
            // The email in the success message comes from the returned status, not from the local
            // value that was sent.
            var status = await _memberIdentityService.RepairAndSendPasswordResetAsync(member.MemberId, email);
            await DisplayAlert(
                "Login Repaired",
                $"The sign-in now uses {status.Email}. A password-reset email was requested; the member can set the password without an administrator knowing it.",
                "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Login Repair Failed", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Copies the selected role template into the selected organization, then reloads roles and
    /// view mappings and selects the new copy.
    /// </summary>
    private async void CopyRoleTemplateBtn_Clicked(object sender, EventArgs e)
    {
        if (!RequireOrganizationEdit("add a role template"))
            return;
        if (string.IsNullOrWhiteSpace(_selectedOrgId))
        {
            OperationStatus.ShowWarning("Select an organization first.");
            return;
        }

        var templates = FindByName("RoleTemplatesPicker") as Picker;
        if (templates?.SelectedItem is not RoleEntity template)
        {
            OperationStatus.ShowWarning("Choose a role template first.");
            return;
        }

        try
        {
            string copiedRoleId;
            using (Access.BeginMutation())
            {
                // The role copy, the reloads and the selection of the copy all run inside the same
                // mutation scope.
                copiedRoleId = await _db.CopyRoleToOrganizationAsync(template.RoleId, _selectedOrgId);
                await LoadRolesAsync();
                await LoadRoleViewMappingsAsync();
                BuildRolesToggleUI();

                // The copy is a new editable row; it is not yet selected or saved. Make that state explicit instead of
                // leaving the administrator with an apparently unchanged role editor.
                var rolesPicker = FindByName("RolesPicker") as Picker;
                if (rolesPicker != null)
                    rolesPicker.SelectedItem = _roles.FirstOrDefault(role => role.RoleId == copiedRoleId);
                OperationStatus.Complete($"{template.RoleName} was added to this organization.");
            }
        }
        catch (Exception ex)
        {
            // When _errorReporter is null, the fixed fallback message is shown instead.
            OperationStatus.Fail(_errorReporter?.Report(ex, "copying an organization role", "The role could not be added to this organization.") ?? "The role could not be added to this organization.");
        }
    }

    /// <summary>
    /// Shows the clear and save toolbar items only while the groups tab is active. Each add is
    /// guarded by Contains so repeated calls do not duplicate items.
    /// </summary>
    private void UpdateGroupToolbar()
    {
        if (_activeTabName == nameof(TabGroupsRoot))
        {
            if (!ToolbarItems.Contains(_clearToolbarItem))
                ToolbarItems.Add(_clearToolbarItem);
            if (!ToolbarItems.Contains(_saveToolbarItem))
                ToolbarItems.Add(_saveToolbarItem);
            UpdateSaveToolbarText();
            UpdateDeleteToolbarVisibility();
        }
        else
        {
            if (ToolbarItems.Contains(_clearToolbarItem))
                ToolbarItems.Remove(_clearToolbarItem);
            if (ToolbarItems.Contains(_saveToolbarItem))
                ToolbarItems.Remove(_saveToolbarItem);
            // The delete item is only removed here. On the groups tab its presence is left to
            // UpdateDeleteToolbarVisibility.
            if (ToolbarItems.Contains(_deleteToolbarItem))
                ToolbarItems.Remove(_deleteToolbarItem);
        }
    }

    /// <summary>
    /// Each default button shows the name of the current default, looked up by id in the loaded
    /// lists. A null _financialDefaults, or an id that matches no item, yields a null name and the
    /// "Set selected" text.
    /// </summary>
    private void UpdateFinancialDefaultButtonText()
    {
        if (FindByName("SetDefaultFundBtn") is Button f)
            f.Text = DefaultButtonText("fund", _funds.FirstOrDefault(item => item.FundId == _financialDefaults?.DefaultFundId)?.Name);
        if (FindByName("SetDefaultIncomeTypeBtn") is Button i)
            i.Text = DefaultButtonText("income type", _incomeTypes.FirstOrDefault(item => item.IncomeTypeId == _financialDefaults?.DefaultIncomeTypeId)?.Name);
        if (FindByName("SetDefaultPaymentMethodBtn") is Button p)
            p.Text = DefaultButtonText("payment method", _paymentMethods.FirstOrDefault(item => item.PaymentMethodId == _financialDefaults?.DefaultPaymentMethodId)?.Name);
        if (FindByName("SetDefaultDonorTypeBtn") is Button d)
            d.Text = DefaultButtonText("donor type", _donorTypes.FirstOrDefault(item => item.DonorTypeId == _financialDefaults?.DefaultDonorTypeId)?.Name);
    }

    /// <summary>
    /// For example, ("fund", "General") gives "Default: General", while ("fund", null) or a blank
    /// name gives "Set selected fund as default".
    /// </summary>
    private static string DefaultButtonText(string label, string? value) =>
        string.IsNullOrWhiteSpace(value) ? $"Set selected {label} as default" : $"Default: {value}";

    /// <summary>
    /// Sets or clears a fund's default income type. A null reference scope means the edit was
    /// refused, and the method returns.
    /// </summary>
    private async Task SaveFundIncomeTypeDefaultAsync(bool clear)
    {
        var referenceScope = await RequireReferenceDataEditAsync("set the fund's default income type");
        if (referenceScope == null) return;

        if (FundsPicker.SelectedItem is not FundEntity fund) { await ShowSelectDefaultValueAsync("fund"); return; }
        // An income type is required only when setting a default. Clearing passes null instead.
        if (!clear && FundDefaultIncomeTypePicker.SelectedItem is not IncomeTypeEntity) { await DisplayAlert("Fund default", "Select an income type, or use Remove fund default.", "OK"); return; }

        var organizationId = referenceScope.OrganizationId;
        try
        {
            // The lambda reads the income type from the picker when CommitReferenceChangeAsync
            // invokes it, not when the lambda is created. A false result stops the method before
            // any reload.
            if (!await CommitReferenceChangeAsync(referenceScope, (org, cancellationToken) =>
                    _referenceData.SaveFundIncomeTypeDefaultAsync(organizationId, fund.FundId,
                        clear ? null : ((IncomeTypeEntity)FundDefaultIncomeTypePicker.SelectedItem!).IncomeTypeId,
                        cancellationToken)))
            {
                return;
            }
            // The reference scope is checked after each await so a reload or a selection change is
            // not applied to an organization the administrator has left.
            if (!CurrentReferenceScope(referenceScope)) return;

            // Reload from the committed server state after the shared operation has queued/synchronized it.
            await LoadReferenceDataAsync();
            if (!CurrentReferenceScope(referenceScope)) return;
            // The fund is reselected by id so the picker points at an item in the reloaded list.
            FundsPicker.SelectedItem = _funds.FirstOrDefault(f => f.FundId == fund.FundId);
            OperationStatus.Complete("Fund default saved. Existing income is unchanged; synchronization is queued.");
        }
        catch (Exception ex) { OperationStatus.ShowWarning(ex.Message); }
    }

    /// <summary>
    /// Each of these four handlers requires a selection in its own picker, then passes a setter for
    /// one id field to SaveFinancialDefaultAsync.
    /// </summary>
    private async void SetDefaultFundBtn_Clicked(object sender, EventArgs e)
    {
        if ((FindByName("FundsPicker") as Picker)?.SelectedItem is not FundEntity fund)
        {
            await ShowSelectDefaultValueAsync("fund");
            return;
        }

        await SaveFinancialDefaultAsync(defaults => defaults.DefaultFundId = fund.FundId);
    }

    private async void SetDefaultIncomeTypeBtn_Clicked(object sender, EventArgs e)
    {
        if ((FindByName("IncomeTypesPicker") as Picker)?.SelectedItem is not IncomeTypeEntity incomeType)
        {
            await ShowSelectDefaultValueAsync("income type");
            return;
        }

        await SaveFinancialDefaultAsync(defaults => defaults.DefaultIncomeTypeId = incomeType.IncomeTypeId);
    }

    private async void SetDefaultPaymentMethodBtn_Clicked(object sender, EventArgs e)
    {
        if ((FindByName("PaymentMethodsPicker") as Picker)?.SelectedItem is not PaymentMethodEntity paymentMethod)
        {
            await ShowSelectDefaultValueAsync("payment method");
            return;
        }

        await SaveFinancialDefaultAsync(defaults => defaults.DefaultPaymentMethodId = paymentMethod.PaymentMethodId);
    }

    private async void SetDefaultDonorTypeBtn_Clicked(object sender, EventArgs e)
    {
        if ((FindByName("DonorTypesPicker") as Picker)?.SelectedItem is not DonorTypeEntity donorType)
        {
            await ShowSelectDefaultValueAsync("donor type");
            return;
        }

        await SaveFinancialDefaultAsync(defaults => defaults.DefaultDonorTypeId = donorType.DonorTypeId);
    }

    /// <summary>
    /// The label is inserted as is. For example, "income type" gives "Select a income type first."
    /// </summary>
    private Task ShowSelectDefaultValueAsync(string label) =>
        DisplayAlert("Select value", $"Select a {label} first.", "OK");

    /// <summary>
    /// Applies one field change to the organization's financial defaults and commits it. If no
    /// defaults are loaded yet, a new entity is created for the scope's organization.
    /// </summary>
    private async Task SaveFinancialDefaultAsync(Action<OrganizationFinancialDefaultsEntity> update)
    {
        var referenceScope = await RequireReferenceDataEditAsync("change financial defaults");
        if (referenceScope == null)
            return;
        if (string.IsNullOrWhiteSpace(referenceScope.OrganizationId))
        {
            await DisplayAlert("Select organization", "Select an organization first.", "OK");
            return;
        }

        _financialDefaults ??= new OrganizationFinancialDefaultsEntity { OrganizationId = referenceScope.OrganizationId };
        // The setter changes the cached _financialDefaults in place, and that same object is what
        // the commit saves.
        update(_financialDefaults);
        if (!await CommitReferenceChangeAsync(referenceScope, (org, cancellationToken) =>
                _referenceData.SaveFinancialDefaultsAsync(_financialDefaults, cancellationToken)))
        {
            return;
        }
        // Reference data is reloaded only after a successful commit.
        await LoadReferenceDataAsync();
    }

    /// <summary>
    /// Loads the selected organization's sign-in identities and recent change activity, and builds
    /// per-user usage and a status summary. Each step checks that this audit is still the current
    /// one.
    /// </summary>
    private async void AuditFirebaseIdentitiesBtn_Clicked(object sender, EventArgs e)
    {
        var status = FindByName("FirebaseIdentityAuditStatus") as Label;
        var list = FindByName("FirebaseIdentityAuditList") as CollectionView;
        var disable = FindByName("DisableOrphanIdentityBtn") as Button;
        if (!Access.CanEdit || _identityAdministration == null)
        {
            await DisplayAlert("Unavailable", "Organization administrator access is required to view user sign-in activity.", "OK");
            return;
        }
        if (string.IsNullOrWhiteSpace(_selectedOrgId))
        {
            await DisplayAlert("Select organization", "Select an organization before loading user sign-in activity.", "OK");
            return;
        }
        ClearUserUsageUi();
        var organizationId = _selectedOrgId;

        // Invalidate returns a marker for this run. CurrentIdentityAudit compares that marker and
        // the captured organization with the current state, so an older run's results are dropped.
        var audit = _identityAuditScope.Invalidate();
        bool CurrentIdentityAudit() => _identityAuditScope.IsCurrent(audit, organizationId, _selectedOrgId);
        // Each run gets its own token source, published in _identityAuditCancellation.
        var cancellation = new CancellationTokenSource();
        _identityAuditCancellation = cancellation;
        try
        {
            if (status != null) status.Text = "Loading user usage and sign-in activity...";
            // Audit only the people/information Firebase reports, for the administrator's current organization.
            // Restrict the list intersection explicitly so any older, broader identity records cannot be used to
            // grant cross-organization access.
            var organizationMembers = await _db.GetMembersAsync(organizationId);
            if (!CurrentIdentityAudit()) return;
            var all = await _identityAdministration.AuditAsync(organizationId, cancellation.Token);
            if (!CurrentIdentityAudit()) return;
            // The audit results are limited to ids of this organization's members, so identities
            // outside it are not listed.
            var visibleIdentities = OrganizationIdentityAuditScope.FilterIdentities(
                all,
                organizationMembers.Select(member => member.MemberId));
            // With no activity service, an empty result marked unavailable is used, and the report
            // states that usage is unavailable instead of showing zero totals.
            var activityResult = _backendAuditActivity == null
                ? new BackendAuditActivityResult(Array.Empty<BackendAuditActivity>(), false)
                : await _backendAuditActivity.GetRecentResultAsync(organizationId, 200, cancellation.Token);
            if (!CurrentIdentityAudit()) return;
            var report = AdminUserUsageBuilder.Build(
                visibleIdentities,
                activityResult.Activity.Where(item => item.OrganizationId == organizationId).ToList(),
                DateTimeOffset.UtcNow,
                activityResult.IsAvailable);
            // Records which organization the displayed report belongs to.
            _identityAuditOrganizationId = organizationId;
            if (list != null)
            {
                list.SelectedItem = null;
                list.ItemsSource = report.Users;
            }
            UpdateUserUsageSummary(report);
            // The list selection was just cleared, so the disable button starts off.
            if (disable != null)
                disable.IsEnabled = false;
            // Any status other than "healthy" (compared case-insensitively) counts as an issue.
            var issues = visibleIdentities.Count(identity => !string.Equals(identity.Status, "healthy", StringComparison.OrdinalIgnoreCase));
            // The conditions are checked in order: no identities, then unavailable activity, then
            // sampled activity, then full coverage. For example, 5 users with 1 issue and a
            // limited sample of 200 changes gives the "may be partial" message.
            if (status != null)
                status.Text = visibleIdentities.Count == 0
                    ? "No linked sign-in accounts were found."
                    : !report.IsActivityAvailable
                    ? $"Loaded sign-in details for {visibleIdentities.Count} linked user(s), but recorded change usage is unavailable in this environment. No usage totals were inferred."
                    : report.IsActivitySampleLimited
                    ? $"Loaded {visibleIdentities.Count} linked user(s); {issues} account issue(s). Change counts use the most recent {report.SampledActivityCount} organization changes and may be partial."
                    : $"Loaded {visibleIdentities.Count} linked user(s); {issues} account issue(s). Change counts cover the recorded activity available for the last 30 days.";
        }
        catch (OperationCanceledException) when (!CurrentIdentityAudit())
        {
        }
        catch (Exception ex)
        {
            // Error text is written only for the current audit, so a stale failure does not
            // overwrite a newer run's status.
            if (CurrentIdentityAudit() && status != null) status.Text = $"Identity audit failed: {ex.Message}";
        }
        finally
        {
            // Clear this request's cancellation only if a newer request has not already replaced it.
            Interlocked.CompareExchange(ref _identityAuditCancellation, null, cancellation);
            // This run's token source is always disposed, whether or not it was still the
            // published one.
            cancellation.Dispose();
        }
    }
}
