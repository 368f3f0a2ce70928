/*
 * Builds the MAUI application object and its dependency-injection container. It first initializes
 * SQLite, then layers configuration: the packaged appsettings.json is required, and two optional
 * JSON files override it. It then registers a JSON file logger and every service, view model and
 * view with a chosen lifetime, and binds option classes by hand from configuration keys. Missing
 * or unparsable values leave an option's existing value in place. After the container is built,
 * the Firebase sync options are read once at startup, so their validation warnings and a summary
 * log line are written before any page needs them.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
using CharitySync.Data;
using CharitySync.Data.Repositories;
using CharitySync.Views;
using CharitySync.Views.Controls;
using CommunityToolkit.Maui;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Maui.Storage;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Messaging;

namespace CharitySync;

/// <summary>
/// Static entry point for app construction; it holds no state beyond the nested validator type and
/// the shared setting lookup used by the Firebase options binding.
/// </summary>
public static class MauiProgram
{
	/// <summary>
	/// Runs registration in a fixed order: configuration sources are added before any options
	/// delegate could run, and the container is built only after every registration. Options
	/// delegates capture builder.Configuration and run later, when each IOptions value is first
	/// resolved, not at the point where they appear here.
	/// </summary>
	public static MauiApp CreateMauiApp()
	{
		// Initializes the bundled SQLite native provider before any database type is constructed;
		// EF Core's SQLite provider needs this done before a connection opens.
		SQLitePCL.Batteries_V2.Init();
		// useDefaults: true lets the builder add its standard default services and configuration
		// before the app-specific ones below.
		var builder = MauiApp.CreateBuilder(useDefaults: true);

		builder
			.UseMauiApp<App>()
			.UseMauiCommunityToolkit()
			.ConfigureMauiHandlers(handlers =>
			{
				// Maps the custom PeopleSplitterView control to its platform handler so the
				// control can render on each platform.
				handlers.AddHandler<PeopleSplitterView, PeopleSplitterHandler>();
			});

			// The packaged settings are mandatory: any failure here aborts app construction rather
			// than continuing with a partial configuration.
			try
			{
				// Blocks synchronously on the async package-file open, because CreateMauiApp is
				// not async and configuration must exist before the container is built.
				using var packagedSettings = FileSystem.OpenAppPackageFileAsync("appsettings.json")
					.GetAwaiter()
					.GetResult();
				// The builder's configuration manager loads a source as soon as it is added, so
				// the stream is read here, before the using declaration disposes it at the end of
				// the try block.
				builder.Configuration.AddJsonStream(packagedSettings);
			}
			catch (Exception exception)
			{
				// Wraps the original exception so the startup crash carries a readable message
				// while keeping the underlying I/O cause as InnerException.
				throw new InvalidOperationException(
					"CharitySync could not load its packaged application configuration.",
					exception);
			}

			// Later sources override earlier ones key by key. A key present here replaces the
			// packaged value, and an absent file is skipped because optional is true.
			builder.Configuration.AddJsonFile("appsettings.Local.json", optional: true, reloadOnChange: false);
			// Added last, so its values win over both the local file and the packaged file for any
			// key they share. reloadOnChange is false, so edits after startup are not picked up.
			builder.Configuration.AddJsonFile("appsettings.Secrets.json", optional: true, reloadOnChange: false);

			// Secure value storage, the database key provider and the DbContext factory are
			// singletons, so every context the factory creates shares one key provider instance.
			builder.Services.AddSingleton<ISecureValueStore, MauiSecureValueStore>();
			builder.Services.AddSingleton<IDatabaseEncryptionKeyProvider, SecureStorageDatabaseEncryptionKeyProvider>();
			builder.Services.AddSingleton<IDbContextFactory<CharitySyncDbContext>, SecureCharitySyncDbContextFactory>();

		builder.ConfigureFonts(fonts =>
		{
			fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
			fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
		});

		// Logs go under the app's private data directory. The provider is created here, outside
		// the container, because logging providers must exist before the container is built.
		var logsPath = Path.Combine(FileSystem.AppDataDirectory, "Logs");
			var structuredLogProvider = new JsonFileLoggerProvider(logsPath);
			builder.Logging.AddProvider(structuredLogProvider);
			// The same provider instance is both the logging sink and IStructuredLogStore, so
			// entries written through any ILogger are what the log store exposes.
			builder.Services.AddSingleton<IStructuredLogStore>(structuredLogProvider);
			builder.Services.AddSingleton<IApplicationDiagnosticsService, ApplicationDiagnosticsService>();
			builder.Services.AddSingleton<IAdminHealthService, AdminHealthService>();
			builder.Services.AddSingleton<IAdminUserDirectoryService, AdminUserDirectoryService>();
			builder.Services.AddSingleton<IAdminDataIntegrityService, AdminDataIntegrityService>();
			builder.Services.AddSingleton<IAdminBackupCatalogService, AdminBackupCatalogService>();
			builder.Services.AddSingleton<IPortableRecoveryPackageService, PortableRecoveryPackageService>();
			builder.Services.AddSingleton<IPortableRecoveryPasswordDialogService, PortableRecoveryPasswordDialogService>();
			builder.Services.AddSingleton<IOperationErrorReporter, OperationErrorReporter>();

			// Binds the Updates section by hand. Each missing key becomes an empty string rather
			// than null, so consumers can test with IsNullOrWhiteSpace and never hit a null
			// reference.
			builder.Services.Configure<AppUpdateOptions>(options =>
			{
				var updates = builder.Configuration.GetSection("Updates");
				options.ManifestUrl = updates["ManifestUrl"] ?? string.Empty;
				options.WindowsInstallerUrl = updates["WindowsInstallerUrl"] ?? string.Empty;
				options.AndroidStoreUrl = updates["AndroidStoreUrl"] ?? string.Empty;
				options.AppleStoreUrl = updates["AppleStoreUrl"] ?? string.Empty;
				options.WindowsPublisherSubject = updates["WindowsPublisherSubject"] ?? string.Empty;
				options.WindowsCertificateThumbprint = updates["WindowsCertificateThumbprint"] ?? string.Empty;
			});
			// Registers the platform's default preferences instance so services that take
			// IPreferences share the same backing store as code that uses Preferences.Default
			// directly.
			builder.Services.AddSingleton<IPreferences>(Preferences.Default);
			builder.Services.AddSingleton<IAppUpdatePreferences, AppUpdatePreferences>();
			builder.Services.AddSingleton<IApplicationRuntimeInfo, MauiApplicationRuntimeInfo>();
			builder.Services.AddSingleton<IAppUpdateService, AppUpdateService>();
			// Transient, so each consumer gets its own runner instance instead of sharing one.
			builder.Services.AddTransient<LatestOrganizationTaskRunner>();
			builder.Services.AddSingleton<IConfirmationDialogService, ConfirmationDialogService>();
			builder.Services.AddSingleton<IAppearanceService, AppearanceService>();
			builder.Services.AddSingleton<IChangeHistoryService, ChangeHistoryService>();
			builder.Services.AddSingleton<DatabaseContext>();
			builder.Services.AddSingleton<IApplicationDataSessionFactory, ApplicationDataSessionFactory>();
			// Scoped lifetime: one instance per DI scope, unlike the surrounding singletons, so
			// the repository's lifetime depends on which scope resolves it.
			builder.Services.AddScoped<IMemberRepository, MemberRepository>();
			builder.Services.AddSingleton<AuthService>();
			builder.Services.AddSingleton<IAdminActionConfirmationService, AdminActionConfirmationService>();
			builder.Services.AddSingleton<IVerifiedDatabaseBackupService, VerifiedDatabaseBackupService>();
			builder.Services.AddSingleton<IMemberRetirementService, MemberRetirementService>();
		builder.Services.AddScoped<IExpensesRepository, ExpensesRepository>();
		builder.Services.AddSingleton<IPdfExportService, PdfSharpExportService>();
			builder.Services.AddSingleton<IDocumentExportService, DocumentExportService>();
			builder.Services.AddSingleton<IFinancialReportExportService, FinancialReportExportService>();
		builder.Services.AddSingleton<MemberProfileProvider>();
		builder.Services.AddSingleton<IHouseholdDonationReportService, HouseholdDonationReportService>();
		builder.Services.AddSingleton<IDonationStatementService, DonationStatementService>();
		builder.Services.AddSingleton<IDonationStatementExportService, DonationStatementExportService>();
		builder.Services.AddSingleton<IOrganizationReferenceDataService, OrganizationReferenceDataService>();
		builder.Services.AddSingleton<IOrganizationRecordsService, OrganizationRecordsService>();
		// Views and their view models are transient, so each navigation that resolves them gets a
		// fresh instance with no state left from an earlier visit.
		builder.Services.AddTransient<OrganizationRecordsViewModel>();
		builder.Services.AddTransient<OrganizationRecordsView>();
		builder.Services.AddSingleton<IOrganizationSyncReviewService, OrganizationSyncReviewService>();
		builder.Services.AddSingleton<IPeopleIntakeGateway, PeopleIntakeGateway>();
		builder.Services.AddSingleton<IPeopleIntakeService, PeopleIntakeService>();
		builder.Services.AddTransient<OrganizationSyncReviewViewModel>();
		builder.Services.AddTransient<OrganizationSyncReviewView>();
		builder.Services.AddTransient<OrganizationAdministrationView>();
		builder.Services.AddSingleton<IOrganizationLifecycleService, OrganizationLifecycleService>();
			builder.Services.AddSingleton<IMemberAdministrationService, MemberAdministrationService>();
			builder.Services.AddSingleton<IExpenseApplicationService, ExpenseApplicationService>();
		builder.Services.AddSingleton<FinancialReconciliationService>();
		builder.Services.AddSingleton<FinancialAdjustmentService>();
		builder.Services.AddSingleton<FinancialAccountingControlService>();
		builder.Services.AddSingleton<BankStatementImportService>();
		builder.Services.AddSingleton<ITrainingApplicationService, TrainingApplicationService>();
		// Registered once by concrete type so the two interface registrations below can forward to
		// it.
		builder.Services.AddSingleton<FirebaseTrainingDocumentService>();
		// The forwarding factories make both interfaces resolve to the one
		// FirebaseTrainingDocumentService singleton. Registering each interface with the concrete
		// type directly would create two separate instances.
		builder.Services.AddSingleton<ITrainingDocumentService>(services =>
			services.GetRequiredService<FirebaseTrainingDocumentService>());
		builder.Services.AddSingleton<ITrainingSignatureService>(services =>
			services.GetRequiredService<FirebaseTrainingDocumentService>());
		builder.Services.AddSingleton<IMessageLogService, MessageLogService>();
		// The endpoint falls back to an empty string. Enabled is assigned only when the value
		// parses as a boolean, so a missing or unparsable value such as "yes" leaves the class's
		// own default in place.
		builder.Services.Configure<NotificationGatewayOptions>(options =>
		{
			var notifications = builder.Configuration.GetSection("NotificationGateway");
			options.Endpoint = notifications["Endpoint"] ?? string.Empty;
			// bool.TryParse accepts "true" or "false" in any letter case; anything else fails and
			// skips the assignment.
			if (bool.TryParse(notifications["Enabled"], out var enabled))
				options.Enabled = enabled;
		});
		builder.Services.AddSingleton<INotificationGateway, FirebaseNotificationGateway>();
		builder.Services.AddSingleton<IBudgetApplicationService, BudgetApplicationService>();
		// Every Firebase string setting uses the pattern setting ?? current value:
		// GetFirebaseSetting returns null for an absent key, and the property then keeps its
		// initializer default instead of being blanked.
		builder.Services.Configure<FirebaseSyncOptions>(options =>
		{
			var firebase = builder.Configuration.GetSection("FirebaseSync");
			// Example: if configuration has no FirebaseSync:BaseUrl, GetFirebaseSetting returns
			// null and options.BaseUrl stays at whatever FirebaseSyncOptions initialized it to.
			options.BaseUrl = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.BaseUrl)) ?? options.BaseUrl;
			options.ApiKey = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.ApiKey)) ?? options.ApiKey;
			options.FirebaseProjectId = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.FirebaseProjectId)) ?? options.FirebaseProjectId;
			options.DatabaseNamespace = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.DatabaseNamespace)) ?? options.DatabaseNamespace;
			options.IdentityToolkitBaseUrl = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.IdentityToolkitBaseUrl)) ?? options.IdentityToolkitBaseUrl;
			options.SecureTokenBaseUrl = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.SecureTokenBaseUrl)) ?? options.SecureTokenBaseUrl;
			options.IdentityLinkEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.IdentityLinkEndpoint)) ?? options.IdentityLinkEndpoint;
			options.GenerationPublishEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.GenerationPublishEndpoint)) ?? options.GenerationPublishEndpoint;
			options.SyncCommandEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.SyncCommandEndpoint)) ?? options.SyncCommandEndpoint;
			options.SyncChangesEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.SyncChangesEndpoint)) ?? options.SyncChangesEndpoint;
			options.SyncSnapshotEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.SyncSnapshotEndpoint)) ?? options.SyncSnapshotEndpoint;
			options.FinancialConflictGroupEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.FinancialConflictGroupEndpoint)) ?? options.FinancialConflictGroupEndpoint;
			options.FinancialGroupCommandEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.FinancialGroupCommandEndpoint)) ?? options.FinancialGroupCommandEndpoint;
			options.SyncUsageAdministrationEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.SyncUsageAdministrationEndpoint)) ?? options.SyncUsageAdministrationEndpoint;
			options.MemberBootstrapEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.MemberBootstrapEndpoint)) ?? options.MemberBootstrapEndpoint;
			options.OrganizationEntitlementsEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.OrganizationEntitlementsEndpoint)) ?? options.OrganizationEntitlementsEndpoint;
			options.AccountOnboardingEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.AccountOnboardingEndpoint)) ?? options.AccountOnboardingEndpoint;
			options.OrganizationLicensingEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.OrganizationLicensingEndpoint)) ?? options.OrganizationLicensingEndpoint;
			options.CreatePaidCheckoutEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.CreatePaidCheckoutEndpoint)) ?? options.CreatePaidCheckoutEndpoint;
			options.PurchaseSetupEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.PurchaseSetupEndpoint)) ?? options.PurchaseSetupEndpoint;
			options.CreateLicensedOrganizationEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.CreateLicensedOrganizationEndpoint)) ?? options.CreateLicensedOrganizationEndpoint;
			options.PersonIntakeEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.PersonIntakeEndpoint)) ?? options.PersonIntakeEndpoint;
			options.PasswordResetPolicyEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.PasswordResetPolicyEndpoint)) ?? options.PasswordResetPolicyEndpoint;
			options.PasswordResetPreparationEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.PasswordResetPreparationEndpoint)) ?? options.PasswordResetPreparationEndpoint;
			options.MemberIdentityReconciliationEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.MemberIdentityReconciliationEndpoint)) ?? options.MemberIdentityReconciliationEndpoint;
			options.MemberDirectoryLinkEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.MemberDirectoryLinkEndpoint)) ?? options.MemberDirectoryLinkEndpoint;
			options.IdentityAuditEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.IdentityAuditEndpoint)) ?? options.IdentityAuditEndpoint;
			options.OrphanIdentityDisableEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.OrphanIdentityDisableEndpoint)) ?? options.OrphanIdentityDisableEndpoint;
			options.PersonalDataExportEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.PersonalDataExportEndpoint)) ?? options.PersonalDataExportEndpoint;
			options.AccountDeletionRequestEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.AccountDeletionRequestEndpoint)) ?? options.AccountDeletionRequestEndpoint;
			options.TrainingDocumentEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.TrainingDocumentEndpoint)) ?? options.TrainingDocumentEndpoint;
			options.AuditActivityEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.AuditActivityEndpoint)) ?? options.AuditActivityEndpoint;
			options.OrganizationLifecycleEndpoint = GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.OrganizationLifecycleEndpoint)) ?? options.OrganizationLifecycleEndpoint;
			options.AttendanceCheckInEndpoint = GetFirebaseSetting(
				builder.Configuration,
				firebase,
				nameof(FirebaseSyncOptions.AttendanceCheckInEndpoint)) ?? options.AttendanceCheckInEndpoint;
			// Boolean flags change only when the raw text parses. "True" sets true, "false" sets
			// false, and a missing key or a value such as "1" leaves the default unchanged.
			if (bool.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.AutoEnrollFirebaseUsers)), out var firebaseAutoEnroll))
				options.AutoEnrollFirebaseUsers = firebaseAutoEnroll;
			if (bool.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.FirebaseAuthoritativeAuthentication)), out var firebaseAuthoritative))
				options.FirebaseAuthoritativeAuthentication = firebaseAuthoritative;
			if (bool.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.BackendGenerationPublishingEnabled)), out var backendGenerationPublishing))
				options.BackendGenerationPublishingEnabled = backendGenerationPublishing;
			if (bool.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.ScopedGenerationReadsEnabled)), out var scopedGenerationReads))
				options.ScopedGenerationReadsEnabled = scopedGenerationReads;
			if (bool.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.IncrementalSyncEnabled)), out var incrementalSyncEnabled))
				options.IncrementalSyncEnabled = incrementalSyncEnabled;
			if (bool.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.SignalStreamingEnabled)), out var signalStreamingEnabled))
				options.SignalStreamingEnabled = signalStreamingEnabled;
			// The master Enabled switch is bound like the other flags. The validator below applies
			// most endpoint checks only when this ends up true.
			if (bool.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.Enabled)), out var firebaseEnabled))
				options.Enabled = firebaseEnabled;
			if (bool.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.AllowProductionBackendInDebug)), out var allowProductionBackendInDebug))
				options.AllowProductionBackendInDebug = allowProductionBackendInDebug;
			if (bool.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.ReplaceExistingNodes)), out var replaceExistingNodes))
				options.ReplaceExistingNodes = replaceExistingNodes;
			if (bool.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.MergeByLatestUpdate)), out var mergeByLatestUpdate))
				options.MergeByLatestUpdate = mergeByLatestUpdate;
			if (bool.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.VerifyAfterUpload)), out var verifyAfterUpload))
				options.VerifyAfterUpload = verifyAfterUpload;
			if (bool.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.BackgroundSyncEnabled)), out var backgroundSyncEnabled))
				options.BackgroundSyncEnabled = backgroundSyncEnabled;
			// Integers follow the same rule: "15" sets 15, while an empty value, "15.5" or "abc"
			// fails to parse and keeps the default interval.
			if (int.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.BackgroundSyncIntervalMinutes)), out var backgroundSyncIntervalMinutes))
				options.BackgroundSyncIntervalMinutes = backgroundSyncIntervalMinutes;
			// This poll period is checked by the validator below, which warns when incremental
			// sync is on and the value is under 30 seconds.
			if (int.TryParse(GetFirebaseSetting(builder.Configuration, firebase, nameof(FirebaseSyncOptions.NearRealtimePollSeconds)), out var nearRealtimePollSeconds))
				options.NearRealtimePollSeconds = nearRealtimePollSeconds;
		});
		// Validation runs when the FirebaseSyncOptions value is first created, which happens at
		// the startup read after Build.
		builder.Services.AddSingleton<IValidateOptions<FirebaseSyncOptions>, FirebaseSyncOptionsValidator>();
		builder.Services.AddSingleton<IFirebaseAppCheckTokenProvider, UnavailableFirebaseAppCheckTokenProvider>();
		// One HttpClient is shared app-wide. Every request passes through FirebaseAppCheckHandler,
		// which gets the registered App Check token provider, before reaching the inner
		// HttpClientHandler.
		builder.Services.AddSingleton(services =>
			new HttpClient(new FirebaseAppCheckHandler(
				services.GetRequiredService<IFirebaseAppCheckTokenProvider>(),
				new HttpClientHandler())));
		builder.Services.AddSingleton<IFirebaseCredentialStore, SecureFirebaseCredentialStore>();
		builder.Services.AddSingleton<IAuthStateStore, PreferencesAuthStateStore>();
		// Binds the OrganizationEntitlements section. Unlike the Firebase flags, Enabled here is
		// forced to false whenever the value is missing or does not parse as true.
		builder.Services.Configure<OrganizationEntitlementOptions>(options =>
		{
			var entitlements = builder.Configuration.GetSection("OrganizationEntitlements");
			// Example: "True" gives true; an absent key, "false" or "on" gives false, because the
			// && only passes when parsing succeeds and the parsed value is true.
			options.Enabled = bool.TryParse(entitlements["Enabled"], out var enabled) && enabled;
			// Each child under PublicKeys adds one entry keyed by the child's name. Children with
			// blank values are skipped, so an empty placeholder never becomes a key.
			foreach (var key in entitlements.GetSection("PublicKeys").GetChildren())
			{
				if (!string.IsNullOrWhiteSpace(key.Value))
					options.PublicKeys.Add(key.Key, key.Value);
			}
		});
		builder.Services.AddSingleton<IOrganizationEntitlementService, OrganizationEntitlementService>();
		builder.Services.AddSingleton<IFirebaseUserSession, FirebaseUserSession>();
		builder.Services.AddSingleton<IFirebaseIdentityLinkService, FirebaseIdentityLinkService>();
		// The ID-token provider forwards to the user session singleton, so token consumers and
		// session consumers see the same signed-in state.
		builder.Services.AddSingleton<IFirebaseIdTokenProvider>(services =>
			services.GetRequiredService<IFirebaseUserSession>());
		builder.Services.AddSingleton<IFirebaseRestClient, FirebaseRestClient>();
		builder.Services.AddSingleton<IFirebaseSyncChangeProbe, FirebaseSyncChangeProbe>();
		builder.Services.AddSingleton<IFirebaseSignalStreamTransport, FirebaseSignalStreamTransport>();
		builder.Services.AddSingleton<IFirebaseScopedGenerationReader, FirebaseScopedGenerationReader>();
		builder.Services.AddSingleton<IFirebaseGenerationPublisher, FirebaseGenerationPublisher>();
		builder.Services.AddSingleton<IFirebaseMemberBootstrapService, FirebaseMemberBootstrapService>();
		builder.Services.AddSingleton<IFirebaseLoginWorkflow, FirebaseLoginWorkflow>();
		builder.Services.AddSingleton<IAccountOnboardingGateway, AccountOnboardingGateway>();
		builder.Services.AddSingleton<IAccountOnboardingService, AccountOnboardingService>();
		builder.Services.AddSingleton<IOrganizationLicensingGateway, OrganizationLicensingGateway>();
		builder.Services.AddSingleton<IOrganizationLicensingSession, OrganizationLicensingSession>();
		builder.Services.AddSingleton<IOrganizationLicenseCommandStore, SqliteOrganizationLicenseCommandStore>();
		builder.Services.AddTransient<OrganizationLicensingViewModel>();
		builder.Services.AddTransient<OrganizationLicensingView>();
		builder.Services.AddSingleton<IPaidOrganizationSetupGateway, PaidOrganizationSetupGateway>();
		builder.Services.AddSingleton<ICommerceSetupCommandStore, SqliteCommerceSetupCommandStore>();
		builder.Services.AddSingleton<IPaidCheckoutLauncher, ExternalPaidCheckoutLauncher>();
		builder.Services.AddTransient<PaidOrganizationSetupViewModel>();
		builder.Services.AddTransient<PaidOrganizationSetupView>();
		builder.Services.AddSingleton<IFirebasePasswordResetPolicyService, FirebasePasswordResetPolicyService>();
		builder.Services.AddSingleton<IFirebaseMemberIdentityService, FirebaseMemberIdentityService>();
		builder.Services.AddSingleton<IOrganizationInvitationService, OrganizationInvitationService>();
		builder.Services.AddSingleton<IFirebaseIdentityAdministrationService, FirebaseIdentityAdministrationService>();
		builder.Services.AddSingleton<IFirebaseSyncUsageAdministrationService, FirebaseSyncUsageAdministrationService>();
		builder.Services.AddSingleton<IBackendAuditActivityService, FirebaseBackendAuditActivityService>();
		builder.Services.AddSingleton<IOrganizationLifecycleGatewayService, OrganizationLifecycleGatewayService>();
		builder.Services.AddSingleton<IAttendanceCheckInService, AttendanceCheckInService>();
		builder.Services.AddSingleton<IAccountDataService, AccountDataService>();
		builder.Services.AddSingleton<ISyncConflictPolicy, LatestUpdateWinsConflictPolicy>();
		builder.Services.AddSingleton<ISyncConflictResolutionService, SyncConflictResolutionService>();
		builder.Services.AddSingleton<IFinancialConflictGroupGateway, FinancialConflictGroupGateway>();
		builder.Services.AddSingleton<IFinancialConflictGroupResolutionService, FinancialConflictGroupResolutionService>();
		builder.Services.AddSingleton<IFinancialGroupOutboxProcessor, FinancialGroupOutboxProcessor>();
		// The posting service reports changes through the app-wide messenger the pages listen on.
		builder.Services.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);
		// Registered once by concrete type; the four interface registrations below forward to it,
		// so posting, approval, statements and periods all share one instance and its state.
		builder.Services.AddSingleton<FinancialPostingService>();
		// Each factory resolves the same FinancialPostingService singleton; registering the
		// interfaces with the concrete type would give each interface its own copy.
		builder.Services.AddSingleton<IFinancialPostingService>(services =>
			services.GetRequiredService<FinancialPostingService>());
		builder.Services.AddSingleton<IFinancialApprovalService>(services =>
			services.GetRequiredService<FinancialPostingService>());
		builder.Services.AddSingleton<IFinancialStatementService>(services =>
			services.GetRequiredService<FinancialPostingService>());
		builder.Services.AddSingleton<IFinancialPeriodService>(services =>
			services.GetRequiredService<FinancialPostingService>());
		builder.Services.AddSingleton<ISyncOutboxService, SyncOutboxService>();
		builder.Services.AddSingleton<IGlobalSyncStatusService, GlobalSyncStatusService>();
		builder.Services.AddSingleton<IRemoteRefreshPolicy, RemoteRefreshPolicy>();
		// Built through a factory so the constructor receives Preferences.Default directly, which
		// is the same object registered as IPreferences above.
		builder.Services.AddSingleton<IPageUsageService>(_ => new PageUsageService(Preferences.Default));
		builder.Services.AddSingleton<IUiAccessibilityService, UiAccessibilityService>();
		builder.Services.AddSingleton<IFirebaseSyncCoordinator, FirebaseSyncCoordinator>();
		// Five implementations share one service type. Resolving
		// IEnumerable<ISyncTableDomainHandler> yields all five in this registration order, while
		// resolving a single ISyncTableDomainHandler yields only the last one registered.
		builder.Services.AddSingleton<ISyncTableDomainHandler, GlobalSyncTableDomainHandler>();
		builder.Services.AddSingleton<ISyncTableDomainHandler, OrganizationSyncTableDomainHandler>();
		builder.Services.AddSingleton<ISyncTableDomainHandler, MemberOrganizationSyncTableDomainHandler>();
		builder.Services.AddSingleton<ISyncTableDomainHandler, MeetingSyncTableDomainHandler>();
		builder.Services.AddSingleton<ISyncTableDomainHandler, TrainingSyncTableDomainHandler>();
		builder.Services.AddSingleton<SyncTableDomainRegistry>();
		builder.Services.AddSingleton<ICurrentMemberContext, PreferencesCurrentMemberContext>();
		builder.Services.AddSingleton<IFirebaseSyncScopeProvider, FirebaseSyncScopeProvider>();
		builder.Services.AddSingleton<IFirebaseScopedPayloadBuilder, FirebaseScopedPayloadBuilder>();
		builder.Services.AddSingleton<IFirebaseRemoteSnapshotService, FirebaseRemoteSnapshotService>();
		builder.Services.AddSingleton<IFirebaseSyncService, FirebaseSyncService>();
		builder.Services.AddSingleton<IFirebaseSyncMetricsService, FirebaseSyncMetricsService>();
		// Constructed through an explicit parameterless factory, so the container does not choose
		// a constructor or inject dependencies into it.
		builder.Services.AddSingleton<IFirebaseDailyUsageGuard>(services => new FirebaseDailyUsageGuard());
		builder.Services.AddSingleton<IFirebaseIncrementalSyncService, FirebaseIncrementalSyncService>();
		builder.Services.AddSingleton<IFirebaseSyncSignalStreamService, FirebaseSyncSignalStreamService>();
		builder.Services.AddSingleton<IRemoteSyncMonitorService, RemoteSyncMonitorService>();
		builder.Services.AddSingleton<ILocalDataCleanupService, LocalDataCleanupService>();
		builder.Services.AddSingleton<IAppInitializationService, AppInitializationService>();
		builder.Services.AddSingleton<ISeedPackParser, SeedPackParser>();
		builder.Services.AddSingleton<ISeedPackValidator, SeedPackValidator>();
		builder.Services.AddSingleton<ISeedPackService, SeedPackService>();

		builder.Services.AddTransient<ExpensesViewModel>();
		builder.Services.AddTransient<MemberViewModel>();
		builder.Services.AddTransient<AdminDataExplorerViewModel>();
		builder.Services.AddTransient<MessagingViewModel>();
		builder.Services.AddTransient<IncomeViewModel>();
		builder.Services.AddTransient<BudgetViewModel>();
		// Unlike the other view models, this one is a singleton, so its state lasts for the whole
		// app lifetime and is shared by every view that resolves it.
		builder.Services.AddSingleton<AttendanceViewModel>();
		builder.Services.AddTransient<EventsCalendarViewModel>();
		builder.Services.AddTransient<MinutesViewModel>();
		builder.Services.AddTransient<BylawsViewModel>();
		builder.Services.AddTransient<UserDetailsViewModel>();
		builder.Services.AddTransient<FinancialReportsViewModel>();
		builder.Services.AddTransient<SelfCheckInViewModel>();
		builder.Services.AddTransient<ChangeHistoryViewModel>();
		builder.Services.AddTransient<FinancialReportsView>();
		builder.Services.AddTransient<BankAccountViewModel>();
		builder.Services.AddTransient<BankAccountView>();
		builder.Services.AddTransient<TrainingViewModel>();
		builder.Services.AddTransient<TrainingView>();
		builder.Services.AddTransient<MaintenanceViewModel>();
		builder.Services.AddTransient<MaintenanceView>();

		builder.Services.AddTransient<LandingPage>();
		// The shell is a singleton, so navigation state held by it persists for the app's
		// lifetime, while the pages it hosts are created fresh each time.
		builder.Services.AddSingleton<AppShell>();
		builder.Services.AddTransient<MemberView>();
		builder.Services.AddTransient<MinutesPage>();
		builder.Services.AddTransient<AdminDataExplorerView>();

		builder.Services.AddTransient<LoginView>();
			builder.Services.AddTransient<CreateLoginView>();
			builder.Services.AddTransient<AccountOnboardingView>();
			builder.Services.AddTransient<MessagingView>();

		builder.Services.AddTransient<IncomeView>();
		builder.Services.AddTransient<BudgetView>();
		builder.Services.AddTransient<ExpensesView>();
		builder.Services.AddTransient<AttendanceView>();
		builder.Services.AddTransient<SelfCheckInView>();
		builder.Services.AddTransient<EventsCalendarView>();
		builder.Services.AddTransient<OrganizationAccessView>();
		builder.Services.AddTransient<ChangeHistoryView>();
		builder.Services.AddTransient<ResetPasswordView>();
		builder.Services.AddTransient<BylawsPage>();
		builder.Services.AddTransient<UserDetailsView>();
		builder.Services.AddTransient<AppearanceView>();
		builder.Services.AddTransient<PrivacyView>();
		builder.Services.AddTransient<AboutUpdatesView>();

			// After Build the service collection is fixed; any registration must come before this
			// line.
			var app = builder.Build();
			// Reading Value runs the FirebaseSync configure delegate and the validator now, so
			// configuration warnings are logged at startup rather than at first sync use.
			var firebaseOptions = app.Services.GetRequiredService<IOptions<FirebaseSyncOptions>>().Value;
			// Only booleans about the endpoint and API key are logged, never their values, so the
			// log records whether they are set without exposing them.
			app.Services.GetRequiredService<ILoggerFactory>()
				.CreateLogger("CharitySync.Startup")
				.LogInformation(
					"Packaged Firebase configuration loaded. Enabled: {FirebaseEnabled}; authoritative authentication: {FirebaseAuthoritative}; endpoint configured: {EndpointConfigured}; API key configured: {ApiKeyConfigured}.",
					firebaseOptions.Enabled,
					firebaseOptions.FirebaseAuthoritativeAuthentication,
					!string.IsNullOrWhiteSpace(firebaseOptions.BaseUrl),
					!string.IsNullOrWhiteSpace(firebaseOptions.ApiKey));
			return app;
		}

	/// <summary>
	/// Returns the value under the FirebaseSync section for the key, or else the value at the
	/// configuration path "FirebaseSync:" plus the key. It returns null when neither is present,
	/// which callers use to keep the option's default.
	/// </summary>
	internal static string? GetFirebaseSetting(
		IConfiguration configuration,
		IConfigurationSection firebaseSection,
		string key)
	{
		return firebaseSection[key] ?? configuration[$"FirebaseSync:{key}"];
	}

	/// <summary>
	/// Checks the bound Firebase options and logs warnings only. It always returns success, so bad
	/// configuration never throws at startup and the app runs with whatever values were bound.
	/// </summary>
	private sealed class FirebaseSyncOptionsValidator : IValidateOptions<FirebaseSyncOptions>
	{
		/// <summary>
		/// Injected by the container; it is the only output channel, because the result never
		/// carries failures.
		/// </summary>
		private readonly ILogger<FirebaseSyncOptionsValidator> _logger;

		public FirebaseSyncOptionsValidator(ILogger<FirebaseSyncOptionsValidator> logger)
		{
			_logger = logger;
		}

		/// <summary>
		/// The name argument is ignored, so the same checks apply to every named instance of the
		/// options.
		/// </summary>
		public ValidateOptionsResult Validate(string? name, FirebaseSyncOptions options)
		{
			// Collects the names of absent required settings so that one warning lists them all
			// instead of logging once per setting.
			var missing = new List<string>();
			// BaseUrl is required even when sync is disabled; every other missing-value check
			// below depends on Enabled.
			if (string.IsNullOrWhiteSpace(options.BaseUrl))
				missing.Add(nameof(FirebaseSyncOptions.BaseUrl));
			if (options.Enabled && string.IsNullOrWhiteSpace(options.ApiKey))
				missing.Add(nameof(FirebaseSyncOptions.ApiKey));
			// The publish endpoint is required only when sync is enabled and backend generation
			// publishing is on; with either flag off, a blank endpoint is accepted.
			if (options.Enabled &&
				options.BackendGenerationPublishingEnabled &&
				string.IsNullOrWhiteSpace(options.GenerationPublishEndpoint))
			{
				missing.Add(nameof(FirebaseSyncOptions.GenerationPublishEndpoint));
			}
			// Incremental sync needs all four endpoints. Example: Enabled and
			// IncrementalSyncEnabled both true with SyncChangesEndpoint blank logs "missing
			// required values: SyncChangesEndpoint".
			if (options.Enabled && options.IncrementalSyncEnabled)
			{
				if (string.IsNullOrWhiteSpace(options.SyncCommandEndpoint))
					missing.Add(nameof(FirebaseSyncOptions.SyncCommandEndpoint));
				if (string.IsNullOrWhiteSpace(options.SyncChangesEndpoint))
					missing.Add(nameof(FirebaseSyncOptions.SyncChangesEndpoint));
				if (string.IsNullOrWhiteSpace(options.SyncSnapshotEndpoint))
					missing.Add(nameof(FirebaseSyncOptions.SyncSnapshotEndpoint));
				if (string.IsNullOrWhiteSpace(options.SyncUsageAdministrationEndpoint))
					missing.Add(nameof(FirebaseSyncOptions.SyncUsageAdministrationEndpoint));
			}

			if (missing.Count > 0)
			{
				_logger.LogWarning(
					"Firebase sync configuration is missing required values: {Missing}",
					string.Join(", ", missing));
			}

			// An interval below one minute is flagged only while background sync is on; zero or a
			// negative value with the feature off passes silently.
			if (options.BackgroundSyncEnabled && options.BackgroundSyncIntervalMinutes < 1)
			{
				_logger.LogWarning(
					"Firebase background sync interval is invalid ({Interval} minutes).",
					options.BackgroundSyncIntervalMinutes);
			}

			// This check looks at IncrementalSyncEnabled alone, not Enabled, so a poll of 10
			// seconds warns even when sync as a whole is disabled.
			if (options.IncrementalSyncEnabled && options.NearRealtimePollSeconds < 30)
			{
				_logger.LogWarning(
					"Firebase incremental poll interval is invalid ({Interval} seconds).",
					options.NearRealtimePollSeconds);
			}

			// Returned after any warnings, so the options instance is always accepted and
			// consumers must cope with missing or out-of-range values themselves.
			return ValidateOptionsResult.Success;
		}
	}

}
