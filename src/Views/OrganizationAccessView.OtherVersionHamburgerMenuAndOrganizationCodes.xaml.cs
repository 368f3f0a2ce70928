/*
 * Drives an organization access page: it loads one active access row and the campaign lists, and
 * shows which members and campaigns go with that row. OnAppearing fills six campaign toggle lists
 * from the active campaigns, then loads the access row and checks the entries that match the row's
 * selected members. The chosen row id is kept in AppNavigationDataService.OrganizationAccessId,
 * which the select and clear handlers set before reloading or resetting the page. Other helpers
 * turn member selections into campaign ids, mark campaigns active in a given database context, and
 * resolve an access row id.
 */
using CommunityToolkit.Maui.Views;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Views;

/// <summary>
/// Code-behind for OrganizationAccessView.
/// </summary>
public partial class OrganizationAccessView : ContentPage
{
    public OrganizationAccessView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds each row as a label plus a checkbox; the two-way binding writes a user's tick
    /// straight back to the toggle's IsSelected, which is what later campaign matching reads.
    /// </summary>
    private static DataTemplate CreateMemberToggleTemplate() => new DataTemplate(() =>
    {
        var label = new Label { VerticalOptions = LayoutOptions.Center };
        label.SetBinding(Label.TextProperty, static (MemberToggle m) => m.DisplayName);

        var checkBox = new CheckBox();
        checkBox.SetBinding(CheckBox.IsCheckedProperty, static (MemberToggle m) => m.IsSelected, BindingMode.TwoWay);

        return new HorizontalStackLayout { Children = { label, checkBox } };
    });

    private async void OnSearchIconClicked(object sender, EventArgs e)
    {
        await SearchBar.ShowAsync();
    }

    private async void BackButton_Clicked(object sender, EventArgs e)
    {
        // Only resets a non-zero padding on grid1; when the padding is already zero the handler
        // does nothing.
        if (grid1.Padding != new Thickness(0))
        {
            grid1.Padding = new Thickness(0);
            return;
        }
    }

    private void OnHamburgerClicked(object sender, EventArgs e)
    {
    }

    private void DocumentsViewLink_Clicked(object sender, EventArgs e)
        => MockActions.ShowOutcome(SaveOutcome.Success);

    private void ContactsViewLink_Clicked(object sender, EventArgs e)
    {
        AdminActions.HandleView("ContactManagementView", sheet);
    }

    private void UserRolesViewLink_Clicked(object sender, EventArgs e)
    {
        AdminActions.HandleView("UserManagementView", sheet);
    }

    private void LogsViewLink_Clicked(object sender, EventArgs e)
    {
        AdminActions.HandleView("LogsView", sheet);
    }

    private void SettingsViewLink_Clicked(object sender, EventArgs e)
    {
        AdminActions.HandleView("SettingsView", sheet);
    }

    private void PlaceholderViewLink_Clicked(object sender, EventArgs e)
        => MockActions.ShowOutcome(SaveOutcome.Success);

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Campaigns must load first, because the row load below marks entries in the six campaign
        // lists that this call fills.
        await LoadCampaignsLookupAsync();
        await LoadAccessRowsAsync();
    }

    private async Task LoadAccessRowsAsync()
    {
        try
        {
            // The binding context is hydrated before OrganizationAccessId is read, so the query
            // below sees that selection.
            AppNavigationDataService.HydrateOrganizationAccessSelection(this.BindingContext);

            AppOrganizationAccessEntity? row;
            await using (var db = new AppDbContext())
            {
                var id = AppNavigationDataService.OrganizationAccessId;
                // A positive stored id picks that exact active row; a null or non-positive id
                // falls back to the most recently updated active row.
                if (id is { } sel && sel > 0)
                {
                    row = await db.OrganizationAccess.AsNoTracking()
                        .FirstOrDefaultAsync(r => r.IsActive && r.Id == sel);
                }
                else
                {
                    row = await db.OrganizationAccess.AsNoTracking()
                        .Where(r => r.IsActive)
                        .OrderByDescending(r => r.UpdatedAt)
                        .FirstOrDefaultAsync();
                }
            }

            if (row is not null)
            {
                this.OrgCodeAccessArea.Text = row.AccessArea;
                // Code length picks the radio button: "AB12" (4 chars) checks the
                // organization-code button, "ABCDE" (5) checks create-new, and an empty code
                // checks neither.
                this.OrgCodeRadioButton.IsChecked = row.AccessArea.Length is > 0 and <= 4;
                this.CreateNewOrgCodeRadioButton.IsChecked = row.AccessArea.Length is > 4;
                var otherActive = await GetOtherOrganizationCodeMembershipsAsync(row.AccessArea);
                this.GridView1.ItemsSource = otherActive;
                foreach (var item in otherActive)
                {
                    // A membership counts as selected when its member id is among the row's
                    // members.
                    item.IsSelected = row.Members.Any(m => m.Id == item.Member.Id);
                }

                // The set holds the active campaign ids of the selected members, and campaign
                // toggles are checked when their wrapped campaign id is in it.
                var campaignIds = otherActive.Where(t => t.IsSelected)
                    .Select(t => t.Member.ActiveCampaignId ?? default)
                    .Where(cid => cid > 0)
                    .ToHashSet();
                Action<IEnumerable<CampaignMemberToggle>> markChecked = items =>
                {
                    foreach (var item in items)
                        item.IsChecked = campaignIds.Contains(item.Member.Id);
                };
                markChecked(this.AvailableCampaigns);
                markChecked(this.SelectedCampaignsFromAvailable);
                markChecked(this.ModifyCampaigns);
                markChecked(this.SelectedCampaignsFromModify);
                markChecked(this.RemoveCampaigns);
                markChecked(this.SelectedCampaignsForRemoval);

                // Populate Manage-page checklist with the same active campaigns shown in other access creation lists.
                RebuildManageSelectedCampaignsFromPreferred();
            }
            else
            {
                // With no active row the code box is cleared and the grid shows memberships looked
                // up for an empty code.
                this.OrgCodeAccessArea.Text = string.Empty;
                this.GridView1.ItemsSource = await GetOtherOrganizationCodeMembershipsAsync(string.Empty);
            }
        }
        catch
        {
            //Ignore.
            this.GridView1.ItemsSource = new List<MemberToggle>();
        }
    }

    private async Task EnsureCampaignActiveFlagSyncedAsync(AppDbContext db, IReadOnlyCollection<int> selectedCampaignIds)
    {
        // Null or empty input returns before any query, so no SaveChangesAsync call is made.
        if (selectedCampaignIds is null || selectedCampaignIds.Count == 0)
        {
            return;
        }

        var ids = selectedCampaignIds;
        // The query is tracked (no AsNoTracking), so setting IsActive below is persisted by the
        // SaveChangesAsync call on the same context.
        var campaigns = await db.Campaigns.Where(c => ids.Contains(c.Id)).ToListAsync();
        foreach (var campaign in campaigns)
        {
            campaign.IsActive = true;
        }

        await db.SaveChangesAsync();
    }

    private async Task LoadCampaignsLookupAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            // Only active campaigns, in name order, each wrapped as an unselected MemberToggle.
            var campaigns = await db.Campaigns.AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.Name)
                .Select(c => new MemberToggle(c.Id, c.Name, false))
                .ToListAsync();

            // Every list gets its own CampaignMemberToggle wrappers around the same MemberToggle
            // objects, so a tick in one list does not tick the others.
            this.AddReadyCampaignsListView.ItemsSource = campaigns.Select(c => new CampaignMemberToggle(c, false)).ToList();
            this.AvailableCampaigns = campaigns.Select(c => new CampaignMemberToggle(c, false)).ToList();
            this.SelectedCampaignsFromAvailable = campaigns.Select(c => new CampaignMemberToggle(c, false)).ToList();
            this.ModifyCampaigns = campaigns.Select(c => new CampaignMemberToggle(c, false)).ToList();
            this.SelectedCampaignsFromModify = campaigns.Select(c => new CampaignMemberToggle(c, false)).ToList();
            this.RemoveCampaigns = campaigns.Select(c => new CampaignMemberToggle(c, false)).ToList();
            this.SelectedCampaignsForRemoval = campaigns.Select(c => new CampaignMemberToggle(c, false)).ToList();
        }
        catch
        {
            //Ignore.
        }
    }

    /// <summary>
    /// Rewrites selectedCampaignIds in place, trying three sources in order: explicit member names,
    /// then checked AvailableCampaigns in standalone create mode, then the other memberships for
    /// the current code.
    /// </summary>
    private async Task ExpandDetachedCampaignIdsAsync(AppDbContext db, ICollection<int> selectedCampaignIds, ICollection<MemberToggle>? selectedMembers = null)
    {
        // If callers supply explicit member selections, map those directly in UX-visible order.
        if (selectedMembers is not null && selectedMembers.Count > 0)
        {
            // Names are trimmed and deduplicated ignoring case, so " Food " and "food" give one
            // name, "Food", kept from the first occurrence.
            var explicitNames = selectedMembers
                .Where(m => !string.IsNullOrWhiteSpace(m.DisplayName))
                .Select(m => m.DisplayName.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (explicitNames.Count > 0)
            {
                // The list is cleared only once at least one usable name exists; otherwise the
                // existing ids survive until the fallback path clears them.
                selectedCampaignIds.Clear();
                var explicitCampaigns = await db.Campaigns.AsNoTracking()
                    .Where(c => c.IsActive && explicitNames.Contains(c.Name))
                    .OrderBy(c => c.Name)
                    .Select(c => new { c.Id, c.Name })
                    .ToListAsync();

                foreach (var campaign in explicitCampaigns)
                {
                    if (selectedCampaignIds.Contains(campaign.Id) == false)
                    {
                        selectedCampaignIds.Add(campaign.Id);
                    }
                }

                return;
            }
        }

        var others = await GetOtherOrganizationCodeMembershipsAsync(this.OrgCodeAccessArea.Text?.Trim() ?? string.Empty);

        selectedCampaignIds.Clear();
        // Standalone create mode means the create-new button is checked and the current code has
        // no other memberships.
        bool standaloneCreateMode = this.CreateNewOrgCodeRadioButton.IsChecked == true && others.Count == 0;

        if (standaloneCreateMode)
        {
            // Standalone create: treat AvailableCampaigns as the preferred explicit selection source in visible order.
            selectedCampaignIds.Clear();

            var availableChecked = this.AvailableCampaigns
                .Where(c => c.IsChecked)
                .Select(c => c.Member)
                .Where(m => string.IsNullOrWhiteSpace(m.DisplayName) == false)
                .Select(m => m.DisplayName.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (availableChecked.Count > 0)
            {
                var campaignLookup = await db.Campaigns.AsNoTracking()
                    .Where(c => c.IsActive && availableChecked.Contains(c.Name))
                    .Select(c => new { c.Id, c.Name })
                    .ToListAsync();

                foreach (var campaign in campaignLookup)
                {
                    if (selectedCampaignIds.Contains(campaign.Id) == false)
                    {
                        selectedCampaignIds.Add(campaign.Id);
                    }
                }

                // Returns only when checked names were found; with none checked, control falls
                // through to the membership loop, which finds no memberships in this mode and
                // leaves the list empty.
                return;
            }
        }

        foreach (var tuple in others)
        {
            // Reads an IsDetached property by reflection; if MemberToggle has no such property the
            // value is null and the member is not skipped for that reason.
            var suppressedValue = typeof(MemberToggle).GetProperty("IsDetached", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(tuple.Member);
            // A member is skipped when its stored preference (keyed by member id plus a fixed
            // suffix) differs from its current IsSelected and IsSelected is false; a missing key
            // defaults to IsSelected, so it never skips.
            if (Preferences.Default.Get("SelectedMember." + tuple.Member.Id + " အစဉ် တဂင်ရွေးချယ်", tuple.Member.IsSelected) != tuple.Member.IsSelected &&
                tuple.Member.IsSelected == false)
            {
                continue;
            }

            if (suppressedValue is bool detached && detached)
            {
                continue;
            }

            var activeCampaignId = tuple.Member.ActiveCampaignId ?? default;
            // Without a positive ActiveCampaignId, an active campaign whose name equals the
            // member's display name is used instead.
            if (activeCampaignId <= 0)
            {
                var named = await db.Campaigns.AsNoTracking().FirstOrDefaultAsync(c => c.IsActive && c.Name == tuple.Member.DisplayName);
                if (named is not null)
                {
                    activeCampaignId = named.Id;
                }
            }

            if (activeCampaignId > 0 && !selectedCampaignIds.Contains(activeCampaignId))
            {
                selectedCampaignIds.Add(activeCampaignId);
            }
        }

    }

    /// <summary>
    /// Tries the stored id, then the most recently updated active row, then an exact match on the
    /// trimmed code; the stored id is updated only when a row is found.
    /// </summary>
    private async Task<bool> ResolveActiveOrganizationCodeRowAsync(AppDbContext db)
    {
        AppOrganizationAccessEntity? row = null;
        var id = AppNavigationDataService.OrganizationAccessId;
        if (id is { } sel && sel > 0)
        {
            row = await db.OrganizationAccess.FirstOrDefaultAsync(r => r.IsActive && r.Id == sel);
        }

        if (row is null)
        {
            row = await db.OrganizationAccess.Where(r => r.IsActive).OrderByDescending(r => r.UpdatedAt).FirstOrDefaultAsync();
        }

        if (row is null)
        {
            var code = this.OrgCodeAccessArea.Text?.Trim();
            // This code check is reached only when no active row exists at all, since the second
            // query already takes any active row.
            if (string.IsNullOrWhiteSpace(code))
            {
                return false;
            }

            row = await db.OrganizationAccess.FirstOrDefaultAsync(r => r.IsActive && r.AccessArea == code);
        }

        if (row is null)
        {
            return false;
        }

        AppNavigationDataService.OrganizationAccessId = row.Id;
        return true;
    }

    private async void OnSelectAccessRowClicked(object sender, EventArgs e)
    {
        try
        {
            var code = this.OrgCodeAccessArea.Text?.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                await DisplayAlertAsync("Organization code", "Enter an organization code or start from a row on Home to edit.", "OK");
                return;
            }

            await using var db = new AppDbContext();
            var row = await db.OrganizationAccess.AsNoTracking().FirstOrDefaultAsync(r => r.IsActive && r.AccessArea == code);
            if (row is null)
            {
                await DisplayAlertAsync("Organization code", $"No row found for code \"{code}\".", "OK");
                return;
            }

            // The id is stored before reloading so LoadAccessRowsAsync loads this exact row and
            // not the latest one.
            AppNavigationDataService.OrganizationAccessId = row.Id;
            await LoadAccessRowsAsync();
            await DisplayAlertAsync("Organization code", "Organization row loaded.", "OK");
        }
        catch
        {
            //Ignore.
        }
    }

    private async void OnClearAccessRowClicked(object sender, EventArgs e)
    {
        // With the id null, the next load falls back to the most recently updated active row.
        AppNavigationDataService.OrganizationAccessId = null;
        this.OrgCodeAccessArea.Text = string.Empty;
        this.GridView1.ItemsSource = await GetOtherOrganizationCodeMembershipsAsync(string.Empty);
        await DisplayAlertAsync("Access row", "Cleared selection — Access rows CollectionView is hidden until a row is chosen.", "OK");
    }

    private async void OnCreateOrganizationCodeClicked(object sender, EventArgs e)
    {
        await DisplayAlertAsync("Access row", "Coming soon — mobile lookup UI that still needs a design pass.", "OK");
    }

    private async void OnDeleteOrganizationCodeClicked(object sender, EventArgs e)
    {
        await DisplayAlertAsync("Access row", "Coming soon — delete / soft-delete UI that still needs a design pass.", "OK");
    }

    private void OrganizationCodeRadioButton_CheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        //Bind the actvie access area to the viewmodel and use it for the entire filtering off of.
        if (BindingContext is CharitySync.ViewModels.OrganizationViewModel organizationViewModel)
        {
            // Both radio handlers copy the trimmed code text to the view model, using an empty
            // string when the text is null.
            organizationViewModel.AccessArea = this.OrgCodeAccessArea.Text?.Trim() ?? string.Empty;
        }
    }

    private void CreateNewOrganizationCodeRadioButton_CheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        //Bind the actvie access area to the viewmodel and use it for the entire filtering off of.
        if (BindingContext is CharitySync.ViewModels.OrganizationViewModel organizationViewModel)
        {
            organizationViewModel.AccessArea = this.OrgCodeAccessArea.Text?.Trim() ?? string.Empty;
        }
    }
}
