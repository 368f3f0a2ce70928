/*
 * Exercises the app's administration, appearance, diagnostics and update services directly, mostly
 * on a fresh encrypted database from DatabaseTests. CreateAsync sets the host app details and
 * builds the session factory and the secure-storage key provider that the backup, recovery-package
 * and catalog services share. Other tests start from a signed-in install over StandInBackend, or
 * build MAUI views on HostPlatform.Dispatcher through Invoke after the MAUI app has been created.
 * HTTP traffic goes through JsonHandler and platform details through FixedRuntime, so no test
 * reaches the network. AdminPlatform at the end installs HostAppInfo as AppInfo.Current through
 * the platform's non-public hook.
 */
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
using CharitySync.Views;

namespace CharitySync.Tests;

/// <summary>
/// Data administration, appearance and update jobs through the app's own services on a real
/// encrypted database.
/// </summary>
public class AdministrationTests
{
    /// <summary>
    /// Returns a new database each call; AdminPlatform.Use runs before any service that reads app
    /// details, and keys are stored through the MAUI secure value store.
    /// </summary>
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
        // Names come back sorted, so array comparisons do not depend on insertion order.
        return await db.Organizations.Select(o => o.Name).OrderBy(n => n).ToArrayAsync();
    }

    /// <summary>
    /// Shows that a prepared restore takes effect only when startup runs: the organization added
    /// after the backup disappears once EnsureDatabaseReadyAsync has run.
    /// </summary>
    [Fact]
    public async Task PreparedBackupRestoreBringsBackTheDataItHeld()
    {
        var (factory, sessions, keys) = await CreateAsync();
        await AddOrganizationAsync(factory, "Kept charity");
        var catalog = new AdminBackupCatalogService(sessions, keys, new VerifiedDatabaseBackupService(sessions, keys));
        var backup = await catalog.CreateManualAsync("before cleanup");
        // Only a backup that can prepare a restore is usable below, so the test stops here
        // otherwise.
        Assert.True(backup.CanPrepareRestore);
        await AddOrganizationAsync(factory, "Added later");

        await catalog.PrepareRestoreAsync(backup.FullPath);
        // An empty service collection supplies the scope factory that initialization requires,
        // without registering any services.
        var services = new ServiceCollection().BuildServiceProvider();
        await new AppInitializationService(factory, keys, services.GetRequiredService<IServiceScopeFactory>(), NullLogger<AppInitializationService>.Instance).EnsureDatabaseReadyAsync();

        Assert.Equal(["Kept charity"], await OrganizationNamesAsync(factory));
        // With the restore already applied at startup, nothing remains pending, so the cancel
        // returns false.
        Assert.False(await catalog.CancelPendingRestoreAsync());
    }

    [Fact]
    public async Task PortableRecoveryPackageImportsWithItsPasswordOnly()
    {
        var (factory, sessions, keys) = await CreateAsync();
        await AddOrganizationAsync(factory, "Portable charity");
        var recovery = new PortableRecoveryPackageService(sessions, keys, new VerifiedDatabaseBackupService(sessions, keys));
        var package = await recovery.CreateAsync("correct horse battery");

        // Each attempt opens its own stream, because the first attempt reads through the file.
        await using (var wrong = File.OpenRead(package))
            await Assert.ThrowsAsync<InvalidDataException>(() => recovery.ImportAsync(wrong, "not the password"));
        string imported;
        await using (var right = File.OpenRead(package))
            imported = await recovery.ImportAsync(right, "correct horse battery");

        // The imported file is opened with this device's own database key, which shows the package
        // was re-encrypted for this install rather than kept under its password.
        var key = await keys.GetKeyAsync(DatabasePathResolver.Resolve());
        using var connection = DatabaseSecurityOptions.CreateConnection(imported, key);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Name FROM Organizations";
        Assert.Equal("Portable charity", command.ExecuteScalar());
        var catalog = new AdminBackupCatalogService(sessions, keys, new VerifiedDatabaseBackupService(sessions, keys));
        // The catalog lists the imported file as a backup that can prepare a restore, so the
        // import can feed the restore path shown in the test above.
        Assert.Contains((await catalog.LoadAsync()).Backups, backup => backup.FullPath == imported && backup.CanPrepareRestore);
    }

    [Fact]
    public async Task SeedPackImportsTablesGroupsAndEventsOnce()
    {
        var (factory, _, _) = await CreateAsync();
        var organizationId = Guid.NewGuid().ToString("N");
        // The pack holds three table rows (one organization, one member, one row under UserKeys),
        // one group and one recurring event; the member reuses the organization's id as its own.
        var json = $$"""
            {
              "schemaVersion": 1, "id": "starter",
              "tables": {
                "Organizations": [ { "OrganizationId": "{{organizationId}}", "Name": "Seeded charity", "LifecycleStatus": "Active", "SyncPollIntervalSeconds": 3600, "IsDeleted": false } ],
                "Members": [ { "MemberId": "{{organizationId}}", "FirstName": "Seeded", "LastName": "Person", "DateCreated": "2026-01-01T00:00:00", "IsDeleted": false } ],
                "UserKeys": [ { "Key": "old" } ]
              },
              "groups": [ { "organization": "Seeded charity", "name": "Choir", "phoneNumbers": ["555-0100"] } ],
              "recurringEvents": [ { "organization": "Seeded charity", "name": "Christmas", "date": { "type": "fixed", "month": 12, "day": 25 }, "yearsBefore": 0, "yearsAfter": 1 } ]
            }
            """;
        var seeds = new SeedPackService(factory);

        var first = await seeds.ImportAsync(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        var again = await seeds.ImportAsync(new MemoryStream(Encoding.UTF8.GetBytes(json)));

        // The first import adds 2 rows, skips 1, adds 1 group and reports 3 events; the second
        // adds nothing and counts all 3 table rows as skipped.
        Assert.Equal((2, 1, 1, 3), (first.RowsAdded, first.RowsSkipped, first.GroupsAdded, first.EventsAdded));
        Assert.Equal((0, 3, 0, 0), (again.RowsAdded, again.RowsSkipped, again.GroupsAdded, again.EventsAdded));
        await using var db = await factory.CreateDbContextAsync();
        Assert.Equal("Choir", (await db.Groups.SingleAsync(g => g.OrganizationId == organizationId)).GroupName);
        Assert.Equal("Seeded", (await db.Members.SingleAsync(m => m.MemberId == organizationId)).FirstName);
        // Both imports are recorded in the history, the second one included even though it changed
        // nothing.
        Assert.Equal(2, await db.SeedPackImportHistory.CountAsync());
    }

    [Fact]
    public async Task SeedPackWithAnUnknownColumnIsRefusedWithoutChanges()
    {
        var (factory, _, _) = await CreateAsync();
        var json = """{ "schemaVersion": 1, "id": "bad", "tables": { "Organizations": [ { "OrganizationId": "x", "Name": "N", "Colour": "red" } ] } }""";

        // The unknown column makes the whole pack throw, and the message names that column.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new SeedPackService(factory).ImportAsync(new MemoryStream(Encoding.UTF8.GetBytes(json))));

        Assert.Contains("Colour", error.Message);
        // The valid parts of the row are not written either: the table stays empty.
        Assert.Empty(await OrganizationNamesAsync(factory));
    }

    [Fact]
    public void TablePermissionCatalogGrantsEachTableThroughItsPages()
    {
        // With only two pages granted, the three checks below cover a table that is editable, one
        // that is readable and one that has no access.
        var views = new Dictionary<string, ViewAccessLevel> { ["IncomeView"] = ViewAccessLevel.Edit, ["MemberView"] = ViewAccessLevel.Edit };

        Assert.Equal(ViewAccessLevel.Edit, OrganizationTableAccessPolicy.LocalAccess("Income", views));
        Assert.Equal(ViewAccessLevel.Read, OrganizationTableAccessPolicy.LocalAccess("PhoneCarriers", views));
        Assert.Equal(ViewAccessLevel.None, OrganizationTableAccessPolicy.LocalAccess("ExpenseTransactions", views));
        Assert.Contains("MaintenanceTasks", OrganizationTableAccessPolicy.KnownTableNames);
    }

    [Fact]
    public async Task HealthMarksRepeatedlyFailedChangesAndOpenConflicts()
    {
        var (factory, _, _) = await CreateAsync();
        // One outbox row at 5 attempts, one fresh row and one open conflict are the whole starting
        // state for the health checks.
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.SyncOutboxMessages.AddRange(
                new SyncOutboxMessageEntity { TableName = "Members", AttemptCount = 5 },
                new SyncOutboxMessageEntity { TableName = "Members" });
            db.SyncConflicts.Add(new SyncConflictEntity { TableName = "Members", RecordId = "m1", CommandId = "c1" });
            await db.SaveChangesAsync();
        }
        var health = new AdminHealthService(factory, Options.Create(new FirebaseSyncOptions()), new IdleMonitor(),
            new FirebaseSyncMetricsService(), new FirebaseDailyUsageGuard(), new UnavailableFirebaseAppCheckTokenProvider());

        var snapshot = await health.CaptureAsync();

        var queue = snapshot.Checks.Single(check => check.Key == "queue");
        // Of the 2 queued changes only the one with 5 attempts counts as repeatedly failed, and
        // that alone makes the queue check Critical.
        Assert.Equal((AdminHealthState.Critical, "1 change failed repeatedly.", "2 total local changes remain queued."), (queue.State, queue.Summary, queue.Detail));
        Assert.NotEqual(AdminHealthState.Healthy, snapshot.Checks.Single(check => check.Key == "conflicts").State);
        Assert.Equal(AdminHealthState.Healthy, snapshot.Checks.Single(check => check.Key == "database").State);
    }

    /// <summary>
    /// Gives the health service a sync monitor that does nothing; SynchronizeNowAsync throws, so a
    /// capture that tried to synchronize would fail the test.
    /// </summary>
    private sealed class IdleMonitor : IRemoteSyncMonitorService
    {
        public void Start() { }
        public Task StopAsync() => Task.CompletedTask;
        public void SetAppActive(bool isActive) { }
        public void SetSessionReady(bool isReady) { }
        public void UpdateOrganizationPollInterval(string? organizationId, int intervalSeconds) { }
        public Task<RemoteSyncManualResult> SynchronizeNowAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public RemoteSyncMonitorSnapshot GetDiagnosticsSnapshot() => new(true, true, "", false, false, "none", null, null, null, null, 0);
    }

    [Fact]
    public async Task AppearanceSettingsSurviveARestart()
    {
        // A new data folder ensures no earlier preferences are read when the service initializes.
        TestPlatform.NewDataFolder();
        AdminPlatform.Use();
        var appearance = new AppearanceService();
        appearance.Initialize();
        var settings = appearance.Settings;
        settings.Theme = AppThemePreference.Light;
        settings.FontScale = 1.2;
        settings.PageLayout = AppPageLayoutPreference.Classic;
        appearance.Save(settings);

        // A new instance reads only what was saved, standing in for an app restart.
        var restarted = new AppearanceService();
        restarted.Initialize();

        Assert.Equal((AppThemePreference.Light, 1.2, AppPageLayoutPreference.Classic), (restarted.Settings.Theme, restarted.Settings.FontScale, restarted.Settings.PageLayout));
        // After Reset, a further new instance sees the default theme, so the reset persists and
        // does not only change the instance in memory.
        restarted.Reset();
        var afterReset = new AppearanceService();
        afterReset.Initialize();
        Assert.Equal(new AppearanceSettings().Theme, afterReset.Settings.Theme);
    }

    [Fact]
    public async Task AppearancePageKeepsTheChosenPageAfterSignInForTheSignedInMember()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        var auth = app.GetRequiredService<AuthService>();
        var ui = CharitySync.Host.HostPlatform.Dispatcher;
        // The MAUI app is created and its IApplication resolved on the UI thread before any page
        // is built there.
        ui.Invoke(() => MauiProgram.CreateMauiApp().Services.GetRequiredService<Microsoft.Maui.IApplication>());
        var appearance = new AppearanceService();
        appearance.Initialize();

        ui.Invoke(() =>
        {
            var page = new AppearanceView(appearance, new PageUsageService(Preferences.Default), auth);
            // Index 1 of each picker is expected to mean LastUsedPage and Classic, the values the
            // asserts check.
            page.FindByName<Picker>("StartupDestinationPicker").SelectedIndex = 1;
            page.FindByName<Picker>("PageLayoutPicker").SelectedIndex = 1;
            ((IMenuItemController)page.ToolbarItems.Single(item => item.Text == "Apply")).Activate();
        });

        // The startup destination is stored for the signed-in member's id, and a new
        // PageUsageService reads it back from preferences.
        Assert.Equal(AppStartupDestination.LastUsedPage, new PageUsageService(Preferences.Default).GetStartupDestination(auth.GetCurrentMemberId()!));
        Assert.Equal(AppPageLayoutPreference.Classic, appearance.Settings.PageLayout);
    }

    [Fact]
    public async Task DiagnosticsReadWhatTheLoggerWroteAndClearIt()
    {
        var folder = TestPlatform.NewDataFolder();
        var provider = new JsonFileLoggerProvider(Path.Combine(folder, "Logs"));
        // The log message contains an email address, so the summary check below shows that the
        // address is left out of what diagnostics report.
        provider.CreateLogger("Sync").LogError(new InvalidOperationException("boom"), "Sync failed for ada@example.org");
        var diagnostics = new ApplicationDiagnosticsService(provider);

        var snapshot = await diagnostics.CaptureAsync();

        var entry = Assert.Single(snapshot.Entries);
        Assert.True(entry.HasException);
        Assert.DoesNotContain("ada@example.org", snapshot.Summary);
        // The one entry logged with an exception is counted as "1 error" in the summary.
        Assert.Contains("1 error", snapshot.Summary);
        await diagnostics.ClearLogsAsync();
        // After the clear, a new capture finds no entries, so the log files themselves were
        // emptied.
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

        // The scan must report exactly one orphaned membership, as Critical and naming the missing
        // organization id.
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
            // A role named "Application Admin" linked to the member is what the directory is
            // expected to read as administrator.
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
        // With no manifest URL set, the check reports NotConfigured; this client has no handler,
        // so the result cannot come from an HTTP call.
        var none = new AppUpdateService(Options.Create(new AppUpdateOptions()), runtime, new HttpClient());
        Assert.Equal(AppUpdateState.NotConfigured, (await none.CheckAsync()).State);

        // The handler answers every request with the same JSON, reporting a version newer than
        // FixedRuntime's 2.0.0.
        var feed = new HttpClient(new JsonHandler(_ => (HttpStatusCode.OK, """{ "version": "2.1.0", "build": "7", "releaseNotes": "Fixes" }""")));
        var options = Options.Create(new AppUpdateOptions { ManifestUrl = "http://127.0.0.1:1/manifest.json", AndroidStoreUrl = "http://127.0.0.1:1/store" });
        var result = await new AppUpdateService(options, runtime, feed).CheckAsync();

        // The runtime is android, so the update URL returned is the Android store URL from the
        // options.
        Assert.Equal((AppUpdateState.UpdateAvailable, "2.1.0", "http://127.0.0.1:1/store"), (result.State, result.LatestVersion, result.UpdateUrl));
    }

    [Fact]
    public async Task AboutPageOpensTheStoreForAnUpdateAndKeepsTheWindowsPromptChoice()
    {
        TestPlatform.NewDataFolder();
        var shown = new StringWriter();
        // The host's launcher writes to HostConsole, so capturing it shows which URL the install
        // button opened.
        CharitySync.Host.HostConsole.Out = shown;
        var feed = new HttpClient(new JsonHandler(_ => (HttpStatusCode.OK, """{ "version": "2.1.0", "build": "7" }""")));
        var options = Options.Create(new AppUpdateOptions { ManifestUrl = "http://127.0.0.1:1/manifest.json", AndroidStoreUrl = "http://127.0.0.1:1/store" });
        var ui = CharitySync.Host.HostPlatform.Dispatcher;
        ui.Invoke(() => MauiProgram.CreateMauiApp().Services.GetRequiredService<Microsoft.Maui.IApplication>());
        // Both views are built on the UI thread, one for an android runtime and one for windows,
        // with the same feed and options.
        var (android, windows) = ui.Invoke(() => (
            new AboutUpdatesView(new AppUpdateService(options, new FixedRuntime(), feed), new AppUpdatePreferences(Preferences.Default)),
            new AboutUpdatesView(new AppUpdateService(options, new FixedRuntime("windows"), feed), new AppUpdatePreferences(Preferences.Default))));
        var install = ui.Invoke(() => android.FindByName<Button>("InstallUpdateButton"));

        ui.Invoke(() => ((IButton)android.FindByName<Button>("CheckUpdateButton")).Clicked());
        // IsVisible is read through Invoke on the UI thread; the loop waits up to 100 × 50 ms = 5
        // s for the check to show the install button.
        for (var wait = 0; wait < 100 && !ui.Invoke(() => install.IsVisible); wait++)
            await Task.Delay(50);
        ui.Invoke(() => ((IButton)install).Clicked());
        // The launcher runs after the click returns, so the test waits for 200 ms of quiet, with a
        // 10 s limit, before reading the output.
        ui.WaitForIdle(TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(10));
        ui.Invoke(() => windows.FindByName<Switch>("AutomaticUpdatePromptSwitch").IsToggled = false);
        // The console is restored before the asserts, so a failed assert cannot leave it
        // redirected.
        CharitySync.Host.HostConsole.Out = Console.Out;

        Assert.Contains("[Launcher] http://127.0.0.1:1/store", shown.ToString());
        // Switching the prompt off on the windows view is saved, and a new AppUpdatePreferences
        // reads it back as false.
        Assert.False(new AppUpdatePreferences(Preferences.Default).PromptOnLogin);
    }

    /// <summary>
    /// Fixes the app at version 2.0.0 build 5 on Android 14; only the platform key changes, and it
    /// defaults to android.
    /// </summary>
    private sealed class FixedRuntime(string platformKey = "android") : IApplicationRuntimeInfo
    {
        public AppRuntimeDetails Current { get; } = new("CharitySync", "org.charitysync", "2.0.0", "5", "Android", "14", "");
        public string PlatformKey => platformKey;
    }

    [Fact]
    public async Task AccountDataExportsTheSignedInAccountAndRefusesToDeleteTheLastAdministrator()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        var accountData = ActivatorUtilities.CreateInstance<AccountDataService>(app);

        Assert.Contains(StandInApp.AdminEmail, await accountData.ExportAsync());
        // The signed-in administrator is the only application administrator, so deleting this
        // account is refused with the message checked below.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => accountData.RequestDeletionAsync());
        Assert.Equal("Assign another application administrator before deleting this account.", refused.Message);

        // A member's recorded deletion disables its sign-in at once.
        var auth = await StandInApp.ListedPersonCreatesSignInAsync(backend, app, "leaving@charitysync.test");
        // Signing in succeeds before the deletion request and fails right after it, which shows
        // the recorded deletion takes effect immediately.
        Assert.True((await auth.AuthenticateUser("leaving@charitysync.test", "New-Person-7a", false)).IsSuccess);
        Assert.True((await accountData.RequestDeletionAsync()).Accepted);
        Assert.False((await auth.AuthenticateUser("leaving@charitysync.test", "New-Person-7a", false)).IsSuccess);
    }

    [Fact]
    public async Task SyncUsageLimitIsSavedCentrallyAndAnOutOfRangeOneIsRefused()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        var usage = ActivatorUtilities.CreateInstance<FirebaseSyncUsageAdministrationService>(app);
        var admin = (await usage.LoadAsync()).Users.Single(user => user.Email == StandInApp.AdminEmail);

        // Sets 500 requests and 1024 × 1024 = 1048576 as the second limit value; the later 0 and 0
        // fall outside the allowed range and are refused.
        await usage.SetLimitAsync(admin.Uid, 500, 1024 * 1024, useDefault: false);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => usage.SetLimitAsync(admin.Uid, 0, 0, useDefault: false));

        // The reloaded list still shows 500, so the saved limit was read back from the backend and
        // the refused call changed nothing.
        Assert.Equal(500, (await usage.LoadAsync()).Users.Single(user => user.Uid == admin.Uid).DailyRequestLimit);
        Assert.Equal("The selected limit is outside the supported administrator range.", refused.Message);
    }

    /// <summary>
    /// Answers every request with the status and JSON that the given function picks, sent as UTF-8
    /// application/json, without any network.
    /// </summary>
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
/// The host's app details, through the internal hook a platform uses.
/// </summary>
internal static class AdminPlatform
{
    public static void Use()
    {
        // Calls AppInfo's non-public static SetCurrent with a HostAppInfo, so AppInfo.Current
        // returns the host's details for every later caller.
        typeof(AppInfo).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new CharitySync.Host.HostAppInfo()]);
    }
}
