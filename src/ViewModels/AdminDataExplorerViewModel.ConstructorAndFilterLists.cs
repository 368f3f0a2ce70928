/*
 * Gathers the bindable state for an administrative explorer of the local database and wires it to
 * injected services. The panels covered are tables, the sync queue, conflicts, health, users, sync
 * usage, integrity, backups, diagnostics and settings. Each [ObservableProperty] field gets a
 * generated public property with change notification, and the defaults are the texts shown before
 * anything loads. The constructor stores every dependency, creates the page access state and
 * subscribes to its CanEdit changes, then calls Initialize last. SelectedTableType resolves the
 * chosen table name to an entity type through the name map.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using CharitySync.Data;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.ViewModels;

/// <summary>
/// Provides an administrative explorer of the local offline database.
/// </summary>
public partial class AdminDataExplorerViewModel : ObservableObject
{
    /// <summary>
    /// Starts as an empty array rather than null, so code reading it before the first user load
    /// sees zero items.
    /// </summary>
    private IReadOnlyList<AdminUserDirectoryItem> _allAdminUsers = [];
    private IReadOnlyList<AdminDataIntegrityIssue> _allIntegrityIssues = [];
    /// <summary>
    /// Maps a table name to its entity type for SelectedTableType. It is built with no comparer, so
    /// lookups use the default ordinal, case-sensitive string comparison.
    /// </summary>
    private readonly Dictionary<string, Type> _typeByName = new();
    /// <summary>
    /// Created with the default string comparer, so entity names match only with exact casing.
    /// </summary>
    private readonly HashSet<string> _editableEntityNames = new();
    private readonly HashSet<string> _readOnlyEntityNames = new();

    /// <summary>
    /// The generated Tables property raises change notifications when the whole collection is
    /// replaced. Changes inside the collection are reported by ObservableCollection itself.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _tables = new();
    [ObservableProperty] private string _selectedTable = string.Empty;
    [ObservableProperty] private ObservableCollection<EntityWrapper> _items = new();
    [ObservableProperty] private ObservableCollection<SyncOutboxQueueItem> _deadLetters = new();
    /// <summary>
    /// This is the placeholder text shown until queue issues are loaded. The counts below stay at
    /// zero until then.
    /// </summary>
    [ObservableProperty] private string _queueSummaryText = "No synchronization issues loaded.";
    [ObservableProperty] private string _retrySelectedText = "Retry selected";
    [ObservableProperty] private int _loadedQueueIssueCount;
    [ObservableProperty] private int _failedQueueIssueCount;
    [ObservableProperty] private int _waitingQueueIssueCount;
    [ObservableProperty] private int _selectedQueueIssueCount;
    /// <summary>
    /// Stays false until set, so retrying is unavailable before any queue item is selected.
    /// </summary>
    [ObservableProperty] private bool _canRetrySelected;
    [ObservableProperty] private ObservableCollection<SyncConflictQueueItem> _conflicts = new();
    [ObservableProperty] private string _conflictSummaryText = "No synchronization conflicts loaded.";
    [ObservableProperty] private int _selectedConflictCount;
    [ObservableProperty] private bool _canResolveSelectedConflicts;
    [ObservableProperty] private string _acceptFirebaseText = "Accept Firebase";
    [ObservableProperty] private string _retryLocalEditText = "Retry local edit";
    /// <summary>
    /// Getter-only with an initializer, so one OperationStatus instance is bound for the view
    /// model's whole lifetime.
    /// </summary>
    public OperationStatus OperationStatus { get; } = new();

    /// <summary>
    /// Computed on every read with no backing field, so the view sees a new value only when a
    /// change notification names this property. For example, with two selected conflicts, one of
    /// which is in a table listed in ReceiptAndPaymentConflictTables, the Any call finds a match
    /// and the result is false even though CanResolveSelectedConflicts is true.
    /// </summary>
    public bool CanAcceptIndividualConflicts =>
        CanResolveSelectedConflicts
        && !Conflicts.Any(item => item.IsSelected
            && ReceiptAndPaymentConflictTables.Contains(item.TableName));

    /// <summary>
    /// Same shape as the property above, but it blocks retrying when any selected conflict's item
    /// has RequiresFinancialReview set. Unselected conflicts never affect the result, and with no
    /// conflicts it equals CanResolveSelectedConflicts.
    /// </summary>
    public bool CanRetrySelectedConflicts =>
        CanResolveSelectedConflicts
        && !Conflicts.Any(item => item.IsSelected && item.Item.RequiresFinancialReview);

    [ObservableProperty] private string _cloudSyncStatus = string.Empty;
    [ObservableProperty] private string _cloudSyncProject = string.Empty;
    [ObservableProperty] private string _adminProjectTitle = string.Empty;
    [ObservableProperty] private string _cloudSyncAccount = string.Empty;
    [ObservableProperty] private string _cloudSyncOperation = string.Empty;
    [ObservableProperty] private string _cloudSyncOperationDetail = string.Empty;
    [ObservableProperty] private ObservableCollection<AdminHealthCheck> _healthChecks = new();
    [ObservableProperty] private string _healthOverview = "Health has not been checked.";
    [ObservableProperty] private string _healthRecommendation = "Refresh to check local status.";
    [ObservableProperty] private string _healthDiskSummary = "0 need attention";
    [ObservableProperty] private string _healthDatabaseSummary = "0 critical";
    [ObservableProperty] private string _healthCheckedText = string.Empty;
    [ObservableProperty] private string _healthBackupSummary = string.Empty;
    [ObservableProperty] private ObservableCollection<AdminUserDirectoryItem> _adminUsersCollection = new();
    [ObservableProperty] private string _adminUserSearchText = string.Empty;
    /// <summary>
    /// The default matches the first entry of AdminUserFilters, so the selector opens on a value
    /// that exists in its list.
    /// </summary>
    [ObservableProperty] private string _selectedAdminUserFilter = "All users";
    [ObservableProperty] private string _adminUserSummary = "Open Users to load the local directory.";
    [ObservableProperty] private string _adminUserCount = "0 users";
    [ObservableProperty] private string _adminApprovedUserCount = "0 approved";
    [ObservableProperty] private string _adminPendingUserCount = "0 pending";
    [ObservableProperty] private string _adminNeedsAttentionUserCount = "0 need attention";
    [ObservableProperty] private string _adminApplicationAdminCount = "0 application admins";
    [ObservableProperty] private AdminUserDirectoryItem? _selectedAdminUser;
    [ObservableProperty] private string _adminUserDetail = "Select a user to manage login or platform access.";
    /// <summary>
    /// Collection-expression list exposed read-only. Its first entry is the initial
    /// SelectedAdminUserFilter.
    /// </summary>
    public IReadOnlyList<string> AdminUserFilters { get; } =
        ["All users", "Needs attention", "Approved access", "Pending access", "Application admins", "No organization"];
    [ObservableProperty] private ObservableCollection<FirebaseSyncUsageUser> _syncUsageUsers = new();
    [ObservableProperty] private string _syncUsageSummary = "Load the central report to review per-user synchronization downloads and limits.";
    [ObservableProperty] private string _syncUsageActiveToday = "0 active today";
    [ObservableProperty] private string _syncUsageRequests = "0 requests";
    [ObservableProperty] private string _syncUsageDownload = "0 B";
    [ObservableProperty] private string _syncUsageNearLimit = "0 near limit";
    [ObservableProperty] private ObservableCollection<FirebaseSyncUsageRequestDetail> _syncUsageSelectedRequests = new();
    [ObservableProperty] private string _syncUsageSelectedRequestsSummary = "Select an account to review its recent payload requests.";
    [ObservableProperty] private string _syncUsageSelectedRequestsTitle = string.Empty;
    [ObservableProperty] private string _syncUsageSelectedPagesText = string.Empty;
    [ObservableProperty] private string _syncPolicyOverview = "Select a user to review or change their daily limit.";
    [ObservableProperty] private ObservableCollection<AdminDataIntegrityIssue> _integrityIssuesCollection = new();
    [ObservableProperty] private string _integritySearchText = string.Empty;
    /// <summary>
    /// Matches the first entry of IntegrityFilters, so the integrity filter starts on the
    /// unfiltered choice.
    /// </summary>
    [ObservableProperty] private string _selectedIntegrityFilter = "All issues";
    [ObservableProperty] private string _integritySummary = "Open Integrity to scan the local cache.";
    [ObservableProperty] private string _integrityScannedText = "Not scanned";
    [ObservableProperty] private string _integrityCriticalSummary = "0 critical";
    [ObservableProperty] private string _integrityReviewSummary = "0 to review";
    [ObservableProperty] private string _integrityEmptySummary = "No local scan has run.";
    /// <summary>
    /// The options offered for SelectedIntegrityFilter; the first one is the initial selection.
    /// </summary>
    public IReadOnlyList<string> IntegrityFilters { get; } =
        ["All issues", "Critical", "Review", "People and access", "Finance", "Synchronization"];
    [ObservableProperty] private ObservableCollection<AdminBackupCatalogItem> _backupCatalogItems = new();
    [ObservableProperty] private string _backupSummary = "Open Backups to inspect local recovery points.";
    [ObservableProperty] private string _backupDirectoryPath = "Backup directory has not been loaded.";
    [ObservableProperty] private string _backupCount = "0 backups";
    [ObservableProperty] private string _backupVerifiedCount = "0 verified";
    [ObservableProperty] private string _backupNeedsAttentionCount = "0 need attention";
    [ObservableProperty] private string _backupRetentionSummary = "0 retention reviews";
    [ObservableProperty] private string _backupLastPreparedSummary = "No restore is currently prepared.";
    [ObservableProperty] private AdminBackupCatalogItem? _selectedBackupCatalogItem;
    [ObservableProperty] private ObservableCollection<ApplicationDiagnosticEntry> _diagnosticsEntries = new();
    [ObservableProperty] private string _diagnosticsSearchText = string.Empty;
    /// <summary>
    /// Matches the first entry of DiagnosticLevels.
    /// </summary>
    [ObservableProperty] private string _selectedDiagnosticLevel = "All levels";
    [ObservableProperty] private string _diagnosticLogText = "No log entries";
    public IReadOnlyList<string> DiagnosticLevels { get; } =
        ["All levels", "Critical", "Error", "Warning", "Information", "Debug", "Trace"];
    /// <summary>
    /// Empty until diagnostics are read, so it is never null.
    /// </summary>
    private IReadOnlyList<ApplicationDiagnosticEntry> _allDiagnosticEntries = [];

    /// <summary>
    /// Initial display text for the Firebase setting, shown before Initialize or later code
    /// replaces it.
    /// </summary>
    [ObservableProperty] private string _settingsFirebase = "OFF - local emulators";
    [ObservableProperty] private string _backupStatus = string.Empty;

    // Create Organization fields
    private string _newOrgName = string.Empty;
    /// <summary>
    /// These plain fields have no generated property, so assigning them raises no change
    /// notification on its own.
    /// </summary>
    private string _newOrgDescription = string.Empty;
    private string _newOrgCity = string.Empty;
    private string _newOrgState = string.Empty;
    private string _settingsStatus = string.Empty;

    /// <summary>
    /// The last five services are optional and default to null. Callers may leave them out, and
    /// those fields then stay null.
    /// </summary>
    public AdminDataExplorerViewModel(
        DatabaseContext context,
        IApplicationDataSessionFactory sessions,
        ISyncOutboxService syncOutbox,
        ISyncConflictResolutionService syncConflicts,
        ISeedPackService seedPacks,
        IOptions<FirebaseSyncOptions> firebaseOptions,
        AuthService authService,
        IAdminActionConfirmationService adminConfirmation,
        IVerifiedDatabaseBackupService databaseBackup,
        IApplicationDiagnosticsService diagnostics,
        IAdminHealthService adminHealth,
        IRemoteSyncMonitorService syncMonitor,
        IAdminUserDirectoryService adminUsers,
        IFirebaseSyncUsageAdministrationService syncUsageAdministration,
        IAdminDataIntegrityService dataIntegrity,
        IAdminBackupCatalogService backupCatalog,
        IPortableRecoveryPackageService portableRecovery,
        IPortableRecoveryPasswordDialogService recoveryPasswords,
        IFirebaseMemberIdentityService memberIdentityService,
        IConfirmationDialogService confirmationDialogs,
        IFirebaseSyncService? firebaseSyncService = null,
        ILocalDataCleanupService? cleanupService = null,
        IFirebaseIncrementalSyncService? incrementalSyncService = null,
        IFinancialConflictGroupResolutionService? financialGroupConflicts = null,
        IFinancialPostingService? financialPosting = null)
    {
        _context = context;
        _sessions = sessions;
        _syncOutbox = syncOutbox;
        _syncConflicts = syncConflicts;
        _financialGroupConflicts = financialGroupConflicts;
        _financialPosting = financialPosting;
        _seedPacks = seedPacks;
        // Stores the options object read from Value once at construction, rather than keeping the
        // IOptions wrapper.
        _firebaseOptions = firebaseOptions.Value;
        _authService = authService;
        _adminConfirmation = adminConfirmation;
        _databaseBackup = databaseBackup;
        _diagnostics = diagnostics;
        _adminHealth = adminHealth;
        _syncMonitor = syncMonitor;
        _adminUsers = adminUsers;
        _syncUsageAdministration = syncUsageAdministration;
        _dataIntegrity = dataIntegrity;
        _backupCatalog = backupCatalog;
        _portableRecovery = portableRecovery;
        _recoveryPasswords = recoveryPasswords;
        _memberIdentityService = memberIdentityService;
        _confirmationDialogs = confirmationDialogs;
        // Created after every service field is assigned, using the same authService the view model
        // keeps.
        Access = new PageAccessState(authService, "AdminDataExplorerView", "Data administration");
        // The handler ignores every property except CanEdit. When editing is lost it first clears
        // any financial group review. In both directions it then recomputes the conflict counts,
        // so the conflict action flags follow the new access level.
        Access.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(Access.CanEdit))
            {
                if (!Access.CanEdit)
                {
                    ClearFinancialGroupReview();
                }
                UpdateConflictCounts();
            }
        };
        // The optional services are assigned after the subscription but before Initialize, so
        // Initialize sees them set or null as passed.
        _firebaseSyncService = firebaseSyncService;
        _incrementalSyncService = incrementalSyncService;
        _cleanupService = cleanupService;

        // Runs last so that all fields, Access and the CanEdit handler are in place before
        // initialization starts.
        Initialize();
    }

    /// <summary>
    /// Returns null when no usable table is selected or when the name has no entry in the type map.
    /// For example, with SelectedTable set to " ", the whitespace check fails and null is returned
    /// without a lookup.
    /// </summary>
    public Type? SelectedTableType
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SelectedTable))
            {
                // TryGetValue avoids an exception for names that are not yet registered in the
                // map.
                if (_typeByName.TryGetValue(SelectedTable, out var type))
                {
                    return type;
                }
            }

            return null;
        }
    }
}
