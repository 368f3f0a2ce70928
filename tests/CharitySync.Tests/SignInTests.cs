using System.Net.Http.Json;
using System.Text.Json.Nodes;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Host;
using CharitySync.Services;
using CharitySync.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace CharitySync.Tests;

public sealed class SignInTests : IDisposable
{
    private readonly StandInBackend _backend = new();

    public void Dispose() => _backend.Dispose();

    [Fact]
    public async Task SeededAdministratorSignsInToTheFirstOrganization()
    {
        TestPlatform.NewDataFolder();
        await using var app = await StandInApp.StartAsync(_backend);
        var auth = app.GetRequiredService<AuthService>();

        // The third argument is the remember choice; the remembered-session tests pass true.
        var (signedIn, views, mustChangePassword) = await auth.AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, false);

        // The identity notice is the failure message, so a refused sign-in shows why.
        Assert.True(signedIn, auth.FirebaseIdentityNotice);
        Assert.False(mustChangePassword);
        Assert.NotEmpty(views);
        Assert.Contains(await auth.GetOrganizationsForCurrentUserAsync(), organization => organization.Name == "First Charity");
    }

    [Fact]
    public async Task WrongPasswordIsRefusedWithoutAnAccountNotice()
    {
        TestPlatform.NewDataFolder();
        await using var app = await StandInApp.StartAsync(_backend);
        var auth = app.GetRequiredService<AuthService>();

        var (signedIn, _, _) = await auth.AuthenticateUser(StandInApp.AdminEmail, "Wrong-Password-9", false);

        Assert.False(signedIn);
        // A wrong password must not raise the notice given for a sign-in that no listed person
        // has.
        Assert.True(string.IsNullOrWhiteSpace(auth.FirebaseIdentityNotice));
    }

    [Fact]
    public async Task SignInThatEndsAtAnIdentityNoticeLeavesTheSignInPageIdle()
    {
        // The program as the host starts it, its packaged settings pointing at this stand-in.
        var package = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "charitysync-tests", Guid.NewGuid().ToString("N"))).FullName;
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", "appsettings.json")))!;
        var options = new FirebaseSyncOptions();
        StandInApp.PointAt(_backend, options);
        settings["FirebaseSync"] = System.Text.Json.JsonSerializer.SerializeToNode(options);
        File.WriteAllText(Path.Combine(package, "appsettings.json"), settings.ToJsonString());
        HostPlatform.Install(Path.Combine(package, "data"), package);
        // Builds the MAUI app on the dispatcher and opens its window; Screen drives that window's
        // pages by named commands.
        var window = HostPlatform.Open(HostPlatform.Dispatcher.Invoke(MauiProgram.CreateMauiApp));
        var screen = new Screen(window);
        void Idle() => HostPlatform.Dispatcher.WaitForIdle(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(30));
        Idle();
        // A sign-in that no listed person has.
        using (var http = new HttpClient())
            (await http.PostAsJsonAsync(_backend.BaseUrl + "/identitytoolkit/v1/accounts:signUp?key=stand-in-api-key", new { email = "unlisted@charitysync.test", password = "Unlisted-Pass-1" }))
                .EnsureSuccessStatusCode();

        // Polls every 100 ms for up to 30 s until the shown page, read on the dispatcher, is the
        // login view.
        for (var waited = 0; HostPlatform.Dispatcher.Invoke(() => screen.Page) is not LoginView && waited < 300; waited++)
            await Task.Delay(100);
        // Each command runs on the dispatcher and its result is kept, so a failure can print what
        // typing and clicking returned.
        var typed = HostPlatform.Dispatcher.Invoke(() => new[] { "type LoginEmailEntry unlisted@charitysync.test", "type LoginPasswordEntry Unlisted-Pass-1", "click LoginButton" }.Select(screen.Run).ToList());
        // The notice shows up as an open question on HostConsole; this polls up to 30 s for it.
        for (var waited = 0; HostConsole.OpenQuestions == 0 && waited < 300; waited++)
            await Task.Delay(100);
        // "Return to Login" on the notice's choices.
        Assert.True(HostConsole.Answer(string.Empty), string.Join(" ", typed) + HostPlatform.Dispatcher.Invoke(() => ((LoginView)screen.Page!).LoginStatus.Message));
        Idle();

        var status = HostPlatform.Dispatcher.Invoke(() => ((LoginView)screen.Page!).LoginStatus);
        // Once the notice is dismissed, the login page must be neither busy nor still showing a
        // message.
        Assert.Equal((false, string.Empty), (status.IsBusy, status.Message));
        HostPlatform.Close(window);
    }

    [Fact]
    public async Task NewSignInOfAListedPersonIsCreatedAndSignsIn()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var auth = await StandInApp.ListedPersonCreatesSignInAsync(_backend, app, "new.person@charitysync.test");

        var (signedIn, _, _) = await auth.AuthenticateUser("new.person@charitysync.test", "New-Person-7a", false);

        Assert.True(signedIn, auth.FirebaseIdentityNotice);
    }

    [Fact]
    public async Task APersonWithNoRoleSignsInToAHomeOfTheAccountPagesAndCanSyncFromTheFlyout()
    {
        // The administrator install is disposed before the program starts, so only SignedInProgram
        // runs while the pages are checked.
        await using (var admin = await StandInApp.SignedInInstallAsync(_backend))
            await StandInApp.ListedPersonCreatesSignInAsync(_backend, admin, "no.role@charitysync.test");
        using var program = new SignedInProgram(_backend, "no.role@charitysync.test", "New-Person-7a");

        // Polls Show up to 300 times, 100 ms apart, until the home page lists the My profile
        // label.
        for (var waited = 0; !program.Show().Contains("label: My profile") && waited < 300; waited++)
            await Task.Delay(100);
        var home = program.Show();
        Assert.Contains("label: My profile", home);
        Assert.Contains("label: Privacy & data", home);
        Assert.Contains("flyout: picker [FlyoutOrganizationPicker]", home);
        // Sync now ends at its "Synchronization" alert; this person has no organization to synchronize yet.
        var shown = new StringWriter();
        // Captures console output into a writer while the sync card is clicked. Output is switched
        // to TextWriter.Null before asserting, so nothing more is written to it.
        HostConsole.Out = shown;
        program.Run("click FlyoutSyncStatusCard");
        for (var waited = 0; !Printed().Contains("[Alert] Synchronization:") && waited < 300; waited++)
            await Task.Delay(100);
        HostConsole.Out = TextWriter.Null;
        Assert.Contains("[Alert] Synchronization: Select an organization before synchronizing.", Printed());
        // Reads the captured text under a lock on the writer.
        string Printed() { lock (shown) return shown.ToString(); }
    }

    [Fact]
    public async Task AdministratorSignsInAgainAfterARemovedPersonRejoined()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var bob = new MemberEntity { FirstName = "Bob", LastName = "Rejoined" };
        await using (var db = await app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>().CreateDbContextAsync())
        {
            db.Add(bob);
            // Bob has two membership rows in the first charity, one deleted and one approved. The
            // administrator's sign-in must still succeed with both present.
            db.AddRange(
                new OrganizationMembershipEntity { OrganizationId = StandInApp.FirstCharity, MemberId = bob.MemberId, IsDeleted = true },
                new OrganizationMembershipEntity { OrganizationId = StandInApp.FirstCharity, MemberId = bob.MemberId, Status = OrganizationMembershipStatus.Approved });
            await db.SaveChangesAsync();
        }
        var auth = app.GetRequiredService<AuthService>();
        // Logs out so the next call is a full sign-in rather than the current session.
        auth.Logout();

        Assert.True((await auth.AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, false)).IsSuccess, auth.FirebaseIdentityNotice);
    }

    [Fact]
    public async Task InvitationsAreListedToTheInviteeAndAcceptedOrDeclined()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var invitations = app.GetRequiredService<IOrganizationInvitationService>();
        // The same invitation is requested twice, and both requests are listed as pending to the
        // invitee.
        await invitations.RequestAsync("invited@charitysync.test", StandInApp.FirstCharity);
        await invitations.RequestAsync("invited@charitysync.test", StandInApp.FirstCharity);
        var auth = await StandInApp.ListedPersonCreatesSignInAsync(_backend, app, "invited@charitysync.test");
        Assert.True((await auth.AuthenticateUser("invited@charitysync.test", "New-Person-7a", false)).IsSuccess);

        var pending = await invitations.GetPendingAsync();
        Assert.Equal(2, pending.Count);
        // Accepting the first returns true and declining the second is expected to return false;
        // afterwards nothing is pending.
        Assert.True(await invitations.RespondAsync(pending[0].InvitationId, accept: true));
        Assert.False(await invitations.RespondAsync(pending[1].InvitationId, accept: false));

        Assert.Empty(await invitations.GetPendingAsync());
    }

    [Fact]
    public async Task ChangedPasswordSignsInAndTheOldOneIsRefused()
    {
        // A member (no Application Admin) changes its own password, which also clears its own reset flag.
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var auth = await StandInApp.ListedPersonCreatesSignInAsync(_backend, app, "changes.password@charitysync.test");
        Assert.True((await auth.AuthenticateUser("changes.password@charitysync.test", "New-Person-7a", false)).IsSuccess);

        // Takes the email, the current password and the new one.
        var (changed, message) = await auth.ResetPasswordAsync("changes.password@charitysync.test", "New-Person-7a", "Changed-Pass-8!");

        Assert.True(changed, message);
        Assert.Equal("Password updated. Please sign in with the new password.", message);
        Assert.False((await auth.AuthenticateUser("changes.password@charitysync.test", "New-Person-7a", false)).IsSuccess);
        Assert.True((await auth.AuthenticateUser("changes.password@charitysync.test", "Changed-Pass-8!", false)).IsSuccess);
    }

    [Fact]
    public async Task PasswordResetMailSetsANewPassword()
    {
        TestPlatform.NewDataFolder();
        await using var app = await StandInApp.StartAsync(_backend);
        var auth = app.GetRequiredService<AuthService>();

        var (sent, message) = await auth.SendPasswordResetEmailAsync(StandInApp.AdminEmail);
        await _backend.FollowMailAsync(StandInApp.AdminEmail, "PASSWORD_RESET", "Reset-Pass-8!");

        Assert.True(sent, message);
        Assert.True((await auth.AuthenticateUser(StandInApp.AdminEmail, "Reset-Pass-8!", false)).IsSuccess);
    }

    [Fact]
    public async Task RememberedSessionResumesOnRestartUntilSignOut()
    {
        TestPlatform.NewDataFolder();
        // Signs in with the remember choice on, then disposes the app. The restart below reuses
        // the same data folder, since NewDataFolder is called only once.
        await using (var first = await StandInApp.StartAsync(_backend))
            Assert.True((await first.GetRequiredService<AuthService>().AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, true)).IsSuccess);

        await using var restarted = await StandInApp.StartAsync(_backend);
        var auth = restarted.GetRequiredService<AuthService>();
        Assert.True(await auth.TryRestoreRememberedSessionAsync());
        Assert.False(string.IsNullOrWhiteSpace(auth.GetCurrentMemberId()));

        // After Logout, a fresh start on the same folder finds no session to restore.
        auth.Logout();
        await using var afterSignOut = await StandInApp.StartAsync(_backend);
        Assert.False(await afterSignOut.GetRequiredService<AuthService>().TryRestoreRememberedSessionAsync());
    }

    [Fact]
    public async Task RememberedPersonSignsInOnTheDeviceWhileSignInServiceIsUnreachable()
    {
        TestPlatform.NewDataFolder();
        await using (var first = await StandInApp.StartAsync(_backend))
            Assert.True((await first.GetRequiredService<AuthService>().AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, true)).IsSuccess);

        await using var restarted = await StandInApp.StartAsync(_backend);
        // Aims the identity service at a free port where nothing listens, so the sign-in cannot
        // reach it and must use the session remembered on the device.
        restarted.GetRequiredService<IOptions<FirebaseSyncOptions>>().Value.IdentityToolkitBaseUrl = $"http://127.0.0.1:{StandIn.FreePort()}/identitytoolkit/v1";
        var auth = restarted.GetRequiredService<AuthService>();

        Assert.True((await auth.AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, true)).IsSuccess);
        Assert.True(auth.IsOfflineSession);
    }

    [Fact]
    public async Task TokenAskedForWhileSigningInAsAnotherPersonIsNotThePreviousPersons()
    {
        TestPlatform.NewDataFolder();
        var options = new FirebaseSyncOptions();
        StandInApp.PointAt(_backend, options);
        var held = new TaskCompletionSource();
        // The session's client goes through HeldSignIn, so a password sign-in waits on held until
        // the test completes it.
        var session = new FirebaseUserSession(new HttpClient(new HeldSignIn(held.Task)), Options.Create(options), new SecureFirebaseCredentialStore(), NullLogger<FirebaseUserSession>.Instance);
        // Enrolls an earlier person first so the session has a previous identity.
        await session.EnrollAsync("earlier@charitysync.test", "Earlier-Pass-1");

        var signIn = session.SignInAsync(StandInApp.AdminEmail, StandInApp.AdminPassword);
        // While the administrator's sign-in is held, asking for a token must give null rather than
        // the earlier person's token.
        Assert.Null(await session.GetIdTokenAsync());
        // Releases the held request so the sign-in can finish.
        held.SetResult();
        await signIn;
        Assert.Equal(StandInApp.AdminEmail, session.Email);
    }

    /// <summary>Holds each password sign-in until the test lets it through.</summary>
    private sealed class HeldSignIn(Task held) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only requests whose path ends with accounts:signInWithPassword, compared ordinally,
            // wait. All others pass straight through to the inner handler.
            if (request.RequestUri!.AbsolutePath.EndsWith("accounts:signInWithPassword", StringComparison.Ordinal)) await held;
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
