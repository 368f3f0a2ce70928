/*
 * Lets the page edit the selected donor type, phone type or group and save the change. Each
 * reference-type handler first asks RequireReferenceDataEditAsync for an edit scope and stops when
 * it returns null. It then reads the picker's selected entity, overwrites its fields with trimmed
 * form input and commits through CommitReferenceChangeAsync. It reloads reference data only when
 * that commit reports success. Group saves copy the group form onto the selected GroupEntity and
 * call _db.UpdateGroupAsync; only if that succeeds do they save the toggled member ids, reload
 * groups and confirm.
 */
using CharitySync.Data.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using QRCoder;
using Microsoft.Maui.Storage;
using CharitySync.Services;
using System.Linq;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    private async void BtnUpdateDonorType_Clicked(object? sender, EventArgs e)
    {
        // A null scope ends the handler here, before any entity is touched.
        var referenceScope = await RequireReferenceDataEditAsync("update a donor type");
        if (referenceScope is null)
            return;
        // Having no selection, or a selected object that is not a DonorTypeEntity, ends the
        // handler without a message.
        var item = (FindByName("DonorTypesPicker") as Picker)?.SelectedItem as DonorTypeEntity;
        if (item is null)
            return;

        // A missing entry or null text becomes empty, and trimming makes whitespace-only input
        // fail the check below; for example, "  Corporate " is stored as "Corporate".
        var name = ((FindByName("NewDonorTypeEntry") as Entry)?.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlert("Donor type", "Enter the new donor type name.", "OK");
            return;
        }

        item.Name = name;
        // A switch that cannot be found counts as off.
        item.SelectMembers = (FindByName("DonorTypeSelectMembersSwitch") as Switch)?.IsToggled ?? false;
        // The lambda ignores its org argument and passes the scope's OrganizationId; a false
        // result skips the reload.
        if (!await CommitReferenceChangeAsync(referenceScope, (org, token) => _referenceData.UpdateAsync(item, referenceScope.OrganizationId, token)))
            return;

        await LoadReferenceDataAsync();
    }

    private async void BtnUpdatePhoneType_Clicked(object? sender, EventArgs e)
    {
        var referenceScope = await RequireReferenceDataEditAsync("update a phone type");
        if (referenceScope is null)
            return;
        // The TypeOfPhoneLineEntity counterpart of the donor type flow, setting TypeOfPhone and
        // IsLandLine.
        var item = (FindByName("PhoneTypesPicker") as Picker)?.SelectedItem as TypeOfPhoneLineEntity;
        if (item is null)
            return;

        var name = ((FindByName("NewPhoneTypeEntry") as Entry)?.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlert("Phone type", "Enter the updated phone type name.", "OK");
            return;
        }

        item.TypeOfPhone = name;
        item.IsLandLine = (FindByName("NewPhoneTypeIsLandline") as Switch)?.IsToggled ?? false;
        if (!await CommitReferenceChangeAsync(referenceScope, (org, token) => _referenceData.UpdateAsync(item, referenceScope.OrganizationId, token)))
            return;

        await LoadReferenceDataAsync();
    }

    /// <summary>
    /// Copies the group form onto the given group and saves it while the mutation scope from Access
    /// is held. The using declaration disposes that scope only when the method ends, after the
    /// confirmation alert.
    /// </summary>
    private async Task SaveGroupChangesAsync(GroupEntity group)
    {
        using var mutation = Access.BeginMutation();

        group.GroupName = ((FindByName("GroupNameEntry") as Entry)?.Text ?? string.Empty).Trim();
        group.GroupDescription = ((FindByName("GroupDescriptionEntry") as Entry)?.Text ?? string.Empty).Trim();
        group.GroupAddress1 = ((FindByName("GroupAddress1Entry") as Entry)?.Text ?? string.Empty).Trim();
        group.GroupAddress2 = ((FindByName("GroupAddress2Entry") as Entry)?.Text ?? string.Empty).Trim();
        group.GroupCity = ((FindByName("GroupCityEntry") as Entry)?.Text ?? string.Empty).Trim();
        group.GroupState = ((FindByName("GroupStateEntry") as Entry)?.Text ?? string.Empty).Trim();
        group.GroupZip = ((FindByName("GroupZipEntry") as Entry)?.Text ?? string.Empty).Trim();
        group.IsDefaultForMessaging = (FindByName("DefaultMessagingGroupSwitch") as Switch)?.IsToggled ?? false;
        group.IsPrimaryForAttendance = (FindByName("PrimaryAttendanceGroupSwitch") as Switch)?.IsToggled ?? false;
        // The group is assigned to the organization currently selected on the page.
        group.OrganizationId = _selectedOrgId;

        // A false result stops before membership, reload and confirmation.
        if (!await _db.UpdateGroupAsync(group))
            return;

        // Only toggles marked IsSelected contribute ids; the query is lazy and runs when
        // SaveGroupMembersAsync enumerates it.
        var selectedIds = _memberToggles.Where(t => t.IsSelected).Select(t => t.MemberId);
        await _db.SaveGroupMembersAsync(group.GroupId, selectedIds);

        await LoadGroupsForSelectedOrgAsync();
        await DisplayAlert("Saved", "Group updated.", "OK");
    }

    /// <summary>
    /// Runs the same steps as SaveGroupChangesAsync inline, without a mutation scope, after
    /// checking that a group is selected.
    /// </summary>
    private async void BtnSaveGroup_Clicked(object? sender, EventArgs e)
    {
        var group = (FindByName("GroupsPicker") as Picker)?.SelectedItem as GroupEntity;
        if (group is null)
        {
            await DisplayAlert("Select", "Select a group to update.", "OK");
            return;
        }

        // Blank fields are stored as empty strings rather than rejected.
        group.GroupName = ((FindByName("GroupNameEntry") as Entry)?.Text ?? string.Empty).Trim();
        group.GroupDescription = ((FindByName("GroupDescriptionEntry") as Entry)?.Text ?? string.Empty).Trim();
        group.GroupAddress1 = ((FindByName("GroupAddress1Entry") as Entry)?.Text ?? string.Empty).Trim();
        group.GroupAddress2 = ((FindByName("GroupAddress2Entry") as Entry)?.Text ?? string.Empty).Trim();
        group.GroupCity = ((FindByName("GroupCityEntry") as Entry)?.Text ?? string.Empty).Trim();
        group.GroupState = ((FindByName("GroupStateEntry") as Entry)?.Text ?? string.Empty).Trim();
        group.GroupZip = ((FindByName("GroupZipEntry") as Entry)?.Text ?? string.Empty).Trim();
        group.IsDefaultForMessaging = (FindByName("DefaultMessagingGroupSwitch") as Switch)?.IsToggled ?? false;
        group.IsPrimaryForAttendance = (FindByName("PrimaryAttendanceGroupSwitch") as Switch)?.IsToggled ?? false;
        group.OrganizationId = _selectedOrgId;

        if (!await _db.UpdateGroupAsync(group))
            return;

        var selectedIds = _memberToggles.Where(t => t.IsSelected).Select(t => t.MemberId);
        await _db.SaveGroupMembersAsync(group.GroupId, selectedIds);

        // Reloading refreshes the group list so the edits show.
        await LoadGroupsForSelectedOrgAsync();
        await DisplayAlert("Saved", "Group updated.", "OK");
    }
}
