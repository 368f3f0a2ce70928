using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.Extensions.DependencyInjection;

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

        var (signedIn, views, mustChangePassword) = await auth.AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, false);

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
        Assert.True(string.IsNullOrWhiteSpace(auth.FirebaseIdentityNotice));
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
    public async Task InvitationsAreListedToTheInviteeAndAcceptedOrDeclined()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var invitations = app.GetRequiredService<IOrganizationInvitationService>();
        await invitations.RequestAsync("invited@charitysync.test", StandInApp.FirstCharity);
        await invitations.RequestAsync("invited@charitysync.test", StandInApp.FirstCharity);
        var auth = await StandInApp.ListedPersonCreatesSignInAsync(_backend, app, "invited@charitysync.test");
        Assert.True((await auth.AuthenticateUser("invited@charitysync.test", "New-Person-7a", false)).IsSuccess);

        var pending = await invitations.GetPendingAsync();
        Assert.Equal(2, pending.Count);
        Assert.True(await invitations.RespondAsync(pending[0].InvitationId, accept: true));
        Assert.False(await invitations.RespondAsync(pending[1].InvitationId, accept: false));

        Assert.Empty(await invitations.GetPendingAsync());
    }

    [Fact]
    public async Task ChangedPasswordSignsInAndTheOldOneIsRefused()
    {
        TestPlatform.NewDataFolder();
        await using var app = await StandInApp.StartAsync(_backend);
        var auth = app.GetRequiredService<AuthService>();
        Assert.True((await auth.AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, false)).IsSuccess);

        var (changed, message) = await auth.ResetPasswordAsync(StandInApp.AdminEmail, StandInApp.AdminPassword, "Changed-Pass-8!");

        Assert.True(changed, message);
        Assert.False((await auth.AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, false)).IsSuccess);
        Assert.True((await auth.AuthenticateUser(StandInApp.AdminEmail, "Changed-Pass-8!", false)).IsSuccess);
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
        await using (var first = await StandInApp.StartAsync(_backend))
            Assert.True((await first.GetRequiredService<AuthService>().AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, true)).IsSuccess);

        await using var restarted = await StandInApp.StartAsync(_backend);
        var auth = restarted.GetRequiredService<AuthService>();
        Assert.True(await auth.TryRestoreRememberedSessionAsync());
        Assert.False(string.IsNullOrWhiteSpace(auth.GetCurrentMemberId()));

        auth.Logout();
        await using var afterSignOut = await StandInApp.StartAsync(_backend);
        Assert.False(await afterSignOut.GetRequiredService<AuthService>().TryRestoreRememberedSessionAsync());
    }
}
