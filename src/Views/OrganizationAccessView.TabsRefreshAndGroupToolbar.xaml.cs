/*
 * Runs the organization administration page's tab switching, per-tab data loading, page lifecycle
 * and group toolbar actions. ShowTab records the chosen tab in _activeTabName and updates
 * visibility, headings and button styling. RefreshActiveTabAsync then reads that field and loads
 * only that tab's data. Each refresh replaces the shared _loadCancellation source and bumps
 * _loadGeneration, so an older load is cancelled and cannot overwrite the toolbar or status of a
 * newer one. OnAppearing and HandleOrganizationChanged reset per-organization caches before
 * refreshing. Group save and delete first check edit rights, then act on the GroupsPicker
 * selection.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui;
using CharitySync.Controls;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;

namespace CharitySync.Views;

public partial class OrganizationAccessView
{
    /// <summary>
    /// Copies the picked reference record into its editor controls so it can be edited. Each
    /// control is looked up by name and skipped if it is absent or of another type, so a missing
    /// control simply leaves that field untouched.
    /// </summary>
    private void ReferencePicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Clearing the selection returns early without emptying the entries, so the last record's
        // text stays in them.
        if (sender is not Picker picker || picker.SelectedItem is null)
        {
            return;
        }

        switch (picker.SelectedItem)
        {
            case FundEntity fund:
                if (FindByName("NewFundEntry") is Entry fundEntry)
                {
                    fundEntry.Text = fund.Name;
                }
                // The default income type is matched by id against the already loaded
                // _incomeTypes; when none matches, FirstOrDefault gives null and the picker shows
                // no selection.
                FundDefaultIncomeTypePicker.SelectedIncomeType =
                    _incomeTypes.FirstOrDefault(type => type.IncomeTypeId == fund.DefaultIncomeTypeId);
                break;
            // With a when guard, a missing entry makes the pattern fail and matching continues to
            // later cases; only DonorTypeEntity has a later case, so for the other guarded types
            // nothing is set.
            case IncomeTypeEntity incomeType when FindByName("NewIncomeTypeEntry") is Entry incomeTypeEntry:
                incomeTypeEntry.Text = incomeType.Name;
                break;
            case PaymentMethodEntity paymentMethod when FindByName("NewPaymentMethodEntry") is Entry paymentMethodEntry:
                paymentMethodEntry.Text = paymentMethod.Name;
                break;
            case DonorTypeEntity donorType when FindByName("NewDonorTypeEntry") is Entry donorTypeEntry:
                donorTypeEntry.Text = donorType.Name;
                if (FindByName("DonorTypeSelectMembersSwitch") is Switch selectMembersSwitch)
                {
                    // The stored flag is authoritative; the name-based guess applies only when no flag is stored.
                    selectMembersSwitch.IsToggled =
                        donorType.SelectMembers ??
                        (string.Equals(donorType.Name?.Trim(), "Individual", StringComparison.OrdinalIgnoreCase));
                }
                break;
            // Reached only when NewDonorTypeEntry is absent, so the members switch is still set.
            // For example, SelectMembers null and Name " individual " trims and matches
            // case-insensitively, so the switch turns on.
            case DonorTypeEntity donorType:
                if (FindByName("DonorTypeSelectMembersSwitch") is Switch donorTypeSwitch)
                {
                    donorTypeSwitch.IsToggled =
                        donorType.SelectMembers ??
                        (string.Equals(donorType.Name?.Trim(), "Individual", StringComparison.OrdinalIgnoreCase));
                }
                break;
            case BudgetCategoryEntity budgetCategory
                when FindByName("NewBudgetCategoryEntry") is Entry budgetCategoryEntry:
                budgetCategoryEntry.Text = budgetCategory.Name;
                break;
            case MaintenanceTypeEntity maintenanceType
                when FindByName("NewMaintenanceTypeEntry") is Entry maintenanceTypeEntry:
                maintenanceTypeEntry.Text = maintenanceType.Name;
                break;
            case MaintenanceAreaEntity maintenanceArea
                when FindByName("NewMaintenanceAreaEntry") is Entry maintenanceAreaEntry:
                maintenanceAreaEntry.Text = maintenanceArea.Name;
                break;
            case HouseholdEntity household
                when FindByName("HouseholdNameEntry") is Entry householdEntry:
                householdEntry.Text = household.Name;
                break;
            // The phone type name and the landline flag are set independently, so either control
            // may be missing.
            case TypeOfPhoneLineEntity phoneType:
                if (FindByName("NewPhoneTypeEntry") is Entry phoneTypeEntry)
                {
                    phoneTypeEntry.Text = phoneType.TypeOfPhone;
                }
                if (FindByName("NewPhoneTypeIsLandline") is Switch landlineSwitch)
                {
                    landlineSwitch.IsToggled = phoneType.IsLandLine;
                }
                break;
            case PhoneCarrierEntity carrier:
                if (FindByName("NewPhoneCarrierNameEntry") is Entry carrierNameEntry)
                {
                    carrierNameEntry.Text = carrier.CellCarrier;
                }
                if (FindByName("NewPhoneCarrierDomainEntry") is Entry carrierDomainEntry)
                {
                    carrierDomainEntry.Text = carrier.Domain;
                }
                if (FindByName("NewPhoneCarrierTextTypeEntry") is Entry carrierTextTypeEntry)
                {
                    // Numeric carrier fields are shown with default ToString formatting.
                    carrierTextTypeEntry.Text = carrier.TextTypeId.ToString();
                }
                if (FindByName("NewPhoneCarrierPopularityEntry") is Entry carrierPopularityEntry)
                {
                    carrierPopularityEntry.Text = carrier.PopularityRating.ToString();
                }
                break;
        }
    }

    /// <summary>
    /// Returns null when the name is not found or is not a View; callers use ?. so an absent tab
    /// root is skipped.
    /// </summary>
    private View? GetTab(string name) => FindByName(name) as View;

    /// <summary>
    /// ShowTab must run first because RefreshActiveTabAsync loads whichever tab _activeTabName
    /// holds.
    /// </summary>
    private async System.Threading.Tasks.Task SelectTabAsync(string tabName)
    {
        ShowTab(tabName);
        await RefreshActiveTabAsync();
    }

    private void ShowTab(string tabName)
    {
        // With licensed access on, the reference data tab opens only if at least one reference
        // table grants Read or higher; otherwise the warning shows and the request is redirected
        // to the overview. No other tab is gated here.
        if (_auth.LicensedAccessEnabled &&
            tabName == "TabReferenceDataRoot" &&
            !ReferenceTableNames.Any(table => ReferenceLevel(table) >= ViewAccessLevel.Read))
        {
            OperationStatus.ShowWarning("Reference settings need scoped module permissions before they can be opened. Saved records remain on this device.");
            tabName = "TabOverviewRoot";
        }
        // RefreshActiveTabAsync and UpdateDeleteToolbarVisibility both read this field.
        _activeTabName = tabName;

        // Every root is shown or hidden on each call. A known name leaves exactly one root
        // visible; an unknown name hides them all.
        GetTab("TabOverviewRoot")?.IsVisible = tabName == "TabOverviewRoot";
        GetTab("TabGroupsRoot")?.IsVisible = tabName == "TabGroupsRoot";
        GetTab("TabRolesRoot")?.IsVisible = tabName == "TabRolesRoot";
        GetTab("TabOrgMembersRoot")?.IsVisible = tabName == "TabOrgMembersRoot";
        GetTab("TabMemberRolesRoot")?.IsVisible = tabName == "TabMemberRolesRoot";
        GetTab("TabMemberAccessRoot")?.IsVisible = tabName == "TabMemberAccessRoot";
        GetTab("TabTempPasswordRoot")?.IsVisible = tabName == "TabTempPasswordRoot";
        GetTab("TabReferenceDataRoot")?.IsVisible = tabName == "TabReferenceDataRoot";
        GetTab("TabSyncSettingsRoot")?.IsVisible = tabName == "TabSyncSettingsRoot";
        GetTab("TabLifecycleRoot")?.IsVisible = tabName == "TabLifecycleRoot";

        // Opening either of these tabs forces the advanced navigation open, but other tabs never
        // close it.
        if (tabName == "TabMemberAccessRoot" ||
            tabName == "TabLifecycleRoot")
        {
            SetAdvancedNavigationVisible(true);
        }

        // An unrecognized tab name falls to the generic title with an empty description.
        var sectionInformation = tabName switch
        {
            "TabOverviewRoot" => (Title: "Admin overview", Description: "Follow the guided setup, check configuration progress, and preview a member's effective access."),
            "TabOrgMembersRoot" => (Title: "Organization members", Description: "Link existing people to this organization and review their other organization memberships."),
            "TabGroupsRoot" => (Title: "Groups", Description: "Create communication and activity groups, then choose their members."),
            "TabRolesRoot" => (Title: "Roles and permissions", Description: "Define reusable roles and choose which application pages each role can access."),
            "TabMemberRolesRoot" => (Title: "Member role assignments", Description: "Assign organization roles to individual members."),
            "TabMemberAccessRoot" => (Title: "Access overrides", Description: "Grant or revoke exceptional page access for one member without changing a role."),
            "TabTempPasswordRoot" => (Title: "Login and identity support", Description: "Repair member sign-in, review user activity, send password resets, and merge duplicates."),
            "TabReferenceDataRoot" => (Title: "Reference data", Description: "Manage the organization-specific choices and defaults used throughout financial and people workflows."),
            "TabSyncSettingsRoot" => (Title: "Sync settings", Description: "Control the fallback safety check used if lightweight change signals are interrupted."),
            "TabLifecycleRoot" => (Title: "Continuity and closure readiness", Description: "Review administrator succession, local sync blockers, retention needs, and verified backup readiness."),
            _ => (Title: "Organization administration", Description: string.Empty)
        };
        ActiveAdminSectionTitle.Text = sectionInformation.Title;
        ActiveAdminSectionDescription.Text = sectionInformation.Description;

        // The selected tab's button is bold, fully opaque and has a 2-unit border; every other
        // button is plain at 0.72 opacity with no border.
        foreach (var (buttonName, buttonTab) in new[]
        {
            ("TabOverviewBtn", "TabOverviewRoot"),
            ("TabOrgMembersBtn", "TabOrgMembersRoot"),
            ("TabGroupsBtn", "TabGroupsRoot"),
            ("TabRolesBtn", "TabRolesRoot"),
            ("TabMemberRolesBtn", "TabMemberRolesRoot"),
            ("TabMemberAccessBtn", "TabMemberAccessRoot"),
            ("TabTempPasswordBtn", "TabTempPasswordRoot"),
            ("TabReferenceDataBtn", "TabReferenceDataRoot"),
            ("TabSyncSettingsBtn", "TabSyncSettingsRoot"),
            ("TabLifecycleBtn", "TabLifecycleRoot")
        })
        {
            if (FindByName(buttonName) is Button navButton)
            {
                var selected = buttonTab == tabName;
                navButton.FontAttributes = selected ? FontAttributes.Bold : FontAttributes.None;
                navButton.Opacity = selected ? 1 : 0.72;
                navButton.BorderWidth = selected ? 2 : 0;
            }
        }

        // The group toolbar and reference data availability are recomputed after every switch,
        // since both depend on the active tab.
        UpdateGroupToolbar();
        ApplyReferenceDataAvailability();
    }

    private void ToggleAdvancedAdmin_Clicked(object? sender, EventArgs e)
    {
        // A missing AdvancedNavigationRoot passes true; otherwise the inverse of its current
        // visibility is passed.
        SetAdvancedNavigationVisible(FindByName("AdvancedNavigationRoot") is not View advancedNavigation || advancedNavigation.IsVisible != true);
    }

    /// <summary>
    /// Keeps the button caption and its screen reader description in step with the panel's
    /// visibility.
    /// </summary>
    private void SetAdvancedNavigationVisible(bool isVisible)
    {
        if (FindByName("AdvancedNavigationRoot") is View advancedNavigation)
        {
            advancedNavigation.IsVisible = isVisible;
        }

        if (FindByName("ToggleAdvancedAdminBtn") is Button toggleButton)
        {
            toggleButton.Text = isVisible ? "Hide advanced" : "Advanced";
            SemanticProperties.SetDescription(
                toggleButton,
                isVisible ? "Hide advanced organization administration options" : "Show advanced organization administration options");
        }
    }

    /// <summary>
    /// If no member is signed in, the page sends the user to login and loads nothing. Otherwise it
    /// settles admin visibility and the organization before refreshing. A failed navigation is
    /// reported rather than thrown out of this async void handler.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        var currentUserId = _auth.GetCurrentMemberId();
        if (string.IsNullOrWhiteSpace(currentUserId))
        {
            try
            {
                await Shell.Current.GoToAsync("///LoginView");
            }
            catch (Exception exception)
            {
                OperationStatus.Fail(ReportError(exception, "returning to login", "The login page could not be opened."));
            }
            return;
        }

        _memberId = currentUserId;
        try
        {
            // A failed check is treated as not being an administrator, so admin-only controls stay
            // hidden.
            _isApplicationAdmin = await _db.IsApplicationAdminAsync(currentUserId);
        }
        catch (Exception exception)
        {
            _isApplicationAdmin = false;
            OperationStatus.Fail(ReportError(exception, "checking administrator access", "Administrator access could not be checked."));
        }
        if (FindByName("MemberMergeAdminRoot") is View memberMergeAdminRoot)
        {
            memberMergeAdminRoot.IsVisible = _isApplicationAdmin;
        }

        if (FindByName("FirebaseIdentityAdminRoot") is View firebaseIdentityAdminRoot)
        {
            // Access.CanEdit still holds its previous value here; RefreshActiveTabAsync refreshes
            // access later in this method.
            firebaseIdentityAdminRoot.IsVisible = _isApplicationAdmin || Access.CanEdit;
        }

        if (FindByName("DisableOrphanIdentityBtn") is Button disableOrphanIdentityButton)
        {
            disableOrphanIdentityButton.IsVisible = _isApplicationAdmin;
        }

        // State is changed only when the shell has a selected organization. Caches are cleared
        // only when its id differs by ordinal comparison, so returning to the page for the same
        // organization keeps loaded data. The first appearance always differs from a null id.
        if (Shell.Current as AppShell is { SelectedOrganization: { } organization })
        {
            if (!string.Equals(_selectedOrgId, organization.OrganizationId, StringComparison.Ordinal))
            {
                ClearReferenceDataState();
                ClearUserUsageUi();
                _orgMembers.Clear();
                UpdateTempPasswordMembersUI();
                _lifecycleAssessment = null;
                _remoteLifecycleState = null;
                _preparedLifecycleBackupSha256 = null;
                _preparedLifecycleAssessmentSha256 = null;
            }
            _selectedOrgId = organization.OrganizationId;
        }

        await RefreshActiveTabAsync();
    }

    protected override void OnDisappearing()
    {
        // A page pushed over this one (such as the confirmation an identity action awaits) leaves
        // it the shell's current page, so the audit and its selected row stay; leaving clears them.
        if (!ReferenceEquals(Shell.Current?.CurrentPage, this))
            ClearUserUsageUi();
        // Taking the source out of the field and cancelling it stops any load still running; that
        // load's finally then finds the field already empty and leaves it alone.
        var superseded = Interlocked.Exchange(ref _loadCancellation, null);
        superseded?.Cancel();
        base.OnDisappearing();
    }

    /// <summary>
    /// Unlike OnAppearing, this clears every cache unconditionally and also empties the temporary
    /// password picker. The refresh is not awaited, because RefreshActiveTabAsync catches and
    /// reports its own errors.
    /// </summary>
    private void HandleOrganizationChanged(string organizationId)
    {
        _selectedOrgId = organizationId;
        ClearReferenceDataState();
        ApplyReferenceDataAvailability();
        _orgMembers.Clear();
        if (FindByName("TempPasswordMemberPicker") is Picker temporaryPasswordPicker)
        {
            temporaryPasswordPicker.SelectedItem = null;
            temporaryPasswordPicker.ItemsSource = null;
        }

        _lifecycleAssessment = null;
        _remoteLifecycleState = null;
        _preparedLifecycleBackupSha256 = null;
        _preparedLifecycleAssessmentSha256 = null;
        ClearUserUsageUi();
        _ = RefreshActiveTabAsync();
    }

    private async System.Threading.Tasks.Task RefreshAllAsync()
    {
        await RefreshActiveTabAsync();
    }

    public System.Threading.Tasks.Task RefreshFromRemoteAsync()
    {
        return RefreshActiveTabAsync();
    }

    /// <summary>
    /// Loads only the active tab's data. Each call cancels the previous load and takes a new
    /// generation number. For example, load A gets generation 5; load B then cancels A and takes 6.
    /// If A's loader ignores the token and finishes, 5 no longer equals 6, so A returns without
    /// touching the toolbar or status.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshActiveTabAsync(CancellationToken cancellationToken = default)
    {
        // Linking to the caller's token lets either the caller or a newer refresh cancel this
        // load.
        var next = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Interlocked.Exchange(ref _loadCancellation, next)?.Cancel();
        var generation = Interlocked.Increment(ref _loadGeneration);
        // The tab name is captured once, so switching tabs mid-load does not change which section
        // this load reports on.
        var tabName = _activeTabName;
        var loading = "Loading " + GetAdminSectionName(tabName) + "...";
        OperationStatus.Begin(loading);
        try
        {
            // Returning here still passes through finally, which releases this call's cancellation
            // source.
            if (string.IsNullOrWhiteSpace(_selectedOrgId))
            {
                OperationStatus.ShowWarning("Select an organization to manage its settings.");
                return;
            }

            // Permissions are refreshed on every load before edit controls are enabled or
            // disabled, so they match the current organization.
            await Access.RefreshAsync(_selectedOrgId);
            ApplyEditAccessUi();
            var token = next.Token;
            switch (tabName)
            {
                case "TabOverviewRoot":
                    await LoadAdminOverviewAsync(token);
                    break;
                case "TabOrgMembersRoot":
                    await LoadMembersForOrgAsync(token);
                    await LoadAllMembersAsync(token);
                    await LoadRolesAsync(token);
                    await LoadSentOrganizationInvitationsAsync(token);
                    // Checked before rebuilding controls from loaded lists, so a cancelled load
                    // does not rebuild the UI with partial data.
                    token.ThrowIfCancellationRequested();
                    UpdateOrganizationMemberLinksUI();
                    break;
                case "TabGroupsRoot":
                    await LoadMembersForOrgAsync(token);
                    await LoadGroupsForSelectedOrgAsync(token);
                    break;
                case "TabRolesRoot":
                    await LoadRolesAsync(token);
                    await LoadViewsAsync(token);
                    await LoadRoleViewMappingsAsync(token);
                    token.ThrowIfCancellationRequested();
                    BuildRolesToggleUI();
                    break;
                case "TabMemberRolesRoot":
                    await LoadMembersForOrgAsync(token);
                    await LoadRolesAsync(token);
                    await LoadOrganizationMemberRolesAsync(token);
                    token.ThrowIfCancellationRequested();
                    BuildMemberRolesToggleUI();
                    break;
                case "TabMemberAccessRoot":
                    await LoadViewsAsync(token);
                    await LoadMemberViewAccessAsync(token);
                    break;
                case "TabTempPasswordRoot":
                    await LoadMembersForOrgAsync(token);
                    await UpdateMemberMergeChoicesAsync(token);
                    break;
                case "TabReferenceDataRoot":
                    await LoadReferenceDataAsync(token);
                    break;
                case "TabSyncSettingsRoot":
                    await LoadSyncSettingsAsync(token);
                    break;
                case "TabLifecycleRoot":
                    await LoadOrganizationLifecycleAsync(token);
                    break;
            }

            token.ThrowIfCancellationRequested();
            // A newer refresh has started, so that refresh owns the toolbar and status; this one
            // leaves them alone.
            if (generation != Volatile.Read(ref _loadGeneration))
            {
                return;
            }

            UpdateDeleteToolbarVisibility();
            UpdateSaveToolbarText();
            // An empty section reports the empty state and skips the completion message.
            if (IsAdminSectionEmpty(tabName))
            {
                OperationStatus.ShowEmpty("No " + GetAdminSectionName(tabName).ToLowerInvariant() + " records are configured for this organization.");
                return;
            }

            // A status set while this load ran, such as the result of the page's own action, stays.
            if (OperationStatus.Message == loading)
                OperationStatus.Complete("");
        }
        catch (OperationCanceledException) when (next.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Failures are reported only by the newest load, so a superseded load cannot show an
            // error over current data.
            if (generation == Volatile.Read(ref _loadGeneration))
            {
                OperationStatus.Fail(ReportError(exception, "loading " + GetAdminSectionName(tabName), GetAdminSectionName(tabName) + " could not be loaded."));
            }
        }
        finally
        {
            // The field is cleared only if it still holds this call's source, so a newer load's
            // source is not dropped before disposal.
            Interlocked.CompareExchange(ref _loadCancellation, null, next);
            next.Dispose();
        }
    }

    /// <summary>
    /// Decides whether the loaded section has nothing to show. The overview and sync settings are
    /// never empty. Reference data counts as empty only when funds, income types, payment methods
    /// and donor types are all empty. A missing groups picker counts as empty.
    /// </summary>
    private bool IsAdminSectionEmpty(string tabName)
    {
        return tabName switch
        {
            "TabOverviewRoot" => false,
            "TabOrgMembersRoot" => _orgMembers.Count == 0,
            "TabGroupsRoot" => FindByName("GroupsPicker") is not Picker picker || picker.ItemsSource?.Cast<object>().Any() != true,
            "TabRolesRoot" => _roles.Count == 0,
            "TabMemberRolesRoot" => _orgMembers.Count == 0 || _roles.Count == 0,
            "TabMemberAccessRoot" => _memberViewAccess.Count == 0,
            "TabTempPasswordRoot" => _orgMembers.Count == 0,
            "TabReferenceDataRoot" => _funds.Count == 0 && _incomeTypes.Count == 0 && _paymentMethods.Count == 0 && _donorTypes.Count == 0,
            "TabSyncSettingsRoot" => false,
            "TabLifecycleRoot" => _lifecycleAssessment is null,
            _ => false
        };
    }

    private static string GetAdminSectionName(string tabName) => tabName switch
    {
        "TabOverviewRoot" => "admin overview",
        "TabOrgMembersRoot" => "organization members",
        "TabGroupsRoot" => "groups",
        "TabRolesRoot" => "roles and permissions",
        "TabMemberRolesRoot" => "member role assignments",
        "TabMemberAccessRoot" => "access overrides",
        "TabTempPasswordRoot" => "login and identity support",
        "TabReferenceDataRoot" => "reference data",
        "TabSyncSettingsRoot" => "sync settings",
        "TabLifecycleRoot" => "continuity and closure readiness",
        _ => "organization administration"
    };

    /// <summary>
    /// When there is no reporter or it returns null, the fallback joins the message and exception
    /// text, as in "Groups could not be loaded." followed by the exception's message.
    /// </summary>
    private string ReportError(Exception exception, string operation, string userMessage)
    {
        return _errorReporter?.Report(exception, operation, userMessage) ?? $"{userMessage} {exception.Message}";
    }

    /// <summary>
    /// Shows "Update" only when a group with a non-blank GroupId is selected, otherwise "Add".
    /// Unlike the delete item, this does not depend on the tab or on edit access.
    /// </summary>
    private void UpdateSaveToolbarText()
    {
        var picker = FindByName("GroupsPicker") as Microsoft.Maui.Controls.Picker;
        var hasSelection = picker?.SelectedItem is CharitySync.Data.Entities.GroupEntity g && !string.IsNullOrWhiteSpace(g.GroupId);
        _saveToolbarItem.Text = hasSelection ? "Update" : "Add";
    }

    /// <summary>
    /// The delete item stays in the toolbar only on the groups tab, with edit access and a selected
    /// group that has a non-blank id. The Contains checks keep it from being added twice or removed
    /// when absent.
    /// </summary>
    private void UpdateDeleteToolbarVisibility()
    {
        if (_activeTabName != "TabGroupsRoot")
        {
            if (ToolbarItems.Contains(_deleteToolbarItem))
            {
                ToolbarItems.Remove(_deleteToolbarItem);
            }
            return;
        }

        var picker = FindByName("GroupsPicker") as Microsoft.Maui.Controls.Picker;
        var hasSelection = Access.CanEdit && picker?.SelectedItem is CharitySync.Data.Entities.GroupEntity g && !string.IsNullOrWhiteSpace(g.GroupId);
        if (hasSelection)
        {
            if (!ToolbarItems.Contains(_deleteToolbarItem))
                ToolbarItems.Add(_deleteToolbarItem);
        }
        else
        {
            if (ToolbarItems.Contains(_deleteToolbarItem))
                ToolbarItems.Remove(_deleteToolbarItem);
        }
    }

    #region Group CRUD

    /// <summary>
    /// Edit rights are checked before the organization, so a user without them gets only that
    /// refusal. Any selected GroupEntity is saved as a change; with no selection a new group is
    /// created.
    /// </summary>
    private async System.Threading.Tasks.Task SaveOrUpdateGroupAsync()
    {
        if (!RequireOrganizationEdit("save a group"))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedOrgId)) { await DisplayAlert("Select org", "Select an organization first.", "OK"); return; }
        var picker = FindByName("GroupsPicker") as Microsoft.Maui.Controls.Picker;
        var selectedGroup = picker?.SelectedItem as CharitySync.Data.Entities.GroupEntity;
        if (selectedGroup != null)
        {
            await SaveGroupChangesAsync(selectedGroup);
            return;
        }

        await SaveNewGroupAsync();
    }

    /// <summary>
    /// Requires edit rights, a selected group and confirmation before deleting.
    /// </summary>
    private async System.Threading.Tasks.Task DeleteSelectedGroupAsync()
    {
        if (!RequireOrganizationEdit("delete a group"))
        {
            return;
        }

        var picker = FindByName("GroupsPicker") as Microsoft.Maui.Controls.Picker;
        var selectedItem = picker?.SelectedItem;
        if (selectedItem is not CharitySync.Data.Entities.GroupEntity g) { await DisplayAlert("Select", "Select a group to delete.", "OK"); return; }
        var confirm = await DisplayAlert("Confirm", "Delete selected group?", "Yes", "No");
        if (!confirm) return;
        // The mutation scope covers the delete and the reload that follows. A false result from
        // DeleteGroupAsync skips the reload and the message.
        using (Access.BeginMutation())
        {
            if (await _db.DeleteGroupAsync(g.GroupId))
            {
                await LoadGroupsForSelectedOrgAsync();
                ClearGroupEntry();
                await DisplayAlert("Deleted", "Group deleted.", "OK");
            }
        }
    }
    #endregion
}
