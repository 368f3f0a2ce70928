using CharitySync.Data;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Tests;

/// <summary>
/// The Data administration page's view model, as the page binds it, on an install signed in to
/// the stand-in backend as its administrator. Only the modal dialogs are answered in code.
/// </summary>
public class AdminViewModelTests
{
    private sealed class Answers : IAdminActionConfirmationService, IConfirmationDialogService, IPortableRecoveryPasswordDialogService
    {
        public Task<AdminActionConfirmation> RequestAsync(string title, string warning, string requiredPhrase, string confirmButtonText = "", CancellationToken cancellationToken = default)
            => Task.FromResult(new AdminActionConfirmation(StandInApp.AdminPassword));
        public Task<bool> ConfirmAsync(string title, string message, string confirmText = "Continue", string cancelText = "Cancel") => Task.FromResult(true);
        public Task<string> ChooseAsync(string title, string message, string cancelText, params string[] choices) => Task.FromResult(choices[0]);
        public Task<string?> RequestNewPasswordAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>("correct horse battery");
        public Task<string?> RequestExistingPasswordAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>("correct horse battery");
    }

    private static async Task<AdminDataExplorerViewModel> OpenAsync(ServiceProvider app)
    {
        AdminPlatform.Use();
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        var sessions = new ApplicationDataSessionFactory(factory);
        var keys = app.GetRequiredService<IDatabaseEncryptionKeyProvider>();
        var backups = new VerifiedDatabaseBackupService(sessions, keys);
        var answers = new Answers();
        var vm = ActivatorUtilities.CreateInstance<AdminDataExplorerViewModel>(app,
            new DatabaseContext(factory), (IApplicationDataSessionFactory)sessions, (ISyncOutboxService)new SyncOutboxService(factory),
            (ISeedPackService)new SeedPackService(factory), (IAdminActionConfirmationService)answers, (IConfirmationDialogService)answers,
            (IPortableRecoveryPasswordDialogService)answers, (IVerifiedDatabaseBackupService)backups,
            (IAdminBackupCatalogService)new AdminBackupCatalogService(sessions, keys, backups),
            (IPortableRecoveryPackageService)new PortableRecoveryPackageService(sessions, keys, backups),
            (IApplicationDiagnosticsService)new ApplicationDiagnosticsService(new JsonFileLoggerProvider(Path.Combine(FileSystem.AppDataDirectory, "Logs"))),
            (IAdminHealthService)ActivatorUtilities.CreateInstance<AdminHealthService>(app, new UnavailableFirebaseAppCheckTokenProvider()),
            (IAdminUserDirectoryService)new AdminUserDirectoryService(factory),
            (IAdminDataIntegrityService)new AdminDataIntegrityService(factory),
            (IFirebaseSyncUsageAdministrationService)ActivatorUtilities.CreateInstance<FirebaseSyncUsageAdministrationService>(app),
            (IFirebaseMemberIdentityService)ActivatorUtilities.CreateInstance<FirebaseMemberIdentityService>(app));
        await vm.Access.RefreshAsync(StandInApp.FirstCharity);
        return vm;
    }

    [Fact]
    public async Task AdministratorReviewsHealthUsersUsageIntegrityAndDiagnostics()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        var vm = await OpenAsync(app);

        await vm.LoadAdminHealthCommand.ExecuteAsync(null);
        await vm.LoadAdminUserDirectoryCommand.ExecuteAsync(null);
        await vm.LoadSyncUsageCommand.ExecuteAsync(null);
        await vm.ScanDataIntegrityCommand.ExecuteAsync(null);
        await vm.LoadDiagnosticsCommand.ExecuteAsync(null);

        Assert.True(vm.Access.CanEdit);
        Assert.NotEmpty(vm.HealthChecks);
        Assert.Contains(vm.AdminUsers!, user => user.PrimaryEmail == StandInApp.AdminEmail && user.IsApplicationAdmin);
        Assert.Contains(vm.SyncUsageUsers!, user => user.Email == StandInApp.AdminEmail);
        Assert.Equal("The bounded local scan found no integrity problems.", vm.IntegrityStatus);
        Assert.StartsWith("Loaded", vm.DiagnosticsStatus);
    }

    [Fact]
    public async Task AdministratorBacksUpBrowsesTablesAndAddsAnOrganization()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        var vm = await OpenAsync(app);

        vm.ManualBackupReason = "before changes";
        await vm.CreateManualBackupCommand.ExecuteAsync(null);
        vm.NewOrgName = "Second charity";
        await vm.AddOrganizationCommand.ExecuteAsync(null);
        await vm.ForceReloadAsync();
        vm.SelectedTable = "Organizations";
        for (var wait = 0; wait < 100 && vm.StatusMessage?.EndsWith("rows loaded.") != true; wait++)
            await Task.Delay(50);

        Assert.Equal("before changes", Assert.Single(vm.BackupCatalog!).Source);
        Assert.StartsWith("Added organization", vm.SettingsStatus);
        Assert.Equal(2, vm.Items.Count);
    }
}
