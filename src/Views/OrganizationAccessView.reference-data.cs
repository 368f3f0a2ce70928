/*
 * Code-behind for the organization administration page. This part holds the page's cached state
 * and wires up the constructor, toolbar and organization-change messages. It also holds the
 * permission helpers that gate reference-data edits. A reference change captures a
 * ReferenceUiScope (organization, load generation, token, actor) before it starts.
 * CommitReferenceChangeAsync checks that scope before and after the save, so a change started for
 * one organization or sign-in cannot land or report against another. ApplyEditAccessUi must run
 * before ApplyReferenceDataAvailability because it refreshes _canEditOrganizationAccess, which the
 * availability pass reads when deciding which reference controls stay enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.ViewModels;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using AuthService = CharitySync.Services.AuthService;

namespace CharitySync.Views
{
    public partial class OrganizationAccessView : ContentPage
    {
        private readonly OrganizationIdentityAuditScope _identityAuditScope = new();
        private List<MemberToggle> _memberToggles = new();
        private List<RoleToViewMapDto> _roleViewMaps = new();
        private List<ViewNameEntity> _views = new();
        private List<RoleEntity> _roles = new();
        private List<RoleEntity> _roleTemplates = new();
        private List<AccessRequestDataViewEntity> _memberViewAccess = new();
        private List<MemberEntity> _orgMembers = new();
        private List<MemberEntity> _allMembers = new();
        private List<OrganizationMemberRoleAssignment> _orgRoleLinks = new();
        private List<FundEntity> _funds = new();
        private List<IncomeTypeEntity> _incomeTypes = new();
        private List<PaymentMethodEntity> _paymentMethods = new();
        private List<DonorTypeEntity> _donorTypes = new();
        private List<BudgetCategoryEntity> _budgetCategories = new();
        private List<MaintenanceTypeEntity> _maintenanceTypes = new();
        private List<MaintenanceAreaEntity> _maintenanceAreas = new();
        private List<TypeOfPhoneLineEntity> _phoneTypes = new();
        private List<PhoneCarrierEntity> _phoneCarriers = new();

        private List<HouseholdEntity> _households = new();
        private ObservableCollection<MemberListColumnOption> _peopleListColumns = new();
        private List<MemberMergeChoice> _memberMergeChoices = new();
        private List<OrganizationSentInvitationSummary> _sentOrganizationInvitations = new();
        private List<MemberWithRolesToggle> _memberRoleToggles = new();
        private string _activeTabName = "TabOverviewRoot";
        private readonly DatabaseContext _db;
        private readonly AuthService _auth;
        private readonly IOrganizationReferenceDataService _referenceData;
        private readonly IMemberAdministrationService _memberAdministration;
        private readonly IAdminActionConfirmationService _adminConfirmation;
        private readonly IVerifiedDatabaseBackupService _verifiedBackup;
        private readonly IOrganizationLifecycleService _organizationLifecycle;
        private readonly IOrganizationLifecycleGatewayService _organizationLifecycleGateway;
        private readonly ILocalDataCleanupService? _cleanupService;
        private readonly IFirebaseSyncService? _firebaseSync;
        private readonly IFirebaseMemberIdentityService? _memberIdentityService;
        private readonly IFirebaseIdentityAdministrationService? _identityAdministration;
        private readonly IOperationErrorReporter? _errorReporter;
        private readonly IFirebaseIncrementalSyncService? _incrementalSync;
        private readonly IRemoteSyncMonitorService? _syncMonitor;
        private readonly IOrganizationInvitationService? _organizationInvitationService;
        private readonly IBackendAuditActivityService? _backendAuditActivity;
        private readonly ToolbarItem _saveToolbarItem;
        private readonly ToolbarItem _deleteToolbarItem;
        private readonly ToolbarItem _clearToolbarItem;
        private string? _selectedOrgId;
        private string? _memberId;
        private bool _isApplicationAdmin;
        private bool _canEditOrganizationAccess;
        /// <summary>
        /// Compared with ReferenceUiScope.Generation in CurrentReferenceScope. A scope captured
        /// under an older generation is treated as stale, and its save result or warning is
        /// dropped.
        /// </summary>
        private int _loadGeneration;
        private CancellationTokenSource? _loadCancellation;
        private CancellationTokenSource? _identityAuditCancellation;
        private string? _identityAuditOrganizationId;
        private OrganizationFinancialDefaultsEntity? _financialDefaults;
        private OrganizationLifecycleAssessment? _lifecycleAssessment;
        private OrganizationLifecycleRemoteState? _remoteLifecycleState;
        private string? _preparedLifecycleBackupSha256;
        private string? _preparedLifecycleAssessmentSha256;

        public OperationStatus OperationStatus { get; } = new();

        /// <summary>
        /// Table name to the access level recorded for the selected organization. Ordinal
        /// comparison means table names must match exactly, including case. A table that is absent
        /// reads as default(ViewAccessLevel) through GetValueOrDefault in ReferenceLevel.
        /// </summary>
        private IReadOnlyDictionary<string, ViewAccessLevel> _referenceAccess =
            new Dictionary<string, ViewAccessLevel>(StringComparer.Ordinal);


        public OrganizationAccessView(
            DatabaseContext db,
            AuthService auth,
            IOrganizationReferenceDataService referenceData,
            IMemberAdministrationService memberAdministration,
            IAdminActionConfirmationService adminConfirmation,
            IVerifiedDatabaseBackupService verifiedBackup,
            IOrganizationLifecycleService organizationLifecycle,
            IOrganizationLifecycleGatewayService organizationLifecycleGateway,
            ILocalDataCleanupService cleanupService = null,
            IFirebaseSyncService firebaseSync = null,
            IFirebaseMemberIdentityService memberIdentityService = null,
            IFirebaseIdentityAdministrationService identityAdministration = null,
            IOperationErrorReporter errorReporter = null,
            IFirebaseIncrementalSyncService incrementalSync = null,
            IRemoteSyncMonitorService syncMonitor = null,
            IOrganizationInvitationService organizationInvitationService = null,
            IBackendAuditActivityService backendAuditActivity = null)
        {
            // Must run before any named XAML element is used below (AdminClearToolbarItem,
            // FirebaseIdentityAuditList), because those fields are only populated by
            // InitializeComponent.
            InitializeComponent();
            _db = db;
            _auth = auth;
            _cleanupService = cleanupService;
            _firebaseSync = firebaseSync;
            _incrementalSync = incrementalSync;
            _syncMonitor = syncMonitor;
            _memberIdentityService = memberIdentityService;
            _organizationInvitationService = organizationInvitationService;
            _identityAdministration = identityAdministration;
            _backendAuditActivity = backendAuditActivity;
            _referenceData = referenceData;
            _memberAdministration = memberAdministration;
            _adminConfirmation = adminConfirmation;
            _verifiedBackup = verifiedBackup;
            _organizationLifecycle = organizationLifecycle;
            _organizationLifecycleGateway = organizationLifecycleGateway;
            _errorReporter = errorReporter;
            Access = new PageAccessState(auth, "OrganizationAccessView", "Organization administration");
            // Bindings resolve against the page itself, so XAML can bind directly to Access and
            // OperationStatus.
            BindingContext = this;

            _clearToolbarItem = AdminClearToolbarItem;
            _saveToolbarItem = new ToolbarItem
            {
                Text = "Add/Update",
                Order = ToolbarItemOrder.Primary,
                Priority = 0,
                Command = new Command(async () => await SaveOrUpdateGroupAsync())
            };
            // The save item is the only toolbar item added here. The delete item is built below
            // but not added, and ApplyEditAccessUi later passes control to
            // UpdateDeleteToolbarVisibility.
            if (!ToolbarItems.Contains(_saveToolbarItem))
            {
                ToolbarItems.Add(_saveToolbarItem);
            }

            _deleteToolbarItem = new ToolbarItem
            {
                Text = "Delete",
                Order = ToolbarItemOrder.Primary,
                Priority = 1,
                Command = new Command(async () => await DeleteSelectedGroupAsync())
            };
            _clearToolbarItem.Command = new Command(ClearGroupEntry);

            FirebaseIdentityAuditList.ItemTemplate = CreateIdentityAuditItemTemplate();
            WireEvents();
            ShowTab(_activeTabName);
            // The page itself is the recipient, and the handler ignores the sender argument and
            // passes only the new organization id on. WeakReferenceMessenger holds recipients
            // weakly, so this registration does not by itself keep the page alive.
            WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(
                this,
                (_, msg) => HandleOrganizationChanged(msg.OrganizationId));
        }

        public PageAccessState Access { get; }

        /// <summary>
        /// async void because it is an event handler. The catch below keeps a failed resolve, setup
        /// or navigation from escaping as an unhandled exception. It returns quietly below Read
        /// access or when no organization is selected.
        /// </summary>
        private async void PlanLicense_Clicked(object sender, EventArgs e)
        {
            if (Access.AccessLevel < ViewAccessLevel.Read || string.IsNullOrWhiteSpace(_selectedOrgId))
            {
                return;
            }

            try
            {
                // Handler or MauiContext is null when the page is not attached to a platform
                // handler. In that case page is null and the click does nothing.
                // GetRequiredService throws if the licensing view is not registered, and the catch
                // below handles that.
                var page = Handler?.MauiContext?.Services.GetRequiredService<OrganizationLicensingView>();
                if (page is null)
                {
                    return;
                }

                var selected = (Shell.Current as AppShell)?.SelectedOrganization;
                // The display name comes from the shell's selected organization only when its id
                // matches _selectedOrgId. For example, if the shell shows org "A" but this page
                // holds "B", the licensing page receives "B" as both id and name.
                await page.SetOrganizationAsync(
                    _selectedOrgId,
                    selected?.OrganizationId == _selectedOrgId ? selected.Name : _selectedOrgId);
                await Navigation.PushAsync(page);
            }
            catch (Exception)
            {
                await DisplayAlertAsync(
                    "Plan & license",
                    "License information could not be opened. Try again after signing in.",
                    "OK");
            }
        }

        /// <summary>
        /// On denial, Access.RequireEdit reports through OperationStatus, and the edit controls are
        /// refreshed so buttons that were left enabled under older permissions become disabled.
        /// </summary>
        private bool RequireOrganizationEdit(string action)
        {
            bool allowed = Access.RequireEdit(OperationStatus, action);
            if (!allowed)
            {
                ApplyEditAccessUi();
            }
            return allowed;
        }

        /// <summary>
        /// Arms are tested top to bottom with case-sensitive Contains, so order decides overlaps.
        /// "set the fund's default income type" contains "income type", so its exact arm must sit
        /// above the income type arm to map to Funds. The generic "fund" arm is last so that more
        /// specific phrases win first. Any unmatched action throws instead of defaulting to a
        /// table.
        /// </summary>
        private static string ReferenceActionTable(string action) => action switch
        {
            _ when action.Contains("maintenance type", StringComparison.Ordinal) => "MaintenanceTypes",
            _ when action.Contains("maintenance area", StringComparison.Ordinal) => "MaintenanceAreas",
            _ when action.Contains("phone type", StringComparison.Ordinal) => "TypesOfPhoneLines",
            _ when action.Contains("phone carrier", StringComparison.Ordinal) => "PhoneCarriers",
            "change the People list fields" or "restore the People list fields" => "Organizations",
            _ when action.Contains("household", StringComparison.Ordinal) => "Households",
            "set the fund's default income type" => "Funds",
            "change financial defaults" => "OrganizationFinancialDefaults",
            _ when action.Contains("budget category", StringComparison.Ordinal) => "BudgetCategories",
            _ when action.Contains("donor type", StringComparison.Ordinal) => "DonorTypes",
            _ when action.Contains("payment method", StringComparison.Ordinal) => "PaymentMethods",
            _ when action.Contains("income type", StringComparison.Ordinal) => "IncomeTypes",
            _ when action.Contains("fund", StringComparison.Ordinal) => "Funds",
            _ => throw new InvalidOperationException("This reference action is unavailable.")
        };

        /// <summary>
        /// A scope is current only if the organization, load generation and token all still match.
        /// When licensed access is enabled, the captured actor must also be non-null and still be
        /// the current access scope. Without licensing, the actor is not checked at all.
        /// </summary>
        private bool CurrentReferenceScope(ReferenceUiScope scope) =>
            scope.OrganizationId == _selectedOrgId &&
            scope.Generation == _loadGeneration &&
            !scope.CancellationToken.IsCancellationRequested &&
            (!_auth.LicensedAccessEnabled || (scope.Actor != null && _auth.IsCurrentAccessScope(scope.Actor)));

        /// <summary>
        /// Returns true only when the save completed and the scope is still current afterwards. A
        /// save that finishes after the user switched organization therefore reports false even
        /// though its write went through.
        /// </summary>
        private async Task<bool> CommitReferenceChangeAsync(
            ReferenceUiScope scope,
            Func<string, CancellationToken, Task> save)
        {
            // The licensed table check asks for Edit on the scope's table with Edit as the cap.
            // Anything lower, including a revoked cache, blocks the save before it runs.
            if (!CurrentReferenceScope(scope) || !Access.CanEdit ||
                (_auth.LicensedAccessEnabled && _auth.LimitCachedTableAccess(
                    scope.Table, scope.OrganizationId, ViewAccessLevel.Edit) < ViewAccessLevel.Edit))
            {
                return false;
            }

            try
            {
                // The organization id and token come from the captured scope, not from the live
                // fields, so the save targets the organization the change began under.
                await save(scope.OrganizationId, scope.CancellationToken);
                return CurrentReferenceScope(scope);
            }
            catch (Exception ex) when (ex is InvalidOperationException or
                OperationCanceledException or DbUpdateException)
            {
                // The warning and reload happen only while the scope is still current. Otherwise
                // the failure is dropped so that a message from the previous organization or
                // account does not appear over the new one.
                if (CurrentReferenceScope(scope))
                {
                    OperationStatus.ShowWarning(ex is OperationCanceledException
                        ? "The account or organization changed. Start the change again."
                        : ex is DbUpdateException
                            ? "The reference change could not be saved. Refresh and try again. Saved records have been kept."
                            : ex.Message);
                    try
                    {
                        // The reload resynchronizes the lists with what is actually stored after a
                        // partial or rejected change. It uses the scope's token, so a switch
                        // during the reload cancels it too.
                        await LoadReferenceDataAsync(scope.CancellationToken);
                    }
                    catch (Exception)
                    {
                        // Any reload failure, including cancellation, clears the cached reference
                        // state instead of leaving lists from before the failed save on screen.
                        ClearReferenceDataState();
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Under licensing, the recorded level (default if the table is absent) is passed through
        /// LimitCachedTableAccess for the selected organization. Without licensing, every table
        /// simply gets the page's own access level.
        /// </summary>
        private ViewAccessLevel ReferenceLevel(string table) =>
            _auth.LicensedAccessEnabled
                ? _auth.LimitCachedTableAccess(
                    table, _selectedOrgId, _referenceAccess.GetValueOrDefault(table))
                : Access.AccessLevel;

        /// <summary>
        /// True when every table recorded with at least Read still yields at least Read after
        /// LimitCachedTableAccess. Entries recorded below Read are ignored. An empty dictionary, or
        /// licensing being disabled, gives true.
        /// </summary>
        private bool ReferenceReadPermissionsCurrent() =>
            !_auth.LicensedAccessEnabled ||
            _referenceAccess.All(pair => pair.Value < ViewAccessLevel.Read ||
                _auth.LimitCachedTableAccess(
                    pair.Key, _selectedOrgId, pair.Value) >= ViewAccessLevel.Read);

        private void ApplyReferenceDataAvailability()
        {
            // The tab is shown without licensing. Under licensing it is shown only if at least one
            // of ReferenceTableNames reaches Read.
            bool anyReferenceData = !_auth.LicensedAccessEnabled ||
                ReferenceTableNames.Any(table => ReferenceLevel(table) >= ViewAccessLevel.Read);

            // FindByName with type patterns means a missing or differently typed element is
            // skipped instead of throwing.
            if (FindByName("TabReferenceDataBtn") is View tabButton)
            {
                tabButton.IsVisible = anyReferenceData;
            }
            if (FindByName("OverviewReferenceBtn") is View overviewButton)
            {
                overviewButton.IsVisible = anyReferenceData;
            }
            if (FindByName("TabReferenceDataRoot") is View panel)
            {
                panel.IsEnabled = anyReferenceData;
                // The panel stays hidden, even when data is available, unless the reference tab is
                // the active one, so this call does not override tab switching.
                panel.IsVisible = anyReferenceData &&
                    _activeTabName == "TabReferenceDataRoot";
            }

            // Without licensing, only tab visibility is adjusted here. The per-table panel,
            // heading and default-button rules below apply only under licensed access.
            if (!_auth.LicensedAccessEnabled)
            {
                return;
            }

            if (FindByName("PeopleListColumnsAdmin") is CollectionView columnsEditor)
            {
                columnsEditor.IsEnabled = _canEditOrganizationAccess &&
                    ReferenceLevel("Organizations") >= ViewAccessLevel.Edit;
            }

            var referencePanels = new[]
            {
                ("Organizations", "PeopleFieldsReferencePanel"),
                ("Funds", "FundsReferencePanel"),
                ("IncomeTypes", "IncomeTypesReferencePanel"),
                ("PaymentMethods", "PaymentMethodsReferencePanel"),
                ("DonorTypes", "DonorTypesReferencePanel"),
                ("BudgetCategories", "BudgetCategoriesReferencePanel"),
                ("Households", "HouseholdsReferencePanel"),
                ("MaintenanceTypes", "MaintenanceTypesReferencePanel"),
                ("MaintenanceAreas", "MaintenanceAreasReferencePanel"),
                ("TypesOfPhoneLines", "PhoneTypesReferencePanel"),
                ("PhoneCarriers", "PhoneCarriersReferencePanel")
            };
            foreach (var (table, panelName) in referencePanels)
            {
                var level = ReferenceLevel(table);
                if (FindByName(panelName) is View referencePanel)
                {
                    referencePanel.IsVisible = level >= ViewAccessLevel.Read;
                }

                // Phone line types and carriers are never editable from this page, whatever the
                // level. For other tables, Edit is needed both on the table and on the page as
                // recorded in _canEditOrganizationAccess.
                bool editable = level >= ViewAccessLevel.Edit && _canEditOrganizationAccess &&
                    table is not ("TypesOfPhoneLines" or "PhoneCarriers");
                if (FindByName(panelName) is Element root)
                {
                    // Walks the whole logical subtree and sets enabled state only on Button, Entry
                    // and Switch. Other controls inside the panel keep their own state.
                    foreach (var child in ReferenceDescendants(root))
                    {
                        if (child is Button or Entry or Switch)
                        {
                            ((View)child).IsEnabled = editable;
                        }
                    }
                }
            }

            const ViewAccessLevel canRead = ViewAccessLevel.Read;
            const ViewAccessLevel canEdit = ViewAccessLevel.Edit;
            // Each section heading and its note are shown when any table in that section is
            // readable. For example, a user who can read only DonorTypes still sees the financial
            // heading.
            bool financialReferenceVisible =
                new[] { "Funds", "IncomeTypes", "PaymentMethods", "DonorTypes", "BudgetCategories" }
                    .Any(table => ReferenceLevel(table) >= canRead);
            foreach (string name in new[] { "FinancialReferenceHeading", "FinancialReferenceNote" })
            {
                if (FindByName(name) is View financialHeading)
                {
                    financialHeading.IsVisible = financialReferenceVisible;
                }
            }
            bool maintenanceReferenceVisible =
                ReferenceLevel("MaintenanceTypes") >= canRead ||
                ReferenceLevel("MaintenanceAreas") >= canRead;
            foreach (string name in new[] { "MaintenanceReferenceHeading", "MaintenanceReferenceNote" })
            {
                if (FindByName(name) is View maintenanceHeading)
                {
                    maintenanceHeading.IsVisible = maintenanceReferenceVisible;
                }
            }
            bool phoneReferenceVisible =
                ReferenceLevel("TypesOfPhoneLines") >= ViewAccessLevel.Read ||
                ReferenceLevel("PhoneCarriers") >= ViewAccessLevel.Read;
            foreach (string name in new[] { "PhoneReferenceHeading", "PhoneReferenceNote" })
            {
                if (FindByName(name) is View phoneHeading)
                {
                    phoneHeading.IsVisible = phoneReferenceVisible;
                }
            }
            // Each set-default button needs Edit on OrganizationFinancialDefaults and page edit
            // rights. It also needs only Read, not Edit, on the table whose value is picked.
            bool defaultsEditable = _canEditOrganizationAccess &&
                ReferenceLevel("OrganizationFinancialDefaults") >= canEdit;
            var defaultButtons = new[]
            {
                ("SetDefaultFundBtn", "Funds"),
                ("SetDefaultIncomeTypeBtn", "IncomeTypes"),
                ("SetDefaultPaymentMethodBtn", "PaymentMethods"),
                ("SetDefaultDonorTypeBtn", "DonorTypes")
            };
            foreach (var (name, table) in defaultButtons)
            {
                if (FindByName(name) is Button defaultButton)
                {
                    defaultButton.IsEnabled = defaultsEditable && ReferenceLevel(table) >= canRead;
                }
            }
            // Saving a fund's default income type needs Edit on Funds and Read on IncomeTypes.
            // Clearing it touches only the fund, so the clear button needs Funds Edit alone.
            bool incomeTypeDefaultEditable = _canEditOrganizationAccess &&
                ReferenceLevel("Funds") >= canEdit && ReferenceLevel("IncomeTypes") >= canRead;
            SaveFundIncomeTypeDefaultBtn.IsEnabled = incomeTypeDefaultEditable;
            ClearFundIncomeTypeDefaultBtn.IsEnabled =
                _canEditOrganizationAccess && ReferenceLevel("Funds") >= canEdit;
            FundDefaultIncomeTypePicker.IsEnabled = incomeTypeDefaultEditable;

            // Removing an income type is deliberately disabled.
            if (FindByName("RemoveIncomeTypeBtn") is Button removeIncomeTypeButton)
            {
                removeIncomeTypeButton.IsEnabled = false;
            }
            if (FindByName("IncomeTypeRemovalReviewNote") is View incomeTypeReviewNote)
            {
                incomeTypeReviewNote.IsVisible = true;
            }
        }

        /// <summary>
        /// Depth-first, pre-order, lazily yielded walk of logical children. A root that is not an
        /// IElementController yields nothing. Recursion depth follows the depth of the element
        /// tree.
        /// </summary>
        private static IEnumerable<Element> ReferenceDescendants(Element root)
        {
            if (root is not IElementController controller)
            {
                yield break;
            }

            foreach (var child in controller.LogicalChildren)
            {
                yield return child;
                foreach (var nested in ReferenceDescendants(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Caches Access.CanEdit into _canEditOrganizationAccess first, because the
        /// ApplyReferenceDataAvailability call at the end reads that field to decide which
        /// reference controls stay enabled.
        /// </summary>
        private void ApplyEditAccessUi()
        {
            _canEditOrganizationAccess = Access.CanEdit;
            if (FindByName("OrganizationAccessReadOnlyNotice") is Label notice)
            {
                notice.IsVisible = !Access.CanEdit;
            }
            if (FindByName("RolePermissionsReadOnlyNotice") is Label roleNotice)
            {
                roleNotice.IsVisible = !Access.CanEdit;
            }

            // Only buttons listed in OrganizationMutationButtonNames that resolve as Button are
            // toggled. Names that are not found are skipped.
            foreach (string name in OrganizationMutationButtonNames)
            {
                if (FindByName(name) is Button button)
                {
                    button.IsEnabled = Access.CanEdit;
                }
            }

            // Toolbar items are not found by name, so their enabled state is set directly on the
            // held references.
            _saveToolbarItem.IsEnabled = Access.CanEdit;
            _deleteToolbarItem.IsEnabled = Access.CanEdit;
            UpdateDeleteToolbarVisibility();
            ApplyReferenceDataAvailability();
        }
    }
}
