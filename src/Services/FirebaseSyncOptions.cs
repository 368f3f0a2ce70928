/*
 * Holds the settings that turn backend synchronization on and point it at a project, namespace,
 * identity and token services, and a long set of named endpoints. It also carries flags for
 * authentication, generation publishing, streaming, incremental sync, upload merging and
 * verification, and background scheduling. Every property is publicly settable and starts with a
 * value. Each endpoint string starts empty.
 */
namespace CharitySync.Services;

/// <summary>
/// A mutable settings class with no validation, so no setter here enforces any range or format.
/// </summary>
public class FirebaseSyncOptions
{
    /// <summary>
    /// False by default, as are most flags. IncrementalSyncEnabled, MergeByLatestUpdate,
    /// VerifyAfterUpload and BackgroundSyncEnabled are the exceptions and start true.
    /// </summary>
    public bool Enabled { get; set; }
    public string FirebaseProjectId { get; set; } = "your-firebase-project-id";
    public string DatabaseNamespace { get; set; } = string.Empty;
    public bool AllowProductionBackendInDebug { get; set; }
    public string IdentityToolkitBaseUrl { get; set; } = "https://identitytoolkit.googleapis.com/v1";
    public string SecureTokenBaseUrl { get; set; } = "https://securetoken.googleapis.com/v1";
    /// <summary>
    /// Starts empty, so no key is built into the defaults.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;
    public bool AutoEnrollFirebaseUsers { get; set; }
    public bool FirebaseAuthoritativeAuthentication { get; set; }
    public string IdentityLinkEndpoint { get; set; } = string.Empty;
    public bool BackendGenerationPublishingEnabled { get; set; }
    public bool ScopedGenerationReadsEnabled { get; set; }
    public bool SignalStreamingEnabled { get; set; }
    public string GenerationPublishEndpoint { get; set; } = string.Empty;
    public string MemberBootstrapEndpoint { get; set; } = string.Empty;
    public string OrganizationEntitlementsEndpoint { get; set; } = string.Empty;
    public string AccountOnboardingEndpoint { get; set; } = string.Empty;
    public string OrganizationLicensingEndpoint { get; set; } = string.Empty;
    public string PersonIntakeEndpoint { get; set; } = string.Empty;
    public string CreatePaidCheckoutEndpoint { get; set; } = string.Empty;
    public string PurchaseSetupEndpoint { get; set; } = string.Empty;
    public string CreateLicensedOrganizationEndpoint { get; set; } = string.Empty;
    public string PasswordResetPolicyEndpoint { get; set; } = string.Empty;
    public string PasswordResetPreparationEndpoint { get; set; } = string.Empty;
    public string MemberIdentityReconciliationEndpoint { get; set; } = string.Empty;
    public string MemberDirectoryLinkEndpoint { get; set; } = string.Empty;
    public string IdentityAuditEndpoint { get; set; } = string.Empty;
    public string OrphanIdentityDisableEndpoint { get; set; } = string.Empty;
    public string PersonalDataExportEndpoint { get; set; } = string.Empty;
    public string AccountDeletionRequestEndpoint { get; set; } = string.Empty;
    public string TrainingDocumentEndpoint { get; set; } = string.Empty;
    public string AuditActivityEndpoint { get; set; } = string.Empty;
    public string OrganizationLifecycleEndpoint { get; set; } = string.Empty;
    public string AttendanceCheckInEndpoint { get; set; } = string.Empty;
    public bool IncrementalSyncEnabled { get; set; } = true;
    public string SyncCommandEndpoint { get; set; } = string.Empty;
    public string SyncChangesEndpoint { get; set; } = string.Empty;
    public string SyncSnapshotEndpoint { get; set; } = string.Empty;
    public string FinancialConflictGroupEndpoint { get; set; } = string.Empty;
    public string FinancialGroupCommandEndpoint { get; set; } = string.Empty;
    public string SyncUsageAdministrationEndpoint { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = "https://your-firebase-project-default-rtdb.firebaseio.example";
    /// <summary>
    /// Defaults to false, while MergeByLatestUpdate defaults to true. Nothing here prevents both
    /// from being set at once.
    /// </summary>
    public bool ReplaceExistingNodes { get; set; }
    public bool MergeByLatestUpdate { get; set; } = true;
    public bool VerifyAfterUpload { get; set; } = true;
    public bool BackgroundSyncEnabled { get; set; } = true;
    /// <summary>
    /// Defaults to 15 minutes. The setter accepts zero or negative values, since no range is
    /// enforced.
    /// </summary>
    public int BackgroundSyncIntervalMinutes { get; set; } = 15;
    /// <summary>
    /// Defaults to 3600 seconds, which is one hour, and it has no lower bound here.
    /// </summary>
    public int NearRealtimePollSeconds { get; set; } = 3600;
}
