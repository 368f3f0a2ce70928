using CharitySync.Data;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Tests;

public sealed class ProfileTests : IDisposable
{
    private readonly StandInBackend _backend = new();

    public void Dispose() => _backend.Dispose();

    /// <summary>
    /// Polls every 25 ms, at most 200 times (about 5 s), until the view model is neither busy nor
    /// missing its first name. This covers both the initial load and a save, and it returns
    /// silently when time runs out.
    /// </summary>
    private static async Task SettleAsync(UserDetailsViewModel profile)
    {
        for (var i = 0; i < 200 && (profile.IsBusy || profile.FirstName.Length == 0); i++)
            await Task.Delay(25);
    }

    [Fact]
    public async Task MyContactDetailsAreSavedAndAnEmptyNameIsRefused()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var auth = app.GetRequiredService<AuthService>();
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        var profile = new UserDetailsViewModel(auth, new MemberProfileProvider(auth, app.GetRequiredService<DatabaseContext>(), new HouseholdDonationReportService(factory)));
        await SettleAsync(profile);

        profile.City = "Portland";
        profile.State = "or";
        profile.Phone = "(503) 555-0100";
        profile.SaveCommand.Execute(null);
        await SettleAsync(profile);

        await using (var db = await factory.CreateDbContextAsync())
        {
            var me = await db.Members.SingleAsync(member => member.MemberId == auth.GetCurrentMemberId());
            Assert.Equal("Portland", me.Address!.City);
            // The state was typed as "or" and is stored upper-cased.
            Assert.Equal("OR", me.Address.State);
        }

        profile.FirstName = " ";
        profile.State = "Oregon";
        profile.SaveCommand.Execute(null);
        Assert.Equal("First name is required.", profile.FirstNameError);
        Assert.Equal("Use the two-letter state abbreviation.", profile.StateError);
    }
}
