/*
 * Tests the people page's view model over a fresh local database. `OpenPeopleAsync` seeds one
 * organisation and builds a `MemberViewModel` on a repository. It delivers
 * `SelectedOrganizationChangedMessage` so the view model works within that organisation, then
 * loads the list. Most tests run the view model's commands and then read the results back through
 * a new context. The phone and read-only tests run the signed-in program and inspect its pages or
 * printed screen instead.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Data.Repositories;
using CharitySync.Messages;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Tests;

public class PeopleTests
{
    private static async Task<(IDbContextFactory<CharitySyncDbContext> Factory, MemberViewModel People, string OrganizationId)> OpenPeopleAsync()
    {
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        var organization = new OrganizationEntity { Name = "Grace Fellowship" };
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.Add(organization);
            await db.SaveChangesAsync();
        }
        var people = new MemberViewModel(new MemberRepository(new DatabaseContext(factory)));
        // The organisation message is received before the first load, so the list and later saves
        // are scoped to the seeded organisation.
        people.Receive(new SelectedOrganizationChangedMessage(organization.OrganizationId));
        await people.LoadMembersAsync();
        return (factory, people, organization.OrganizationId);
    }

    [Fact]
    public async Task AddingAPersonSavesThemInTheOrganizationAndListsThem()
    {
        var (factory, people, organizationId) = await OpenPeopleAsync();

        people.StartNewPerson();
        people.MemberView.FirstName = "Ann";
        people.MemberView.LastName = "Lee";
        people.MemberView.EmailAddress = "ann@example.org";
        people.MemberView.Address1 = "1 Main St";
        people.MemberView.City = "Springfield";
        // One save must store the member, their address and a membership in the selected
        // organisation.
        await people.SaveMemberCommand.ExecuteAsync(null);

        await using var db = await factory.CreateDbContextAsync();
        var member = await db.Members.SingleAsync();
        Assert.Equal("Springfield", member.Address!.City);
        Assert.True(await db.OrganizationMemberships.AnyAsync(link => link.MemberId == member.MemberId && link.OrganizationId == organizationId));
        // The list is reloaded so the new person is in it. The lower-case query "lee" must still
        // find "Lee", so the search ignores case.
        await people.LoadMembersAsync();
        people.SearchQuery = "lee";
        Assert.Equal("ann@example.org", Assert.Single(people.FilteredMembersView).EmailAddress);
    }

    [Fact]
    public async Task APersonWithoutANameIsNotSaved()
    {
        var (factory, people, _) = await OpenPeopleAsync();

        people.StartNewPerson();
        // An invalid email with both names left empty must set all three errors and write no
        // member.
        people.MemberView.EmailAddress = "not-an-address";
        await people.SaveMemberCommand.ExecuteAsync(null);

        Assert.Equal("First name is required.", people.FirstNameError);
        Assert.Equal("Last name is required.", people.LastNameError);
        Assert.True(people.HasEmailError);
        await using var db = await factory.CreateDbContextAsync();
        Assert.False(await db.Members.AnyAsync());
    }
    /// <summary>
    /// Adds and saves one person, then reloads so `FilteredMembersView` includes them for the
    /// caller's assertions.
    /// </summary>
    private static async Task AddPersonAsync(MemberViewModel people, string first, string last)
    {
        people.StartNewPerson();
        people.MemberView.FirstName = first;
        people.MemberView.LastName = last;
        await people.SaveMemberCommand.ExecuteAsync(null);
        await people.LoadMembersAsync();
    }

    [Fact]
    public async Task AReloadKeepsTheSearchText()
    {
        var (_, people, _) = await OpenPeopleAsync();
        await AddPersonAsync(people, "Ann", "Lee");
        await AddPersonAsync(people, "Bob", "Kim");
        // The search text set before the reload must still filter the reloaded list down to Ann
        // Lee.
        people.SearchQuery = "lee";

        await people.LoadMembersAsync();

        Assert.Equal("Lee", Assert.Single(people.FilteredMembersView).LastName);
    }

    [Fact]
    public async Task PeopleAreSortedByTheChosenColumnAndColumnsAreHiddenAndMoved()
    {
        var (_, people, _) = await OpenPeopleAsync();
        await AddPersonAsync(people, "Zoe", "Adams");
        await AddPersonAsync(people, "Amy", "Brown");
        // Without a chosen sort the list is ordered by last name, so Adams comes before Brown.
        Assert.Equal(["Adams", "Brown"], people.FilteredMembersView.Select(member => member.LastName));

        // Sorting by the same column twice flips the order: first ascending (Amy, Zoe), then
        // descending (Zoe, Amy).
        people.SortCommand.Execute(nameof(MembersPrimaryInformationViewEntity.FirstName));
        Assert.Equal(["Amy", "Zoe"], people.FilteredMembersView.Select(member => member.FirstName));
        people.SortCommand.Execute(nameof(MembersPrimaryInformationViewEntity.FirstName));
        Assert.Equal(["Zoe", "Amy"], people.FilteredMembersView.Select(member => member.FirstName));

        // Hiding the household column is saved explicitly. Moving lastName by -1 places it ahead
        // of firstName.
        people.MemberListColumns.Single(column => column.Key == "household").IsVisible = false;
        people.SaveMemberListColumns();
        people.MoveMemberListColumn(people.MemberListColumns.Single(column => column.Key == "lastName"), -1);
        // The move comes after the explicit save, yet the loaded layout reflects it, so moving a
        // column persists the layout itself.
        var saved = MemberListColumnCatalog.Load(null);
        Assert.Equal(["lastName", "firstName"], saved.Take(2).Select(column => column.Key));
        Assert.False(saved.Single(column => column.Key == "household").IsVisible);
    }

    [Fact]
    public async Task EditingAPersonSavesAddressAndHouseholdAndKeepsAMinorsGivingPrivate()
    {
        var (factory, people, organizationId) = await OpenPeopleAsync();
        await AddPersonAsync(people, "Ann", "Lee");

        // Selects the only person and switches the form into edit mode before changing the city
        // and creating a household.
        people.SelectMemberForEditing(people.FilteredMembersView.Single());
        people.EditCurrentPersonCommand.Execute(null);
        people.MemberView.City = "Shelbyville";
        people.NewHouseholdName = "Lee household";
        await people.CreateHouseholdCommand.ExecuteAsync(null);
        // Runs the command that enables a household date of birth before the date is given a
        // value.
        people.SetHouseholdDateOfBirthCommand.Execute(null);
        people.HouseholdDateOfBirth = new DateTime(2012, 5, 1);
        people.SelectedHouseholdRelationship = people.HouseholdRelationshipChoices.Single(choice => choice.Value == HouseholdRelationshipType.Child);
        // HouseholdSummary is chosen on purpose: for a child it must be stored as `OwnOnly`
        // instead.
        people.SelectedHouseholdGivingAccess = people.HouseholdGivingAccessChoices.Single(choice => choice.Value == HouseholdGivingAccessLevel.HouseholdSummary);
        await people.SaveMemberCommand.ExecuteAsync(null);

        await using var db = await factory.CreateDbContextAsync();
        Assert.Equal("Shelbyville", (await db.Members.SingleAsync()).Address!.City);
        var membership = await db.OrganizationMemberships.SingleAsync(link => link.OrganizationId == organizationId);
        Assert.Equal("Lee household", (await db.Households.SingleAsync(h => h.HouseholdId == membership.HouseholdId)).Name);
        Assert.Equal(new DateTime(2012, 5, 1), membership.DateOfBirth);
        // Born 2012-05-01, the person is 14 on 2026-12-13 and therefore a minor on that date.
        Assert.True(membership.IsMinorOn(new DateTime(2026, 12, 13)));
        Assert.Equal(HouseholdRelationshipType.Child, membership.HouseholdRelationship);
        // A minor sees only their own giving, whatever was chosen.
        Assert.Equal(HouseholdGivingAccessLevel.OwnOnly, membership.HouseholdGivingAccess);
    }

    [Fact]
    public async Task RemovingAPersonFromTheOrganizationKeepsTheirRecord()
    {
        var (factory, people, organizationId) = await OpenPeopleAsync();
        await AddPersonAsync(people, "Bob", "Ray");

        people.SelectMemberForEditing(people.FilteredMembersView.Single());
        // Removes only the membership in the current organisation; the member row must survive,
        // and the list must become empty.
        await people.RemoveMemberFromCurrentOrganizationAsync();

        Assert.Empty(people.FilteredMembersView);
        await using var db = await factory.CreateDbContextAsync();
        Assert.True(await db.Members.AnyAsync(member => member.FirstName == "Bob"));
        Assert.False(await db.OrganizationMemberships.AnyAsync(link => link.OrganizationId == organizationId));
    }

    [Fact]
    public void APersonWithReadOnlyPeopleAccessCannotCreateAHousehold()
    {
        using var program = new SignedInProgram();
        program.Run("go ///MemberView", "click AddPersonToolbarItem", "type FirstNameEntry Bea", "type LastNameEntry Reader",
            "type EmailEntry bea@example.org", "click SavePersonButton");
        // Follows the password reset mail sent to Bea and sets her password, so she can sign in
        // later in the script.
        program.Backend.FollowMailAsync("bea@example.org", "PASSWORD_RESET", "Bea-Pass-7a").GetAwaiter().GetResult();
        // Creates the Reader role through the access page, then reads its generated id so the
        // script can address its switches.
        program.Run("go ///OrganizationAccessView", "click TabRolesBtn", "type RoleNameEntry Reader", "click SaveRoleBtn");
        string reader;
        using (var db = program.Database())
            reader = db.Roles.Single(role => role.RoleName == "Reader").RoleId;
        // The Reader role has People at Read only (the switch's default level); Bea holds it.
        program.Run("go ///OrganizationAccessView", "click TabRolesBtn", $"toggle OrganizationAdmin.Role.{reader}.View.MemberView.Access",
            "click TabMemberRolesBtn", "toggle Reader role for Bea Reader", "go ///AdminDataExplorerView", "click Sync now", "click LogoutToolbarItem",
            "type LoginEmailEntry bea@example.org", "type LoginPasswordEntry Bea-Pass-7a", "click LoginButton", "go ///MemberView", "click AddPersonToolbarItem");
        var show = program.Show();
        // Signed in as Bea with People at Read only, both household controls on the new-person
        // form must be disabled.
        Assert.Contains("entry [NewHouseholdEntry]: \"\" (New household name) (disabled)", show);
        Assert.Contains("button [CreateHouseholdButton]: \"Create household\" (disabled)", show);
    }

    [Fact]
    public void DeletingThePhoneNumbersFirstDigitMovesTheCaretToTheStart()
    {
        using var program = new SignedInProgram();
        // Typing 1234 leaves the entry showing "(123) 4".
        program.Run("go ///MemberView", "click AddPersonToolbarItem", "type PhoneEntry 1234");
        var page = program.Page<Views.MemberView>();
        // Deleting the first digit of "(123) 4", the caret after it, leaves "(23) 4" with the caret at 1.
        Host.HostPlatform.Dispatcher.Invoke(() =>
        {
            var phone = (Microsoft.Maui.Controls.Entry)page.FindByName("PhoneEntry");
            phone.CursorPosition = 1;
            // The caret is set at 1 before the text changes, as it would be after deleting the
            // first digit. The formatter must then show "(234" with the caret at 0.
            phone.Text = "(23) 4";
            Assert.Equal(("(234", 0), (phone.Text, phone.CursorPosition));
        });
    }

    [Fact]
    public void APhoneNumberPastedWithACountryCodeKeepsItsTenDigitsOnTheClassicLayout()
    {
        using var program = new SignedInProgram();
        // On the Classic layout, pasting "+1 503 555 0100" must keep the ten digits after the
        // country code 1.
        program.Run("go ///AppearanceView", "pick PageLayoutPicker Classic", "click Apply", "go ///MemberView", "type \"Phone number\" +1 503 555 0100");
        Assert.Equal("5035550100", ((MemberViewModel)program.Page<Views.MemberView>().BindingContext).MemberView.PhoneNumber);
    }
}
