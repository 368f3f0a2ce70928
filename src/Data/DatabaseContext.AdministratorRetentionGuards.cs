/*
 * Blocks changes that would leave an organization without a member who has edit access to the
 * "OrganizationAccessView" view. EnsureOrganizationRemainsManageableAsync loads approved
 * memberships, role links and edit-capable role ids. It then computes the set of managers before
 * and after a proposed exclusion, and throws if the acting member or every manager would lose edit
 * access. EnsureEditRoleRetainsAdministratorAsync runs that check for each organization whose
 * memberships carry a given role, with the role removed from all members. Every query is a
 * no-tracking read.
 */
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace CharitySync.Data;

public partial class DatabaseContext : IAsyncDisposable
{
    /// <summary>
    /// The exclusion is simulated, not applied. With excludedRoleId and excludeRoleForAllMembers,
    /// the role is dropped for everyone. Without excludeRoleForAllMembers, it is dropped only for
    /// excludedMemberId. With no role, excludedMemberId loses every edit role.
    /// </summary>
    public async Task EnsureOrganizationRemainsManageableAsync(
        CharitySyncDbContext db,
        string organizationId,
        string? excludedRoleId,
        bool excludeRoleForAllMembers,
        string? excludedMemberId,
        string? actingMemberId)
    {
        // A blank organization id skips the check entirely instead of failing.
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            return;
        }

        // Only approved, non-deleted memberships count toward management.
        var memberships = await db.OrganizationMemberships.AsNoTracking()
            .Where(membership => membership.OrganizationId == organizationId &&
                                 membership.Status == OrganizationMembershipStatus.Approved &&
                                 !membership.IsDeleted)
            .Select(membership => new
            {
                membership.OrganizationMembershipId,
                membership.MemberId
            })
            .ToListAsync()
            .ConfigureAwait(false);

        var membershipIds = memberships.Select(item => item.OrganizationMembershipId).ToList();
        // Membership role links are filtered to the ids just loaded, so an organization with no
        // approved memberships yields no links.
        var organizationRoles = await db.OrganizationMemberRoles.AsNoTracking()
            .Where(link => membershipIds.Contains(link.OrganizationMembershipId) && !link.IsDeleted)
            .Select(link => new { link.OrganizationMembershipId, link.RoleId })
            .ToListAsync()
            .ConfigureAwait(false);

        // Direct links include global roles (null or empty organization) as well as this
        // organization's roles. They are not limited to members here; ResolveManagers drops
        // members without an approved membership.
        var directRoles = await db.RoleToMemberXrefs.AsNoTracking()
            .Join(db.Roles.AsNoTracking(), link => link.RoleId, role => role.RoleId, (link, role) => new { link, role })
            .Where(item => !item.link.IsDeleted && !item.role.IsDeleted &&
                           (string.IsNullOrEmpty(item.role.OrganizationId) ||
                            item.role.OrganizationId == organizationId))
            .Select(item => new { item.link.MemberId, item.link.RoleId })
            .ToListAsync()
            .ConfigureAwait(false);

        // A role is edit-capable when its access level on the view is Edit or higher.
        var editRoleIds = await db.RoleToViewXrefs.AsNoTracking()
            .Join(db.ViewNames.AsNoTracking(),
                  mapping => mapping.ViewNameId,
                  view => view.ViewNameId,
                  (mapping, view) => new { mapping, view })
            .Where(item => item.mapping.AccessLevel >= ViewAccessLevel.Edit &&
                           item.view.ViewName == "OrganizationAccessView" &&
                           !item.mapping.IsDeleted &&
                           !item.view.IsDeleted)
            .Select(item => item.mapping.RoleId)
            .Distinct()
            .ToListAsync()
            .ConfigureAwait(false);

        var beforeManagers = ResolveManagers(false);
        // If nobody manages the organization already, the change cannot make things worse, so it
        // is allowed.
        if (beforeManagers.Count == 0)
        {
            return;
        }

        var afterManagers = ResolveManagers(true);

        // The self-lockout check runs first. If the acting member is the sole manager and removes
        // their own role, they get this message rather than the final-administrator one.
        if (!string.IsNullOrWhiteSpace(actingMemberId) &&
            beforeManagers.Contains(actingMemberId) &&
            !afterManagers.Contains(actingMemberId))
        {
            throw new InvalidOperationException(
                "This change would remove your own ability to administer the organization. Assign another edit-capable administrator role to yourself before removing this access.");
        }

        if (afterManagers.Count == 0)
        {
            throw new InvalidOperationException(
                "This change would remove the organization's final edit-capable administrator. Assign another administrator before removing this access.");
        }

        // It is evaluated twice over the same loaded data, once without and once with exclusions.
        // Sets compare ids case-insensitively.
        HashSet<string> ResolveManagers(bool applyExclusions)
        {
            var editRoleIdSet = editRoleIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // ToDictionary throws if two loaded memberships share an id.
            var memberIdsByMembership = memberships.ToDictionary(
                item => item.OrganizationMembershipId,
                item => item.MemberId);
            var activeMemberIds = memberships
                .Select(item => item.MemberId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var managers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            bool GrantsEdit(string memberId, string roleId)
            {
                if (!editRoleIdSet.Contains(roleId))
                {
                    return false;
                }

                if (!applyExclusions)
                {
                    return true;
                }

                // Example: excluded role R, excludedMemberId M, and not all members. M holding R
                // is excluded. Member N holding R still counts, and so does M through another edit
                // role S.
                var memberMatches = !string.IsNullOrWhiteSpace(excludedMemberId) &&
                                    string.Equals(memberId, excludedMemberId, StringComparison.OrdinalIgnoreCase);
                // With no excluded role, the member match alone removes every edit role that
                // member holds.
                if (string.IsNullOrWhiteSpace(excludedRoleId))
                {
                    return !memberMatches;
                }

                var roleMatches = string.Equals(roleId, excludedRoleId, StringComparison.OrdinalIgnoreCase);
                return !(roleMatches && (excludeRoleForAllMembers || memberMatches));
            }

            // Links whose membership is absent from the dictionary are skipped by TryGetValue.
            foreach (var link in organizationRoles)
            {
                if (memberIdsByMembership.TryGetValue(link.OrganizationMembershipId, out var memberId) &&
                    GrantsEdit(memberId, link.RoleId))
                {
                    managers.Add(memberId);
                }
            }

            foreach (var link in directRoles)
            {
                if (activeMemberIds.Contains(link.MemberId) && GrantsEdit(link.MemberId, link.RoleId))
                {
                    managers.Add(link.MemberId);
                }
            }

            return managers;
        }
    }

    /// <summary>
    /// Only organizations reached through membership role links are checked for the role.
    /// </summary>
    public async Task EnsureEditRoleRetainsAdministratorAsync(
        CharitySyncDbContext db,
        string roleId,
        string? selectedOrganizationId,
        string? actingMemberId)
    {
        // The query is deferred, so the optional filter below is added before it executes.
        var organizationIds = db.OrganizationMemberRoles
            .AsNoTracking()
            .Where(link => link.RoleId == roleId && !link.IsDeleted)
            .Join(db.OrganizationMemberships.AsNoTracking(),
                  link => link.OrganizationMembershipId,
                  membership => membership.OrganizationMembershipId,
                  (_, membership) => membership.OrganizationId);

        if (!string.IsNullOrWhiteSpace(selectedOrganizationId))
        {
            organizationIds = organizationIds.Where(id => id == selectedOrganizationId);
        }

        foreach (var organizationId in await organizationIds.Distinct().ToListAsync().ConfigureAwait(false))
        {
            // The first organization that would be left unmanaged throws, which stops the loop.
            await EnsureOrganizationRemainsManageableAsync(
                db,
                organizationId,
                roleId,
                excludeRoleForAllMembers: true,
                excludedMemberId: null,
                actingMemberId).ConfigureAwait(false);
        }
    }
}
