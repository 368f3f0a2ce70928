/*
 * Runs the FirebaseStandIn backend as a child dotnet process on a loopback port with a data folder
 * of its own, and builds installs of the app whose services talk to that process over HTTP.
 * StandInBackend owns the process and also acts as a second party: it reads the mail the backend
 * records, follows those links, and calls functions with a password sign-in. StandInApp builds a
 * service provider on the current test data folder and points the Firebase settings at the
 * backend's URL. StartAsync has to run after the data folder is installed, and the helper methods
 * use the provider it returns.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using CharitySync.Data;
using CharitySync.Host;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CommunityToolkit.Mvvm.Messaging;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CharitySync.Tests;

/// <summary>
/// The stand-in Firebase backend (stubs/FirebaseStandIn) started on a free 127.0.0.1 port with a
/// fresh data folder, and an install of the app: its sign-in and sync services wired as
/// MauiProgram wires them, over a data folder of its own.
/// </summary>
internal sealed class StandInBackend : IDisposable
{
    /// <summary>
    /// Started in the constructor and killed with its whole process tree in Dispose.
    /// </summary>
    private readonly Process _process;
    /// <summary>
    /// Per-instance folder passed to the process as --data; FollowMailAsync reads the recorded mail
    /// from its mail subfolder.
    /// </summary>
    private readonly string _data;
    public string BaseUrl { get; }

    public StandInBackend()
    {
        // Binding to port 0 lets the OS choose a free port. The listener is stopped straight away
        // so the child process can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        // Walks up from the test output directory until a parent holds stubs/FirebaseStandIn, so
        // the test can run from any build output folder.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "FirebaseStandIn")))
            root = root.Parent!;
        // Searches every build output under bin and takes the FirebaseStandIn.dll written most
        // recently. First throws if none has been built.
        var dll = Directory.GetFiles(Path.Combine(root.FullName, "stubs", "FirebaseStandIn", "bin"), "FirebaseStandIn.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        // A new GUID folder for each instance, so separate backends never share accounts or mail.
        _data = Path.Combine(Path.GetTempPath(), "charitysync-standin", Guid.NewGuid().ToString("N"));
        // The working directory is the dll's folder, so the process starts next to its own build
        // output.
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} --data \"{_data}\"")
        {
            RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(dll)!
        })!;
        // Blocks until the process writes its first line of output, so the constructor returns
        // only after the process has started up.
        _process.StandardOutput.ReadLine();
    }

    /// <summary>
    /// Does what the person does with the mail the stand-in recorded for this address: confirms
    /// the e-mail, or sets the new password the reset link asks for.
    /// </summary>
    public async Task FollowMailAsync(string email, string requestType, string? newPassword = null)
    {
        // Parses every mail file and takes the last one, in Directory.GetFiles order, that matches
        // both the address and the request type. Last throws when nothing matches.
        var code = Directory.GetFiles(Path.Combine(_data, "mail"))
            .Select(file => System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))!)
            .Last(mail => (string?)mail["to"] == email && (string?)mail["requestType"] == requestType)["oobCode"]!.ToString();
        using var http = new HttpClient();
        // PASSWORD_RESET posts the code with the new password to accounts:resetPassword. Any other
        // type, such as VERIFY_EMAIL, posts the code to accounts:update with newPassword left
        // null.
        var operation = requestType == "PASSWORD_RESET" ? "resetPassword" : "update";
        (await http.PostAsJsonAsync($"{BaseUrl}/identitytoolkit/v1/accounts:{operation}?key=stand-in-api-key", new { oobCode = code, newPassword }))
            .EnsureSuccessStatusCode();
    }

    /// <summary>Calls a function as the administrator signed in on another device.</summary>
    public async Task CallAsAdministratorAsync(string function, object body) =>
        (await CallAsync(StandInApp.AdminEmail, StandInApp.AdminPassword, function, body)).EnsureSuccessStatusCode();

    /// <summary>Signs in with the password, as the app does, and calls a function.</summary>
    public async Task<HttpResponseMessage> CallAsync(string email, string password, string function, object body)
    {
        using var http = new HttpClient();
        // The idToken from this sign-in response becomes the bearer token. If the sign-in fails
        // there is no idToken, and the null-forgiving access throws.
        var signIn = await (await http.PostAsJsonAsync($"{BaseUrl}/identitytoolkit/v1/accounts:signInWithPassword?key=stand-in-api-key",
            new { email, password, returnSecureToken = true })).Content.ReadFromJsonAsync<System.Text.Json.Nodes.JsonObject>();
        http.DefaultRequestHeaders.Authorization = new("Bearer", signIn!["idToken"]!.ToString());
        // The response is returned unchecked, so callers can assert on refused calls.
        // CallAsAdministratorAsync adds the success check.
        return await http.PostAsJsonAsync($"{BaseUrl}/functions/{function}", body);
    }

    public void Dispose()
    {
        // Kills the child process along with the dotnet host, so no backend keeps the port after
        // the test.
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}

internal static class StandInApp
{
    /// <summary>
    /// Used for every administrator sign-in, both through the app and through
    /// CallAsAdministratorAsync.
    /// </summary>
    public const string AdminEmail = "admin@charitysync.test";
    public const string AdminPassword = "StandIn-Admin-1";
    /// <summary>
    /// The organisation selected after sign-in and the scope that ListedPersonCreatesSignInAsync
    /// adds members under.
    /// </summary>
    public const string FirstCharity = "01J9ZQ3T5C8M0R6G2V4XK7D1A0";

    /// <summary>
    /// A fresh install (its own data folder; with restart, the current one started again) signed
    /// in as the administrator with the first organisation selected, as the shell leaves it after sign-in.
    /// </summary>
    public static async Task<ServiceProvider> SignedInInstallAsync(StandInBackend backend, bool restart = false)
    {
        // Without restart, a new data folder is installed. With restart, the current folder is
        // kept, so the local database and preferences carry over into the new provider.
        if (!restart)
            TestPlatform.NewDataFolder();
        var app = await StandInApp.StartAsync(backend);
        // The sync monitor is started before sign-in, in the same order the code here follows.
        app.GetRequiredService<IRemoteSyncMonitorService>().Start();
        var auth = app.GetRequiredService<AuthService>();
        Assert.True((await auth.AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, false)).IsSuccess);
        // Needs the successful sign-in asserted above, because GetCurrentMemberId is dereferenced
        // with the null-forgiving operator.
        await app.GetRequiredService<IAppInitializationService>().RunPostLoginTasksAsync(auth.GetCurrentMemberId()!, FirstCharity);
        // Sent on the UI thread, as the shell's organisation picker sends it.
        HostPlatform.Dispatcher.Invoke(() => WeakReferenceMessenger.Default.Send(new SelectedOrganizationChangedMessage(FirstCharity)));
        return app;
    }

    /// <summary>
    /// The administrator lists a person with this e-mail and synchronizes, signs out, and the
    /// person creates a sign-in and confirms the verification mail.
    /// </summary>
    public static async Task<AuthService> ListedPersonCreatesSignInAsync(StandInBackend backend, ServiceProvider app, string email)
    {
        // The member is added inside a sync mutation context that names the view and organisation,
        // and the scope closes once the write completes.
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
            await app.GetRequiredService<DatabaseContext>().AddMemberAsync(new MemberEntity { FirstName = "New", LastName = "Person" }, null,
                new EmailAddressEntity { Email = email, IsPrimary = true }, StandInApp.FirstCharity);
        // Pushes the listed person to the backend before that person registers.
        Assert.True((await app.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync()).Succeeded);
        var auth = app.GetRequiredService<AuthService>();
        // Signs the administrator out so the registration runs with no one signed in. The same
        // AuthService is returned for the caller to sign in as the new person.
        auth.Logout();
        var created = await app.GetRequiredService<IAccountOnboardingService>().RegisterAsync(email, "New-Person-7a");
        Assert.True(created.Success, created.Message);
        await backend.FollowMailAsync(email, "VERIFY_EMAIL");
        return auth;
    }

    /// <summary>
    /// An install on the current test data folder; a second call on the same folder is the same
    /// install started again.
    /// </summary>
    public static async Task<ServiceProvider> StartAsync(StandInBackend backend)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // Every FirebaseSync setting comes from PointAt, so each service resolved below calls this
        // backend.
        services.Configure<FirebaseSyncOptions>(options => PointAt(backend, options));
        services.Configure<OrganizationEntitlementOptions>(_ => { });
        services.AddSingleton<ISecureValueStore, MauiSecureValueStore>();
        services.AddSingleton<IDatabaseEncryptionKeyProvider, SecureStorageDatabaseEncryptionKeyProvider>();
        services.AddSingleton<IDbContextFactory<CharitySyncDbContext>, SecureCharitySyncDbContextFactory>();
        services.AddSingleton<DatabaseContext>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<HttpClient>();
        services.AddSingleton<IFirebaseCredentialStore, SecureFirebaseCredentialStore>();
        services.AddSingleton<IAuthStateStore, PreferencesAuthStateStore>();
        services.AddSingleton<IOrganizationEntitlementService, OrganizationEntitlementService>();
        services.AddSingleton<IFirebaseUserSession, FirebaseUserSession>();
        services.AddSingleton<IFirebaseIdentityLinkService, FirebaseIdentityLinkService>();
        // Resolves to the same singleton as IFirebaseUserSession, so token requests are answered
        // by the one session.
        services.AddSingleton<IFirebaseIdTokenProvider>(provider => provider.GetRequiredService<IFirebaseUserSession>());
        services.AddSingleton<IFirebaseRestClient, FirebaseRestClient>();
        services.AddSingleton<IFirebaseSyncChangeProbe, FirebaseSyncChangeProbe>();
        services.AddSingleton<IFirebaseMemberBootstrapService, FirebaseMemberBootstrapService>();
        services.AddSingleton<IFirebaseLoginWorkflow, FirebaseLoginWorkflow>();
        services.AddSingleton<IFirebasePasswordResetPolicyService, FirebasePasswordResetPolicyService>();
        services.AddSingleton<ISyncConflictPolicy, LatestUpdateWinsConflictPolicy>();
        services.AddSingleton<ISyncConflictResolutionService, SyncConflictResolutionService>();
        services.AddSingleton<IFirebaseSyncCoordinator, FirebaseSyncCoordinator>();
        // Five handlers share one interface; resolving IEnumerable of ISyncTableDomainHandler
        // returns all of them in registration order.
        services.AddSingleton<ISyncTableDomainHandler, GlobalSyncTableDomainHandler>();
        services.AddSingleton<ISyncTableDomainHandler, OrganizationSyncTableDomainHandler>();
        services.AddSingleton<ISyncTableDomainHandler, MemberOrganizationSyncTableDomainHandler>();
        services.AddSingleton<ISyncTableDomainHandler, MeetingSyncTableDomainHandler>();
        services.AddSingleton<ISyncTableDomainHandler, TrainingSyncTableDomainHandler>();
        services.AddSingleton<SyncTableDomainRegistry>();
        services.AddSingleton<ICurrentMemberContext, PreferencesCurrentMemberContext>();
        services.AddSingleton<IFirebaseSyncScopeProvider, FirebaseSyncScopeProvider>();
        services.AddSingleton<IFirebaseRemoteSnapshotService, FirebaseRemoteSnapshotService>();
        services.AddSingleton<IFirebaseSyncMetricsService, FirebaseSyncMetricsService>();
        services.AddSingleton<IFirebaseDailyUsageGuard>(_ => new FirebaseDailyUsageGuard());
        services.AddSingleton<IGlobalSyncStatusService, GlobalSyncStatusService>();
        services.AddSingleton<IFinancialConflictGroupGateway, FinancialConflictGroupGateway>();
        // The same WeakReferenceMessenger.Default that SignedInInstallAsync sends the organisation
        // change on, so services and tests see the same messages.
        services.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);
        services.AddSingleton<IFinancialPostingService, FinancialPostingService>();
        services.AddSingleton<IFinancialGroupOutboxProcessor, FinancialGroupOutboxProcessor>();
        services.AddSingleton<IFirebaseIncrementalSyncService, FirebaseIncrementalSyncService>();
        services.AddSingleton<IRemoteSyncMonitorService, RemoteSyncMonitorService>();
        services.AddSingleton<ILocalDataCleanupService, LocalDataCleanupService>();
        services.AddSingleton<IAppInitializationService, AppInitializationService>();
        services.AddSingleton<IAccountOnboardingGateway, AccountOnboardingGateway>();
        services.AddSingleton<IAccountOnboardingService, AccountOnboardingService>();
        services.AddSingleton<IOrganizationLicensingGateway, OrganizationLicensingGateway>();
        services.AddSingleton<IOrganizationLicensingSession, OrganizationLicensingSession>();
        services.AddSingleton<IOrganizationLicenseCommandStore, SqliteOrganizationLicenseCommandStore>();
        services.AddSingleton<IPaidOrganizationSetupGateway, PaidOrganizationSetupGateway>();
        services.AddSingleton<ICommerceSetupCommandStore, SqliteCommerceSetupCommandStore>();
        services.AddSingleton<IPaidCheckoutLauncher, ExternalPaidCheckoutLauncher>();
        services.AddSingleton<IOrganizationInvitationService, OrganizationInvitationService>();
        // Each call builds a new provider. A second call on the same folder opens the database
        // already there instead of a new one.
        var provider = services.BuildServiceProvider();
        // The database has to be ready before any service that uses it is returned to a caller.
        await provider.GetRequiredService<IAppInitializationService>().EnsureDatabaseReadyAsync();
        return provider;
    }

    /// <summary>The app's FirebaseSync settings pointed at the stand-in, as appsettings.Local.json points them.</summary>
    public static void PointAt(StandInBackend backend, FirebaseSyncOptions options)
    {
        options.Enabled = true;
        options.FirebaseAuthoritativeAuthentication = true;
        options.ApiKey = "stand-in-api-key";
        options.FirebaseProjectId = "charitysync-stand-in";
        options.IdentityToolkitBaseUrl = backend.BaseUrl + "/identitytoolkit/v1";
        options.SecureTokenBaseUrl = backend.BaseUrl + "/securetoken/v1";
        options.BaseUrl = backend.BaseUrl + "/rtdb";
        // Every string property whose name ends in Endpoint is filled by reflection. For a
        // property named CreateInviteEndpoint, the first letter is lowered and the eight-letter
        // suffix is cut, giving BaseUrl/functions/createInvite.
        foreach (var property in typeof(FirebaseSyncOptions).GetProperties().Where(p => p.Name.EndsWith("Endpoint") && p.PropertyType == typeof(string)))
            property.SetValue(options, $"{backend.BaseUrl}/functions/{char.ToLowerInvariant(property.Name[0])}{property.Name[1..^"Endpoint".Length]}");
    }
}
