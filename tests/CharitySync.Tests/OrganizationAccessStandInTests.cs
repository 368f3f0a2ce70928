/*
 * Runs the organisation administration services against a `StandInBackend` with the seeded
 * administrator signed in. Each test installs an app with `StandInApp.SignedInInstallAsync` and
 * pulls the shared HTTP client, ID-token provider and sync options out of that app's service
 * provider. It then builds the service under test by hand from those pieces and checks what comes
 * back from the backend. xUnit creates a fresh class instance per test, so each test gets its own
 * backend, which `Dispose` releases. The cases cover closure requests, identity audit and repair,
 * member retirement, invitations, and the licence gate on person intake, saved records and sync
 * review.
 */
using CharitySync.Data;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace CharitySync.Tests;

/// <summary>
/// Organisation administration jobs that reach the backend, run against the stand-in with the
/// seeded administrator signed in.
/// </summary>
public sealed class OrganizationAccessStandInTests : IDisposable
{
    /// <summary>
    /// Created with the test instance; the app installed by the test talks to this same backend, so
    /// state written by one call is visible to the next.
    /// </summary>
    private readonly StandInBackend _backend = new();

    public void Dispose() => _backend.Dispose();

    /// <summary>
    /// Resolves the three dependencies the remote gateway services share, so each test can
    /// construct its service directly rather than through the container.
    /// </summary>
    private static (HttpClient Http, IFirebaseIdTokenProvider Tokens, IOptions<FirebaseSyncOptions> Options) Remote(IServiceProvider app) =>
        (app.GetRequiredService<HttpClient>(), app.GetRequiredService<IFirebaseIdTokenProvider>(), app.GetRequiredService<IOptions<FirebaseSyncOptions>>());

    [Fact]
    public async Task ClosureRequestIsRecordedAndCanBeCancelled()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var (http, tokens, options) = Remote(app);
        var lifecycle = new OrganizationLifecycleGatewayService(http, tokens, options);

        // Before any request, the lifecycle state must be available and hold no current closure
        // request.
        var state = await lifecycle.GetAsync(StandInApp.FirstCharity);
        Assert.True(state.IsAvailable);
        Assert.Null(state.Current);

        // A second request for the same organisation while the first is Pending is expected to
        // throw `InvalidOperationException`.
        state = await lifecycle.RequestClosureAsync(StandInApp.FirstCharity, new string('a', 64), new string('b', 64), "Merging with a neighbouring charity");
        Assert.Equal("Pending", state.Current!.Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            lifecycle.RequestClosureAsync(StandInApp.FirstCharity, new string('a', 64), new string('b', 64), "again"));

        // Cancels by the `RequestId` returned from the first request; the test expects one history
        // entry after the request and its cancellation.
        state = await lifecycle.CancelAsync(StandInApp.FirstCharity, state.Current.RequestId);
        Assert.Equal("Cancelled", state.Current!.Status);
        Assert.Equal(1, state.HistoryCount);
    }

    [Fact]
    public async Task LoginSupportAuditsIdentitiesAndRepairsTheAdministratorsSignIn()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var (http, tokens, options) = Remote(app);
        // The null-forgiving operator relies on the signed-in install having a current member.
        var memberId = app.GetRequiredService<AuthService>().GetCurrentMemberId()!;

        // The audit must list the signed-in administrator's member id paired with the seeded
        // email.
        var audit = await new FirebaseIdentityAdministrationService(http, tokens, options).AuditAsync(StandInApp.FirstCharity);
        Assert.Contains(audit, item => item.MemberId == memberId && item.Email == StandInApp.AdminEmail);

        // Repair also needs the user session; the result must name the same member and report that
        // a reset email was requested.
        var repaired = await new FirebaseMemberIdentityService(http, tokens, app.GetRequiredService<IFirebaseUserSession>(), options)
            .RepairAndSendPasswordResetAsync(memberId, StandInApp.AdminEmail);
        Assert.Equal(memberId, repaired.MemberId);
        Assert.True(repaired.ResetEmailRequested);
    }
    [Fact]
    public async Task RetiringAPersonGloballyNeedsThePasswordAndMakesABackupFirst()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        // A second person, Bob, is written straight into the local database with an approved
        // membership, so retirement has a target other than the signed-in administrator.
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        var database = app.GetRequiredService<DatabaseContext>();
        var member = new Data.Entities.MemberEntity { FirstName = "Bob", LastName = "Ray" };
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.Add(member);
            db.Add(new Data.Entities.OrganizationMembershipEntity { OrganizationId = StandInApp.FirstCharity, MemberId = member.MemberId, Status = Data.Entities.OrganizationMembershipStatus.Approved });
            await db.SaveChangesAsync();
        }
        // The backup service uses the same context factory and encryption key provider as the app,
        // so the backup is taken of the database being changed.
        var retirement = new MemberRetirementService(database, app.GetRequiredService<AuthService>(),
            new VerifiedDatabaseBackupService(new ApplicationDataSessionFactory(factory), app.GetRequiredService<IDatabaseEncryptionKeyProvider>()));

        // A wrong password must be refused with a message mentioning re-authentication.
        var refused = await retirement.RetireAsync(member.MemberId, "not-the-password");
        Assert.False(refused.Success);
        Assert.Contains("re-authentication", refused.Message);

        // With the right password the result must succeed, and the backup file it names must exist
        // on disk.
        var retired = await retirement.RetireAsync(member.MemberId, StandInApp.AdminPassword);
        Assert.True(retired.Success, retired.Message);
        Assert.True(File.Exists(retired.BackupPath));
        // A new context reads the saved state; Bob's membership must be gone.
        await using var check = await factory.CreateDbContextAsync();
        Assert.False(await check.OrganizationMemberships.AnyAsync(link => link.MemberId == member.MemberId));
    }
    [Fact]
    public async Task AnInvitationIsSentListedAndCancelled()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var (http, tokens, options) = Remote(app);
        var invitations = new OrganizationInvitationService(http, tokens, options);

        await invitations.RequestAsync("carol@example.org", StandInApp.FirstCharity);
        // `Assert.Single` also checks that the request produced exactly one sent invitation.
        var sent = Assert.Single(await invitations.GetSentAsync(StandInApp.FirstCharity));
        Assert.Equal("Pending", sent.Status);

        await invitations.CancelAsync(StandInApp.FirstCharity, sent.InvitationId);
        // After cancelling, the invitation is still listed, now with status `Cancelled`, rather
        // than removed.
        Assert.Equal("Cancelled", Assert.Single(await invitations.GetSentAsync(StandInApp.FirstCharity)).Status);
    }
    [Fact]
    public async Task PersonIntakeStaysBehindTheLicenceGate()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var (http, _, options) = Remote(app);
        var auth = app.GetRequiredService<AuthService>();
        // Wires the intake service to a real gateway and sync coordinator, so the refusal comes
        // from the licence state rather than a missing dependency.
        var intake = new PeopleIntakeService(app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>(), auth,
            new PeopleIntakeGateway(http, app.GetRequiredService<IFirebaseUserSession>(), auth, options),
            app.GetRequiredService<IFirebaseSyncCoordinator>());
        var draft = new PeopleIntakeDraft(new PeopleIntakePerson("Cy", "Doe", null, null),
            new PeopleIntakeMembership("Active", null, 0, null, 0), null, null);

        // Submitting a new person must fail with `Unavailable`, and resuming intake must throw as
        // well.
        var refused = await Assert.ThrowsAsync<PeopleIntakeException>(() => intake.SubmitNewAsync(StandInApp.FirstCharity, draft, "cmd-1"));
        Assert.Equal(PeopleIntakeFailure.Unavailable, refused.Failure);
        await Assert.ThrowsAsync<PeopleIntakeException>(() => intake.ResumeAsync(StandInApp.FirstCharity));
    }
    [Fact]
    public async Task SavedRecordsAndSyncReviewStayBehindTheLicenceGate()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var auth = app.GetRequiredService<AuthService>();
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        // Both view models get services built on the app's own context factory and auth service.
        var records = new ViewModels.OrganizationRecordsViewModel(new OrganizationRecordsService(factory, auth), auth);
        var review = new ViewModels.OrganizationSyncReviewViewModel(new OrganizationSyncReviewService(factory, auth), auth);

        await records.LoadAsync(StandInApp.FirstCharity, "First charity");
        await review.LoadAsync(StandInApp.FirstCharity, "First charity");

        // Neither view may show any table; only the sync review is expected to report the failure
        // in its status.
        Assert.Empty(records.Tables);
        Assert.Empty(review.Tables);
        Assert.StartsWith("Sync review could not be opened.", review.Status);
    }
}
