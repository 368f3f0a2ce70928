/*
 * Hooks the page's named controls to their handlers. Each control is looked up with FindByName and
 * subscribed only when the lookup returns the expected control type, so a name absent from the
 * markup, or bound to another kind of control, is skipped without an error. Tab buttons and
 * overview shortcuts all call SelectTabAsync with the name of a tab root. Paired actions such as
 * approve/reject and archive/restore share one async method that takes a boolean. Handlers are
 * added with +=, so running WireEvents a second time on the same page would make every handler
 * fire twice per event.
 */
using CharitySync.Services;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    /// <summary>
    /// Attaches every event handler for the page in one pass. Because of the type-pattern guards, a
    /// renamed or deleted element in the markup makes its handler quietly disappear instead of
    /// failing at startup.
    /// </summary>
    private void WireEvents()
    {
        // Each tab button passes the name of the root element to show. These strings must match
        // the names used in the markup exactly, and a mismatch is not caught at compile time.
        if (FindByName("TabOverviewBtn") is Button overviewBtn) overviewBtn.Clicked += async (_, __) => await SelectTabAsync("TabOverviewRoot");
        if (FindByName("TabGroupsBtn") is Button groupsBtn) groupsBtn.Clicked += async (_, __) => await SelectTabAsync("TabGroupsRoot");
        if (FindByName("TabRolesBtn") is Button rolesBtn) rolesBtn.Clicked += async (_, __) => await SelectTabAsync("TabRolesRoot");
        if (FindByName("TabOrgMembersBtn") is Button orgMembersBtn) orgMembersBtn.Clicked += async (_, __) => await SelectTabAsync("TabOrgMembersRoot");
        if (FindByName("TabMemberRolesBtn") is Button memberRolesBtn) memberRolesBtn.Clicked += async (_, __) => await SelectTabAsync("TabMemberRolesRoot");
        if (FindByName("TabMemberAccessBtn") is Button memberAccessBtn) memberAccessBtn.Clicked += async (_, __) => await SelectTabAsync("TabMemberAccessRoot");
        if (FindByName("TabTempPasswordBtn") is Button tempPasswordBtn) tempPasswordBtn.Clicked += async (_, __) => await SelectTabAsync("TabTempPasswordRoot");
        if (FindByName("TabReferenceDataBtn") is Button referenceDataBtn) referenceDataBtn.Clicked += async (_, __) => await SelectTabAsync("TabReferenceDataRoot");
        if (FindByName("TabSyncSettingsBtn") is Button syncSettingsBtn) syncSettingsBtn.Clicked += async (_, __) => await SelectTabAsync("TabSyncSettingsRoot");
        if (FindByName("TabLifecycleBtn") is Button lifecycleBtn) lifecycleBtn.Clicked += async (_, __) => await SelectTabAsync("TabLifecycleRoot");
        // The advanced-admin toggle uses a named handler instead of SelectTabAsync, so it changes
        // navigation visibility rather than switching tabs.
        if (FindByName("ToggleAdvancedAdminBtn") is Button toggleAdvancedBtn) toggleAdvancedBtn.Clicked += ToggleAdvancedAdmin_Clicked;
        // The overview shortcut buttons pass the same root names as the tab buttons. For example,
        // OverviewMembersBtn and TabOrgMembersBtn both end in SelectTabAsync("TabOrgMembersRoot").
        if (FindByName("OverviewMembersBtn") is Button overviewMembersBtn) overviewMembersBtn.Clicked += async (_, __) => await SelectTabAsync("TabOrgMembersRoot");
        if (FindByName("OverviewRolesBtn") is Button overviewRolesBtn) overviewRolesBtn.Clicked += async (_, __) => await SelectTabAsync("TabRolesRoot");
        if (FindByName("OverviewAssignmentsBtn") is Button overviewAssignmentsBtn) overviewAssignmentsBtn.Clicked += async (_, __) => await SelectTabAsync("TabMemberRolesRoot");
        if (FindByName("OverviewReferenceBtn") is Button overviewReferenceBtn) overviewReferenceBtn.Clicked += async (_, __) => await SelectTabAsync("TabReferenceDataRoot");
        // Unlike the other shortcuts, this one first turns on the advanced navigation and then
        // awaits the tab switch. The member-access tab therefore opens with the advanced
        // navigation already shown, even if it was hidden before.
        if (FindByName("OverviewAdvancedBtn") is Button overviewAdvancedBtn) overviewAdvancedBtn.Clicked += async (_, __) => { SetAdvancedNavigationVisible(true); await SelectTabAsync("TabMemberAccessRoot"); };
        if (FindByName("EffectiveAccessMemberPicker") is Picker effectiveAccessMemberPicker) effectiveAccessMemberPicker.SelectedIndexChanged += EffectiveAccessMemberPicker_SelectedIndexChanged;
        if (FindByName("SaveSyncSettingsBtn") is Button saveSyncSettingsBtn) saveSyncSettingsBtn.Clicked += SaveSyncSettingsBtn_Clicked;
        // Refresh calls the lifecycle loader directly, with no handler in between, so it reloads
        // the same data the lifecycle tab shows.
        if (FindByName("RefreshLifecycleBtn") is Button refreshLifecycleBtn) refreshLifecycleBtn.Clicked += async (_, __) => await LoadOrganizationLifecycleAsync();
        if (FindByName("AssignLifecycleSuccessorBtn") is Button assignLifecycleSuccessorBtn) assignLifecycleSuccessorBtn.Clicked += AssignLifecycleSuccessorBtn_Clicked;
        if (FindByName("PrepareClosureBackupBtn") is Button prepareClosureBackupBtn) prepareClosureBackupBtn.Clicked += PrepareClosureBackupBtn_Clicked;
        if (FindByName("CopyLifecycleReportBtn") is Button copyLifecycleReportBtn) copyLifecycleReportBtn.Clicked += CopyLifecycleReportBtn_Clicked;
        if (FindByName("SubmitClosureRequestBtn") is Button submitClosureRequestBtn) submitClosureRequestBtn.Clicked += SubmitClosureRequestBtn_Clicked;
        if (FindByName("CancelClosureRequestBtn") is Button cancelClosureRequestBtn) cancelClosureRequestBtn.Clicked += CancelClosureRequestBtn_Clicked;
        // Approve and reject share ReviewClosureRequestAsync: true is passed for approve and false
        // for reject.
        if (FindByName("ApproveClosureRequestBtn") is Button approveClosureRequestBtn) approveClosureRequestBtn.Clicked += async (_, __) => await ReviewClosureRequestAsync(true);
        if (FindByName("RejectClosureRequestBtn") is Button rejectClosureRequestBtn) rejectClosureRequestBtn.Clicked += async (_, __) => await ReviewClosureRequestAsync(false);
        // Archive and restore share one method: true archives the organization and false restores
        // it.
        if (FindByName("ArchiveOrganizationBtn") is Button archiveOrganizationBtn) archiveOrganizationBtn.Clicked += async (_, __) => await ChangeOrganizationArchiveStateAsync(true);
        if (FindByName("RestoreOrganizationBtn") is Button restoreOrganizationBtn) restoreOrganizationBtn.Clicked += async (_, __) => await ChangeOrganizationArchiveStateAsync(false);
        if (FindByName("AddRoleViewMappingBtn") is Button addRoleViewMappingBtn) addRoleViewMappingBtn.Clicked += OnAddRoleAccessClicked;
        if (FindByName("RemoveRoleViewMappingBtn") is Button removeRoleViewMappingBtn) removeRoleViewMappingBtn.Clicked += RemoveRoleViewMappingBtn_Clicked;
        if (FindByName("GrantMemberViewBtn") is Button grantMemberViewBtn) grantMemberViewBtn.Clicked += GrantMemberViewBtn_Clicked;
        if (FindByName("GrantMemberEditViewBtn") is Button grantMemberEditViewBtn) grantMemberEditViewBtn.Clicked += GrantMemberEditViewBtn_Clicked;
        if (FindByName("RevokeMemberViewBtn") is Button revokeMemberViewBtn) revokeMemberViewBtn.Clicked += RevokeMemberViewBtn_Clicked;
        if (FindByName("RolesPicker") is Picker rolesPicker) rolesPicker.SelectedIndexChanged += RolesPicker_SelectedIndexChanged;
        if (FindByName("SaveRoleBtn") is Button saveRoleBtn) saveRoleBtn.Clicked += SaveRoleBtn_Clicked;
        if (FindByName("DeleteRoleBtn") is Button deleteRoleBtn) deleteRoleBtn.Clicked += DeleteRoleBtn_Clicked;
        if (FindByName("CopyRoleTemplateBtn") is Button copyRoleTemplateBtn) copyRoleTemplateBtn.Clicked += CopyRoleTemplateBtn_Clicked;
        if (FindByName("SavePeopleColumnsBtn") is Button savePeopleColumnsBtn) savePeopleColumnsBtn.Clicked += SavePeopleColumnsBtn_Clicked;
        if (FindByName("ResetPeopleColumnsBtn") is Button resetPeopleColumnsBtn) resetPeopleColumnsBtn.Clicked += ResetPeopleColumnsBtn_Clicked;
        if (FindByName("AddNewOrganizationUserBtn") is Button addNewOrganizationUserBtn) addNewOrganizationUserBtn.Clicked += AddNewOrganizationUserBtn_Clicked;
        if (FindByName("InviteOrganizationUserBtn") is Button inviteOrganizationUserBtn) inviteOrganizationUserBtn.Clicked += InviteOrganizationUserBtn_Clicked;
        // Refreshing invitations reloads the sent list straight from
        // LoadSentOrganizationInvitationsAsync.
        if (FindByName("RefreshOrganizationInvitationsBtn") is Button refreshOrganizationInvitationsBtn) refreshOrganizationInvitationsBtn.Clicked += async (_, __) => await LoadSentOrganizationInvitationsAsync();
        if (FindByName("CancelOrganizationInvitationBtn") is Button cancelOrganizationInvitationBtn) cancelOrganizationInvitationBtn.Clicked += CancelOrganizationInvitationBtn_Clicked;
        // This inline handler decides whether the cancel-invitation button can be used. It looks
        // the button up by name again each time the selection changes, instead of capturing the
        // instance from the line above.
        if (FindByName("SentOrganizationInvitationsPicker") is Picker sentInvitationsPicker) sentInvitationsPicker.SelectedIndexChanged += (_, __) =>
        {
            // The button is enabled only when three things hold: Access.CanEdit is true, the
            // selected item is an OrganizationSentInvitationSummary, and its Status is not one of
            // the four final states. For example, "Pending" with edit rights enables it, "Expired"
            // disables it, and no selection (a null SelectedItem) fails the type test and disables
            // it. The comparison is exact and case-sensitive, so "accepted" or a null Status
            // counts as not final and leaves the button enabled.
            if (FindByName("CancelOrganizationInvitationBtn") is Button cancelButton)
                cancelButton.IsEnabled = Access.CanEdit
                    && sentInvitationsPicker.SelectedItem is OrganizationSentInvitationSummary invitation
                    && invitation.Status is not ("Accepted" or "Declined" or "Expired" or "Cancelled");
        };
        // This button opens the member-roles tab through the same path as TabMemberRolesBtn and
        // OverviewAssignmentsBtn.
        if (FindByName("OpenUserRoleAssignmentsBtn") is Button openUserRoleAssignmentsBtn) openUserRoleAssignmentsBtn.Clicked += async (_, __) => await SelectTabAsync("TabMemberRolesRoot");
        if (FindByName("RemoveMemberBtn") is Button removeMemberBtn) removeMemberBtn.Clicked += RemoveMemberBtn_Clicked;
        if (FindByName("LinkedMembersPicker") is Picker linkedMembersPicker)
        {
            // The linked-members picker is handled by
            // MemberOrganizationPicker_SelectedIndexChanged. The handler and control names differ,
            // so search by the handler name when tracing it.
            linkedMembersPicker.SelectedIndexChanged += MemberOrganizationPicker_SelectedIndexChanged;
        }
        if (FindByName("RepairMemberLoginBtn") is Button repairMemberLoginBtn) repairMemberLoginBtn.Clicked += RepairMemberLoginBtn_Clicked;
        // The identity audit controls belong together: the audit button fills the list, the list's
        // SelectionChanged tracks which entry is chosen, and the disable button acts on that
        // choice.
        if (FindByName("AuditFirebaseIdentitiesBtn") is Button auditFirebaseIdentitiesBtn) auditFirebaseIdentitiesBtn.Clicked += AuditFirebaseIdentitiesBtn_Clicked;
        if (FindByName("DisableOrphanIdentityBtn") is Button disableOrphanIdentityBtn) disableOrphanIdentityBtn.Clicked += DisableOrphanIdentityBtn_Clicked;
        if (FindByName("FirebaseIdentityAuditList") is CollectionView firebaseIdentityAuditList) firebaseIdentityAuditList.SelectionChanged += FirebaseIdentityAuditList_SelectionChanged;
        // The duplicate-member scan, merge button and result list follow the same pattern: scan,
        // then select in the list, then merge.
        if (FindByName("ScanDuplicateMembersBtn") is Button scanDuplicateMembersBtn) scanDuplicateMembersBtn.Clicked += ScanDuplicateMembersBtn_Clicked;
        if (FindByName("MergeMembersBtn") is Button mergeMembersBtn) mergeMembersBtn.Clicked += MergeMembersBtn_Clicked;
        if (FindByName("DuplicateMembersList") is CollectionView duplicateMembersList) duplicateMembersList.SelectionChanged += DuplicateMembersList_SelectionChanged;
        // The reference-data lists each get add, remove and rename (or update) buttons. Handler
        // names are not uniform (OnAdd…Clicked, Btn…_Clicked, …Btn_Clicked), so find the handler
        // by its name here rather than by the button name.
        if (FindByName("AddFundBtn") is Button addFundBtn) addFundBtn.Clicked += AddFundBtn_Clicked;
        if (FindByName("RemoveFundBtn") is Button removeFundBtn) removeFundBtn.Clicked += RemoveFundBtn_Clicked;
        if (FindByName("RenameFundBtn") is Button renameFundBtn) renameFundBtn.Clicked += RenameFundBtn_Clicked;
        if (FindByName("AddIncomeTypeBtn") is Button addIncomeTypeBtn) addIncomeTypeBtn.Clicked += AddIncomeTypeBtn_Clicked;
        if (FindByName("RemoveIncomeTypeBtn") is Button removeIncomeTypeBtn) removeIncomeTypeBtn.Clicked += RemoveIncomeTypeBtn_Clicked;
        if (FindByName("RenameIncomeTypeBtn") is Button renameIncomeTypeBtn) renameIncomeTypeBtn.Clicked += RenameIncomeTypeBtn_Clicked;
        if (FindByName("AddPaymentMethodBtn") is Button addPaymentMethodBtn) addPaymentMethodBtn.Clicked += AddPaymentMethodBtn_Clicked;
        if (FindByName("RemovePaymentMethodBtn") is Button removePaymentMethodBtn) removePaymentMethodBtn.Clicked += RemovePaymentMethodBtn_Clicked;
        if (FindByName("RenamePaymentMethodBtn") is Button renamePaymentMethodBtn) renamePaymentMethodBtn.Clicked += RenamePaymentMethodBtn_Clicked;
        if (FindByName("AddDonorTypeBtn") is Button addDonorTypeBtn) addDonorTypeBtn.Clicked += OnAddDonorTypeClicked;
        if (FindByName("RemoveDonorTypeBtn") is Button removeDonorTypeBtn) removeDonorTypeBtn.Clicked += RemoveDonorTypeBtn_Clicked;
        if (FindByName("RenameDonorTypeBtn") is Button renameDonorTypeBtn) renameDonorTypeBtn.Clicked += BtnUpdateDonorType_Clicked;
        // Each set-default button has its own handler per list. The fund and income-type pairing
        // below is the only default saved through a shared method.
        if (FindByName("SetDefaultFundBtn") is Button setDefaultFundBtn) setDefaultFundBtn.Clicked += SetDefaultFundBtn_Clicked;
        // These two buttons are used through their generated fields instead of FindByName. If
        // either element is removed from the markup, the build fails rather than the button being
        // skipped. Save passes false and Clear passes true, so the flag means clear the
        // fund/income-type default.
        SaveFundIncomeTypeDefaultBtn.Clicked += async (_, _) => await SaveFundIncomeTypeDefaultAsync(false);
        ClearFundIncomeTypeDefaultBtn.Clicked += async (_, _) => await SaveFundIncomeTypeDefaultAsync(true);
        // The remaining set-default buttons follow the same guarded lookup as the other buttons.
        if (FindByName("SetDefaultIncomeTypeBtn") is Button setDefaultIncomeTypeBtn) setDefaultIncomeTypeBtn.Clicked += SetDefaultIncomeTypeBtn_Clicked;
        if (FindByName("SetDefaultPaymentMethodBtn") is Button setDefaultPaymentMethodBtn) setDefaultPaymentMethodBtn.Clicked += SetDefaultPaymentMethodBtn_Clicked;
        if (FindByName("SetDefaultDonorTypeBtn") is Button setDefaultDonorTypeBtn) setDefaultDonorTypeBtn.Clicked += SetDefaultDonorTypeBtn_Clicked;
        // Budget categories use add, remove and rename handlers with the …Btn_Clicked naming.
        if (FindByName("AddBudgetCategoryBtn") is Button addBudgetCategoryBtn) addBudgetCategoryBtn.Clicked += AddBudgetCategoryBtn_Clicked;
        if (FindByName("RemoveBudgetCategoryBtn") is Button removeBudgetCategoryBtn) removeBudgetCategoryBtn.Clicked += RemoveBudgetCategoryBtn_Clicked;
        if (FindByName("RenameBudgetCategoryBtn") is Button renameBudgetCategoryBtn) renameBudgetCategoryBtn.Clicked += RenameBudgetCategoryBtn_Clicked;
        // Phone types mix naming styles: OnAddPhoneTypeClicked for add and
        // BtnUpdatePhoneType_Clicked for update. Phone carriers use …Btn_Clicked throughout.
        if (FindByName("AddPhoneTypeBtn") is Button addPhoneTypeBtn) addPhoneTypeBtn.Clicked += OnAddPhoneTypeClicked;
        if (FindByName("RemovePhoneTypeBtn") is Button removePhoneTypeBtn) removePhoneTypeBtn.Clicked += RemovePhoneTypeBtn_Clicked;
        if (FindByName("UpdatePhoneTypeBtn") is Button updatePhoneTypeBtn) updatePhoneTypeBtn.Clicked += BtnUpdatePhoneType_Clicked;
        if (FindByName("AddPhoneCarrierBtn") is Button addPhoneCarrierBtn) addPhoneCarrierBtn.Clicked += AddPhoneCarrierBtn_Clicked;
        if (FindByName("RemovePhoneCarrierBtn") is Button removePhoneCarrierBtn) removePhoneCarrierBtn.Clicked += RemovePhoneCarrierBtn_Clicked;
        if (FindByName("UpdatePhoneCarrierBtn") is Button updatePhoneCarrierBtn) updatePhoneCarrierBtn.Clicked += UpdatePhoneCarrierBtn_Clicked;
        // Households, maintenance types and maintenance areas each wire add, rename and remove in
        // that order.
        if (FindByName("AddHouseholdBtn") is Button addHouseholdBtn) addHouseholdBtn.Clicked += AddHouseholdBtn_Clicked;
        if (FindByName("RenameHouseholdBtn") is Button renameHouseholdBtn) renameHouseholdBtn.Clicked += RenameHouseholdBtn_Clicked;
        if (FindByName("RemoveHouseholdBtn") is Button removeHouseholdBtn) removeHouseholdBtn.Clicked += RemoveHouseholdBtn_Clicked;
        if (FindByName("AddMaintenanceTypeBtn") is Button addMaintenanceTypeBtn) addMaintenanceTypeBtn.Clicked += AddMaintenanceTypeBtn_Clicked;
        if (FindByName("RenameMaintenanceTypeBtn") is Button renameMaintenanceTypeBtn) renameMaintenanceTypeBtn.Clicked += RenameMaintenanceTypeBtn_Clicked;
        if (FindByName("RemoveMaintenanceTypeBtn") is Button removeMaintenanceTypeBtn) removeMaintenanceTypeBtn.Clicked += RemoveMaintenanceTypeBtn_Clicked;
        if (FindByName("AddMaintenanceAreaBtn") is Button addMaintenanceAreaBtn) addMaintenanceAreaBtn.Clicked += AddMaintenanceAreaBtn_Clicked;
        if (FindByName("RenameMaintenanceAreaBtn") is Button renameMaintenanceAreaBtn) renameMaintenanceAreaBtn.Clicked += RenameMaintenanceAreaBtn_Clicked;
        if (FindByName("RemoveMaintenanceAreaBtn") is Button removeMaintenanceAreaBtn) removeMaintenanceAreaBtn.Clicked += RemoveMaintenanceAreaBtn_Clicked;
        // All ten reference pickers share ReferencePicker_SelectedIndexChanged, so that handler
        // gets the changed picker as its sender. A new reference list needs its picker name added
        // to this array to receive selection updates, and any name not found as a Picker is
        // skipped.
        foreach (var name in new[] { "FundsPicker", "IncomeTypesPicker", "PaymentMethodsPicker", "DonorTypesPicker", "BudgetCategoriesPicker", "PhoneTypesPicker", "PhoneCarriersPicker", "HouseholdsPicker", "MaintenanceTypesPicker", "MaintenanceAreasPicker" })
            if (FindByName(name) is Picker p) p.SelectedIndexChanged += ReferencePicker_SelectedIndexChanged;
    }
}
