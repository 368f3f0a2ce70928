using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Helpers;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace CharitySync.Tests;

/// <summary>Account setup, paid setup, licensing and entitlements, all from behind the stand-in's refusals.</summary>
public class CommerceTests
{
    private static CommerceSetupCommandEntity Checkout(string uid, out PaidCheckoutRequest request)
    {
        request = new PaidCheckoutRequest(1, "checkout-" + UlidGenerator.NewUlid(), "2026-10-24-draft-1", "people_100", ["people", "finance"], "Initial");
        return new CommerceSetupCommandEntity { CommandId = request.CommandId, ActorUid = uid, Kind = "Checkout", PayloadJson = PaidOrganizationSetupGateway.SerializeCheckout(request), CreatedUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
    }

    [Fact]
    public async Task SavedCheckoutIsKeptWhileUnreachableAndResolvedByTheUnpaidAnswer()
    {
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        var standIn = await StandIn.GetAsync();
        var session = await standIn.SignInAsync();
        var store = new SqliteCommerceSetupCommandStore(factory);
        var command = Checkout(session.UserId, out _);
        await store.SaveAsync(command);

        var offline = new PaidOrganizationSetupGateway(StandIn.Http, session, standIn.Options($"http://127.0.0.1:{StandIn.FreePort()}"));
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.CreateCheckoutAsync(command.PayloadJson, session.UserId, session.SessionRevision));
        await store.RecordUncertaintyAsync(command);
        Assert.NotNull(Assert.Single(await store.GetPendingAsync(session.UserId)).LastError);

        var gateway = new PaidOrganizationSetupGateway(StandIn.Http, session, standIn.Options());
        var unpaid = await Assert.ThrowsAsync<PaidSetupException>(() => gateway.CreateCheckoutAsync(command.PayloadJson, session.UserId, session.SessionRevision));
        Assert.Equal("payment_not_available", unpaid.Code);
        await store.RecordProofAsync(command, "Rejected", unpaid.ProofJson!);
        Assert.Empty(await store.GetPendingAsync(session.UserId));
        Assert.Equal("Rejected", (await store.GetLatestAsync(session.UserId, "Checkout"))!.Outcome);

        var status = await Assert.ThrowsAsync<PaidSetupException>(() => gateway.GetContextAsync("order-1", true));
        Assert.Null(status.ProofJson);
        Assert.StartsWith("The server has not confirmed a usable payment", status.Message);
    }

    [Fact]
    public async Task CommandStoreRefusesASecondRequestAndProofOfAnotherRequest()
    {
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        var store = new SqliteCommerceSetupCommandStore(factory);
        var first = Checkout("uid-1", out _);
        await store.SaveAsync(first);
        await store.SaveAsync(first);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync(Checkout("uid-1", out _)));

        var foreignProof = $$"""{"accepted":false,"commandId":"checkout-other","error":"payment_not_available"}""";
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => store.RecordProofAsync(first, "Rejected", foreignProof));
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => store.RecordProofAsync(first, "Accepted", foreignProof));
        Assert.Equal("Pending", Assert.Single(await store.GetPendingAsync("uid-1")).Outcome);
    }

    [Fact]
    public async Task PlanIsRefusedAndASavedLicenceCommandIsKept()
    {
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        var standIn = await StandIn.GetAsync();
        var session = new FirebaseUserSession(StandIn.Http, standIn.Options(), new SecureFirebaseCredentialStore(), NullLogger<FirebaseUserSession>.Instance);
        var auth = Auth(factory, standIn, session);
        Assert.True((await auth.AuthenticateUser(StandIn.AdminEmail, StandIn.AdminPassword)).IsSuccess);
        var licensing = new OrganizationLicensingSession(auth, session);
        var store = new SqliteOrganizationLicenseCommandStore(factory);
        const string organizationId = "01J9ZQ3T5C8M0R6G2V4XK7D1A0";
        var request = new OrganizationLicenseIssueRequest(1, "issue", UlidGenerator.NewUlid(), organizationId, session.UserId, "people_100", ["people"], "Pilot",
            DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds(), "Observe", "fingerprint-1", 0, "Pilot review", "Ticket 1");
        await store.SaveAsync(new OrganizationLicenseCommandEntity
        {
            CommandId = request.CommandId, OrganizationId = organizationId, MemberId = licensing.MemberId, ActorUid = session.UserId,
            CreatedUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), PayloadJson = OrganizationLicensingGateway.SerializeRequest(request), ReviewJson = "{}"
        });
        var viewModel = new OrganizationLicensingViewModel(new OrganizationLicensingGateway(StandIn.Http, session, standIn.Options()), licensing, store, null!);

        await viewModel.ActivateAsync(organizationId, "First Charity");
        Assert.Equal("The licensing server declined this request. No licence was read or changed.", viewModel.Status.Message);
        Assert.True(viewModel.HasPendingCommand);

        // The saved command stays; it can be confirmed only once the plan itself can be read.
        Assert.Contains("Organization: " + organizationId, viewModel.PendingSummary);
        Assert.False(viewModel.ConfirmSavedCommand.CanExecute(null));
        Assert.NotNull(await store.GetPendingAsync(organizationId, licensing.MemberId!, session.UserId));
    }

    [Fact]
    public async Task EntitlementRefreshIsRefusedAndPlanAccessFailsClosed()
    {
        TestPlatform.NewDataFolder();
        var standIn = await StandIn.GetAsync();
        var session = await standIn.SignInAsync();
        var enabled = new OrganizationEntitlementService(Options.Create(new OrganizationEntitlementOptions { Enabled = true }), standIn.Options(), StandIn.Http, session);

        var refused = await Assert.ThrowsAsync<AccountOnboardingException>(() => enabled.RefreshAsync("01J9ZQ3T5C8M0R6G2V4XK7D1B1"));
        Assert.Equal("organization_entitlements_unavailable", refused.Code);
        Assert.True(enabled.RequiresRefresh);
        Assert.Equal(ViewAccessLevel.None, enabled.RestrictCached("01J9ZQ3T5C8M0R6G2V4XK7D1B1", "01J9ZQ3T5C8M0R6G2V4XK7D1A0", "MemberView", ViewAccessLevel.Edit));

        var disabled = new OrganizationEntitlementService(Options.Create(new OrganizationEntitlementOptions()), standIn.Options(), StandIn.Http, session);
        Assert.Equal(ViewAccessLevel.Edit, disabled.RestrictCached("01J9ZQ3T5C8M0R6G2V4XK7D1B1", "01J9ZQ3T5C8M0R6G2V4XK7D1A0", "MemberView", ViewAccessLevel.Edit));
    }

    private static AuthService Auth(IDbContextFactory<CharitySyncDbContext> factory, StandIn standIn, FirebaseUserSession session, IOrganizationEntitlementService? entitlements = null) =>
        new(new DatabaseContext(factory), factory, null, session, new FirebaseIdentityLinkService(StandIn.Http, session, standIn.Options()),
            new FirebaseMemberBootstrapService(StandIn.Http, session, factory, standIn.Options()), null, null, standIn.Options(), new MemoryAuthState(), null, entitlements);

    [Fact]
    public async Task SignInIsRegisteredButAccountSetupIsRefusedAndPaidSetupStaysClosed()
    {
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        var standIn = await StandIn.GetAsync();
        var session = new FirebaseUserSession(StandIn.Http, standIn.Options(), new SecureFirebaseCredentialStore(), NullLogger<FirebaseUserSession>.Instance);
        var onboarding = new AccountOnboardingService(session, new AccountOnboardingGateway(StandIn.Http, session, standIn.Options()), Auth(factory, standIn, session));

        var email = "new-" + Guid.NewGuid().ToString("N")[..8] + "@charitysync.test";
        Assert.False((await onboarding.RegisterAsync(email, "weak")).Success);
        var registered = await onboarding.RegisterAsync(email, "NewAccount-1");
        Assert.True(registered.Success, registered.Message);
        Assert.Null(session.UserId);

        var refused = await Assert.ThrowsAsync<AccountOnboardingException>(() => onboarding.SignInAsync(email, "NewAccount-1"));
        Assert.StartsWith("The server declined this account setup request", refused.Message);
        Assert.Null(onboarding.Current);
        Assert.Null(session.UserId);

        var paidSetup = new PaidOrganizationSetupViewModel(new PaidOrganizationSetupGateway(StandIn.Http, session, standIn.Options()),
            new SqliteCommerceSetupCommandStore(factory), session, onboarding, new ExternalPaidCheckoutLauncher(), null!);
        await paidSetup.ActivateAsync();
        Assert.Equal("Sign in to verified account setup before purchasing or creating an organization.", paidSetup.Status.Message);
        Assert.False(paidSetup.RefreshCommand.CanExecute(null));
    }

    [Fact]
    public async Task SignInIsRefusedWhenThePlanCannotBeVerified()
    {
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        var standIn = await StandIn.GetAsync();
        var session = new FirebaseUserSession(StandIn.Http, standIn.Options(), new SecureFirebaseCredentialStore(), NullLogger<FirebaseUserSession>.Instance);
        var entitlements = new OrganizationEntitlementService(Options.Create(new OrganizationEntitlementOptions { Enabled = true }), standIn.Options(), StandIn.Http, session);
        var auth = Auth(factory, standIn, session, entitlements);

        var (signedIn, views, _) = await auth.AuthenticateUser(StandIn.AdminEmail, StandIn.AdminPassword);
        Assert.False(signedIn);
        Assert.Empty(views);
        Assert.Contains("the current plan and access could not be verified", auth.FirebaseIdentityNotice);
        Assert.Null(session.UserId);
    }

    private sealed class MemoryAuthState : IAuthStateStore
    {
        public bool IsAuthenticated { get; set; }
        public bool RememberMe { get; set; }
        public string? MemberId { get; set; }
        public void Clear() => (IsAuthenticated, RememberMe, MemberId) = (false, false, null);
    }
}
