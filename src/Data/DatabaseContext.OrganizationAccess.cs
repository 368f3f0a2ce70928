/*
 * Manages how members relate to organizations: membership status, the role links attached to a
 * membership, and the lifecycle fields of an organization. Each public method opens its own
 * context from the factory, reads or writes, and disposes it, so no tracked entities outlive a
 * call. Rows are soft-deleted through IsDeleted flags, and most queries skip flagged memberships
 * and role links. Read methods load IDs first, then fetch members, roles and organization names in
 * separate queries and stitch the results together in memory. Write paths that grant access first
 * look up a "Member" role, preferring the organization's own over the shared one whose
 * OrganizationId is empty.
 */
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

/// <summary>
/// One row for a member's role in an organization, so a member holding two roles yields two rows.
/// RoleId is null when the membership has no role link, and both methods that build it here leave
/// PictureDisplayUrl null.
/// </summary>
public sealed record OrganizationMemberRoleAssignment(
    string OrganizationId,
    string OrganizationName,
    string MemberId,
    string MemberFirstName,
    string MemberLastName,
    string MemberName,
    string? RoleId,
    string RoleName,
    OrganizationMembershipStatus Status,
    string? PictureDisplayUrl);

public partial class DatabaseContext
{
    /// <summary>
    /// Writes lifecycle values to one organization as a single bulk UPDATE, without loading the
    /// entity or calling SaveChanges.
    /// </summary>
    public async Task ApplyServerOrganizationLifecycleAsync(
        string organizationId,
        string lifecycleStatus,
        long? archivedAtUtc,
        string? archivedByMemberId,
        long? restoredAtUtc,
        string? restoredByMemberId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(organizationId))
            throw new ArgumentException("An organization ID is required.", nameof(organizationId));

        // The match ignores case, so "archived" counts as Archived, while any other value,
        // including null, becomes Active.
        var archived = string.Equals(lifecycleStatus, "Archived", StringComparison.OrdinalIgnoreCase);
        var normalizedStatus = archived
            ? "Archived"
            : "Active";

        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // If no organization has this ID, the update affects zero rows and no error is raised.
        // Archiving sets the archive fields and clears the restore fields, and restoring does the
        // reverse, so only one pair is ever filled.
        await db.Organizations
            .Where(organization => organization.OrganizationId == organizationId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(organization => organization.LifecycleStatus, normalizedStatus)
                .SetProperty(organization => organization.ArchivedAtUtc, archived ? archivedAtUtc : null)
                .SetProperty(organization => organization.ArchivedByMemberId, archived ? archivedByMemberId : null)
                .SetProperty(organization => organization.RestoredAtUtc, archived ? null : restoredAtUtc)
                .SetProperty(organization => organization.RestoredByMemberId, archived ? null : restoredByMemberId),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the organizations in which the member holds at least one live role link, whatever the
    /// membership status, each paired with the roles it holds there.
    /// </summary>
    public async Task<IReadOnlyList<(OrganizationEntity Organization, List<RoleEntity> Roles)>> GetOrganizationsForMemberAsync(string memberId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        // The list can repeat an organization ID once per role, which Contains below tolerates.
        var roleOrganizationIds = await db.OrganizationMemberRoles
            .AsNoTracking()
            .Join(
                db.OrganizationMemberships.AsNoTracking(),
                memberRole => memberRole.OrganizationMembershipId,
                membership => membership.OrganizationMembershipId,
                (memberRole, membership) => new { memberRole.RoleId, membership.MemberId, membership.OrganizationId, MemberRoleIsDeleted = memberRole.IsDeleted, MembershipIsDeleted = membership.IsDeleted })
            .Where(r => r.MemberId == memberId && !r.MemberRoleIsDeleted && !r.MembershipIsDeleted)
            .Select(r => r.OrganizationId)
            .ToListAsync();

        // With no role links the method returns an empty list without querying organizations.
        if (roleOrganizationIds.Count == 0)
            return [];

        // Deleted organizations are dropped here, even when the member still holds roles in them.
        var organizations = await db.Organizations
            .AsNoTracking()
            .Where(o => roleOrganizationIds.Contains(o.OrganizationId) && !o.IsDeleted)
            .OrderBy(o => o.Name)
            .ToListAsync();

        // The same join as above, inner-joined to Roles, so a role link whose role row is missing
        // is left out of the lists.
        var rolesByOrg = await db.OrganizationMemberRoles
            .AsNoTracking()
            .Join(
                db.OrganizationMemberships.AsNoTracking(),
                memberRole => memberRole.OrganizationMembershipId,
                membership => membership.OrganizationMembershipId,
                (memberRole, membership) => new { memberRole.RoleId, membership.MemberId, membership.OrganizationId, MemberRoleIsDeleted = memberRole.IsDeleted, MembershipIsDeleted = membership.IsDeleted })
            .Where(r => r.MemberId == memberId && !r.MemberRoleIsDeleted && !r.MembershipIsDeleted)
            .Join(db.Roles.AsNoTracking(), r => r.RoleId, role => role.RoleId, (r, role) => new { r.OrganizationId, Role = role })
            .ToListAsync();

        // Roles are grouped in memory per organization; results keep the name ordering from the
        // query.
        return organizations
            .Select(o => (o, rolesByOrg.Where(r => r.OrganizationId == o.OrganizationId).Select(r => r.Role).ToList()))
            .ToList();
    }

    /// <summary>
    /// Records a request to join: ensures a membership is requested with Pending status and that it
    /// carries the Member role. Returns false only when no Member role exists for the organization
    /// or globally.
    /// </summary>
    public async Task<bool> RequestAccessToOrganizationAsync(string memberId, string organizationId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        // Sorting on the boolean puts a role scoped to this organization ahead of the shared one
        // with an empty OrganizationId. For example, if both "Member" roles exist, the
        // organization's own RoleId is returned.
        var memberRoleId = await db.Roles
            .AsNoTracking()
            .Where(r => r.RoleName == "Member" && (r.OrganizationId == organizationId || r.OrganizationId == string.Empty))
            .OrderByDescending(r => r.OrganizationId == organizationId)
            .Select(r => r.RoleId)
            .FirstOrDefaultAsync();

        if (string.IsNullOrWhiteSpace(memberRoleId))
            return false;

        var membership = await GetOrCreateMembershipAsync(db, organizationId, memberId, OrganizationMembershipStatus.Pending).ConfigureAwait(false);

        // This check keeps a repeated request from adding a second link to the same role.
        var exists = await db.OrganizationMemberRoles
            .AnyAsync(x => x.OrganizationMembershipId == membership.OrganizationMembershipId
                           && x.RoleId == memberRoleId
                           && !x.IsDeleted);

        // Changes are saved only when a role link is added; if the link already exists the call
        // still returns true.
        if (!exists)
        {
            db.OrganizationMemberRoles.Add(new OrganizationMemberRoleEntity
            {
                OrganizationMembershipId = membership.OrganizationMembershipId,
                RoleId = memberRoleId!
            });
            await db.SaveChangesAsync();
        }

        return true;
    }

    /// <summary>
    /// Adds a member directly as approved. It returns false when either ID is blank or either row
    /// is missing or deleted, and true otherwise.
    /// </summary>
    public async Task<bool> AddMemberToOrganizationAsync(string organizationId, string memberId)
    {
        if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(memberId))
            return false;

        await using var db = await _factory.CreateDbContextAsync();

        var organizationExists = await db.Organizations
            .AsNoTracking()
            .AnyAsync(item => item.OrganizationId == organizationId && !item.IsDeleted);
        // The && short-circuits, so the member lookup is skipped when the organization is absent.
        var memberExists = organizationExists && await db.Members
            .AsNoTracking()
            .AnyAsync(item => item.MemberId == memberId && !item.IsDeleted);
        if (!organizationExists || !memberExists)
            return false;

        // Same preference as when requesting access, but here a missing Member role does not stop
        // the call; the membership is still approved with no role added.
        var memberRoleId = await db.Roles
            .AsNoTracking()
            .Where(r => r.RoleName == "Member" && (r.OrganizationId == organizationId || r.OrganizationId == string.Empty))
            .OrderByDescending(r => r.OrganizationId == organizationId)
            .Select(r => r.RoleId)
            .FirstOrDefaultAsync();

        var membership = await GetOrCreateMembershipAsync(db, organizationId, memberId, OrganizationMembershipStatus.Approved).ConfigureAwait(false);
        // Status is forced to Approved after the lookup, so an existing Pending membership is
        // promoted as well.
        membership.Status = OrganizationMembershipStatus.Approved;

        // The live role links are loaded only to check whether the Member role is already
        // attached.
        var memberRoles = await db.OrganizationMemberRoles
            .Where(x => x.OrganizationMembershipId == membership.OrganizationMembershipId && !x.IsDeleted)
            .ToListAsync();

        if (!string.IsNullOrWhiteSpace(memberRoleId) &&
            !memberRoles.Any(x => x.RoleId == memberRoleId))
        {
            db.OrganizationMemberRoles.Add(new OrganizationMemberRoleEntity
            {
                OrganizationMembershipId = membership.OrganizationMembershipId,
                RoleId = memberRoleId!
            });
        }

        // SaveChanges runs on every successful path, so the status change is stored even when no
        // role link is added.
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Sets the status of the pair's one non-deleted membership and returns false when there is
    /// none.
    /// </summary>
    public async Task<bool> SetOrganizationMembershipStatusAsync(string organizationId, string memberId, OrganizationMembershipStatus status)
    {
        await using var db = await _factory.CreateDbContextAsync();

        // SingleOrDefaultAsync throws when more than one live membership matches this organization
        // and member.
        var membership = await db.OrganizationMemberships
            .SingleOrDefaultAsync(x => x.OrganizationId == organizationId && x.MemberId == memberId && !x.IsDeleted);

        if (membership is null)
            return false;

        membership.Status = status;
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Lists pending join requests for one organization, one row per live role link on each pending
    /// membership. A pending membership with no role link does not appear.
    /// </summary>
    public async Task<IReadOnlyList<OrganizationMemberRoleAssignment>> GetPendingOrganizationRequestsAsync(string organizationId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        var rows = await db.OrganizationMemberRoles
            .AsNoTracking()
            .Join(
                db.OrganizationMemberships.AsNoTracking(),
                memberRole => memberRole.OrganizationMembershipId,
                membership => membership.OrganizationMembershipId,
                (memberRole, membership) => new
                {
                    memberRole.RoleId,
                    membership.OrganizationId,
                    membership.MemberId,
                    membership.Status,
                    MemberRoleIsDeleted = memberRole.IsDeleted,
                    MembershipIsDeleted = membership.IsDeleted
                })
            .Where(r => r.OrganizationId == organizationId && r.Status == OrganizationMembershipStatus.Pending && !r.MemberRoleIsDeleted && !r.MembershipIsDeleted)
            .Select(r => new { r.OrganizationId, r.MemberId, r.Status, r.RoleId })
            .ToListAsync();

        // No pending rows means an empty result and no further queries.
        if (rows.Count == 0)
            return [];

        var rowOrganizationIds = rows
            .Select(r => r.OrganizationId)
            .Distinct()
            .ToArray();

        // Member, role and organization-name data are fetched in separate queries and matched to
        // the rows in memory below.
        var members = await db.Members
            .AsNoTracking()
            .Where(m => rows.Select(r => r.MemberId).Contains(m.MemberId))
            .ToListAsync();

        var roles = await db.Roles
            .AsNoTracking()
            .Where(r => rows.Select(row => row.RoleId).Contains(r.RoleId))
            .ToListAsync();

        var orgNames = await db.Organizations
            .AsNoTracking()
            .Where(o => rowOrganizationIds.Contains(o.OrganizationId))
            .ToDictionaryAsync(o => o.OrganizationId, o => o.Name);

        return rows
            .Select(row =>
            {
                // Member IDs are matched ignoring case here. A missing member gives empty names,
                // and the combined MemberName trims to "" rather than a single space.
                var member = members.FirstOrDefault(m => string.Equals(m.MemberId, row.MemberId, StringComparison.OrdinalIgnoreCase));
                // Each row shows the name of its own role.
                var role = roles.FirstOrDefault(r => r.RoleId == row.RoleId);
                // A role that cannot be found is shown as "Member".
                return new OrganizationMemberRoleAssignment(
                    row.OrganizationId,
                    orgNames.TryGetValue(row.OrganizationId, out var orgName) ? orgName : "",
                    row.MemberId,
                    member?.FirstName ?? "",
                    member?.LastName ?? "",
                    $"{member?.FirstName} {member?.LastName}".Trim(),
                    row.RoleId,
                    role?.RoleName ?? "Member",
                    row.Status,
                    null);
            })
            .OrderBy(r => r.MemberLastName)
            .ThenBy(r => r.MemberFirstName)
            .ToList();
    }

    /// <summary>
    /// Lists every live membership in the organization, whatever its status, with one row per live
    /// role link, or a single row with a null RoleId when there is none.
    /// </summary>
    public async Task<IReadOnlyList<OrganizationMemberRoleAssignment>> GetOrganizationMemberRolesAsync(string organizationId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        // Distinct member IDs serve both as the empty check and as the filter for loading member
        // names.
        var rows = await db.OrganizationMemberships
            .AsNoTracking()
            .Where(x => x.OrganizationId == organizationId && !x.IsDeleted)
            .Select(x => x.MemberId)
            .Distinct()
            .ToListAsync();

        if (rows.Count == 0)
            return [];

        // The GroupJoin with DefaultIfEmpty is a left join, so memberships without role links
        // still produce a row.
        var assignments = await db.OrganizationMemberships
            .AsNoTracking()
            .GroupJoin(
                db.OrganizationMemberRoles.AsNoTracking().Where(memberRole => !memberRole.IsDeleted),
                membership => membership.OrganizationMembershipId,
                memberRole => memberRole.OrganizationMembershipId,
                (membership, memberRoles) => new { membership, memberRoles })
            .Where(item => item.membership.OrganizationId == organizationId && !item.membership.IsDeleted)
            .SelectMany(
                item => item.memberRoles.DefaultIfEmpty(),
                (item, memberRole) => new
                {
                    item.membership.OrganizationId,
                    item.membership.MemberId,
                    item.membership.Status,
                    RoleId = memberRole != null ? memberRole.RoleId : null
                })
            .ToListAsync();

        var members = await db.Members
            .AsNoTracking()
            .Where(m => rows.Contains(m.MemberId))
            .ToListAsync();

        // The roles referenced by the assignments are loaded so each row shows its own role name.
        var assignmentRoleIds = assignments
            .Select(a => a.RoleId)
            .OfType<string>()
            .Distinct()
            .ToList();

        var roles = await db.Roles
            .AsNoTracking()
            .Where(r => assignmentRoleIds.Contains(r.RoleId))
            .ToListAsync();

        // The dictionary holds at most this one organization; a missing row leaves
        // OrganizationName empty.
        var orgNames = await db.Organizations
            .AsNoTracking()
            .Where(o => o.OrganizationId == organizationId)
            .ToDictionaryAsync(o => o.OrganizationId, o => o.Name);

        return assignments
            .Select(row =>
            {
                var member = members.FirstOrDefault(m => string.Equals(m.MemberId, row.MemberId, StringComparison.OrdinalIgnoreCase));
                // Rows without a role, or whose role row is missing, get the RoleName "Member"
                // below.
                var role = row.RoleId is null ? null : roles.FirstOrDefault(r => r.RoleId == row.RoleId);
                return new OrganizationMemberRoleAssignment(
                    row.OrganizationId,
                    orgNames.TryGetValue(row.OrganizationId, out var orgName) ? orgName : "",
                    row.MemberId,
                    member?.FirstName ?? "",
                    member?.LastName ?? "",
                    $"{member?.FirstName} {member?.LastName}".Trim(),
                    row.RoleId,
                    role?.RoleName ?? "Member",
                    row.Status,
                    null);
            })
            .OrderBy(r => r.MemberLastName)
            .ThenBy(r => r.MemberFirstName)
            .ToList();
    }

    /// <summary>
    /// Adds a role link to an approved membership. It never removes or replaces existing links, so
    /// a member can collect several roles.
    /// </summary>
    public async Task<bool> AddOrUpdateOrganizationRoleAsync(string organizationId, string memberId, string roleId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        var membership = await db.OrganizationMemberships
            .SingleOrDefaultAsync(x => x.OrganizationId == organizationId && x.MemberId == memberId && !x.IsDeleted);

        // Missing or non-approved memberships return false before any role is checked.
        if (membership?.Status != OrganizationMembershipStatus.Approved || membership is null)
            return false;

        var existsWithRole = await db.OrganizationMemberRoles
            .AsNoTracking()
            .AnyAsync(x => x.OrganizationMembershipId == membership.OrganizationMembershipId && x.RoleId == roleId && !x.IsDeleted);

        // When the link already exists nothing is saved and the call still returns true. The
        // roleId is not checked against the Roles table.
        if (!existsWithRole)
        {
            db.OrganizationMemberRoles.Add(new OrganizationMemberRoleEntity
            {
                OrganizationMembershipId = membership.OrganizationMembershipId,
                RoleId = roleId
            });
            await db.SaveChangesAsync();
        }

        return true;
    }

    /// <summary>
    /// Summarizes each live membership of one member as organization name, status text and a single
    /// display role. Rows where that role is Admin come first, then rows are sorted by organization
    /// name.
    /// </summary>
    public async Task<IReadOnlyList<MemberOrganizationMembershipSummary>> GetOrganizationMembershipsForMemberAsync(string memberId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        // The role IDs of each membership are gathered by a correlated subquery in the same
        // projection.
        var membershipRows = await db.OrganizationMemberships
            .AsNoTracking()
            .Where(m => m.MemberId == memberId && !m.IsDeleted)
            .Select(membership => new
            {
                membership.OrganizationId,
                membership.Status,
                RoleIds = db.OrganizationMemberRoles
                    .Where(memberRole => memberRole.OrganizationMembershipId == membership.OrganizationMembershipId && !memberRole.IsDeleted)
                    .Select(memberRole => memberRole.RoleId)
                    .ToList()
            })
            .ToListAsync();

        if (membershipRows.Count == 0)
            return [];

        var organizationIds = membershipRows
            .Select(m => m.OrganizationId)
            .Distinct()
            .ToArray();

        var organizations = await db.Organizations
            .AsNoTracking()
            .Where(o => organizationIds.Contains(o.OrganizationId))
            .ToListAsync();

        // Blank role IDs are dropped before roles are looked up, and again when a role is chosen
        // below.
        var roleIds = membershipRows
            .SelectMany(m => m.RoleIds)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct()
            .ToArray();

        var roles = await db.Roles
            .AsNoTracking()
            .Where(r => roleIds.Contains(r.RoleId))
            .ToListAsync();

        var orgMap = organizations.ToDictionary(o => o.OrganizationId);
        var roleMap = roles.ToDictionary(r => r.RoleId);

        return membershipRows
            .Select(row =>
            {
                orgMap.TryGetValue(row.OrganizationId, out var org);
                // Picks one role by fixed priority: Manager, then Accountant, Collector, Admin,
                // Member, then any other name. For example, a member holding Admin and Collector
                // shows Collector. Role IDs with no role row are ignored, and with none left the
                // choice is null.
                var resolvedRole = row.RoleIds
                    .Where(roleId => !string.IsNullOrWhiteSpace(roleId) && roleMap.ContainsKey(roleId))
                    .Select(roleId => roleMap[roleId])
                    .OrderByDescending(r => string.Equals(r.RoleName, "Manager", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(r => string.Equals(r.RoleName, "Accountant", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(r => string.Equals(r.RoleName, "Collector", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(r => string.Equals(r.RoleName, "Admin", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(r => string.Equals(r.RoleName, "Member", StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
                // Non-approved memberships show an empty role, and a missing organization shows
                // the name "Organization". Status is the enum name as text.
                return new MemberOrganizationMembershipSummary
                {
                    MemberId = memberId,
                    OrganizationId = row.OrganizationId,
                    OrganizationName = org?.Name ?? "Organization",
                    Status = row.Status.ToString(),
                    Roles = row.Status == OrganizationMembershipStatus.Approved ? resolvedRole?.RoleName ?? "" : ""
                };
            })
            .OrderByDescending(r => r.Roles == "Admin")
            .ThenBy(r => r.OrganizationName)
            .ToList();
    }
}
