/*
 * Holds the permission guards and selection helpers that the organization access page uses around
 * data changes. A reference-data action starts in RequireReferenceDataEditAsync, which refreshes
 * access for the selected organization and checks page edit rights. Under licensing it also checks
 * the acting user and that table's Edit level, then packs the result into a ReferenceUiScope. That
 * scope keeps the organization id, load generation, actor and cancellation token, the same values
 * IsCurrentLoad compares against the page's live state, so work begun for an older selection, load
 * or user can be recognised as stale. The many static Get, Set and Source helpers each read or
 * write one label field of a possibly null selected entity and report presence with a flag instead
 * of throwing.
 */
using CharitySync.Data.Entities;
using CharitySync.Services;

namespace CharitySync.Views;

public partial class OrganizationAccessView
{
    /// <summary>
    /// Names of the twelve reference tables, as plain strings in a fixed order; the compiler does
    /// not check them, so each spelling must match the table name it stands for.
    /// </summary>
    private static readonly string[] ReferenceTableNames =
    [
        "Organizations",
        "Funds",
        "IncomeTypes",
        "PaymentMethods",
        "DonorTypes",
        "OrganizationFinancialDefaults",
        "BudgetCategories",
        "MaintenanceTypes",
        "MaintenanceAreas",
        "Households",
        "TypesOfPhoneLines",
        "PhoneCarriers"
    ];

    /// <summary>
    /// Names of the controls that change organization data, kept as plain strings, so renaming a
    /// control is not caught at compile time and the entry here must be changed by hand.
    /// </summary>
    private static readonly string[] OrganizationMutationButtonNames =
    [
        "SaveSyncSettingsBtn",
        "AddRoleViewMappingBtn",
        "RemoveRoleViewMappingBtn",
        "GrantMemberViewBtn",
        "GrantMemberEditViewBtn",
        "RevokeMemberViewBtn",
        "SaveRoleBtn",
        "DeleteRoleBtn",
        "AddNewOrganizationUserBtn",
        "InviteOrganizationUserBtn",
        "CancelOrganizationInvitationBtn",
        "RemoveMemberBtn",
        "RepairMemberLoginBtn",
        "DisableOrphanIdentityBtn",
        "MergeMembersBtn",
        "AddFundBtn",
        "RemoveFundBtn",
        "RenameFundBtn",
        "SaveFundIncomeTypeDefaultBtn",
        "ClearFundIncomeTypeDefaultBtn",
        "AddIncomeTypeBtn",
        "RemoveIncomeTypeBtn",
        "RenameIncomeTypeBtn",
        "AddPaymentMethodBtn",
        "RemovePaymentMethodBtn",
        "RenamePaymentMethodBtn",
        "AddDonorTypeBtn",
        "RemoveDonorTypeBtn",
        "RenameDonorTypeBtn",
        "SetDefaultFundBtn",
        "SetDefaultIncomeTypeBtn",
        "SetDefaultPaymentMethodBtn",
        "SetDefaultDonorTypeBtn",
        "AddBudgetCategoryBtn",
        "RemoveBudgetCategoryBtn",
        "RenameBudgetCategoryBtn",
        "AddPhoneTypeBtn",
        "RemovePhoneTypeBtn",
        "UpdatePhoneTypeBtn",
        "AddPhoneCarrierBtn",
        "RemovePhoneCarrierBtn",
        "UpdatePhoneCarrierBtn",
        "AddHouseholdBtn",
        "RenameHouseholdBtn",
        "RemoveHouseholdBtn",
        "AddMaintenanceTypeBtn",
        "RenameMaintenanceTypeBtn",
        "RemoveMaintenanceTypeBtn",
        "AddMaintenanceAreaBtn",
        "RenameMaintenanceAreaBtn",
        "RemoveMaintenanceAreaBtn",
        "CopyRoleTemplateBtn",
        "SavePeopleColumnsBtn",
        "ResetPeopleColumnsBtn",
        "AssignLifecycleSuccessorBtn",
        "PrepareClosureBackupBtn",
        "SubmitClosureRequestBtn",
        "CancelClosureRequestBtn",
        "ApproveClosureRequestBtn",
        "RejectClosureRequestBtn",
        "ArchiveOrganizationBtn",
        "RestoreOrganizationBtn"
    ];

    /// <summary>
    /// Saving needs Edit on the table; any level ranked below Edit returns false.
    /// </summary>
    private bool CanSaveReferenceTable(string table) =>
        ReferenceLevel(table) >= ViewAccessLevel.Edit;

    /// <summary>
    /// Deleting uses the same Edit threshold as saving, so a user who may save a reference table
    /// may also delete from it.
    /// </summary>
    private bool CanDeleteReferenceTable(string table) =>
        ReferenceLevel(table) >= ViewAccessLevel.Edit;

    /// <summary>
    /// Snapshot taken when a reference-data action starts: Generation and CancellationToken hold
    /// the load state to compare later, Actor is the user captured at that moment, Action is the
    /// verb used in the warning text, and Table is the table whose Edit level was checked.
    /// </summary>
    private sealed record ReferenceUiScope(
        string OrganizationId,
        long Generation,
        AuthAccessScope Actor,
        CancellationToken CancellationToken,
        string Action,
        string Table);

    /// <summary>
    /// For a view this returns its OperationStatus with true; for null it returns the default
    /// tuple, whose flag is false, so the flag and not the status tells the two cases apart.
    /// </summary>
    private static (OperationStatus Status, bool HasService) GetOperationStatus(OrganizationAccessView? view) =>
        view is null ? default : (view.OperationStatus, true);

    private static object? GetOperationStatusSource(OrganizationAccessView? view) => view;

    /// <summary>
    /// The helpers from here down share one pattern: Get returns the field with true for a non-null
    /// entity and (null, false) for null, Set writes only to a non-null entity and otherwise does
    /// nothing, and Source returns the entity itself typed as object.
    /// </summary>
    private static (string? Name, bool HasMember) GetSelectedMemberName(MemberEntity? member) =>
        member is null ? default : (member.FullName, true);

    /// <summary>
    /// Returns the same reference it was given, only typed as object, and null when the member is
    /// null.
    /// </summary>
    private static object? GetSelectedMemberSource(MemberEntity? member) => member;

    private static (string? Name, bool HasGroup) GetEditableGroupName(GroupEntity? group) =>
        group is null ? default : (group.GroupName, true);

    private static void SetEditableGroupName(GroupEntity? group, string? groupName)
    {
        if (group is not null)
        {
            // The ! only quiets the nullable warning; a null groupName is still stored, and every
            // setter below behaves the same way.
            group.GroupName = groupName!;
        }
    }

    private static object? GetSelectedGroupSource(GroupEntity? group) => group;

    private static (string? Name, bool HasRole) GetEditableRoleName(RoleEntity? role) =>
        role is null ? default : (role.RoleName, true);

    private static void SetEditableRoleName(RoleEntity? role, string? roleName)
    {
        if (role is not null)
        {
            role.RoleName = roleName!;
        }
    }

    private static object? GetSelectedRoleSource(RoleEntity? role) => role;

    /// <summary>
    /// Reads and writes the same RoleName property as the editable-role pair above, so a rename
    /// through either pair shows up in both when they are handed the same role object.
    /// </summary>
    private static (string? Name, bool HasRole) GetRoleAssignmentName(RoleEntity? role) =>
        role is null ? default : (role.RoleName, true);

    private static void SetRoleAssignmentName(RoleEntity? role, string? roleName)
    {
        if (role is not null)
        {
            role.RoleName = roleName!;
        }
    }

    private static object? GetSelectedRoleAssignmentSource(RoleEntity? role) => role;

    /// <summary>
    /// A third pair over RoleName with the same null handling; only the method names differ.
    /// </summary>
    private static (string? Name, bool HasRole) GetRoleTemplateName(RoleEntity? role) =>
        role is null ? default : (role.RoleName, true);

    private static void SetRoleTemplateName(RoleEntity? role, string? roleName)
    {
        if (role is not null)
        {
            role.RoleName = roleName!;
        }
    }

    private static object? GetSelectedRoleTemplateSource(RoleEntity? role) => role;

    /// <summary>
    /// For an invitation the text returned is OnboardingDisplayText, not a name; a null invitation
    /// gives (null, false).
    /// </summary>
    private static (string? OnboardingText, bool HasInvitation) GetSelectedInvitationText(
        OrganizationSentInvitationSummary? invitation) =>
        invitation is null ? default : (invitation.OnboardingDisplayText, true);

    private static object? GetSelectedInvitationSource(
        OrganizationSentInvitationSummary? invitation) => invitation;

    /// <summary>
    /// Despite the word Source in its name, this returns the member's FullName string; the entity
    /// itself comes from GetSelectedLoginMemberSourceValue.
    /// </summary>
    private static (string? Source, bool HasMember) GetSelectedLoginMemberSource(
        MemberEntity? member) =>
        member is null ? default : (member.FullName, true);

    private static object? GetSelectedLoginMemberSourceValue(MemberEntity? member) => member;

    /// <summary>
    /// Reads FirstName only, unlike the other member helpers here, which read FullName.
    /// </summary>
    private static (string? FirstName, bool HasMember) GetSelectedMemberFirstName(
        MemberEntity? member) =>
        member is null ? default : (member.FirstName, true);

    /// <summary>
    /// Writes FirstName alone and leaves the member's other name fields as they are.
    /// </summary>
    private static void SetSelectedMemberFirstName(MemberEntity? member, string? firstName)
    {
        if (member is not null)
        {
            member.FirstName = firstName!;
        }
    }

    private static object? GetSelectedMemberNameSource(MemberEntity? member) => member;

    private static (string? ViewName, bool HasView) GetSelectedViewName(
        ViewNameEntity? view) =>
        view is null ? default : (view.ViewName, true);

    private static void SetSelectedViewName(
        ViewNameEntity? view, string? viewName)
    {
        if (view is not null)
        {
            view.ViewName = viewName!;
        }
    }

    private static object? GetSelectedViewNameSource(ViewNameEntity? view) => view;

    private static (string? DisplayName, bool HasMerge) GetSelectedMergeDisplayName(
        MemberMergeChoice? merge) =>
        merge is null ? default : (merge.DisplayText, true);


    private static object? GetSelectedMergeDisplaySource(MemberMergeChoice? merge) => merge;

    /// <summary>
    /// Same body as GetSelectedMergeDisplayName: both read DisplayText, so the source and target
    /// helpers differ only in which merge choice the caller passes.
    /// </summary>
    private static (string? DisplayName, bool HasMerge) GetSelectedMergeTargetDisplayName(
        MemberMergeChoice? merge) =>
        merge is null ? default : (merge.DisplayText, true);


    private static object? GetSelectedMergeTargetDisplaySource(MemberMergeChoice? merge) =>
        merge;

    /// <summary>
    /// The fund, income type, payment method, donor type, budget category, household, maintenance
    /// type and maintenance area helpers all use their entity's Name property.
    /// </summary>
    private static (string? FundName, bool HasFund) GetEditableFundName(
        FundEntity? fund) =>
        fund is null ? default : (fund.Name, true);

    private static void SetEditableFundName(FundEntity? fund, string? name)
    {
        if (fund is not null)
        {
            fund.Name = name!;
        }
    }

    private static object? GetSelectedFundSource(FundEntity? fund) => fund;

    private static (string? IncomeTypeName, bool HasIncomeType) GetEditableIncomeTypeName(
        IncomeTypeEntity? incomeType) =>
        incomeType is null ? default : (incomeType.Name, true);

    private static void SetEditableIncomeTypeName(
        IncomeTypeEntity? incomeType, string? name)
    {
        if (incomeType is not null)
        {
            incomeType.Name = name!;
        }
    }

    private static object? GetSelectedIncomeTypeSource(
        IncomeTypeEntity? incomeType) => incomeType;

    /// <summary>
    /// Reads the same IncomeTypeEntity.Name as GetEditableIncomeTypeName; only the flag's name
    /// differs, so both pairs change the same value on a shared object.
    /// </summary>
    private static (string? IncomeTypeName, bool HasFinancialDefault)
        GetSelectedFinancialDefaultIncomeTypeName(IncomeTypeEntity? incomeType) =>
        incomeType is null ? default : (incomeType.Name, true);

    private static void SetSelectedFinancialDefaultIncomeTypeName(
        IncomeTypeEntity? incomeType, string? name)
    {
        if (incomeType is not null)
        {
            incomeType.Name = name!;
        }
    }

    private static object? GetSelectedFinancialDefaultIncomeTypeSource(
        IncomeTypeEntity? incomeType) => incomeType;

    private static (string? PaymentMethodName, bool HasPaymentMethod)
        GetEditablePaymentMethodName(PaymentMethodEntity? paymentMethod) =>
        paymentMethod is null ? default : (paymentMethod.Name, true);

    private static void SetEditablePaymentMethodName(
        PaymentMethodEntity? paymentMethod, string? name)
    {
        if (paymentMethod is not null)
        {
            paymentMethod.Name = name!;
        }
    }

    private static object? GetSelectedPaymentMethodSource(
        PaymentMethodEntity? paymentMethod) => paymentMethod;

    private static (string? DonorTypeName, bool HasDonorType)
        GetEditableDonorTypeName(DonorTypeEntity? donorType) =>
        donorType is null ? default : (donorType.Name, true);

    private static void SetEditableDonorTypeName(
        DonorTypeEntity? donorType, string? name)
    {
        if (donorType is not null)
        {
            donorType.Name = name!;
        }
    }

    private static object? GetSelectedDonorTypeSource(
        DonorTypeEntity? donorType) => donorType;

    private static (string? BudgetCategoryName, bool HasBudgetCategory)
        GetEditableBudgetCategoryName(BudgetCategoryEntity? budgetCategory) =>
        budgetCategory is null ? default : (budgetCategory.Name, true);

    private static void SetEditableBudgetCategoryName(
        BudgetCategoryEntity? budgetCategory, string? name)
    {
        if (budgetCategory is not null)
        {
            budgetCategory.Name = name!;
        }
    }

    private static object? GetSelectedBudgetCategorySource(
        BudgetCategoryEntity? budgetCategory) => budgetCategory;

    private static (string? HouseholdName, bool HasHousehold)
        GetEditableHouseholdName(HouseholdEntity? household) =>
        household is null ? default : (household.Name, true);

    private static void SetEditableHouseholdName(
        HouseholdEntity? household, string? name)
    {
        if (household is not null)
        {
            household.Name = name!;
        }
    }

    private static object? GetSelectedHouseholdSource(
        HouseholdEntity? household) => household;

    private static (string? MaintenanceTypeName, bool HasMaintenanceType)
        GetEditableMaintenanceTypeName(MaintenanceTypeEntity? maintenanceType) =>
        maintenanceType is null ? default : (maintenanceType.Name, true);

    private static void SetEditableMaintenanceTypeName(
        MaintenanceTypeEntity? maintenanceType, string? name)
    {
        if (maintenanceType is not null)
        {
            maintenanceType.Name = name!;
        }
    }

    private static object? GetSelectedMaintenanceTypeSource(
        MaintenanceTypeEntity? maintenanceType) => maintenanceType;

    private static (string? MaintenanceAreaName, bool HasMaintenanceArea)
        GetEditableMaintenanceAreaName(MaintenanceAreaEntity? maintenanceArea) =>
        maintenanceArea is null ? default : (maintenanceArea.Name, true);

    private static void SetEditableMaintenanceAreaName(
        MaintenanceAreaEntity? maintenanceArea, string? name)
    {
        if (maintenanceArea is not null)
        {
            maintenanceArea.Name = name!;
        }
    }

    private static object? GetSelectedMaintenanceAreaSource(
        MaintenanceAreaEntity? maintenanceArea) => maintenanceArea;

    /// <summary>
    /// Phone line types keep their label in TypeOfPhone rather than in a Name property.
    /// </summary>
    private static (string? TypeOfPhone, bool HasPhoneLine)
        GetEditablePhoneLineTypeName(TypeOfPhoneLineEntity? phoneLine) =>
        phoneLine is null ? default : (phoneLine.TypeOfPhone, true);

    private static void SetEditablePhoneLineTypeName(
        TypeOfPhoneLineEntity? phoneLine, string? typeName)
    {
        if (phoneLine is not null)
        {
            phoneLine.TypeOfPhone = typeName!;
        }
    }

    private static object? GetSelectedPhoneLineSource(
        TypeOfPhoneLineEntity? phoneLine) => phoneLine;

    /// <summary>
    /// Carriers keep their label in CellCarrier, which both the getter and the setter use.
    /// </summary>
    private static (string? CellCarrier, bool HasCarrier)
        GetEditablePhoneCarrierName(PhoneCarrierEntity? carrier) =>
        carrier is null ? default : (carrier.CellCarrier, true);

    private static void SetEditablePhoneCarrierName(
        PhoneCarrierEntity? carrier, string? carrierName)
    {
        if (carrier is not null)
        {
            carrier.CellCarrier = carrierName!;
        }
    }

    private static object? GetSelectedPhoneCarrierSource(
        PhoneCarrierEntity? carrier) => carrier;

    /// <summary>
    /// The lifecycle option helpers have a getter and a source but no setter, so these labels are
    /// only read here.
    /// </summary>
    private static (string? DisplayName, bool HasMember) GetLifecycleSuccessorDisplayName(
        OrganizationLifecycleMemberOption? member) =>
        member is null ? default : (member.DisplayName, true);


    private static object? GetLifecycleSuccessorSource(
        OrganizationLifecycleMemberOption? member) => member;

    /// <summary>
    /// Returns the role option's RoleName, or (null, false) when no role option is selected.
    /// </summary>
    private static (string? ManageableRoleName, bool HasRole)
        GetLifecycleHandoffManageableRoleName(
            OrganizationLifecycleRoleOption? role) =>
        role is null ? default : (role.RoleName, true);


    private static object? GetLifecycleHandoffManageableRoleSource(
        OrganizationLifecycleRoleOption? role) => role;

    /// <summary>
    /// Reads the same FullName as GetSelectedMemberName and is paired with its own Source helper.
    /// </summary>
    private static (string? DisplayName, bool HasMember) GetSelectedMemberDisplayName(MemberEntity? member) =>
        member is null ? default : (member.FullName, true);

    private static object? GetSelectedMemberDisplaySource(MemberEntity? member) => member;
    /// <summary>
    /// Captures the scope of one reference-data change: the selected organization, the load
    /// generation, the acting user and the table the action touches. Null, with a warning, when
    /// the page or (under licensing) the table does not allow editing.
    /// </summary>
    private async Task<ReferenceUiScope?> RequireReferenceDataEditAsync(string action)
    {
        // With no selection the id becomes an empty string; an ordinal compare treats that as
        // different from a null _selectedOrgId, so IsCurrentLoad returns false for such an id.
        var organizationId = _selectedOrgId ?? string.Empty;
        // The table is worked out once and reused by both the licensed check and the returned
        // scope.
        var table = ReferenceActionTable(action);
        // Access is refreshed only for a real organization; with none selected, the checks below
        // use the access state already held.
        if (!string.IsNullOrWhiteSpace(organizationId))
            await Access.RefreshAsync(organizationId);
        // The page-level check runs after the refresh, so it sees the rights just loaded; a false
        // result ends the action with null.
        if (!RequireOrganizationEdit(action))
            return null;
        var actor = _auth.CaptureAccessScope();
        // The actor and the table's Edit level are checked only when licensing is on; with
        // licensing off, neither is tested and a null actor goes through unchanged.
        if (_auth.LicensedAccessEnabled && (actor is null || !CanSaveReferenceTable(table)))
        {
            OperationStatus.ShowWarning($"You cannot {action} with the current role or plan.");
            return null;
        }
        // actor! only quiets the compiler for the licensing-off case. A missing _loadCancellation
        // gives CancellationToken.None, which is never cancelled, so the token part of
        // IsCurrentLoad always holds for that scope. For example, a scope taken at generation 4
        // stops being current once a newer load moves the generation to 5.
        return new ReferenceUiScope(organizationId, _loadGeneration, actor!,
            _loadCancellation?.Token ?? CancellationToken.None, action, table);
    }

    /// <summary>
    /// A load stays current while the same organization is selected, no newer load has started,
    /// its token is live and (under licensing) the same user is signed in.
    /// </summary>
    private bool IsCurrentLoad(string organizationId, int generation, AuthAccessScope? actor,
        CancellationToken cancellationToken) =>
        generation == Volatile.Read(ref _loadGeneration) &&
        !cancellationToken.IsCancellationRequested &&
        string.Equals(organizationId, _selectedOrgId, StringComparison.Ordinal) &&
        (!_auth.LicensedAccessEnabled || actor != null && _auth.IsCurrentAccessScope(actor));

    /// <summary>
    /// After a role's page access changed, the signed-in user's own access to this page is read
    /// again so the edit controls follow it.
    /// </summary>
    private async Task RefreshPermissionsChangedAsync()
    {
        // When no organization is selected the refresh is skipped, but the next line still runs
        // and redraws the controls from the access state already held.
        if (!string.IsNullOrWhiteSpace(_selectedOrgId))
            await Access.RefreshAsync(_selectedOrgId);
        // Runs after the awaited refresh, so the edit controls follow the user's newly read access
        // to this page.
        ApplyEditAccessUi();
    }
}
