using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services
{
    /// <summary>
    /// Read-only check of one organization's local data. It gathers counts, administrators,
    /// successor choices and assignable roles, then turns them into findings. Nothing is written to
    /// the database.
    /// </summary>
    public sealed class OrganizationLifecycleService(
        IApplicationDataSessionFactory sessions) : IOrganizationLifecycleService
    {
        /// <summary>
        /// This caps only the successor list and the names loaded for it. The member counts are
        /// always exact. When more approved members exist than this cap, a truncation warning is
        /// added.
        /// </summary>
        private const int MaximumListedMembers = 500;

        public async Task<OrganizationLifecycleAssessment> AssessAsync(
            string organizationId,
            CancellationToken cancellationToken = default)
        {
            // The data comes from the app-wide database context, while the session factory
            // supplies only the current user.
            CharitySyncDbContext db = await App.GetDatabaseAsync().ConfigureAwait(false);
            OrganizationEntity? organization =
                await db.Organizations.AsNoTracking().SingleOrDefaultAsync(
                    item => item.Id == organizationId, cancellationToken).ConfigureAwait(false);
            // An unknown id is reported to the caller instead of producing an empty assessment.
            if (organization == null)
                throw new OperationException(
                    "The selected organization is not stored on this device.");

            // The financial total is contributions plus payments. For example, 12 contributions
            // and 3 payments give 15.
            int financialRecordCount = await db.Contributions.AsNoTracking()
                .CountAsync(item => item.OrganizationId == organizationId, cancellationToken)
                .ConfigureAwait(false) +
                await db.Payments.AsNoTracking().CountAsync(
                    item => item.OrganizationId == organizationId, cancellationToken)
                    .ConfigureAwait(false);
            int activityRecordCount = await db.Events.AsNoTracking().CountAsync(
                item => item.OrganizationId == organizationId, cancellationToken)
                .ConfigureAwait(false) +
                await db.Attendance.AsNoTracking().CountAsync(
                    item => item.OrganizationId == organizationId, cancellationToken)
                    .ConfigureAwait(false);
            // Failed queue entries are counted with pending ones, because neither has reached the
            // server yet.
            int pendingSyncCount = await db.ChangeQueue.AsNoTracking().CountAsync(
                item => item.OrganizationId == organizationId && (
                    item.Status == ChangeQueueStatuses.Pending ||
                    item.Status == ChangeQueueStatuses.Failed), cancellationToken)
                .ConfigureAwait(false);
            int unresolvedConflictCount = await db.SyncConflicts.AsNoTracking().CountAsync(
                item => item.OrganizationId == organizationId &&
                    item.Status == SyncConflictStatuses.Unresolved,
                cancellationToken).ConfigureAwait(false);

            ApplicationDataSession session = await sessions.GetCurrentAsync(cancellationToken)
                .ConfigureAwait(false);
            // These are roles named as organization administrator and scoped to this organization.
            string[] administratorRoleIds = await db.Roles.AsNoTracking()
                .Where(item => item.OrganizationId == organizationId &&
                    item.Name == BuiltInRoles.OrganizationAdministrator)
                .Select(item => item.Id)
                .ToArrayAsync(cancellationToken).ConfigureAwait(false);
            // These are administrator-named roles with no organization, shared across
            // organizations.
            string[] globalRoleIds = await db.Roles.AsNoTracking()
                .Where(item => item.OrganizationId == null &&
                    item.Name == BuiltInRoles.OrganizationAdministrator)
                .Select(item => item.Id)
                .ToArrayAsync(cancellationToken).ConfigureAwait(false);
            // This resolves to null when the administration view is not stored locally.
            // Assignments to shared roles then grant nothing below.
            string? organizationAdminViewId = await db.Views.AsNoTracking()
                .Where(item => item.Id == ViewIds.OrganizationAdmin)
                .Select(item => item.Id)
                .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
            List<OrganizationRoleAssignmentEntity> assignments = [];
            // The assignment query is skipped when no administrator-named role exists at all,
            // which leaves the list empty.
            if (administratorRoleIds.Length + globalRoleIds.Length > 0)
            {
                // This loads only assignments visible to the current user. For this organization,
                // the user must own it or be an approved member. An assignment with no
                // organization also qualifies when the current user has an approved membership.
                assignments = await db.OrganizationRoleAssignments.Where(item =>
                    (item.OrganizationId == organizationId && (
                        item.Organization!.OwnerUserId == session.UserId ||
                        item.Organization.MemberRoles.Any(member =>
                            member.UserId == session.UserId &&
                            member.OrganizationId == organizationId &&
                            member.ApprovalStatus == MemberApprovalStatuses.Approved))) ||
                    item.Organization == null && item.User.MemberRoles.Any(member =>
                        member.UserId == session.UserId &&
                        member.ApprovalStatus == MemberApprovalStatuses.Approved))
                    .ToListAsync(cancellationToken).ConfigureAwait(false);
            }

            Dictionary<string, HashSet<string>> rolesByMember = new(
                StringComparer.OrdinalIgnoreCase);
            foreach (OrganizationRoleAssignmentEntity assignment in assignments)
            {
                // Assignments with no organization reach this branch and count under their own
                // role name, without the role-id checks below.
                if (!string.Equals(assignment.OrganizationId, organizationId,
                        StringComparison.Ordinal))
                {
                    AddRole(rolesByMember, assignment.UserId, assignment.Role.Name);
                    continue;
                }
                // A role listed in both arrays is added only once, since the role set ignores
                // duplicates by name.
                if (administratorRoleIds.Contains(
                        assignment.RoleId, StringComparer.Ordinal))
                    AddRole(rolesByMember, assignment.UserId, assignment.Role.Name);
                // A shared administrator role counts for this organization only while the
                // administration view exists.
                if (organizationAdminViewId != null &&
                    globalRoleIds.Contains(assignment.RoleId, StringComparer.Ordinal))
                {
                    AddRole(rolesByMember, assignment.UserId,
                        assignment.Role.Name);
                }
            }

            // The order by last name, first name, then user id keeps the cut at the cap stable
            // between runs.
            string[] displayMemberIds = await db.OrganizationMembers.AsNoTracking()
                .Where(item => item.OrganizationId == organizationId &&
                    item.ApprovalStatus == MemberApprovalStatuses.Approved)
                .OrderBy(item => item.LastName)
                .ThenBy(item => item.FirstName)
                .ThenBy(item => item.UserId)
                .Take(MaximumListedMembers)
                .Select(item => item.UserId)
                .ToArrayAsync(cancellationToken).ConfigureAwait(false);
            // Administrators outside the first page still get names looked up.
            string[] memberIds = rolesByMember.Keys
                .Union(displayMemberIds, StringComparer.Ordinal).ToArray();
            // A member with an empty first or last name gets no stray space, for example "Ann"
            // instead of "Ann ".
            Dictionary<string, string> memberNames = await db.OrganizationMembers
                .AsNoTracking()
                .Where(item => item.OrganizationId == organizationId &&
                    memberIds.Contains(item.UserId))
                .Select(item => new { item.UserId, item.FirstName, item.LastName })
                .ToDictionaryAsync(item => item.UserId,
                    item => $"{item.FirstName} {item.LastName}".Trim(),
                    StringComparer.Ordinal, cancellationToken).ConfigureAwait(false);

            // An administrator with no member row here falls back to "Unknown member". Role names
            // are joined alphabetically, for example "Admin, Treasurer".
            IReadOnlyList<OrganizationLifecycleAdministrator> administrators =
                rolesByMember.Select(item => new OrganizationLifecycleAdministrator(
                    item.Key,
                    memberNames.GetValueOrDefault(item.Key, "Unknown member"),
                    string.Join(", ", item.Value.OrderBy(value => value,
                        StringComparer.OrdinalIgnoreCase))))
                .OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            int approvedMemberCount = await db.OrganizationMembers.AsNoTracking().CountAsync(
                item => item.OrganizationId == organizationId &&
                    item.ApprovalStatus == MemberApprovalStatuses.Approved,
                cancellationToken).ConfigureAwait(false);
            int pendingMemberCount = await db.OrganizationMembers.AsNoTracking().CountAsync(
                item => item.OrganizationId == organizationId &&
                    item.ApprovalStatus == MemberApprovalStatuses.Pending,
                cancellationToken).ConfigureAwait(false);
            // Every id here came from the same member table and filter used for the name lookup,
            // so the indexer finds a name for each.
            IReadOnlyList<OrganizationLifecycleMemberOption> successors =
                displayMemberIds.Select(memberId => new OrganizationLifecycleMemberOption(memberId,
                    memberNames[memberId])).ToArray();
            // Offers roles that grant write access to the administration view, whether
            // organization-scoped or shared. When several roles share a name, ignoring case, the
            // organization-scoped one wins, with ties broken by lowest id. The administrator role
            // is listed first.
            IReadOnlyList<OrganizationLifecycleRoleOption> administratorRoles =
                (await db.Roles.AsNoTracking()
                    .Where(item => (item.OrganizationId == organizationId ||
                        item.OrganizationId == null) &&
                        item.ViewPermissions.Any(permission =>
                            permission.ViewId == ViewIds.OrganizationAdmin &&
                            permission.CanWrite))
                    .OrderByDescending(item =>
                        item.Name == BuiltInRoles.OrganizationAdministrator)
                    .ThenBy(item => item.OrganizationId == null)
                    .ThenBy(item => item.Name)
                    .Select(item => new { item.Id, item.Name, item.OrganizationId })
                    .ToArrayAsync(cancellationToken).ConfigureAwait(false))
                .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item =>
                        string.Equals(item.OrganizationId, organizationId,
                            StringComparison.Ordinal))
                    .ThenBy(item => item.Id).First())
                .Select(item => new OrganizationLifecycleRoleOption(item.Id, item.Name))
                .OrderByDescending(item =>
                    item.RoleName == BuiltInRoles.OrganizationAdministrator)
                .ThenBy(item => item.RoleName, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // The administrator count is the number of distinct user ids in the role map. The
            // truncation flag is set when more approved members exist than were listed.
            return new OrganizationLifecycleAssessment(
                organizationId,
                organization.Name,
                approvedMemberCount,
                pendingMemberCount,
                administrators.Count,
                financialRecordCount,
                activityRecordCount,
                pendingSyncCount,
                unresolvedConflictCount,
                administrators,
                successors,
                administratorRoles,
                BuildFindings(administrators.Count, administratorRoles.Count,
                    pendingMemberCount, pendingSyncCount, unresolvedConflictCount,
                    financialRecordCount, activityRecordCount,
                    approvedMemberCount > displayMemberIds.Length));
        }

        /// <summary>
        /// Creates the user's case-insensitive role set on first use, so the same role name from
        /// several assignments appears once.
        /// </summary>
        private static void AddRole(
            IDictionary<string, HashSet<string>> rolesByMember,
            string memberId,
            string roleName)
        {
            if (!rolesByMember.TryGetValue(memberId, out HashSet<string>? roles))
                rolesByMember[memberId] = roles = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
            roles.Add(roleName);
        }

        /// <summary>
        /// Blockers are: no administrator, no assignable administrator role, unsynced changes, and
        /// unresolved conflicts. Warnings and information never block. The list order sets the
        /// order in the report.
        /// </summary>
        private static OrganizationLifecycleFinding[] BuildFindings(
            int administratorCount,
            int assignableAdministratorRoleCount,
            int pendingMemberCount,
            int pendingSyncCount,
            int unresolvedConflictCount,
            int financialRecordCount,
            int activityRecordCount,
            bool memberListTruncated)
        {
            List<OrganizationLifecycleFinding> findings = [];

            // Exactly one of the three administrator findings is always added, so the fallback at
            // the end cannot fire.
            if (administratorCount == 0)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Blocker,
                    "No active administrator",
                    "Assign an approved member an organization-administrator role before any transition."));
            }
            else if (administratorCount == 1)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Warning,
                    "Single administrator",
                    "Assign a second administrator so access does not depend on one account."));
            }
            else
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Information,
                    "Administrator continuity",
                    $"{administratorCount} approved members can administer this organization."));
            }
            if (assignableAdministratorRoleCount == 0)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Blocker,
                    "No assignable administrator role",
                    "Create an organization-scoped role with Edit access to Organization Administration before assigning a successor."));
            }

            if (pendingSyncCount > 0)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Blocker,
                    "Pending local changes",
                    $"Allow {pendingSyncCount} local change(s) to synchronize successfully before preparing closure."));
            }

            if (unresolvedConflictCount > 0)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Blocker,
                    "Unresolved sync conflicts",
                    $"Resolve {unresolvedConflictCount} conflict(s) before relying on an archival backup."));
            }

            if (pendingMemberCount > 0)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Warning,
                    "Pending member invitations",
                    $"Review {pendingMemberCount} pending membership(s) before a transition."));
            }

            if (memberListTruncated)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Warning,
                    "Large member directory",
                    $"Successor choices are limited to the first {MaximumListedMembers} approved members on this device."));
            }

            if (financialRecordCount + activityRecordCount > 0)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Information,
                    "Retention required",
                    $"A closure plan must retain {financialRecordCount} financial and {activityRecordCount} activity record(s)."));
            }

            // Not reached in practice, because the administrator check above always adds a
            // finding.
            if (findings.Count == 0)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Information,
                    "Ready for review",
                    "No local lifecycle concerns were found."));
            }

            return findings.ToArray();
        }
    }
}
