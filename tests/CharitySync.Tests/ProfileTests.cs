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
            Assert.Equal("OR", me.Address.State);
        }

        profile.FirstName = " ";
        profile.State = "Oregon";
        profile.SaveCommand.Execute(null);
        Assert.Equal("First name is required.", profile.FirstNameError);
        Assert.Equal("Use the two-letter state abbreviation.", profile.StateError);
    }
}

/// <summary>My profile on the page as the program joins it, with the organisation the shell selected.</summary>
public sealed class MyProfilePageTests(SignedInProgram program) : IClassFixture<SignedInProgram>
{
    [Fact]
    public void MyDonationsCombineWithTheHouseholdAndSavingKeepsOneEmail()
    {
        string me;
        using (var db = program.Database())
        {
            var membership = db.OrganizationMemberships.Single(link => link.OrganizationId == StandInApp.FirstCharity);
            me = membership.MemberId;
            var household = new Data.Entities.HouseholdEntity { Name = "Lee household", OrganizationId = StandInApp.FirstCharity };
            var spouse = new Data.Entities.MemberEntity { FirstName = "Ann", LastName = "Lee" };
            (membership.HouseholdId, membership.DateOfBirth, membership.HouseholdRelationship, membership.HouseholdGivingAccess) =
                (household.HouseholdId, new DateTime(1970, 1, 1), Data.Entities.HouseholdRelationshipType.HeadOfHousehold, Data.Entities.HouseholdGivingAccessLevel.HouseholdDetails);
            db.AddRange(household, spouse, new Data.Entities.OrganizationMembershipEntity
            {
                OrganizationId = StandInApp.FirstCharity, MemberId = spouse.MemberId, HouseholdId = household.HouseholdId,
                Status = Data.Entities.OrganizationMembershipStatus.Approved,
            });
            foreach (var (donor, amount) in new[] { (me, 50m), (spouse.MemberId, 30m) })
                db.Incomes.Add(new Data.Entities.IncomeEntity { DonorId = donor, Amount = amount, OrganizationId = StandInApp.FirstCharity, DonationDate = DateTime.Today });
            db.SaveChanges();
        }

        program.Run("go ///UserDetailsView");
        var profile = Assert.IsType<UserDetailsViewModel>(program.Page<Views.UserDetailsView>().BindingContext);
        Assert.Equal(50m, profile.DonationsByYear.First().TotalAmount);
        program.Run("toggle GroupByHousehold");
        Assert.Equal(80m, profile.DonationsByYear.First().TotalAmount);
        Assert.Equal(2, profile.DonationEntries.Count);

        program.Run("type Phone 5035550100", "click Save");
        using (var db = program.Database())
            Assert.Single(db.EmailAddresses.Where(email => email.MemberId == me));
    }
}
