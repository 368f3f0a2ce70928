/*
 * Loads the organization administration screen for the organization in _selectedOrgId and pushes
 * the results into named controls. Each loader reads from _db, caches the result in a page field,
 * and binds it to pickers or lists found by FindByName. LoadAdminOverviewAsync runs the loaders in
 * a fixed order because later steps read earlier caches: the mapping filter needs _roles, and the
 * setup checklist counts every cache. Picking a member in the effective-access picker asks _auth
 * for that member's resolved page access. MemberToggle is the observable row used by the member
 * selection list.
 */
using Microsoft.Maui.Controls;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CharitySync.Views
{
    public partial class OrganizationAccessView : ContentPage
    {
        /// <summary>
        /// Resets the group form to blank: text entries are emptied, the two switches are turned
        /// off, every member toggle is unselected and the group picker selection is cleared.
        /// </summary>
        private void ClearGroupEntry()
        {
            (FindByName("GroupNameEntry") as Entry).Text = string.Empty;
            (FindByName("GroupDescriptionEntry") as Entry).Text = string.Empty;
            (FindByName("GroupAddress1Entry") as Entry).Text = string.Empty;
            (FindByName("GroupAddress2Entry") as Entry).Text = string.Empty;
            (FindByName("GroupCityEntry") as Entry).Text = string.Empty;
            (FindByName("GroupStateEntry") as Entry).Text = string.Empty;
            (FindByName("GroupZipEntry") as Entry).Text = string.Empty;
            if (FindByName("DefaultMessagingGroupSwitch") is Switch defaultMessagingSwitch)
                defaultMessagingSwitch.IsToggled = false;
            if (FindByName("PrimaryAttendanceGroupSwitch") is Switch primaryAttendanceSwitch)
                primaryAttendanceSwitch.IsToggled = false;
            var membersList = FindByName("MembersToggleList") as CollectionView;
            foreach (var member in _memberToggles)
                member.IsSelected = false;
            if (membersList != null)
            {
                // BindableObject ignores an assignment of the same value, so ItemsSource is set to
                // null first; this makes the CollectionView rebuild its rows from the same list.
                membersList.ItemsSource = null;
                membersList.ItemsSource = _memberToggles;
            }

            var groupsPicker = FindByName("GroupsPicker") as Picker;
            if (groupsPicker != null)
                groupsPicker.SelectedItem = null;
            // These run after the picker selection is cleared, so they see the cleared form and
            // not the previous group.
            UpdateSaveToolbarText();
            UpdateDeleteToolbarVisibility();
        }
        private void ClearGroupEntry_Clicked(object sender, EventArgs e)
        {
            ClearGroupEntry();
        }

        /// <summary>
        /// The order matters: LoadRolesAsync must finish before LoadRoleViewMappingsAsync, which
        /// keeps only mappings for roles in _roles. The cancellation check comes after all loads
        /// and before any control is touched.
        /// </summary>
        private async Task LoadAdminOverviewAsync(CancellationToken cancellationToken)
        {
            await LoadMembersForOrgAsync(cancellationToken);
            await LoadRolesAsync(cancellationToken);
            await LoadViewsAsync(cancellationToken);
            await LoadRoleViewMappingsAsync(cancellationToken);
            await LoadOrganizationMemberRolesAsync(cancellationToken);
            await LoadReferenceDataAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            if (FindByName("EffectiveAccessMemberPicker") is Picker effectiveAccessMemberPicker)
            {
                // The previously selected member's id is kept so the selection survives the new
                // ItemsSource. It is matched case-insensitively; if that member is gone, the
                // selection becomes null.
                var selectedMemberId = (effectiveAccessMemberPicker.SelectedItem as CharitySync.Data.Entities.MemberEntity)?.MemberId;
                effectiveAccessMemberPicker.ItemsSource = _orgMembers
                    .OrderBy(member => member.LastName)
                    .ThenBy(member => member.FirstName)
                    .ToList();
                effectiveAccessMemberPicker.SelectedItem = _orgMembers.FirstOrDefault(member =>
                    string.Equals(member.MemberId, selectedMemberId, StringComparison.OrdinalIgnoreCase));
            }

            // Step 2 counts as complete only when at least one role and one role-to-view mapping
            // exist. For example, 3 roles and 0 mappings shows "○  2. Define roles and permissions
            // (3 roles)".
            SetChecklistStatus("OverviewMembersBtn", _orgMembers.Count > 0, $"1. Add organization members ({_orgMembers.Count})");
            SetChecklistStatus("OverviewRolesBtn", _roles.Count > 0 && _roleViewMaps.Count > 0, $"2. Define roles and permissions ({_roles.Count} roles)");
            SetChecklistStatus("OverviewAssignmentsBtn", _orgRoleLinks.Count > 0, $"3. Assign roles to members ({_orgRoleLinks.Count} assignments)");
            var referenceCount = _funds.Count + _incomeTypes.Count + _paymentMethods.Count + _donorTypes.Count + _budgetCategories.Count + _phoneTypes.Count + _phoneCarriers.Count + _households.Count;
            SetChecklistStatus("OverviewReferenceBtn", referenceCount > 0, $"4. Configure reference data ({referenceCount} values)");
        }

        /// <summary>
        /// Missing buttons are skipped. The visible text starts with a check or circle symbol, but
        /// the screen reader description spells the state out, e.g. "Complete. 1. Add organization
        /// members (4)".
        /// </summary>
        private void SetChecklistStatus(string buttonName, bool complete, string text)
        {
            if (FindByName(buttonName) is not Button button)
                return;
            button.Text = (complete ? "✓" : "○") + "  " + text;
            SemanticProperties.SetDescription(button, (complete ? "Complete" : "Not complete") + ". " + text);
        }

        /// <summary>
        /// With no picker, no selected member or no selected organization, the list is cleared and
        /// a prompt is shown instead of querying _auth.
        /// </summary>
        private async void EffectiveAccessMemberPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender is not Picker picker || picker.SelectedItem is not CharitySync.Data.Entities.MemberEntity member || string.IsNullOrWhiteSpace(_selectedOrgId))
            {
                if (FindByName("EffectiveAccessList") is CollectionView emptyList) emptyList.ItemsSource = null;
                if (FindByName("EffectiveAccessSummary") is Label selectSummary) selectSummary.Text = "Select a member to preview access.";
                return;
            }

            try
            {
                if (FindByName("EffectiveAccessSummary") is Label loading)
                    loading.Text = $"Checking {member.FullName}'s effective access...";
                var permissions = await _auth.GetEffectiveViewAccessForMemberAsync(member.MemberId, _selectedOrgId);
                // Only entries at Read or higher are listed. Edit or higher shows as "Can edit"
                // and anything else as "Read only", so {"IncomeView": Edit} becomes "Income — Can
                // edit". Lines are sorted case-insensitively in the current culture.
                var names = permissions.Where(permission => permission.Value >= ViewAccessLevel.Read).Select(permission => $"{GetFriendlyViewName(permission.Key)} — {(permission.Value >= ViewAccessLevel.Edit ? "Can edit" : "Read only")}").OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToList();
                if (FindByName("EffectiveAccessList") is CollectionView list)
                    list.ItemsSource = names;
                // Pluralizes on the count: 1 gives "can access 1 page" and 3 gives "can access 3
                // pages".
                if (FindByName("EffectiveAccessSummary") is Label summary)
                    summary.Text = names.Count == 0 ? $"{member.FullName} has no page access in this organization." : $"{member.FullName} can access {names.Count} page{(names.Count == 1 ? string.Empty : "s")}.";
            }
            catch (Exception exception)
            {
                if (FindByName("EffectiveAccessSummary") is Label errorSummary)
                    errorSummary.Text = ReportError(exception, "previewing effective access", "Effective access could not be loaded.");
            }
        }

        /// <summary>
        /// Known view names map to fixed labels. Any other name loses a trailing "View", matched
        /// case-sensitively, so "DonorsView" gives "Donors" and "Settings" stays "Settings".
        /// </summary>
        private static string GetFriendlyViewName(string viewName) => viewName switch
        {
            "MemberView" => "People",
            "MessagingView" => "Messaging",
            "IncomeView" => "Income",
            "BudgetView" => "Budget",
            "ExpensesView" => "Expenses",
            "AttendanceView" => "Attendance",
            "EventsCalendarView" => "Events",
            "MinutesPage" => "Minutes",
            "BylawsPage" => "Bylaws",
            "OrganizationAccessView" => "Organization administration",
            "FinancialReportsView" => "Financial reports",
            "BankAccountView" => "Account information",
            "TrainingView" => "Training",
            "MaintenanceView" => "Maintenance",
            _ => viewName.EndsWith("View", StringComparison.Ordinal) ? viewName[..^4] : viewName
        };

        private async Task LoadRolesAsync(CancellationToken cancellationToken = default)
        {
            var roles = await _db.GetRolesAsync();
            cancellationToken.ThrowIfCancellationRequested();

            // _roles holds roles whose OrganizationId exactly matches the selected one, excluding
            // RoleId "1" and names starting with "Direct_" in any case. In the template query,
            // names are compared trimmed and case-insensitively. When "Treasurer" exists with a
            // blank OrganizationId and also under another organization, the blank row wins; among
            // several non-blank rows, the first in source order is kept.
            _roles = roles
                .Where(r =>
                    r.RoleId != "1" &&
                    !r.RoleName.StartsWith("Direct_", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.OrganizationId, _selectedOrgId, StringComparison.Ordinal))
                .ToList();

            // Roles that do not belong to the selected organization become templates.
            // When more than one organization has the same role template, keep the central row itself.
            _roleTemplates = roles
                .Where(role =>
                    role.RoleId != "1" &&
                    !role.RoleName.StartsWith("Direct_", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(role.OrganizationId, _selectedOrgId, StringComparison.Ordinal))
                .GroupBy(role => role.RoleName.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderBy(role => string.IsNullOrWhiteSpace(role.OrganizationId) ? 0 : 1).First())
                .OrderBy(role => role.RoleName)
                .ToList();

            var rolesPicker = FindByName("RolesPicker") as Picker;
            if (rolesPicker != null)
                rolesPicker.ItemsSource = _roles;

            // The invitation picker is sorted by name, and its selection is cleared on every
            // reload so a role from the previous load is not left selected.
            if (FindByName("InitialInvitationRolePicker") is Picker initialInvitationRolePicker)
            {
                initialInvitationRolePicker.ItemsSource = _roles
                    .OrderBy(role => role.RoleName)
                    .ToList();
                initialInvitationRolePicker.SelectedItem = null;
            }

            var roleTemplatesPicker = FindByName("RoleTemplatesPicker") as Picker;
            if (roleTemplatesPicker != null)
                roleTemplatesPicker.ItemsSource = _roleTemplates;
        }

        private async Task LoadViewsAsync(CancellationToken cancellationToken = default)
        {
            var views = await _db.GetViewNamesAsync();
            cancellationToken.ThrowIfCancellationRequested();
            // AdminDataExplorerView is dropped case-insensitively. The same filtered list backs
            // both view pickers.
            _views = views.Where(v => !string.Equals(v.ViewName, "AdminDataExplorerView", StringComparison.OrdinalIgnoreCase)).ToList();

            var viewsPicker = FindByName("ViewsPicker") as Picker;
            var memberAccessViewsPicker = FindByName("MemberAccessViewsPicker") as Picker;

            if (viewsPicker != null)
                viewsPicker.ItemsSource = _views;

            if (memberAccessViewsPicker != null)
                memberAccessViewsPicker.ItemsSource = _views;
        }
        private async Task LoadRoleViewMappingsAsync(CancellationToken cancellationToken = default)
        {
            var mappings = await _db.GetRoleToViewMappingsAsync();
            cancellationToken.ThrowIfCancellationRequested();
            // Do not show historical mappings still attached to a role in another organization.
            var currentRoleIds = _roles.Select(role => role.RoleId).ToHashSet(StringComparer.Ordinal);
            // If _roles is empty, no mappings are kept, which also leaves checklist step 2
            // incomplete.
            _roleViewMaps = mappings
                .Where(mapping => currentRoleIds.Contains(mapping.RoleId))
                .ToList();
            // Access is refreshed for the current organization before CanEdit is read, and the
            // flag is stored before ApplyEditAccessUi runs.
            await Access.RefreshAsync(_selectedOrgId);
            _canEditOrganizationAccess = Access.CanEdit;
            ApplyEditAccessUi();

            var listView = FindByName("RoleViewMappingsList") as CollectionView;
            if (listView != null)
                listView.ItemsSource = _roleViewMaps;
        }

        private async Task LoadMemberViewAccessAsync(CancellationToken cancellationToken = default)
        {
            var access = await _db.GetMemberViewAccessAsync(_selectedOrgId);
            cancellationToken.ThrowIfCancellationRequested();
            _memberViewAccess = access;

            var membersAccessPicker = FindByName("MembersAccessPicker") as Picker;
            if (membersAccessPicker != null)
            {
                // The picker gets one entry per distinct MemberId, FirstName and LastName;
                // anonymous types compare by value, so a member's several access rows collapse
                // into one.
                membersAccessPicker.ItemsSource = _memberViewAccess
                    .GroupBy(m => new { m.MemberId, m.FirstName, m.LastName })
                    .Select(g => new AccessRequestDataViewEntity
                    {
                        MemberId = g.Key.MemberId,
                        FirstName = g.Key.FirstName,
                        LastName = g.Key.LastName
                    })
                    .OrderBy(x => x.FirstName)
                    .ToList();
            }

            var memberAccessList = FindByName("MemberViewAccessList") as CollectionView;
            if (memberAccessList != null)
            {
                // Rows with a blank ViewNameId are left out of the list, though they still give
                // their member an entry in the picker above.
                memberAccessList.ItemsSource = _memberViewAccess
                    .Where(access => !string.IsNullOrWhiteSpace(access.ViewNameId))
                    .OrderBy(access => access.FirstName)
                    .ThenBy(access => access.ViewName)
                    .ToList();
            }
        }

        private async Task LoadMembersForOrgAsync(CancellationToken cancellationToken = default)
        {
            // Both caches are replaced before the organization check, so a blank organization
            // leaves empty lists and a member count of 0.
            _memberToggles = new List<MemberToggle>();
            _orgMembers = new List<MemberEntity>();
            var membersList = FindByName("MembersToggleList") as CollectionView;

            if (string.IsNullOrWhiteSpace(_selectedOrgId))
            {
                if (membersList != null)
                    membersList.ItemsSource = null;
                return;
            }

            // The organization id is captured before the await. If _selectedOrgId changes while
            // members load, the result is dropped and the caches stay empty, so another
            // organization's members are never bound.
            var organizationId = _selectedOrgId;
            var members = await _db.GetMembersAsync(organizationId);
            cancellationToken.ThrowIfCancellationRequested();
            if (!string.Equals(organizationId, _selectedOrgId, StringComparison.Ordinal))
                return;

            _orgMembers = members.ToList();
            foreach (var member in members)
            {
                // Trim removes the joining space when a name part is empty, so an empty first name
                // with "Lee" gives "Lee". Every toggle starts unselected.
                _memberToggles.Add(new MemberToggle(member.MemberId, (member.FirstName + " " + member.LastName).Trim(), false));
            }

            if (membersList != null)
                membersList.ItemsSource = _memberToggles;

            // The temporary-password picker is refreshed from the new _orgMembers on each
            // successful load.
            UpdateTempPasswordMembersUI();
        }

        private void UpdateTempPasswordMembersUI()
        {
            var picker = FindByName("TempPasswordMemberPicker") as Picker;

            if (picker != null)
                picker.ItemsSource = _orgMembers.OrderBy(m => m.LastName).ThenBy(m => m.FirstName).ToList();
        }

        private async Task LoadAllMembersAsync(CancellationToken cancellationToken = default)
        {
            // GetMembersAsync is called without an organization id here, unlike in
            // LoadMembersForOrgAsync.
            var members = await _db.GetMembersAsync();
            cancellationToken.ThrowIfCancellationRequested();
            _allMembers = members;
        }

        private void UpdateOrganizationMemberLinksUI()
        {
            var picker = FindByName("LinkedMembersPicker") as Picker;
            var listView = FindByName("LinkedMembersList") as CollectionView;

            // One sorted list, by last name then first name, backs both the picker and the list.
            var sortedMembers = _orgMembers.OrderBy(m => m.LastName).ThenBy(m => m.FirstName).ToList();

            if (picker != null)
                picker.ItemsSource = sortedMembers;

            if (listView != null)
                listView.ItemsSource = sortedMembers;

            // The organization list is cleared so it does not keep showing the previously chosen
            // member's organizations.
            var memberOrgsList = FindByName("SelectedMemberOrganizationsList") as CollectionView;
            if (memberOrgsList != null)
                memberOrgsList.ItemsSource = null;
        }

        private async void MemberOrganizationPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With no member selected the handler returns without clearing the organization list.
            // Load errors go to OperationStatus.Fail.
            if (sender is not Picker picker || picker.SelectedItem is not MemberEntity selectedMember)
                return;

            try
            {
                await ShowMemberOrganizationsAsync(selectedMember.MemberId);
            }
            catch (Exception exception)
            {
                OperationStatus.Fail(ReportError(exception, "loading member organizations", "Member organizations could not be loaded."));
            }
        }

        /// <summary>
        /// The memberships are bound to the list and also returned to the caller.
        /// </summary>
        private async Task<IReadOnlyList<MemberOrganizationMembershipSummary>> ShowMemberOrganizationsAsync(string memberId)
        {
            var memberships = await _db.GetOrganizationMembershipsForMemberAsync(memberId);

            var memberOrgsList = FindByName("SelectedMemberOrganizationsList") as CollectionView;
            if (memberOrgsList != null)
                memberOrgsList.ItemsSource = memberships;

            return memberships;
        }

        private async Task LoadOrganizationMemberRolesAsync(CancellationToken cancellationToken = default)
        {
            // The list is reset before the guard, so a blank organization yields zero assignments
            // in checklist step 3.
            _orgRoleLinks = new List<OrganizationMemberRoleAssignment>();
            if (string.IsNullOrWhiteSpace(_selectedOrgId))
                return;

            var assignments = await _db.GetOrganizationMemberRolesAsync(_selectedOrgId);
            cancellationToken.ThrowIfCancellationRequested();
            _orgRoleLinks = assignments.ToList();
        }
    }

    /// <summary>
    /// Row model for the member selection list in the group form.
    /// </summary>
    public class MemberToggle : ObservableObject
    {
        private bool _isSelected;
        public string MemberId { get; }
        public string DisplayName { get; }
        public string MailTo { get; }
        /// <summary>
        /// SetProperty raises change notification only when the value actually changes, so bound
        /// check boxes update when ClearGroupEntry resets IsSelected.
        /// </summary>
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
        public MemberToggle(string memberId, string display, bool selected = false)
        {
            MemberId = memberId;
            DisplayName = display;
            // The constructor writes the field directly, so the starting value raises no change
            // notification.
            _isSelected = selected;
        }
    }

}
