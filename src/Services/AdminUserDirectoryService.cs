/*
 * Builds an admin view of up to MaximumUsers members, ordered by last name, first name and id.
 * Separate queries then fetch, for those members only, their non-deleted email addresses, their
 * non-rejected organization memberships with organization names, the roles on those memberships,
 * and their member-level roles. Each result is grouped by id into a dictionary, and one directory
 * item is built per member. The summary counts are computed from those items, so they never exceed
 * the cap.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed record AdminUserDirectorySnapshot(
    IReadOnlyList<AdminUserDirectoryItem> Users,
    int TotalMembers,
    int ApprovedUsers,
    int PendingUsers,
    int MissingEmailUsers,
    int ApplicationAdministrators,
    bool IsLimited);

public sealed class AdminUserDirectoryService(IDbContextFactory<CharitySyncDbContext> factory) : IAdminUserDirectoryService
{
    /// <summary>
    /// Used both to cap the list and, plus one, to detect that more members exist.
    /// </summary>
    public const int MaximumUsers = 500;

    public async Task<AdminUserDirectorySnapshot> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await factory.CreateDbContextAsync(cancellationToken);
        // The full ordering, ending with MemberId, makes the cut at the cap repeatable between
        // loads; reading one extra row is the only way this method learns about truncation.
        var members = await context.Set<MemberEntity>()
            .AsNoTracking()
            .OrderBy(member => member.LastName)
            .ThenBy(member => member.FirstName)
            .ThenBy(member => member.MemberId)
            .Select(member => new { member.MemberId, member.FirstName, member.LastName, member.UpdatedAtUtc })
            .Take(MaximumUsers + 1)
            .ToListAsync(cancellationToken);
        // For example, 501 rows read gives isLimited true and keeps the first 500.
        var isLimited = members.Count > MaximumUsers;
        var visibleMembers = members.Take(MaximumUsers).ToArray();
        var memberIds = visibleMembers.Select(member => member.MemberId).ToArray();
        // Ordering primary addresses first matters because the grouping below keeps source order,
        // so First() takes a primary address if the member has one, otherwise any remaining
        // non-deleted address.
        var primaryEmails = await context.Set<EmailAddressEntity>()
            .AsNoTracking()
            .Where(email => memberIds.Contains(email.MemberId) && !email.IsDeleted)
            .Select(email => new { email.MemberId, email.Email, email.IsPrimary })
            .OrderByDescending(email => email.IsPrimary)
            .ToListAsync(cancellationToken);
        // A null address becomes an empty string; members with no row are absent and fall back to
        // empty later.
        var primaryEmailByMember = primaryEmails
            .GroupBy(email => email.MemberId)
            .ToDictionary(group => group.Key, group => group.First().Email?.Trim() ?? string.Empty);
        // Only Rejected memberships are filtered out; every other status is kept here, though only
        // Approved and Pending are counted below.
        var memberships = await context.Set<OrganizationMembershipEntity>()
            .AsNoTracking()
            .Join(context.Set<OrganizationEntity>(), membership => membership.OrganizationId, organization => organization.OrganizationId, (membership, organization) => new { membership.OrganizationMembershipId, membership.MemberId, membership.Status, OrganizationName = organization.Name })
            .Where(row => memberIds.Contains(row.MemberId) && row.Status != OrganizationMembershipStatus.Rejected)
            .ToListAsync(cancellationToken);
        var membershipIds = memberships.Select(membership => membership.OrganizationMembershipId).ToArray();
        var roleRows = await context.Set<OrganizationMemberRoleEntity>()
            .AsNoTracking()
            .Join(context.Set<RoleEntity>(), link => link.RoleId, role => role.RoleId, (link, role) => new { link.OrganizationMembershipId, role.RoleName })
            .Where(row => membershipIds.Contains(row.OrganizationMembershipId))
            .ToListAsync(cancellationToken);
        // Each membership's roles become one comma-joined string, which is split again when
        // prefixing roles with the organization name.
        var rolesByMembership = roleRows.GroupBy(row => row.OrganizationMembershipId)
            .ToDictionary(group => group.Key, group => JoinDistinct(group.Select(row => row.RoleName)));
        var globalRoleRows = await context.Set<RoleToMemberXrefEntity>()
            .AsNoTracking()
            .Join(context.Set<RoleEntity>(), link => link.RoleId, role => role.RoleId, (link, role) => new { link.MemberId, role.RoleName })
            .Where(row => memberIds.Contains(row.MemberId))
            .ToListAsync(cancellationToken);
        var globalRoles = globalRoleRows.GroupBy(row => row.MemberId).ToDictionary(group => group.Key, group => JoinDistinct(group.Select(row => row.RoleName)));
        var membershipsByMember = memberships.GroupBy(membership => membership.MemberId).ToDictionary(group => group.Key, group => group.ToList());
        var users = visibleMembers.Select(member =>
        {
            // Members with no memberships get an empty list, so all their counts are zero and
            // their strings empty.
            membershipsByMember.TryGetValue(member.MemberId, out var userMemberships);
            userMemberships ??= [];
            var approved = userMemberships.Count(item => item.Status == OrganizationMembershipStatus.Approved);
            var pending = userMemberships.Count(item => item.Status == OrganizationMembershipStatus.Pending);
            var organizations = JoinDistinct(userMemberships.Where(item => item.Status is OrganizationMembershipStatus.Approved or OrganizationMembershipStatus.Pending).Select(item => item.OrganizationName));
            // For example, membership roles "Admin, Treasurer" in organization "North" become
            // "North: Admin, North: Treasurer" before the final distinct sort.
            var organizationRoles = JoinDistinct(userMemberships.SelectMany(item => rolesByMembership.TryGetValue(item.OrganizationMembershipId, out var roleNames) ? roleNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(role => $"{item.OrganizationName}: {role}") : []));
            // Trimming the result removes the stray space when either name part is null or blank.
            var displayName = $"{member.FirstName?.Trim()} {member.LastName?.Trim()}".Trim();
            return new AdminUserDirectoryItem(member.MemberId, displayName, primaryEmailByMember.GetValueOrDefault(member.MemberId, string.Empty), approved, pending, organizations, globalRoles.GetValueOrDefault(member.MemberId, string.Empty), organizationRoles, member.UpdatedAtUtc);
        }).ToArray();
        return new(users, users.Length, users.Count(user => user.ApprovedOrganizationCount > 0), users.Count(user => user.PendingOrganizationCount > 0), users.Count(user => !user.HasEmail), users.Count(user => user.IsApplicationAdmin), isLimited);
    }

    /// <summary>
    /// Drops blank values, trims the rest, and removes case-insensitive duplicates while keeping
    /// the first spelling, then sorts and joins with ", "; for example [" b", "A", "a", ""] gives
    /// "A, b", and empty input gives an empty string.
    /// </summary>
    private static string JoinDistinct(IEnumerable<string> values) => string.Join(", ", values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase));
}
