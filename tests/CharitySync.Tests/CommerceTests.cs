/*
 * Checks that account setup, paid organisation setup, the saved commerce and licence command
 * stores, and entitlement gating report the server's refusal and leave local state unchanged,
 * running against a StandInBackend. Each test calls InstallAsync to get its own data folder and an
 * app wired to the class's backend, with entitlements optionally switched on first. Checkout
 * builds a saved checkout command whose PayloadJson comes from the gateway's own serializer, so
 * the store and the gateway handle the same JSON. A saved command leaves the pending list once
 * RecordProofAsync accepts proof for it, while RecordUncertaintyAsync keeps it pending with an
 * error.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Helpers;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;

namespace CharitySync.Tests;

/// <summary>Account setup, paid setup, plan and entitlements, all from behind the stand-in's refusals.</summary>
public sealed class CommerceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own backend, which
    /// Dispose releases.
    /// </summary>
    private readonly StandInBackend _backend = new();

    public void Dispose() => _backend.Dispose();

    /// <summary>
    /// The data folder is created before the app starts, so each install gets its own. The Enabled
    /// flag is then written into the options value that the started container resolves, and it
    /// stays false unless a test asks for entitlements.
    /// </summary>
    private async Task<ServiceProvider> InstallAsync(bool entitlements = false)
    {
        TestPlatform.NewDataFolder();
        var app = await StandInApp.StartAsync(_backend);
        app.GetRequiredService<IOptions<OrganizationEntitlementOptions>>().Value.Enabled = entitlements;
        return app;
    }

    /// <summary>
    /// Every call draws a new ULID for the command id, so two calls for the same uid give two
    /// different requests. The store test uses this to provoke its refusal of a second request.
    /// </summary>
    private static CommerceSetupCommandEntity Checkout(string uid)
    {
        var request = new PaidCheckoutRequest(1, "checkout-" + UlidGenerator.NewUlid(), "2026-10-24-draft-1", "people_100", ["people", "finance"], "Initial");
        return new CommerceSetupCommandEntity { CommandId = request.CommandId, ActorUid = uid, Kind = "Checkout", PayloadJson = PaidOrganizationSetupGateway.SerializeCheckout(request), CreatedUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
    }

    /// <summary>
    /// Registering with a weak password fails and a valid one succeeds without signing in. Sign-in
    /// is then declined, and the paid setup screen stays locked because no user is signed in.
    /// </summary>
    [Fact]
    public async Task SignInIsRegisteredButAccountSetupIsRefusedAndPaidSetupStaysClosed()
    {
        await using var app = await InstallAsync();
        var session = app.GetRequiredService<IFirebaseUserSession>();
        var onboarding = app.GetRequiredService<IAccountOnboardingService>();
        var email = "new-" + Guid.NewGuid().ToString("N")[..8] + "@charitysync.test";
        Assert.False((await onboarding.RegisterAsync(email, "weak")).Success);
        var registered = await onboarding.RegisterAsync(email, "NewAccount-1");
        Assert.True(registered.Success, registered.Message);
        // Registering alone leaves the session without a user.
        Assert.Null(session.UserId);

        // The decline arrives as an AccountOnboardingException, and afterwards neither the
        // onboarding state nor the session holds a user.
        var refused = await Assert.ThrowsAsync<AccountOnboardingException>(() => onboarding.SignInAsync(email, "NewAccount-1"));
        Assert.StartsWith("The server declined this account setup request", refused.Message);
        Assert.Null(onboarding.Current);
        Assert.Null(session.UserId);

        var paidSetup = new PaidOrganizationSetupViewModel(app.GetRequiredService<IPaidOrganizationSetupGateway>(), app.GetRequiredService<ICommerceSetupCommandStore>(),
            session, onboarding, app.GetRequiredService<IPaidCheckoutLauncher>(), null!);
        await paidSetup.ActivateAsync();
        Assert.Equal("Sign in to verified account setup before purchasing or creating an organization.", paidSetup.Status.Message);
        // With no signed-in user, RefreshCommand is disabled.
        Assert.False(paidSetup.RefreshCommand.CanExecute(null));
    }

    /// <summary>
    /// A checkout whose send failed in transit is kept pending with its error. A later server
    /// answer that payment is unavailable then settles it as Rejected, with the server's proof.
    /// </summary>
    [Fact]
    public async Task SavedCheckoutIsKeptWhileUnreachableAndResolvedByTheUnpaidAnswer()
    {
        await using var app = await InstallAsync();
        var session = app.GetRequiredService<IFirebaseUserSession>();
        await session.SignInAsync(StandInApp.AdminEmail, StandInApp.AdminPassword);
        var store = app.GetRequiredService<ICommerceSetupCommandStore>();
        var command = Checkout(session.UserId);
        await store.SaveAsync(command);

        var unreachable = new FirebaseSyncOptions { CreatePaidCheckoutEndpoint = "http://127.0.0.1:9/functions/createPaidCheckout" };
        // This gateway is built on the app's HttpClient and session but pointed at an endpoint
        // where the test expects the send to fail. The call therefore throws HttpRequestException
        // instead of reaching the backend.
        var offline = new PaidOrganizationSetupGateway(app.GetRequiredService<HttpClient>(), session, Options.Create(unreachable));
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.CreateCheckoutAsync(command.PayloadJson, session.UserId, session.SessionRevision));
        // The send may or may not have reached a server, so the command is recorded as uncertain:
        // it stays pending and gains a LastError.
        await store.RecordUncertaintyAsync(command);
        Assert.NotNull(Assert.Single(await store.GetPendingAsync(session.UserId)).LastError);

        var gateway = app.GetRequiredService<IPaidOrganizationSetupGateway>();
        var unpaid = await Assert.ThrowsAsync<PaidSetupException>(() => gateway.CreateCheckoutAsync(command.PayloadJson, session.UserId, session.SessionRevision));
        Assert.Equal("payment_not_available", unpaid.Code);
        // The proof JSON carried by the exception belongs to this command, so the store accepts
        // it. Once it is recorded, nothing is pending and the latest checkout outcome reads
        // Rejected.
        await store.RecordProofAsync(command, "Rejected", unpaid.ProofJson!);
        Assert.Empty(await store.GetPendingAsync(session.UserId));
        Assert.Equal("Rejected", (await store.GetLatestAsync(session.UserId, "Checkout"))!.Outcome);

        // A status lookup refused by the server carries no proof to record.
        var status = await Assert.ThrowsAsync<PaidSetupException>(() => gateway.GetContextAsync("order-1", true));
        Assert.Null(status.ProofJson);
        Assert.StartsWith("The server has not confirmed a usable payment", status.Message);
    }

    /// <summary>
    /// Runs the SQLite store directly over a fresh encrypted database from DatabaseTests.
    /// </summary>
    [Fact]
    public async Task CommandStoreRefusesASecondRequestAndProofOfAnotherRequest()
    {
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        var store = new SqliteCommerceSetupCommandStore(factory);
        var first = Checkout("uid-1");
        await store.SaveAsync(first);
        // Saving the very same command twice is accepted. A second checkout with a new command id
        // for the same actor is refused.
        await store.SaveAsync(first);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync(Checkout("uid-1")));

        // Proof naming another commandId is refused whichever outcome is claimed, and the saved
        // command remains Pending.
        var foreignProof = """{"accepted":false,"commandId":"checkout-other","error":"payment_not_available"}""";
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => store.RecordProofAsync(first, "Rejected", foreignProof));
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => store.RecordProofAsync(first, "Accepted", foreignProof));
        Assert.Equal("Pending", Assert.Single(await store.GetPendingAsync("uid-1")).Outcome);
    }

    /// <summary>
    /// Signs in through AuthService and saves a licence issue command. Then checks that a declined
    /// plan read leaves that command saved but not confirmable.
    /// </summary>
    [Fact]
    public async Task PlanIsRefusedAndASavedLicenceCommandIsKept()
    {
        await using var app = await InstallAsync();
        var session = app.GetRequiredService<IFirebaseUserSession>();
        Assert.True((await app.GetRequiredService<AuthService>().AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, false)).IsSuccess);
        var licensing = app.GetRequiredService<IOrganizationLicensingSession>();
        var store = app.GetRequiredService<IOrganizationLicenseCommandStore>();
        var request = new OrganizationLicenseIssueRequest(1, "issue", UlidGenerator.NewUlid(), StandInApp.FirstCharity, session.UserId, "people_100", ["people"], "Pilot",
            DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds(), "Observe", "fingerprint-1", 0, "Pilot review", "Ticket 1");
        // The command is keyed by the organisation, the licensing session's member and the
        // signed-in uid. GetPendingAsync at the end looks it up by those same three keys.
        await store.SaveAsync(new OrganizationLicenseCommandEntity
        {
            CommandId = request.CommandId, OrganizationId = StandInApp.FirstCharity, MemberId = licensing.MemberId, ActorUid = session.UserId,
            CreatedUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), PayloadJson = OrganizationLicensingGateway.SerializeRequest(request), ReviewJson = "{}"
        });
        var viewModel = new OrganizationLicensingViewModel(app.GetRequiredService<IOrganizationLicensingGateway>(), licensing, store, null!);

        await viewModel.ActivateAsync(StandInApp.FirstCharity, "First Charity");
        Assert.Equal("The licensing server declined this request. No licence was read or changed.", viewModel.Status.Message);
        // The saved command stays; it can be confirmed only once the plan itself can be read.
        Assert.Contains("Organization: " + StandInApp.FirstCharity, viewModel.PendingSummary);
        Assert.False(viewModel.ConfirmSavedCommand.CanExecute(null));
        Assert.NotNull(await store.GetPendingAsync(StandInApp.FirstCharity, licensing.MemberId!, session.UserId));
    }

    /// <summary>
    /// With entitlements on, the plan check at sign-in fails, so sign-in is refused and cached
    /// access is cut to None.
    /// </summary>
    [Fact]
    public async Task WithEntitlementsOnSignInIsRefusedAndPlanAccessFailsClosed()
    {
        await using var app = await InstallAsync(entitlements: true);
        var auth = app.GetRequiredService<AuthService>();
        var entitlements = app.GetRequiredService<IOrganizationEntitlementService>();

        var (signedIn, views, _) = await auth.AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, false);
        Assert.False(signedIn);
        Assert.Empty(views);
        Assert.Contains("the current plan and access could not be verified", auth.FirebaseIdentityNotice);
        Assert.Null(app.GetRequiredService<IFirebaseUserSession>().UserId);
        Assert.True(entitlements.RequiresRefresh);
        // With RequiresRefresh set, both the entitlement service and AuthService reduce a
        // requested Edit to None.
        Assert.Equal(ViewAccessLevel.None, entitlements.RestrictCached("01J9ZQ3T5C8M0R6G2V4XK7D1B1", StandInApp.FirstCharity, "MemberView", ViewAccessLevel.Edit));
        Assert.Equal(ViewAccessLevel.None, auth.LimitCachedViewAccess("MemberView", StandInApp.FirstCharity, ViewAccessLevel.Edit));
    }

    /// <summary>
    /// A record pushed to the backend from outside this install must not land locally once
    /// entitlements are on.
    /// </summary>
    [Fact]
    public async Task WithEntitlementsTurnedOnASyncPullIsRefusedBeforeAnythingIsWritten()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        using var http = new HttpClient();
        // The push uses the app's own ID token, and EnsureSuccessStatusCode shows the backend
        // accepted it.
        http.DefaultRequestHeaders.Authorization = new("Bearer", await app.GetRequiredService<IFirebaseIdTokenProvider>().GetIdTokenAsync());
        (await http.PostAsJsonAsync(_backend.BaseUrl + "/functions/syncCommand", new
        {
            CommandId = "elsewhere-1", OrganizationId = StandInApp.FirstCharity, Table = "Members", SourceView = "MemberView",
            RecordId = "01J9ZQ3T5C8M0R6G2V4XK7E000", Operation = "UpsertTable", ExpectedVersion = 0,
            Record = new { MemberId = "01J9ZQ3T5C8M0R6G2V4XK7E000", FirstName = "Grace", LastName = "Hopper", DateCreated = "2026-12-13T00:00:00" }
        })).EnsureSuccessStatusCode();
        // Entitlements are enabled only after the push, so only the following pull meets the gate.
        app.GetRequiredService<IOptions<OrganizationEntitlementOptions>>().Value.Enabled = true;

        var sync = await app.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync();
        Assert.False(sync.Succeeded);
        Assert.True(app.GetRequiredService<IOrganizationEntitlementService>().RequiresRefresh);
        await using var db = await app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>().CreateDbContextAsync();
        // No member from the pushed record was written to the local database.
        Assert.DoesNotContain(await db.Members.ToListAsync(), member => member.FirstName == "Grace");
    }
}
