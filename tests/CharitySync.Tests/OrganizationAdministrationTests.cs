/*
 * Tests organisation administration services against a fresh local database seeded by
 * `SeedOrganizationAsync`. The seed holds one organisation, a view named `OrganizationAccessView`,
 * and an Admin role with Edit access to that view. It adds one approved member per tuple and gives
 * the Admin role to those flagged as administrators. The tests cover the continuity assessment,
 * role listing, per-organisation reference lists and the merging of duplicate people. The last
 * test instead drives the full signed-in program through its UI script.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Tests;

public class OrganizationAdministrationTests
{
    /// <summary>
    /// Links entities through ids read before `SaveChangesAsync`, so it relies on each entity
    /// carrying its id from construction. Everything is saved in one call at the end. Each tuple is
    /// (first name, last name, whether to give the Admin role).
    /// </summary>
    private static async Task<(IDbContextFactory<CharitySyncDbContext> Factory, string OrganizationId)> SeedOrganizationAsync(params (string First, string Last, bool Admin)[] people)
    {
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        await using var db = await factory.CreateDbContextAsync();
        var organization = new OrganizationEntity { Name = "Grace Fellowship" };
        var view = new ViewNameEntity { ViewName = "OrganizationAccessView" };
        var role = new RoleEntity { RoleName = "Admin", OrganizationId = organization.OrganizationId };
        db.AddRange(organization, view, role, new RoleToViewXrefEntity { RoleId = role.RoleId, ViewNameId = view.ViewNameId, AccessLevel = ViewAccessLevel.Edit });
        foreach (var (first, last, admin) in people)
        {
            var member = new MemberEntity { FirstName = first, LastName = last };
            var membership = new OrganizationMembershipEntity { OrganizationId = organization.OrganizationId, MemberId = member.MemberId, Status = OrganizationMembershipStatus.Approved };
            db.AddRange(member, membership);
            if (admin) db.Add(new OrganizationMemberRoleEntity { OrganizationMembershipId = membership.OrganizationMembershipId, RoleId = role.RoleId });
        }
        await db.SaveChangesAsync();
        return (factory, organization.OrganizationId);
    }

    [Fact]
    public async Task ContinuityAssessmentNamesTheAdministratorAndSuccessors()
    {
        // Ann holds the Admin role and Bob does not, so the organisation has exactly one
        // administrator.
        var (factory, organizationId) = await SeedOrganizationAsync(("Ann", "Lee", true), ("Bob", "Ray", false));
        var service = new OrganizationLifecycleService(new ApplicationDataSessionFactory(factory));

        var assessment = await service.AssessAsync(organizationId);

        // Both members count as approved, and Ann appears as the single administrator with her
        // role in the summary. Successor candidates include the current administrator too, ordered
        // Ann then Bob. The single-administrator finding must be raised, and the report must carry
        // the organisation's name. An unknown organisation id must throw rather than return an
        // empty assessment.
        Assert.Equal(2, assessment.ApprovedMemberCount);
        Assert.Equal("Ann Lee — Admin", Assert.Single(assessment.Administrators).Summary);
        Assert.Equal(["Ann Lee", "Bob Ray"], assessment.SuccessorCandidates.Select(item => item.DisplayName));
        Assert.Equal("Admin", Assert.Single(assessment.AdministratorRoles).RoleName);
        Assert.Contains(assessment.Findings, item => item.Title == "Single administrator");
        Assert.Contains("Grace Fellowship", assessment.CreateReport());
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AssessAsync("unknown"));
    }

    [Fact]
    public async Task ContinuityAssessmentBlocksWithoutAnAdministrator()
    {
        // With only a non-administrator member, the assessment must report a blocker naming the
        // missing administrator.
        var (factory, organizationId) = await SeedOrganizationAsync(("Bob", "Ray", false));

        var assessment = await new OrganizationLifecycleService(new ApplicationDataSessionFactory(factory)).AssessAsync(organizationId);

        Assert.True(assessment.HasBlockers);
        Assert.Contains(assessment.Findings, item => item.Title == "No active administrator");
    }

    [Fact]
    public async Task RoleAssignmentsNameEachMembersOwnRole()
    {
        var (factory, organizationId) = await SeedOrganizationAsync(("Ann", "Lee", true));

        // Ann's single role assignment must name the Admin role seeded for her.
        var assignments = await new DatabaseContext(factory).GetOrganizationMemberRolesAsync(organizationId);

        Assert.Equal("Admin", Assert.Single(assignments).RoleName);
    }

    [Fact]
    public async Task ReferenceListsAreKeptPerOrganization()
    {
        var (factory, organizationId) = await SeedOrganizationAsync(("Ann", "Lee", true));
        var service = new OrganizationReferenceDataService(factory);

        // Each item is tied to the organisation id passed to `AddAsync`. The household added to
        // the second organisation must not appear when the first is loaded.
        await service.AddAsync(new HouseholdEntity { Name = "Lee household" }, organizationId);
        await service.AddAsync(new MaintenanceAreaEntity { Name = "Kitchen" }, organizationId);
        var other = new OrganizationEntity { Name = "Other" };
        await using (var db = await factory.CreateDbContextAsync()) { db.Add(other); await db.SaveChangesAsync(); }
        await service.AddAsync(new HouseholdEntity { Name = "Elsewhere" }, other.OrganizationId);
        var loaded = await service.LoadAsync(organizationId);

        Assert.Equal("Lee household", Assert.Single(loaded.Households).Name);
        Assert.Equal("Kitchen", Assert.Single(loaded.MaintenanceAreas).Name);
        // Financial defaults come back for the organisation even though the test never added any.
        Assert.Equal(organizationId, loaded.FinancialDefaults.OrganizationId);
    }
    [Fact]
    public async Task DuplicatePeopleAreFoundAndMergedByAnApplicationAdministrator()
    {
        // Two members both named Ann Lee, only the first an administrator, give one duplicate
        // pair.
        var (factory, organizationId) = await SeedOrganizationAsync(("Ann", "Lee", true), ("Ann", "Lee", false));
        string actor;
        await using (var db = await factory.CreateDbContextAsync())
        {
            var admin = new MemberEntity { FirstName = "Ada", LastName = "Admin" };
            // This role has no organisation and is linked to Ada directly through a member
            // cross-reference. Ada is the actor allowed to merge.
            var role = new RoleEntity { RoleName = "Application Admin" };
            db.AddRange(admin, role, new RoleToMemberXrefEntity { RoleId = role.RoleId, MemberId = admin.MemberId });
            // Both Ann records get the same email string, so the pair matches on email as well as
            // on name.
            foreach (var member in await db.Members.Where(m => m.FirstName == "Ann").ToListAsync())
                db.Add(new EmailAddressEntity { MemberId = member.MemberId, Email = "Ann@Example.org " });
            await db.SaveChangesAsync();
            actor = admin.MemberId;
        }
        var administration = new MemberAdministrationService(factory);

        // Ada shares neither name nor email with anyone, so exactly one candidate pair is
        // expected, with its reasons in this order.
        var candidate = Assert.Single(await administration.FindPotentialDuplicatesAsync());
        Assert.Equal(["same email", "same name (review)"], candidate.MatchReasons);
        // Merging on behalf of one of the Anns, who lacks the application role, must throw
        // `UnauthorizedAccessException`.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            administration.MergeAsync(candidate.FirstMemberId, candidate.FirstMemberId, candidate.SecondMemberId));
        await administration.MergeAsync(actor, candidate.FirstMemberId, candidate.SecondMemberId);

        await using var check = await factory.CreateDbContextAsync();
        // After the merge only one Ann remains. The surviving first member holds exactly one
        // membership in the organisation, not one per merged record.
        Assert.Single(await check.Members.Where(m => m.FirstName == "Ann").ToListAsync());
        Assert.Single(await check.OrganizationMemberships.Where(link => link.MemberId == candidate.FirstMemberId && link.OrganizationId == organizationId).ToListAsync());
    }

    [Fact]
    public void AnAssignedSuccessorIsConfirmed()
    {
        // Drives the whole program by script: Dana is added on the people page before the Admin
        // role's id is read from the database.
        using var program = new SignedInProgram();
        program.Run("go ///MemberView", "click AddPersonToolbarItem", "type FirstNameEntry Dana", "type LastNameEntry Deputy", "click SavePersonButton");
        string admin;
        using (var db = program.Database())
            admin = db.Roles.Single(role => role.RoleName == "Admin").RoleId;
        // Organization administration at Can edit makes Admin an administrator role to assign.
        program.Run("go ///OrganizationAccessView", "click TabRolesBtn", $"toggle OrganizationAdmin.Role.{admin}.View.OrganizationAccessView.Access",
            $"pick OrganizationAdmin.Role.{admin}.View.OrganizationAccessView.Level Can edit", "click TabOverviewBtn", "click OverviewAdvancedBtn",
            "click TabLifecycleBtn", "pick LifecycleSuccessorPicker Dana Deputy", "pick LifecycleAdminRolePicker Admin", "click AssignLifecycleSuccessorBtn");
        // Answers the prompt raised by assigning the successor; the status label must then report
        // the role change and a completed sync.
        program.Answer("1");
        Assert.Contains("[StatusMessageLabel]: Dana Deputy now has the Admin role. The change was synchronized.", program.Show());
    }
}
