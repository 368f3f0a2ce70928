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
}
