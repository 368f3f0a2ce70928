/*
 * Manages the organization access screen's grant controls: granting and revoking a member's access
 * to a view, loading and showing groups, deleting groups, defining roles and their view access,
 * and assigning roles to members. Handlers read shared page state such as _selectedOrgId, _roles,
 * _views, _roleViewMaps, _orgMembers, _orgRoleLinks, _memberToggles and
 * _canEditOrganizationAccess. Each change goes to _db, usually inside an Access.BeginMutation
 * scope. After a change succeeds, the handler reloads the affected cached lists. The role and
 * member-role matrices are built entirely in code, so they are rebuilt from those caches after
 * structural changes.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.Maui.Layouts;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    // ---- Member view access ----

    private async Task GrantAccountViewAsync(ViewAccessLevel accessLevel)
    {
        // The edit-permission check runs first, and a false result ends the grant before any
        // lookup or database call.
        if (!RequireOrganizationEdit("grant account access"))
        {
            return;
        }

        // The selection is copied into a local, and an empty or whitespace id means no
        // organization is selected, so nothing is granted.
        var org = _selectedOrgId;
        if (string.IsNullOrWhiteSpace(org))
        {
            return;
        }

        // Both pickers are looked up by name, and if either is missing from the page the method
        // returns without any message.
        if (FindByName("MembersAccessPicker") is not Picker memberPicker
            || FindByName("MemberAccessViewsPicker") is not Picker viewPicker)
        {
            return;
        }

        // A member and a view must both be selected; the member picker's items are
        // AccessRequestDataViewEntity rows, which supply the MemberId.
        if (memberPicker.SelectedItem is not AccessRequestDataViewEntity member
            || viewPicker.SelectedItem is not ViewNameEntity view)
        {
            return;
        }

        // The grant call returns a bool, and the access list is reloaded only when it is true, so
        // a failed grant leaves the displayed list as it was.
        var ok = await _db.GrantViewToMemberAsync(member.MemberId, view.ViewNameId, org, accessLevel);
        if (ok)
        {
            await LoadMemberViewAccessAsync();
        }
    }

    private async void RevokeMemberViewBtn_Clicked(object sender, EventArgs e)
    {
        // Revoking needs the same edit permission as granting.
        if (!RequireOrganizationEdit("revoke account access"))
        {
            return;
        }

        var org = _selectedOrgId;
        if (string.IsNullOrWhiteSpace(org))
        {
            return;
        }

        // The revoke target is the selected row of the access list itself, so its MemberId and
        // ViewNameId identify exactly the grant being shown.
        if (!(FindByName("MemberViewAccessList") is CollectionView list)
            || list.SelectedItem is not AccessRequestDataViewEntity row)
        {
            return;
        }

        // As with granting, the list is reloaded only when the database reports success.
        var ok = await _db.RevokeViewFromMemberAsync(row.MemberId, row.ViewNameId, org);
        if (ok)
        {
            await LoadMemberViewAccessAsync();
        }
    }

    // ---- Groups ----

    private async Task LoadGroupsForSelectedOrgAsync(CancellationToken cancellationToken = default)
    {
        // The picker may be absent, in which case groups are still fetched but not shown anywhere.
        var groupsPicker = FindByName("GroupsPicker") as Picker;
        // With no organization selected, the picker is emptied so groups from a previously
        // selected organization do not stay visible.
        if (string.IsNullOrWhiteSpace(_selectedOrgId))
        {
            if (groupsPicker != null)
            {
                groupsPicker.ItemsSource = null;
            }
            return;
        }

        // The fetch itself is not given the token, so cancellation is only checked after it
        // returns, and a cancelled load then throws instead of overwriting the picker.
        var groups = await _db.GetGroupsForOrganizationAsync_Filtered(_selectedOrgId);
        cancellationToken.ThrowIfCancellationRequested();
        if (groupsPicker != null)
        {
            // The list is materialized with ToList so the picker holds a fixed snapshot.
            groupsPicker.ItemsSource = groups.ToList();
            // Unsubscribing before subscribing keeps exactly one handler attached; without it,
            // each reload would add another and the handler would run several times per selection.
            groupsPicker.SelectedIndexChanged -= GroupsPicker_SelectedIndexChanged;
            groupsPicker.SelectedIndexChanged += GroupsPicker_SelectedIndexChanged;
        }
    }

    private async void GroupsPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // The group is null when the selection is cleared, which sends control to the else branch.
        var g = (sender as Picker)?.SelectedItem as GroupEntity;
        if (g != null)
        {
            (FindByName("GroupNameEntry") as Entry)!.Text = g.GroupName;
            (FindByName("GroupDescriptionEntry") as Entry)!.Text = g.GroupDescription;
            (FindByName("GroupAddress1Entry") as Entry)!.Text = g.GroupAddress1;
            (FindByName("GroupAddress2Entry") as Entry)!.Text = g.GroupAddress2;
            (FindByName("GroupCityEntry") as Entry)!.Text = g.GroupCity;
            (FindByName("GroupStateEntry") as Entry)!.Text = g.GroupState;
            (FindByName("GroupZipEntry") as Entry)!.Text = g.GroupZip;
            // The entries above are dereferenced with ! and must exist on the page, while these
            // two switches are optional and skipped when absent.
            if (FindByName("DefaultMessagingGroupSwitch") is Switch defMsgSw)
            {
                defMsgSw.IsToggled = g.IsDefaultForMessaging;
            }
            if (FindByName("PrimaryAttendanceGroupSwitch") is Switch primAttSw)
            {
                primAttSw.IsToggled = g.IsPrimaryForAttendance;
            }

            // Group membership is fetched on each selection, and a member toggle is marked
            // selected exactly when its MemberId appears in that group.
            var memberIds = await _db.GetMemberIdsForGroupAsync(g.GroupId);
            foreach (var mt in _memberToggles)
            {
                mt.IsSelected = memberIds.Contains(mt.MemberId);
            }
            // The ItemsSource is set to null before the same collection is assigned again so the
            // list rebinds and shows the changed IsSelected values.
            if (FindByName("MembersToggleList") is CollectionView colMembers)
            {
                colMembers.ItemsSource = null;
                colMembers.ItemsSource = _memberToggles;
            }

            // Both branches refresh the save text and delete visibility, so clearing the selection
            // also updates the toolbar.
            UpdateSaveToolbarText();
            UpdateDeleteToolbarVisibility();
        }
        else
        {
            UpdateSaveToolbarText();
            UpdateDeleteToolbarVisibility();
        }
    }

    private async void DeleteGroup_Clicked(object sender, EventArgs e)
    {
        // A missing picker or an empty selection prompts the user rather than failing.
        if (FindByName("GroupsPicker") is not Picker gp || gp.SelectedItem is not GroupEntity sel)
        {
            await DisplayAlert("Select", "Select a group to delete.", "OK");
            return;
        }
        // The two-button alert returns true only for "Yes", so any other answer cancels the
        // delete.
        var confirm = await DisplayAlert("Confirm", "Delete selected group?", "Yes", "No");
        if (!confirm)
        {
            return;
        }
        // Deletion is by GroupId, and on a false result nothing is reloaded and no message is
        // shown.
        var ok = await _db.DeleteGroupAsync(sel.GroupId);
        if (ok)
        {
            // The reload repopulates the picker without the deleted group before the confirmation
            // message appears.
            await LoadGroupsForSelectedOrgAsync();
            await DisplayAlert("Deleted", "Group deleted.", "OK");
        }
    }

    // ---- Organization-level roles (security templates) ----

    private void BuildRolesToggleUI()
    {
        // The whole matrix lives in this host and is rebuilt from scratch on each call.
        if (FindByName("RolesToggleHost") is not VerticalStackLayout host)
        {
            return;
        }

        // Clearing first prevents duplicate cards when the matrix is rebuilt after a save or
        // delete.
        host.Children.Clear();

        // The matrix has one card per role sorted by name, and each card has one grid row per view
        // sorted by name; for example, 3 roles and 4 views give 3 cards with 12 rows in total.
        foreach (var role in _roles.OrderBy(r => r.RoleName))
        {
            var card = new Border
            {
                StrokeThickness = 1,
                Stroke = Microsoft.Maui.Graphics.Colors.Gray,
                Padding = new Thickness(8),
                Background = Microsoft.Maui.Graphics.Colors.Transparent,
            };

            var stack = new VerticalStackLayout { Spacing = 6 };
            stack.Children.Add(new Label { Text = role.RoleName, FontAttributes = FontAttributes.Bold });

            // The columns are the access switch (auto width), the view name (fills the remaining
            // space) and the level picker (auto width).
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
                RowSpacing = 4
            };

            var row = 0;
            foreach (var view in _views.OrderBy(v => v.ViewName))
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // This is a linear search of the cached mappings for each cell, and a missing
                // mapping means the role has no access to that view.
                var map = _roleViewMaps.FirstOrDefault(m => m.RoleId == role.RoleId && m.ViewNameId == view.ViewNameId);
                // A mapping counts as granted only when its level is at least Read, so a stored
                // None is shown as off.
                var mapped = map != null && map.AccessLevel >= ViewAccessLevel.Read;

                var label = new Label
                {
                    Text = GetFriendlyViewName(view.ViewName),
                    VerticalTextAlignment = TextAlignment.Center
                };
                Grid.SetRow(label, row);
                Grid.SetColumn(label, 1);

                // Index 0 means Read and index 1 means Edit. A null map makes the lifted
                // comparison false, so the picker gives index 0, and a map at Edit gives index 1.
                // The picker is hidden while the view is not granted.
                var levelPicker = new Picker
                {
                    ItemsSource = new[] { "Read only", "Can edit" },
                    SelectedIndex = map?.AccessLevel >= ViewAccessLevel.Edit ? 1 : 0,
                    IsEnabled = mapped && _canEditOrganizationAccess,
                    IsVisible = mapped,
                    WidthRequest = 145,
                    AutomationId = $"OrganizationAdmin.Role.{role.RoleId}.View.{view.ViewName}.Level"
                };
                Grid.SetRow(levelPicker, row);
                Grid.SetColumn(levelPicker, 2);

                var switchView = new Switch
                {
                    IsToggled = mapped,
                    IsEnabled = _canEditOrganizationAccess,
                    AutomationId = $"OrganizationAdmin.Role.{role.RoleId}.View.{view.ViewName}.Access"
                };
                SemanticProperties.SetDescription(switchView, $"Allow the {role.RoleName} role to access {GetFriendlyViewName(view.ViewName)}");
                Grid.SetRow(switchView, row);
                Grid.SetColumn(switchView, 0);

                // This per-row flag is captured by both handlers below, and it suppresses their
                // reaction while code reverts a control, since setting IsToggled or SelectedIndex
                // raises the event again.
                var isUpdating = false;

                switchView.Toggled += async (_, args) =>
                {
                    if (isUpdating) return;
                    // Without edit permission the switch is flipped back under the flag, so no
                    // database call or recursion happens.
                    if (!_canEditOrganizationAccess)
                    {
                        isUpdating = true;
                        switchView.IsToggled = !args.Value;
                        isUpdating = false;
                        return;
                    }
                    try
                    {
                        using (Access.BeginMutation())
                        {
                            // The level depends on the switch and the picker: turning the switch
                            // off writes None; turning it on writes Edit when the picker is at
                            // "Can edit" and Read when it is at "Read only".
                            await _db.SetRoleToViewAccessAsync(role.RoleId, view.ViewNameId,
                                args.Value ? levelPicker.SelectedIndex == 1 ? ViewAccessLevel.Edit : ViewAccessLevel.Read : ViewAccessLevel.None,
                                _selectedOrgId, _auth.GetCurrentMemberId());
                            // The picker's visibility follows the switch only after the save
                            // succeeds, so a failed save leaves it unchanged.
                            levelPicker.IsVisible = args.Value;
                            levelPicker.IsEnabled = args.Value && _canEditOrganizationAccess;
                        }
                        // Mappings and permissions are reloaded, but the cards are not rebuilt, so
                        // the map captured by these closures keeps its value from build time.
                        await LoadRoleViewMappingsAsync();
                        await RefreshPermissionsChangedAsync();
                    }
                    catch (InvalidOperationException ex)
                    {
                        // On a rejected save, the switch returns to its previous state under the
                        // flag and the error message is reported.
                        isUpdating = true;
                        switchView.IsToggled = !args.Value;
                        isUpdating = false;
                        OperationStatus.Fail(ex.Message);
                    }
                };

                levelPicker.SelectedIndexChanged += async (_, __) =>
                {
                    // Picker changes are ignored during a revert, while the switch is off (the
                    // switch handles removal), and when nothing is selected (index -1).
                    if (isUpdating || !switchView.IsToggled || levelPicker.SelectedIndex < 0) return;
                    if (!_canEditOrganizationAccess)
                    {
                        isUpdating = true;
                        // Without permission, the picker returns to the level captured when the
                        // matrix was built.
                        levelPicker.SelectedIndex = map?.AccessLevel >= ViewAccessLevel.Edit ? 1 : 0;
                        isUpdating = false;
                        return;
                    }
                    try
                    {
                        using (Access.BeginMutation())
                        {
                            // This path only ever writes Read or Edit; removing access happens
                            // solely through the switch.
                            await _db.SetRoleToViewAccessAsync(role.RoleId, view.ViewNameId,
                                levelPicker.SelectedIndex == 1 ? ViewAccessLevel.Edit : ViewAccessLevel.Read, _selectedOrgId, _auth.GetCurrentMemberId());
                        }
                        await LoadRoleViewMappingsAsync();
                        await RefreshPermissionsChangedAsync();
                    }
                    catch (InvalidOperationException ex)
                    {
                        isUpdating = true;
                        // A rejected change restores the build-time level under the flag before
                        // the message is shown.
                        levelPicker.SelectedIndex = map?.AccessLevel >= ViewAccessLevel.Edit ? 1 : 0;
                        isUpdating = false;
                        OperationStatus.Fail(ex.Message);
                    }
                };

                grid.Children.Add(label);
                grid.Children.Add(switchView);
                grid.Children.Add(levelPicker);
                row++;
            }
            stack.Children.Add(grid);
            card.Content = stack;
            host.Children.Add(card);
        }
    }

    private void BuildMemberRolesToggleUI()
    {
        // This builds a second matrix: one card per organization member, with a switch for each
        // role.
        if (FindByName("MemberRolesToggleHost") is not VerticalStackLayout host)
        {
            return;
        }

        host.Children.Clear();

        // With no members or no roles the host is left empty after clearing.
        if (_orgMembers.Count == 0 || _roles.Count == 0)
        {
            return;
        }

        // Members are sorted by last name and then first name, and roles inside each card are
        // sorted by name.
        foreach (var m in _orgMembers.OrderBy(x => x.LastName).ThenBy(x => x.FirstName))
        {
            var card = new Border
            {
                StrokeThickness = 1,
                Stroke = Microsoft.Maui.Graphics.Colors.Gray,
                Padding = new Thickness(8)
            };

            var stack = new VerticalStackLayout { Spacing = 6 };
            stack.Children.Add(new Label { Text = $"{m.FirstName} {m.LastName}", FontAttributes = FontAttributes.Bold });

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
                RowSpacing = 4
            };

            var row = 0;
            foreach (var role in _roles.OrderBy(r => r.RoleName))
            {
                // A switch starts on when any cached link pairs this member with this role.
                var isOn = _orgRoleLinks.Any(x => x.MemberId == m.MemberId && x.RoleId == role.RoleId);
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var label = new Label { Text = role.RoleName };
                Grid.SetRow(label, row);
                Grid.SetColumn(label, 0);

                var sw = new Switch { IsToggled = isOn, IsEnabled = _canEditOrganizationAccess };
                SemanticProperties.SetDescription(sw, $"{role.RoleName} role for {m.FirstName} {m.LastName}");
                Grid.SetRow(sw, row);
                Grid.SetColumn(sw, 1);

                sw.Toggled += async (_, args) =>
                {
                    // The organization is read when the switch is toggled, not when the matrix is
                    // built, so the current selection is used.
                    var org = _selectedOrgId;
                    if (string.IsNullOrWhiteSpace(org))
                    {
                        return;
                    }
                    // Permission is checked at toggle time, and a denial returns without a
                    // database call.
                    if (!RequireOrganizationEdit("change a member's role"))
                    {
                        return;
                    }
                    try
                    {
                        using (Access.BeginMutation())
                        {
                            // Turning the switch on adds or updates the member's role, and turning
                            // it off removes it while recording the current member as the actor.
                            if (args.Value)
                                await _db.AddOrUpdateOrganizationRoleAsync(org, m.MemberId, role.RoleId);
                            else
                                await _db.RemoveOrganizationRoleAsync(org, m.MemberId, role.RoleId, _auth.GetCurrentMemberId());
                            // The links are reloaded inside the mutation scope after a successful
                            // change.
                            await LoadOrganizationMemberRolesAsync();
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        // After a failure, the links are reloaded and the whole matrix is rebuilt
                        // so every switch matches the stored state again.
                        OperationStatus.Fail(ex.Message);
                        await LoadOrganizationMemberRolesAsync();
                        BuildMemberRolesToggleUI();
                    }
                };

                grid.Children.Add(label);
                grid.Children.Add(sw);
                row++;
            }

            stack.Children.Add(grid);
            card.Content = stack;
            host.Children.Add(card);
        }
    }

    private void RolesPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // A selected role fills the entries, with a null description shown as empty, and no
        // selection clears both entries.
        if ((sender as Picker)?.SelectedItem is RoleEntity r)
        {
            (FindByName("RoleNameEntry") as Entry)!.Text = r.RoleName;
            (FindByName("RoleDescriptionEntry") as Entry)!.Text = r.RoleDescription ?? string.Empty;
        }
        else
        {
            (FindByName("RoleNameEntry") as Entry)!.Text = string.Empty;
            (FindByName("RoleDescriptionEntry") as Entry)!.Text = string.Empty;
        }
    }

    private async void SaveRoleBtn_Clicked(object sender, EventArgs e)
    {
        if (!RequireOrganizationEdit("save a role"))
        {
            return;
        }

        // A role is always saved under the selected organization, so one must be chosen first.
        if (string.IsNullOrWhiteSpace(_selectedOrgId))
        {
            OperationStatus.ShowWarning("Select an organization first.");
            return;
        }

        // Both values are trimmed, and a missing entry or null text becomes an empty string.
        var name = (FindByName("RoleNameEntry") as Entry)?.Text?.Trim() ?? string.Empty;
        var desc = (FindByName("RoleDescriptionEntry") as Entry)?.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlert("Role", "Enter a role name.", "OK");
            return;
        }

        // A selected role means an update; otherwise a new role is added.
        if (FindByName("RolesPicker") is Picker rp && rp.SelectedItem is RoleEntity sel)
        {
            // The ordinal comparison rejects a role owned by another organization before any
            // database call.
            if (!string.Equals(sel.OrganizationId, _selectedOrgId, StringComparison.Ordinal))
            {
                OperationStatus.Fail("That role belongs to another organization and cannot be edited here.");
                return;
            }

            // A false result is reported as the cross-organization case and stops before the
            // reloads.
            var ok = await _db.UpdateRoleAsync(sel.RoleId, name, desc, _selectedOrgId);
            if (!ok)
            {
                OperationStatus.Fail("This role belongs to another organization and cannot be changed here.");
                return;
            }
        }
        else
        {
            // After adding, roles are reloaded so the new role exists in the picker, which then
            // selects it by the returned id or, failing that, by a case-insensitive name match.
            var newId = await _db.AddRoleAsync(name, desc, _selectedOrgId);
            await LoadRolesAsync();
            if (FindByName("RolesPicker") is Picker rp2 && rp2.ItemsSource is IEnumerable<RoleEntity> list)
            {
                rp2.SelectedItem = list.FirstOrDefault(x => x.RoleId == newId)
                    ?? list.FirstOrDefault(x => string.Equals(x.RoleName, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Both branches end by reloading roles and mappings and rebuilding the matrix, so a new or
        // renamed role appears with its card.
        await LoadRolesAsync();
        await LoadRoleViewMappingsAsync();
        BuildRolesToggleUI();
    }

    private async void DeleteRoleBtn_Clicked(object sender, EventArgs e)
    {
        if (!RequireOrganizationEdit("delete a role"))
        {
            return;
        }

        if (FindByName("RolesPicker") is not Picker rp || rp.SelectedItem is not RoleEntity r)
        {
            await DisplayAlert("Select", "Select a role to delete.", "OK");
            return;
        }

        // Roles owned by another organization are refused before the confirmation prompt.
        if (!string.Equals(r.OrganizationId, _selectedOrgId, StringComparison.Ordinal))
        {
            OperationStatus.ShowWarning("This role belongs to another organization. It cannot be deleted here.");
            return;
        }
        var confirm = await DisplayAlert("Confirm", $"Delete role '{r.RoleName}'?", "Yes", "No");
        if (!confirm)
        {
            return;
        }
        // Any InvalidOperationException returns early, so success is only read after the delete
        // has completed.
        bool success;
        try
        {
            using (Access.BeginMutation())
            {
                success = await _db.DeleteRoleAsync(r.RoleId, _selectedOrgId, _auth.GetCurrentMemberId());
            }
        }
        catch (InvalidOperationException ex)
        {
            OperationStatus.Fail(ex.Message);
            return;
        }
        // On success the caches and matrix are refreshed, and the form and picker selection are
        // cleared so the deleted role is not edited by accident.
        if (success)
        {
            await LoadRolesAsync();
            await LoadRoleViewMappingsAsync();
            BuildRolesToggleUI();
            (FindByName("RoleNameEntry") as Entry)!.Text = string.Empty;
            (FindByName("RoleDescriptionEntry") as Entry)!.Text = string.Empty;
            (FindByName("RolesPicker") as Picker)!.SelectedItem = null;
        }
    }

    private async void AddNewOrganizationUserBtn_Clicked(object? sender, EventArgs e)
    {
        if (!RequireOrganizationEdit("add an organization user"))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedOrgId))
        {
            await DisplayAlert("Select org", "Select an organization first.", "OK");
            return;
        }

        // Creating a new user needs at least Edit on MemberView for this organization, so a lower
        // level stops here with guidance.
        var peopleLevel = await _auth.GetViewAccessLevelForCurrentUserAsync("MemberView", _selectedOrgId);
        if (peopleLevel < ViewAccessLevel.Edit)
        {
            OperationStatus.ShowWarning(
                "Your administrator role can invite an existing user, but it does not yet include edit access to People. Add People edit access under 1. Define roles before creating a brand-new user.");
            return;
        }

        // Switch to Members page and prepare a clean form and Add mode
        try
        {
            // The "///" route navigates to MemberView as an absolute route, and the new page is
            // prepared only if the resulting page is a MemberView.
            await Shell.Current.GoToAsync("///MemberView");
            if (Shell.Current.CurrentPage is MemberView mv)
            {
                mv.PrepareNewEntry();
            }
        }
        catch (Exception ex)
        {
            // Any failure while navigating or preparing the page is reported together with manual
            // steps instead of being thrown out of the async void handler.
            OperationStatus.Fail(ReportError(
                ex,
                "opening a new user entry",
                "People could not be opened. Select People from the main menu and use Clear Entry."));
        }
    }
}
