/*
 * Holds the bindable state of an administration screen for local and synced data: readonly
 * references to the injected services, change counters, busy flags, selections and review objects.
 * Every public property apart from the licensing flag, Access and the generated SelectedItem keeps
 * its value in a backing field and writes through ObservableObject.SetProperty. Bindings are
 * therefore notified only when a value actually changes. SelectedItem comes from the
 * CommunityToolkit source generator, which is why the class is declared partial. The licensing
 * flag and its fixed message give callers a single check and text to use while licensed access is
 * enabled.
 */
using CharitySync.Data;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace CharitySync.ViewModels;

public partial class AdminDataExplorerViewModel : ObservableObject
{
    /// <summary>
    /// These service fields are readonly, so each is assigned only in a constructor or field
    /// initializer and can never be swapped for another instance afterwards.
    /// </summary>
    private readonly DatabaseContext _context;
    private readonly IApplicationDataSessionFactory _sessions;
    private readonly IFirebaseSyncService _firebaseSyncService;
    private readonly IFirebaseIncrementalSyncService _incrementalSyncService;
    private readonly ILocalDataCleanupService _cleanupService;
    private readonly ISyncOutboxService _syncOutbox;
    private readonly ISyncConflictResolutionService _syncConflicts;
    private readonly IFinancialConflictGroupResolutionService _financialGroupConflicts;
    private readonly IFinancialPostingService _financialPosting;
    private readonly ISeedPackService _seedPacks;
    private readonly FirebaseSyncOptions _firebaseOptions;
    private readonly AuthService _authService;
    private readonly IAdminActionConfirmationService _adminConfirmation;
    private readonly IVerifiedDatabaseBackupService _databaseBackup;
    private readonly IApplicationDiagnosticsService _diagnostics;
    private readonly IAdminHealthService _adminHealth;
    private readonly IRemoteSyncMonitorService _syncMonitor;
    private readonly IAdminUserDirectoryService _adminUsers;
    private readonly IFirebaseSyncUsageAdministrationService _syncUsageAdministration;
    private readonly IAdminDataIntegrityService _dataIntegrity;
    private readonly IAdminBackupCatalogService _backupCatalog;
    private readonly IPortableRecoveryPackageService _portableRecovery;
    private readonly IPortableRecoveryPasswordDialogService _recoveryPasswords;
    private readonly IFirebaseMemberIdentityService _memberIdentityService;
    private readonly IConfirmationDialogService _confirmationDialogs;
    private AdminHealthSnapshot _lastHealthSnapshot;
    private int _syncUsageDetailsGeneration;
    private int _financialGroupReviewGeneration;
    private string _reviewedFinancialConflictId;
    /// <summary>
    /// As a public const, this text is copied into every assembly that references it at compile
    /// time, so changing it requires those assemblies to be rebuilt before they show the new
    /// wording.
    /// </summary>
    public const string LicensedDataAdministrationMessage =
        "Data administration is unavailable while licensed access is enabled. This workspace needs organization and module limits before it can safely display cached records. Use the authorized People, Finance and Operations pages. Saved records and recovery evidence remain on this device.";

    /// <summary>
    /// This is computed on every read and raises no PropertyChanged of its own. When _authService
    /// is null, the null-conditional gives null, null == true is false, and the property reports
    /// data administration as available.
    /// </summary>
    public bool LicensedDataAdministrationUnavailable =>
        _authService?.LicensedAccessEnabled == true;

    /// <summary>
    /// Access is get-only, so it can be assigned only during construction; the PageAccessState
    /// instance it holds stays the same for the view model's lifetime.
    /// </summary>
    public PageAccessState Access { get; }
    private bool _debugFirebaseSettingChangeInProgress;
    private string _financialEvidenceReviewMember;
    private string _historicalRecoveryMember;
    private string _historicalSourceRepairMember;
    private string _historicalSourceRepairConflict;
    private string _historicalSourceRepairOrganization;
    /// <summary>
    /// The CommunityToolkit generator turns this field into a public SelectedItem property with
    /// change notification, plus partial OnSelectedItemChanging and OnSelectedItemChanged hooks.
    /// Code should set SelectedItem, not this field, or no notification is raised.
    /// </summary>
    [ObservableProperty]
    private EntityWrapper? _selectedItem;
    private int _createdCount;
    /// <summary>
    /// SetProperty compares the old and new values with EqualityComparer&lt;T&gt;.Default, and only
    /// on a difference does it store the value and raise PropertyChanged. For example, setting
    /// CreatedCount from 3 to 3 raises nothing, while setting it from 3 to 4 notifies once.
    /// </summary>
    public int CreatedCount
    {
        get => _createdCount;
        set => this.SetProperty(ref _createdCount, value);
    }

    private int _updatedCount = 0;
    public int UpdatedCount
    {
        get => _updatedCount;
        set => this.SetProperty(ref _updatedCount, value);
    }

    private int _deletedCount = 0;
    public int DeletedCount
    {
        get => _deletedCount;
        set => this.SetProperty(ref _deletedCount, value);
    }

    private int _deadLetterCount;
    public int DeadLetterCount
    {
        get => _deadLetterCount;
        set => this.SetProperty(ref _deadLetterCount, value);
    }

    private bool _debugFirebaseTestingEnabled;
    public bool DebugFirebaseTestingEnabled
    {
        get => _debugFirebaseTestingEnabled;
        set => this.SetProperty(ref _debugFirebaseTestingEnabled, value);
    }

    private int _selectedDeadLetterCount;
    public int SelectedDeadLetterCount
    {
        get => _selectedDeadLetterCount;
        set => this.SetProperty(ref _selectedDeadLetterCount, value);
    }

    private bool _hasFirebaseCredentials = false;
    public bool HasFirebaseCredentials
    {
        get => _hasFirebaseCredentials;
        set => this.SetProperty(ref _hasFirebaseCredentials, value);
    }

    /// <summary>
    /// This flag and HasSelectedConflict are stored values, not derived from any review object, so
    /// whatever changes the underlying review or selection must also set them to keep the view
    /// consistent.
    /// </summary>
    private bool _hasFinancialGroupReview;
    public bool HasFinancialGroupReview
    {
        get => _hasFinancialGroupReview;
        set => this.SetProperty(ref _hasFinancialGroupReview, value);
    }

    private bool _hasSelectedConflict;
    public bool HasSelectedConflict
    {
        get => _hasSelectedConflict;
        set => this.SetProperty(ref _hasSelectedConflict, value);
    }

    /// <summary>
    /// Each busy flag below holds only what it was last set to. Code that starts the matching work
    /// must clear it again on every exit path, including exceptions, or the flag stays true.
    /// </summary>
    private bool _isLoadingRemoteConflicts;
    public bool IsLoadingRemoteConflicts
    {
        get => _isLoadingRemoteConflicts;
        set => this.SetProperty(ref _isLoadingRemoteConflicts, value);
    }

    private bool _isLoadingSyncUsage;
    public bool IsLoadingSyncUsage
    {
        get => _isLoadingSyncUsage;
        set => this.SetProperty(ref _isLoadingSyncUsage, value);
    }

    private bool _isSavingSyncUsageLimit;
    public bool IsSavingSyncUsageLimit
    {
        get => _isSavingSyncUsageLimit;
        set => this.SetProperty(ref _isSavingSyncUsageLimit, value);
    }

    private bool _isScanningDataIntegrity;
    public bool IsScanningDataIntegrity
    {
        get => _isScanningDataIntegrity;
        set => this.SetProperty(ref _isScanningDataIntegrity, value);
    }

    private bool _isLoadingBackupCatalog;
    public bool IsLoadingBackupCatalog
    {
        get => _isLoadingBackupCatalog;
        set => this.SetProperty(ref _isLoadingBackupCatalog, value);
    }

    private FinancialRecoveryEvidenceReview _financialRecoveryReview;
    public FinancialRecoveryEvidenceReview FinancialRecoveryReview
    {
        get => _financialRecoveryReview;
        set => this.SetProperty(ref _financialRecoveryReview, value);
    }

    /// <summary>
    /// This selection is stored independently of FinancialRecoveryReview, so replacing the review
    /// leaves the old entry selected until it is set separately.
    /// </summary>
    private FinancialRecoveryEvidenceEntry _selectedFinancialRecoveryEntry;
    public FinancialRecoveryEvidenceEntry SelectedFinancialRecoveryEntry
    {
        get => _selectedFinancialRecoveryEntry;
        set => this.SetProperty(ref _selectedFinancialRecoveryEntry, value);
    }

    private bool _isPortableRecoveryOperationInProgress;
    public bool IsPortableRecoveryOperationInProgress
    {
        get => _isPortableRecoveryOperationInProgress;
        set => this.SetProperty(ref _isPortableRecoveryOperationInProgress, value);
    }

    private FinancialHistoricalReferenceReview _historicalReferenceRestoreReview;
    public FinancialHistoricalReferenceReview HistoricalReferenceRestoreReview
    {
        get => _historicalReferenceRestoreReview;
        set => this.SetProperty(ref _historicalReferenceRestoreReview, value);
    }

    private bool _isHistoricalReferenceRestoreInProgress;
    public bool IsHistoricalReferenceRestoreInProgress
    {
        get => _isHistoricalReferenceRestoreInProgress;
        set => this.SetProperty(ref _isHistoricalReferenceRestoreInProgress, value);
    }

    /// <summary>
    /// This preview flag is separate from HistoricalReferenceRestoreReview, so setting the review
    /// to null does not clear it; both must be updated together.
    /// </summary>
    private bool _hasHistoricalReferenceRestorePreview;
    public bool HasHistoricalReferenceRestorePreview
    {
        get => _hasHistoricalReferenceRestorePreview;
        set => this.SetProperty(ref _hasHistoricalReferenceRestorePreview, value);
    }

    private FinancialHistoricalRepairRecord _selectedHistoricalReceipt;
    public FinancialHistoricalRepairRecord SelectedHistoricalReceipt
    {
        get => _selectedHistoricalReceipt;
        set => this.SetProperty(ref _selectedHistoricalReceipt, value);
    }

    private bool _isHistoricalSourceRepairInProgress;
    public bool IsHistoricalSourceRepairInProgress
    {
        get => _isHistoricalSourceRepairInProgress;
        set => this.SetProperty(ref _isHistoricalSourceRepairInProgress, value);
    }

    /// <summary>
    /// The preview and review-context flags for source repair are independent booleans; neither one
    /// is set from the other or from SelectedHistoricalReceipt.
    /// </summary>
    private bool _hasHistoricalSourceRepairPreview;
    public bool HasHistoricalSourceRepairPreview
    {
        get => _hasHistoricalSourceRepairPreview;
        set => this.SetProperty(ref _hasHistoricalSourceRepairPreview, value);
    }

    private bool _hasHistoricalSourceRepairReviewContext;
    public bool HasHistoricalSourceRepairReviewContext
    {
        get => _hasHistoricalSourceRepairReviewContext;
        set => this.SetProperty(ref _hasHistoricalSourceRepairReviewContext, value);
    }

    private FinancialHistoricalRepairRecord _selectedProtectedHistoricalReceipt;
    public FinancialHistoricalRepairRecord SelectedProtectedHistoricalReceipt
    {
        get => _selectedProtectedHistoricalReceipt;
        set => this.SetProperty(ref _selectedProtectedHistoricalReceipt, value);
    }

    /// <summary>
    /// Where the assigned type does not override Equals, SetProperty compares references. Mutating
    /// the current instance and assigning it again therefore raises no notification, so a new
    /// instance must be assigned for bindings to refresh.
    /// </summary>
    private FinancialSavedOperationOutcomeReview _savedFinancialOutcome;
    public FinancialSavedOperationOutcomeReview SavedFinancialOutcome
    {
        get => _savedFinancialOutcome;
        set => this.SetProperty(ref _savedFinancialOutcome, value);
    }

    /// <summary>
    /// Raised to ask the view to rebuild the record editor, for example after SelectedItem
    /// changes shape; the view model holds no reference to the editor controls.
    /// </summary>
    public event System.EventHandler EditorRebuildRequested;
}
