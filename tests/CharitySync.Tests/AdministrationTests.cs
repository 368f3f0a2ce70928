using System.Net;
using System.Reflection;
using System.Text;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace CharitySync.Tests;

/// <summary>
/// Data administration, appearance and update jobs through the app's own services on a real
/// encrypted database.
/// </summary>
public class AdministrationTests
{
    private static async Task<(IDbContextFactory<CharitySyncDbContext> Factory, ApplicationDataSessionFactory Sessions, SecureStorageDatabaseEncryptionKeyProvider Keys)> CreateAsync()
    {
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        AdminPlatform.Use();
        return (factory, new ApplicationDataSessionFactory(factory), new SecureStorageDatabaseEncryptionKeyProvider(new MauiSecureValueStore()));
    }

    private static async Task AddOrganizationAsync(IDbContextFactory<CharitySyncDbContext> factory, string name)
    {
        await using var db = await factory.CreateDbContextAsync();
        db.Organizations.Add(new OrganizationEntity { Name = name });
        await db.SaveChangesAsync();
    }

    private static async Task<string[]> OrganizationNamesAsync(IDbContextFactory<CharitySyncDbContext> factory)
    {
        await using var db = await factory.CreateDbContextAsync();
        return await db.Organizations.Select(o => o.Name).OrderBy(n => n).ToArrayAsync();
    }

    [Fact]
    public async Task PreparedBackupRestoreBringsBackTheDataItHeld()
    {
        var (factory, sessions, keys) = await CreateAsync();
        await AddOrganizationAsync(factory, "Kept charity");
        var catalog = new AdminBackupCatalogService(sessions, keys, new VerifiedDatabaseBackupService(sessions, keys));
        var backup = await catalog.CreateManualAsync("before cleanup");
        Assert.True(backup.CanPrepareRestore);
        await AddOrganizationAsync(factory, "Added later");

        await catalog.PrepareRestoreAsync(backup.FullPath);
        var services = new ServiceCollection().BuildServiceProvider();
        await new AppInitializationService(factory, keys, services.GetRequiredService<IServiceScopeFactory>(), NullLogger<AppInitializationService>.Instance).EnsureDatabaseReadyAsync();

        Assert.Equal(["Kept charity"], await OrganizationNamesAsync(factory));
        Assert.False(await catalog.CancelPendingRestoreAsync());
    }

    [Fact]
    public async Task PortableRecoveryPackageImportsWithItsPasswordOnly()
    {
        var (factory, sessions, keys) = await CreateAsync();
        await AddOrganizationAsync(factory, "Portable charity");
        var recovery = new PortableRecoveryPackageService(sessions, keys, new VerifiedDatabaseBackupService(sessions, keys));
        var package = await recovery.CreateAsync("correct horse battery");

        await using (var wrong = File.OpenRead(package))
            await Assert.ThrowsAsync<InvalidDataException>(() => recovery.ImportAsync(wrong, "not the password"));
        string imported;
        await using (var right = File.OpenRead(package))
            imported = await recovery.ImportAsync(right, "correct horse battery");

        var key = await keys.GetKeyAsync(DatabasePathResolver.Resolve());
        using var connection = DatabaseSecurityOptions.CreateConnection(imported, key);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Name FROM Organizations";
        Assert.Equal("Portable charity", command.ExecuteScalar());
    }

    [Fact]
    public async Task SeedPackImportsTablesGroupsAndEventsOnce()
    {
        var (factory, _, _) = await CreateAsync();
        var organizationId = Guid.NewGuid().ToString("N");
        var json = $$"""
            {
              "schemaVersion": 1, "id": "starter",
              "tables": {
                "Organizations": [ { "OrganizationId": "{{organizationId}}", "Name": "Seeded charity", "LifecycleStatus": "Active", "SyncPollIntervalSeconds": 3600, "IsDeleted": false } ],
                "UserKeys": [ { "Key": "old" } ]
              },
              "groups": [ { "organization": "Seeded charity", "name": "Choir", "phoneNumbers": ["555-0100"] } ],
              "recurringEvents": [ { "organization": "Seeded charity", "name": "Christmas", "date": { "type": "fixed", "month": 12, "day": 25 }, "yearsBefore": 0, "yearsAfter": 1 } ]
            }
            """;
        var seeds = new SeedPackService(factory);

        var first = await seeds.ImportAsync(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        var again = await seeds.ImportAsync(new MemoryStream(Encoding.UTF8.GetBytes(json)));

        Assert.Equal((1, 1, 1, 3), (first.RowsAdded, first.RowsSkipped, first.GroupsAdded, first.EventsAdded));
        Assert.Equal((0, 2, 0, 0), (again.RowsAdded, again.RowsSkipped, again.GroupsAdded, again.EventsAdded));
        await using var db = await factory.CreateDbContextAsync();
        Assert.Equal("Choir", (await db.Groups.SingleAsync(g => g.OrganizationId == organizationId)).GroupName);
        Assert.Equal(2, await db.SeedPackImportHistory.CountAsync());
    }

    [Fact]
    public async Task SeedPackWithAnUnknownColumnIsRefusedWithoutChanges()
    {
        var (factory, _, _) = await CreateAsync();
        var json = """{ "schemaVersion": 1, "id": "bad", "tables": { "Organizations": [ { "OrganizationId": "x", "Name": "N", "Colour": "red" } ] } }""";

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new SeedPackService(factory).ImportAsync(new MemoryStream(Encoding.UTF8.GetBytes(json))));

        Assert.Contains("Colour", error.Message);
        Assert.Empty(await OrganizationNamesAsync(factory));
    }

    [Fact]
    public async Task AppearanceSettingsSurviveARestart()
    {
        TestPlatform.NewDataFolder();
        AdminPlatform.Use();
        var appearance = new AppearanceService();
        appearance.Initialize();
        var settings = appearance.Settings;
        settings.Theme = AppThemePreference.Light;
        settings.FontScale = 1.2;
        settings.PageLayout = AppPageLayoutPreference.Classic;
        appearance.Save(settings);

        var restarted = new AppearanceService();
        restarted.Initialize();

        Assert.Equal((AppThemePreference.Light, 1.2, AppPageLayoutPreference.Classic), (restarted.Settings.Theme, restarted.Settings.FontScale, restarted.Settings.PageLayout));
        restarted.Reset();
        var afterReset = new AppearanceService();
        afterReset.Initialize();
        Assert.Equal(new AppearanceSettings().Theme, afterReset.Settings.Theme);
    }

    [Fact]
    public async Task DiagnosticsReadWhatTheLoggerWroteAndClearIt()
    {
        var folder = TestPlatform.NewDataFolder();
        var provider = new JsonFileLoggerProvider(Path.Combine(folder, "Logs"));
        provider.CreateLogger("Sync").LogError(new InvalidOperationException("boom"), "Sync failed for ada@example.org");
        var diagnostics = new ApplicationDiagnosticsService(provider);

        var snapshot = await diagnostics.CaptureAsync();

        var entry = Assert.Single(snapshot.Entries);
        Assert.True(entry.HasException);
        Assert.DoesNotContain("ada@example.org", snapshot.Summary);
        Assert.Contains("1 error", snapshot.Summary);
        await diagnostics.ClearLogsAsync();
        Assert.Empty((await diagnostics.CaptureAsync()).Entries);
    }

    [Fact]
    public async Task IntegrityScanReportsAMembershipOfAMissingOrganization()
    {
        var (factory, _, _) = await CreateAsync();
        await using (var db = await factory.CreateDbContextAsync())
        {
            var member = new MemberEntity { FirstName = "Ada", LastName = "Lovelace" };
            db.Members.Add(member);
            await db.SaveChangesAsync();
            await db.Database.OpenConnectionAsync();
            await db.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys = OFF");
            db.OrganizationMemberships.Add(new OrganizationMembershipEntity { MemberId = member.MemberId, OrganizationId = "missing-organization" });
            await db.SaveChangesAsync();
        }

        var snapshot = await new AdminDataIntegrityService(factory).ScanAsync();

        var issue = Assert.Single(snapshot.Issues, issue => issue.Title == "Organization membership is orphaned");
        Assert.Equal((AdminDataIntegritySeverity.Critical, "missing-organization"), (issue.Severity, issue.OrganizationId));
    }

    [Fact]
    public async Task UserDirectoryListsMembersWithTheirEmailAndAdministratorRole()
    {
        var (factory, _, _) = await CreateAsync();
        await using (var db = await factory.CreateDbContextAsync())
        {
            var member = new MemberEntity { FirstName = "Ada", LastName = "Lovelace" };
            var role = new RoleEntity { RoleName = "Application Admin" };
            db.AddRange(member, role, new EmailAddressEntity { MemberId = member.MemberId, Email = "ada@example.org", IsPrimary = true },
                new RoleToMemberXrefEntity { MemberId = member.MemberId, RoleId = role.RoleId });
            await db.SaveChangesAsync();
        }

        var snapshot = await new AdminUserDirectoryService(factory).LoadAsync();

        var user = Assert.Single(snapshot.Users);
        Assert.Equal(("Ada Lovelace", "ada@example.org", true), (user.DisplayName, user.PrimaryEmail, user.IsApplicationAdmin));
        Assert.Equal(1, snapshot.ApplicationAdministrators);
    }

    [Fact]
    public async Task UpdateCheckSaysSoWhenNoFeedIsConfiguredAndFindsANewerRelease()
    {
        var runtime = new FixedRuntime();
        var none = new AppUpdateService(Options.Create(new AppUpdateOptions()), runtime, new HttpClient());
        Assert.Equal(AppUpdateState.NotConfigured, (await none.CheckAsync()).State);

        var feed = new HttpClient(new JsonHandler(_ => (HttpStatusCode.OK, """{ "version": "2.1.0", "build": "7", "releaseNotes": "Fixes" }""")));
        var options = Options.Create(new AppUpdateOptions { ManifestUrl = "http://127.0.0.1:1/manifest.json", AndroidStoreUrl = "http://127.0.0.1:1/store" });
        var result = await new AppUpdateService(options, runtime, feed).CheckAsync();

        Assert.Equal((AppUpdateState.UpdateAvailable, "2.1.0", "http://127.0.0.1:1/store"), (result.State, result.LatestVersion, result.UpdateUrl));
    }

    private sealed class FixedRuntime : IApplicationRuntimeInfo
    {
        public AppRuntimeDetails Current { get; } = new("CharitySync", "org.charitysync", "2.0.0", "5", "Android", "14", "");
        public string PlatformKey => "android";
    }

    [Fact]
    public async Task AccountDataExportsWithTheSignInTokenAndDeletionNamesTheHandOverNeeded()
    {
        var handler = new JsonHandler(request => request.Headers.Authorization?.Parameter != "token-1"
            ? (HttpStatusCode.Unauthorized, "{}")
            : request.RequestUri!.AbsolutePath == "/export"
                ? (HttpStatusCode.OK, """{ "profile": { "firstName": "Ada" } }""")
                : (HttpStatusCode.Conflict, """{ "error": "final_application_administrator_transfer_required" }"""));
        var options = Options.Create(new FirebaseSyncOptions { PersonalDataExportEndpoint = "http://127.0.0.1:1/export", AccountDeletionRequestEndpoint = "http://127.0.0.1:1/delete" });
        var accountData = new AccountDataService(new HttpClient(handler), new FixedToken(), options);

        Assert.Contains("Ada", await accountData.ExportAsync());
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => accountData.RequestDeletionAsync());
        Assert.Equal("Assign another application administrator before deleting this account.", refused.Message);
    }

    private sealed class FixedToken : IFirebaseIdTokenProvider
    {
        public Task<string> GetIdTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult("token-1");
    }

    private sealed class JsonHandler(Func<HttpRequestMessage, (HttpStatusCode Status, string Json)> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var (status, json) = answer(request);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }
}

/// <summary>
/// Preferences in memory and fixed app details, through the internal hooks a platform uses.
/// </summary>
internal static class AdminPlatform
{
    public static void Use()
    {
        typeof(Preferences).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new MemoryPreferences()]);
        typeof(AppInfo).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new TestAppInfo()]);
    }

    private sealed class MemoryPreferences : IPreferences
    {
        private readonly Dictionary<string, object?> _values = new();
        public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(key);
        public void Remove(string key, string? sharedName = null) => _values.Remove(key);
        public void Clear(string? sharedName = null) => _values.Clear();
        public void Set<T>(string key, T value, string? sharedName = null) => _values[key] = value;
        public T Get<T>(string key, T defaultValue, string? sharedName = null) => _values.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;
    }

    private sealed class TestAppInfo : IAppInfo
    {
        public string PackageName => "org.charitysync";
        public string Name => "CharitySync";
        public string VersionString => "1.0.0";
        public Version Version => new(1, 0, 0);
        public string BuildString => "1";
        public void ShowSettingsUI() { }
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }
}
