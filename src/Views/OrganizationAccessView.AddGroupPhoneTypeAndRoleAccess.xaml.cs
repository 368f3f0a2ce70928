/*
 * Handles the add actions on the organization access page: creating a group with its chosen
 * members, adding a phone line type, giving a role access to a view, and opening the licensing
 * page. Group creation reads trimmed text from named entries and switches, stores the group, then
 * saves the members picked in _memberToggles against the returned id and reloads the group list.
 * Saving a new group or role access runs inside an Access.BeginMutation scope that the using block
 * disposes when the work ends.
 */
using System.Linq;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    /// <summary>
    /// Builds the same group as OnAddGroupClicked, but inside a mutation scope, and clears the
    /// entry fields after the confirmation alert.
    /// </summary>
    private async Task SaveNewGroupAsync()
    {
        using (Access.BeginMutation())
        {
            // A missing entry or null text becomes an empty string, and a missing switch becomes
            // false.
            var group = new GroupEntity
            {
                GroupName = (FindByName("GroupNameEntry") as Entry)?.Text?.Trim() ?? string.Empty,
                GroupDescription = (FindByName("GroupDescriptionEntry") as Entry)?.Text?.Trim() ?? string.Empty,
                GroupAddress1 = (FindByName("GroupAddress1Entry") as Entry)?.Text?.Trim() ?? string.Empty,
                GroupAddress2 = (FindByName("GroupAddress2Entry") as Entry)?.Text?.Trim() ?? string.Empty,
                GroupCity = (FindByName("GroupCityEntry") as Entry)?.Text?.Trim() ?? string.Empty,
                GroupState = (FindByName("GroupStateEntry") as Entry)?.Text?.Trim() ?? string.Empty,
                GroupZip = (FindByName("GroupZipEntry") as Entry)?.Text?.Trim() ?? string.Empty,
                OrganizationId = _selectedOrgId,
                IsDefaultForMessaging = (FindByName("DefaultMessagingGroupSwitch") as Switch)?.IsToggled ?? false,
                IsPrimaryForAttendance = (FindByName("PrimaryAttendanceGroupSwitch") as Switch)?.IsToggled ?? false
            };

            var groupId = await _db.AddGroupAsync(group);
            // An empty or whitespace id counts as a failed insert, so no members are saved and
            // nothing is reloaded or cleared.
            if (string.IsNullOrWhiteSpace(groupId))
                return;

            // Only toggles marked selected supply member ids; with none selected an empty sequence
            // is passed.
            var memberIds = _memberToggles.Where(t => t.IsSelected).Select(t => t.MemberId);
            await _db.SaveGroupMembersAsync(groupId, memberIds);
            await LoadGroupsForSelectedOrgAsync();
            await DisplayAlert("Saved", "Group added.", "OK");
            ClearGroupEntry();
        }
    }
    private async void OnAddGroupClicked(object? sender, EventArgs e)
    {
        // Stops before any field is read when no organization is selected.
        if (string.IsNullOrWhiteSpace(_selectedOrgId))
        {
            await DisplayAlert("Select org", "Select an organization first.", "OK");
            return;
        }

        var group = new GroupEntity
        {
            GroupName = (FindByName("GroupNameEntry") as Entry)?.Text?.Trim() ?? string.Empty,
            GroupDescription = (FindByName("GroupDescriptionEntry") as Entry)?.Text?.Trim() ?? string.Empty,
            GroupAddress1 = (FindByName("GroupAddress1Entry") as Entry)?.Text?.Trim() ?? string.Empty,
            GroupAddress2 = (FindByName("GroupAddress2Entry") as Entry)?.Text?.Trim() ?? string.Empty,
            GroupCity = (FindByName("GroupCityEntry") as Entry)?.Text?.Trim() ?? string.Empty,
            GroupState = (FindByName("GroupStateEntry") as Entry)?.Text?.Trim() ?? string.Empty,
            GroupZip = (FindByName("GroupZipEntry") as Entry)?.Text?.Trim() ?? string.Empty,
            OrganizationId = _selectedOrgId,
            IsDefaultForMessaging = (FindByName("DefaultMessagingGroupSwitch") as Switch)?.IsToggled ?? false,
            IsPrimaryForAttendance = (FindByName("PrimaryAttendanceGroupSwitch") as Switch)?.IsToggled ?? false
        };

        var groupId = await _db.AddGroupAsync(group);
        // Unlike SaveNewGroupAsync, this path leaves the entry fields filled after a successful
        // save.
        if (!string.IsNullOrWhiteSpace(groupId))
        {
            var memberIds = _memberToggles.Where(t => t.IsSelected).Select(t => t.MemberId);
            await _db.SaveGroupMembersAsync(groupId, memberIds);
            await LoadGroupsForSelectedOrgAsync();
            await DisplayAlert("Saved", "Group added.", "OK");
        }
    }
    private async void OnAddPhoneTypeClicked(object? sender, EventArgs e)
    {
        var refScope = await RequireReferenceDataEditAsync("add a phone type");
        // A null scope ends the handler before the name is read.
        if (refScope == null)
            return;

        var name = (FindByName("NewPhoneTypeEntry") as Entry)?.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlert("Phone type", "Enter a phone type.", "OK");
            return;
        }

        var isLandline = (FindByName("NewPhoneTypeIsLandline") as Switch)?.IsToggled ?? false;
        // CommitReferenceChangeAsync supplies the id and token to the lambda; on a false result
        // the entry and switch keep what was typed.
        if (!await CommitReferenceChangeAsync(refScope, (id, token) => _referenceData.AddAsync(new TypeOfPhoneLineEntity { TypeOfPhone = name, IsLandLine = isLandline }, id, token)))
            return;

        // Inputs are reset only after the commit succeeds, and the reload then shows the new type.
        if (FindByName("NewPhoneTypeEntry") is Entry e1)
            e1.Text = string.Empty;
        if (FindByName("NewPhoneTypeIsLandline") is Switch s1)
            s1.IsToggled = false;
        await LoadReferenceDataAsync();
    }
    private async void OnAddRoleAccessClicked(object? sender, EventArgs e)
    {
        if (!RequireOrganizationEdit("add role access"))
            return;

        var rolesPicker = FindByName("RolesPicker") as Picker;
        var viewsPicker = FindByName("ViewsPicker") as Picker;
        var selectedRole = rolesPicker?.SelectedItem as RoleEntity;
        var selectedView = viewsPicker?.SelectedItem as ViewNameEntity;
        // An empty picker, or an item of another type, ends the handler without an alert.
        if (selectedRole == null || selectedView == null)
            return;

        using (Access.BeginMutation())
        {
            // New mappings always start at Read level for the selected organization, with the
            // current member id passed along; the mapping list reloads only when the call reports
            // success.
            var ok = await _db.SetRoleToViewAccessAsync(selectedRole.RoleId, selectedView.ViewNameId, ViewAccessLevel.Read, _selectedOrgId, _auth.GetCurrentMemberId());
            if (ok)
                await LoadRoleViewMappingsAsync();
        }
    }
    private async void OnGoToPlanAndLicenseClicked(object? sender, EventArgs e)
    {
        // Compares the enum values as ints, so any level below Edit returns without a message.
        if ((int)Access.AccessLevel < (int)ViewAccessLevel.Edit)
            return;
        if (string.IsNullOrWhiteSpace(_selectedOrgId))
            return;
        try
        {
            // Resolves the page from the handler's service provider; with no handler or context
            // the result is null and nothing happens.
            var licensingView = Handler?.MauiContext?.Services.GetRequiredService<OrganizationLicensingView>();
            if (licensingView != null)
            {
                var org = (Microsoft.Maui.Controls.Shell.Current as AppShell)?.SelectedOrganization;
                // The shell's organization name is used only when its id matches _selectedOrgId;
                // otherwise the id itself is passed as the display name.
                await licensingView.SetOrganizationAsync(_selectedOrgId, org?.OrganizationId == _selectedOrgId ? org.Name : _selectedOrgId);
                await Navigation.PushAsync(licensingView);
            }
        }
        catch
        {
            // Any exception from resolving, loading or navigating ends in this one general alert.
            await DisplayAlertAsync("Plan & license", "License information could not be opened. Try again after signing in.", "OK");
        }
    }
}
