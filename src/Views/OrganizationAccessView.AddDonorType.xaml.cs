/*
 * Adds a donor type for the selected organization from the page's name entry and switch, then
 * clears those inputs and reloads reference data. Each failed check returns early, showing an
 * alert for a missing organization or blank name.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.Maui.Controls;
using CharitySync.Services;
using CharitySync.ViewModels;
using CharitySync.Views.Controls;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    private async void OnAddDonorTypeClicked(object? sender, EventArgs e)
    {
        var referenceScope = await RequireReferenceDataEditAsync("add a donor type");
        if (referenceScope is null)
            return;
        if (string.IsNullOrWhiteSpace(referenceScope.OrganizationId))
        {
            await DisplayAlert("Select org", "Select an organization first.", "OK");
            return;
        }

        var name = (FindByName("NewDonorTypeEntry") as Entry)?.Text ?? string.Empty;
        // Trimming before the blank check makes a whitespace-only name count as empty and stores
        // the name without surrounding spaces.
        name = name.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlert("Donor type", "Enter a donor type name.", "OK");
            return;
        }

        var entity = new DonorTypeEntity
        {
            Name = name,
            SelectMembers = (FindByName("DonorTypeSelectMembersSwitch") as Switch)?.IsToggled ?? false
        };
        // The lambda ignores its org argument and uses the scope's OrganizationId; a false result
        // returns before clearing, so the inputs stay filled.
        if (!await CommitReferenceChangeAsync(
                referenceScope,
                (org, token) => _referenceData.AddAsync(entity, referenceScope.OrganizationId, token)))
            return;

        if (FindByName("NewDonorTypeEntry") is Entry nameEntry)
            nameEntry.Text = string.Empty;
        if (FindByName("DonorTypeSelectMembersSwitch") is Switch selectMembersSwitch)
            selectMembersSwitch.IsToggled = false;
        // Reloading shows the new donor type.
        await LoadReferenceDataAsync(default);
    }
}
