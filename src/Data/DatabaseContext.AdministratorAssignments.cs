/*
 * Two private helpers on the partial DatabaseContext, both reading with AsNoTracking. The first
 * collects organization IDs tied to a role, through membership role links or through members
 * holding the role directly, adds an optional selected organization, and runs
 * EnsureOrganizationRemainsManageableAsync once per distinct ID. The second lists member and role
 * ID pairs for roles named "Application Admin".
 */
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace CharitySync.Data;

public partial class DatabaseContext : IAsyncDisposable
{
    /// <summary>
    /// Produces no value; its only effect is the per-organization check at the end.
    /// </summary>
    private async Task GetOrganizationIdsForAdministratorAsync(
        CharitySyncDbContext db,
        string roleId,
        string? selectedOrganizationId,
        string? actingMemberId)
    {
        // Only memberships with status value 1 whose membership and role link are both undeleted
        // count.
        var orgIdsFromMemberships = await db.OrganizationMemberships
            .AsNoTracking()
            .Join(
                db.OrganizationMemberRoles.AsNoTracking(),
                membership => membership.OrganizationMembershipId,
                roleLink => roleLink.OrganizationMembershipId,
                (membership, roleLink) => new { membership, roleLink })
            .Where(x => x.roleLink.RoleId == roleId && (int)x.membership.Status == 1 && !x.membership.IsDeleted && !x.roleLink.IsDeleted)
            .Select(x => x.membership.OrganizationId)
            .Distinct()
            .ToListAsync()
            .ConfigureAwait(false);

        // Stays an unexecuted query and is composed into the query below, so member IDs are never
        // loaded separately.
        var globalMemberIds = db.RoleToMemberXrefs
            .AsNoTracking()
            .Where(link => link.RoleId == roleId && !link.IsDeleted)
            .Select(link => link.MemberId);

        var orgIds = new List<string>(orgIdsFromMemberships);

        var globalOrgIds = await db.OrganizationMemberships
            .AsNoTracking()
            .Where(membership => globalMemberIds.Contains(membership.MemberId) && (int)membership.Status == 1 && !membership.IsDeleted)
            .Select(membership => membership.OrganizationId)
            .Distinct()
            .ToListAsync()
            .ConfigureAwait(false);

        orgIds.AddRange(globalOrgIds);

        if (!string.IsNullOrWhiteSpace(selectedOrganizationId))
            orgIds.Add(selectedOrganizationId);

        // Merges both sources case-insensitively, so an organization found by both queries, or
        // given as "ORG1" and "org1", is checked once.
        foreach (var orgId in orgIds.Distinct(StringComparer.OrdinalIgnoreCase))
            await EnsureOrganizationRemainsManageableAsync(db, orgId, roleId, true, null, actingMemberId).ConfigureAwait(false);
    }

    private static async Task<List<ApplicationAdministratorAssignment>> GetApplicationAdministratorAssignmentsAsync(CharitySyncDbContext db, string? memberId)
    {
        var query = db.RoleToMemberXrefs
            .AsNoTracking()
            .Join(
                db.Roles.AsNoTracking(),
                link => link.RoleId,
                role => role.RoleId,
                (link, role) => new { link, role })
            .Where(x => x.role.RoleName == "Application Admin" && !x.link.IsDeleted && !x.role.IsDeleted)
            .Select(x => new { x.link.MemberId, x.role.RoleId });

        // A null or blank memberId returns assignments for every member.
        if (!string.IsNullOrWhiteSpace(memberId))
            query = query.Where(assignment => assignment.MemberId == memberId);

        // Distinct collapses repeated links between the same member and role into one row.
        var rows = await query
            .Distinct()
            .ToListAsync()
            .ConfigureAwait(false);

        return rows
            .Select(row => new ApplicationAdministratorAssignment(row.MemberId, row.RoleId))
            .ToList();
    }
}
