/*
 * Builds a FirebaseSyncScope, the sets of ids that a member may sync: organizations, members,
 * memberships, groups, meetings, training sessions, maintenance tasks and role ids.
 * BuildCurrentAsync covers every organization the current member is authorized for, and
 * BuildOrganizationAsync covers one organization after checking that authorization. Both get
 * authorization from GetAuthorizedOrganizationIdsAsync, then collect the approved, non-deleted
 * memberships of those organizations and hand everything to BuildScopeAsync, which runs the
 * remaining read-only queries. A blank input or an empty authorization list returns
 * FirebaseSyncScope.Empty. The caller passes the DbContext on each call, and the class holds only
 * the member context.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed class FirebaseSyncScopeProvider : IFirebaseSyncScopeProvider
{
    /// <summary>
    /// Supplies the member id that BuildCurrentAsync reads on each call, so the scope follows
    /// whoever is current at that moment.
    /// </summary>
    private readonly ICurrentMemberContext currentMember;

    public FirebaseSyncScopeProvider(ICurrentMemberContext currentMember)
    {
        this.currentMember = currentMember;
    }

    public async Task<FirebaseSyncScope> BuildCurrentAsync(
        CharitySyncDbContext db,
        CancellationToken cancellationToken = default)
    {
        var memberId = currentMember.MemberId;
        // A missing or whitespace member id returns the empty scope without any database query.
        if (string.IsNullOrWhiteSpace(memberId))
        {
            return FirebaseSyncScope.Empty;
        }

        var organizationIds = await GetAuthorizedOrganizationIdsAsync(db, memberId, cancellationToken).ConfigureAwait(false);

        // Without an authorized organization, none of the later queries could match, so they are
        // skipped.
        if (organizationIds.Count == 0)
        {
            return FirebaseSyncScope.Empty;
        }

        // This is an unexecuted query that the next two statements reuse, so it runs as two
        // separate database queries.
        var approvedMemberships = db.OrganizationMemberships
            .AsNoTracking()
            .Where(membership =>
                organizationIds.Contains(membership.OrganizationId) &&
                membership.Status == OrganizationMembershipStatus.Approved &&
                !membership.IsDeleted);

        // Member ids are de-duplicated because one member can hold approved memberships in several
        // of the organizations.
        var memberIds = await approvedMemberships
            .Select(membership => membership.MemberId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var membershipIds = await approvedMemberships
            .Select(membership => membership.OrganizationMembershipId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return await BuildScopeAsync(
            db,
            memberId,
            organizationIds,
            memberIds,
            membershipIds,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Authorization is the union of organizations with an approved, non-deleted membership and
    /// organizations of the member's non-deleted roles. An "Application Admin" role, matched
    /// case-insensitively, grants every non-deleted organization instead. For example, a member
    /// approved in A who holds a role in B gets [A, B].
    /// </summary>
    internal static async Task<List<string>> GetAuthorizedOrganizationIdsAsync(
        CharitySyncDbContext db,
        string memberId,
        CancellationToken cancellationToken = default)
    {
        var authorizedOrganizationIds = await db.OrganizationMemberships
            .AsNoTracking()
            .Where(membership =>
                membership.MemberId == memberId &&
                membership.Status == OrganizationMembershipStatus.Approved &&
                !membership.IsDeleted)
            .Select(membership => membership.OrganizationId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Roles are loaded into memory because both the admin check and the role organization ids
        // below need them.
        var memberRoles = await db.RoleToMemberXrefs
            .AsNoTracking()
            .Join(
                db.Roles.AsNoTracking(),
                link => link.RoleId,
                role => role.RoleId,
                (link, role) => new { link, role })
            .Where(item =>
                item.link.MemberId == memberId &&
                !item.link.IsDeleted &&
                !item.role.IsDeleted)
            .Select(item => new { item.role.RoleName, item.role.OrganizationId })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (memberRoles.Any(role => string.Equals(role.RoleName, "Application Admin", StringComparison.OrdinalIgnoreCase)))
        {
            // This replaces the membership-based list rather than adding to it, since the query
            // returns every organization anyway.
            authorizedOrganizationIds = await db.Organizations
                .AsNoTracking()
                .Where(organization => !organization.IsDeleted)
                .Select(organization => organization.OrganizationId)
                .Distinct()
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            // Roles with no organization id are dropped here, so global roles grant no
            // organization access.
            authorizedOrganizationIds.AddRange(memberRoles
                .Select(role => role.OrganizationId)
                .Where(organizationId => !string.IsNullOrWhiteSpace(organizationId))!);
        }

        // The final pass removes blanks and collapses ids that differ only in case. For example,
        // ["A", "a", " "] becomes ["A"].
        return authorizedOrganizationIds.Where(organizationId => !string.IsNullOrWhiteSpace(organizationId)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<FirebaseSyncScope> BuildOrganizationAsync(
        CharitySyncDbContext db,
        string memberId,
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        // Either id being blank returns the empty scope.
        if (string.IsNullOrWhiteSpace(memberId) || string.IsNullOrWhiteSpace(organizationId))
        {
            return FirebaseSyncScope.Empty;
        }

        var authorizedOrganizationIds = await GetAuthorizedOrganizationIdsAsync(db, memberId, cancellationToken).ConfigureAwait(false);

        // The case-insensitive check makes "abc" pass when the authorized list holds "ABC".
        if (!authorizedOrganizationIds.Contains(organizationId, StringComparer.OrdinalIgnoreCase))
        {
            return FirebaseSyncScope.Empty;
        }

        var approvedMemberships = db.OrganizationMemberships
            .AsNoTracking()
            .Where(membership =>
                membership.OrganizationId == organizationId &&
                membership.Status == OrganizationMembershipStatus.Approved &&
                !membership.IsDeleted);

        var memberIds = await approvedMemberships
            .Select(membership => membership.MemberId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var membershipIds = await approvedMemberships
            .Select(membership => membership.OrganizationMembershipId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The scope is restricted to the one requested organization, even when the member is
        // authorized for more.
        return await BuildScopeAsync(
            db,
            memberId,
            [organizationId],
            memberIds,
            membershipIds,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Queries the remaining ids for the given organizations and returns them together with the ids
    /// passed in. The last constructor argument gets the combined role id list built below.
    /// </summary>
    private static async Task<FirebaseSyncScope> BuildScopeAsync(
        CharitySyncDbContext db,
        string memberId,
        IReadOnlyCollection<string> organizationIds,
        IReadOnlyCollection<string> memberIds,
        IReadOnlyCollection<string> membershipIds,
        CancellationToken cancellationToken)
    {
        // With no memberships, this query is skipped and the list starts empty, which saves a
        // database round trip.
        var membershipOrganizationIds = membershipIds.Count == 0
            ? new List<string>()
            : await db.OrganizationMemberRoles
                .AsNoTracking()
                .Where(role =>
                    role.OrganizationMembershipId != null &&
                    membershipIds.Contains(role.OrganizationMembershipId!))
                .Select(role => role.RoleId)
                .Distinct()
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

        // Collects the member's own role ids from non-deleted links to non-deleted roles. A role
        // qualifies when its organization is in scope or when it has no organization.
        var roleOrganizationIds = await db.RoleToMemberXrefs
            .AsNoTracking()
            .Join(
                db.Roles.AsNoTracking(),
                link => link.RoleId,
                role => role.RoleId,
                (link, role) => new { link, role })
            .Where(item =>
                item.link.MemberId == memberId &&
                !item.link.IsDeleted &&
                !item.role.IsDeleted &&
                (string.IsNullOrEmpty(item.role.OrganizationId) ||
                 organizationIds.Contains(item.role.OrganizationId!)))
            .Select(item => item.link.RoleId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Merges the two role id lists while keeping order: role ids from the memberships come
        // first, then new ids from the role links. Ids already present, ignoring case, are
        // skipped.
        foreach (var organizationId in roleOrganizationIds)
        {
            if (!membershipOrganizationIds.Contains(organizationId, StringComparer.OrdinalIgnoreCase))
            {
                membershipOrganizationIds.Add(organizationId);
            }
        }

        // Groups with a null organization id are excluded, because they can belong to no
        // organization in scope.
        var groupIds = await db.Groups
            .AsNoTracking()
            .Where(group => group.OrganizationId != null && organizationIds.Contains(group.OrganizationId!))
            .Select(group => group.GroupId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Meetings, training sessions and maintenance tasks are each selected by organization
        // alone, with no deleted-record filter.
        var meetingIds = await db.Meetings
            .AsNoTracking()
            .Where(meeting => organizationIds.Contains(meeting.OrganizationId))
            .Select(meeting => meeting.MeetingId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var trainingIds = await db.TrainingSessions
            .AsNoTracking()
            .Where(training => organizationIds.Contains(training.OrganizationId))
            .Select(training => training.TrainingSessionId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var maintenanceTaskIds = await db.MaintenanceTasks
            .AsNoTracking()
            .Where(task => organizationIds.Contains(task.OrganizationId))
            .Select(task => task.MaintenanceTaskEntityId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The organization, member and membership lists are passed through as received, and only
        // the role id list is built here.
        return new FirebaseSyncScope(
            memberId,
            organizationIds,
            memberIds,
            membershipIds,
            groupIds,
            meetingIds,
            trainingIds,
            maintenanceTaskIds,
            membershipOrganizationIds);
    }
}
