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
        const string email = "new.person@charitysync.test";
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
            await app.GetRequiredService<DatabaseContext>().AddMemberAsync(new MemberEntity { FirstName = "New", LastName = "Person" }, null,
                new EmailAddressEntity { Email = email, IsPrimary = true }, StandInApp.FirstCharity);
        Assert.True((await app.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync()).Succeeded);
        var auth = app.GetRequiredService<AuthService>();
        auth.Logout();

        var created = await app.GetRequiredService<IAccountOnboardingService>().RegisterAsync(email, "New-Person-7a");
        await _backend.VerifyEmailAsync(email);
        var (signedIn, _, _) = await auth.AuthenticateUser(email, "New-Person-7a", false);

        Assert.True(created.Success, created.Message);
        Assert.True(signedIn, auth.FirebaseIdentityNotice);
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
