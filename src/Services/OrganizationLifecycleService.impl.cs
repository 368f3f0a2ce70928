/*
 * Gathers a read-only picture of one organization from the local database through one session and
 * packs it into an OrganizationLifecycleAssessment. AssessAsync runs a chain of count and list
 * queries: record totals, unsent outbox messages, open conflicts, roles that grant Edit on the
 * administration view, approved members holding those roles, and a capped, sorted member page used
 * as successor choices. The gathered numbers then flow into BuildFindings, which turns them into
 * blocker, warning and information findings. Every query uses AsNoTracking and nothing is saved.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services
{
    public sealed class OrganizationLifecycleService(
        IApplicationDataSessionFactory sessions) : IOrganizationLifecycleService
    {
        /// <summary>
        /// Caps the successor list; when the approved member count exceeds the listed count, a
        /// large-directory warning is raised.
        /// </summary>
        private const int MaximumListedMembers = 500;
        /// <summary>
        /// Name of the view whose Edit access marks a role as an administrator role.
        /// </summary>
        private const string AdministrationView = "OrganizationAccessView";

        public async Task<OrganizationLifecycleAssessment> AssessAsync(
            string organizationId,
            CancellationToken cancellationToken = default)
        {
            // The context is disposed when the method returns, so every query below must complete
            // inside this call, all on this one context.
            await using CharitySyncDbContext db = await sessions.OpenAsync(cancellationToken).ConfigureAwait(false);
            OrganizationEntity? organization =
                await db.Organizations.AsNoTracking().SingleOrDefaultAsync(
                    item => item.OrganizationId == organizationId, cancellationToken).ConfigureAwait(false);
            // An organization id not found locally stops the assessment before any count runs.
            if (organization == null)
                throw new InvalidOperationException(
                    "The selected organization is not stored on this device.");

            // The financial total is income plus expense records. For example, 12 income records
            // and 3 expenses give 15.
            int financialRecordCount = await db.Incomes.AsNoTracking()
                .CountAsync(item => item.OrganizationId == organizationId, cancellationToken)
                .ConfigureAwait(false) +
                await db.ExpenseTransactions.AsNoTracking().CountAsync(
                    item => item.OrganizationId == organizationId, cancellationToken)
                    .ConfigureAwait(false);
            // The activity total adds event instances and attendance records, the same way the
            // financial total is built.
            int activityRecordCount = await db.EventInstances.AsNoTracking().CountAsync(
                item => item.OrganizationId == organizationId, cancellationToken)
                .ConfigureAwait(false) +
                await db.AttendanceRecords.AsNoTracking().CountAsync(
                    item => item.OrganizationId == organizationId, cancellationToken)
                    .ConfigureAwait(false);
            // Unprocessed outbox messages, failed or not, have not reached the server yet.
            int pendingSyncCount = await db.SyncOutboxMessages.AsNoTracking().CountAsync(
                item => item.OrganizationId == organizationId && item.ProcessedUtc == null,
                cancellationToken).ConfigureAwait(false);
            // Conflicts without a resolution time count as open.
            int unresolvedConflictCount = await db.SyncConflicts.AsNoTracking().CountAsync(
                item => item.OrganizationId == organizationId && item.ResolvedUtc == null,
                cancellationToken).ConfigureAwait(false);

            // Administrator roles are this organization's roles with Edit access to the
            // administration view, ordered by name.
            var administratorRoleRows = await db.RoleToViewXrefs.AsNoTracking()
                .Where(item => item.Role!.OrganizationId == organizationId &&
                    item.ViewName!.ViewName == AdministrationView &&
                    item.AccessLevel == ViewAccessLevel.Edit)
                .Select(item => new { item.RoleId, item.Role!.RoleName })
                .Distinct()
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            // Distinct in the query already collapsed repeated xref rows for one role, so each
            // role appears once; sorting then happens in memory, ignoring case.
            IReadOnlyList<OrganizationLifecycleRoleOption> administratorRoles = administratorRoleRows
                .Select(item => new OrganizationLifecycleRoleOption(item.RoleId, item.RoleName))
                .OrderBy(item => item.RoleName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // These ids filter role assignments below; an empty array matches nothing, so the
            // administrator list ends up empty.
            string[] administratorRoleIds = administratorRoles.Select(item => item.RoleId).ToArray();

            // This query is only composed here and not run; it is reused for the assignments, the
            // member page and the approved count, each running it afresh.
            var approvedMemberships = db.OrganizationMemberships.AsNoTracking()
                .Where(item => item.OrganizationId == organizationId &&
                    item.Status == OrganizationMembershipStatus.Approved);
            // Only approved memberships join, so a pending member holding an administrator role is
            // not counted. A member with two administrator roles yields two rows.
            var assignments = await (
                    from membership in approvedMemberships
                    join assignment in db.OrganizationMemberRoles.AsNoTracking()
                        on membership.OrganizationMembershipId equals assignment.OrganizationMembershipId
                    where administratorRoleIds.Contains(assignment.RoleId)
                    select new { membership.MemberId, assignment.RoleId })
                .ToListAsync(cancellationToken).ConfigureAwait(false);

            // Keys are member ids compared without regard to case; each value collects that
            // member's administrator role names.
            Dictionary<string, HashSet<string>> rolesByMember = new(
                StringComparer.OrdinalIgnoreCase);
            foreach (var assignment in assignments)
            {
                // First cannot miss here, because every assignment's RoleId was filtered to the
                // ids taken from administratorRoles.
                AddRole(rolesByMember, assignment.MemberId,
                    administratorRoles.First(item => item.RoleId == assignment.RoleId).RoleName);
            }

            // The order by last name, first name, then member id keeps the cut at the cap stable
            // between runs.
            var displayMembers = await (
                    from membership in approvedMemberships
                    join member in db.Members.AsNoTracking()
                        on membership.MemberId equals member.MemberId
                    orderby member.LastName, member.FirstName, member.MemberId
                    select new { member.MemberId, member.FirstName, member.LastName })
                .Take(MaximumListedMembers)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            // These ids, in the page's sort order, become the successor options.
            string[] displayMemberIds = displayMembers.Select(item => item.MemberId).ToArray();
            // Administrators outside the first page still get names looked up. A member with an
            // empty first or last name gets no stray space, for example "Ann" instead of "Ann ".
            string[] memberIds = rolesByMember.Keys
                .Union(displayMemberIds, StringComparer.Ordinal).ToArray();
            // One query fetches names for administrators and listed members together; a member
            // with both names empty gets an empty string after Trim.
            Dictionary<string, string> memberNames = await db.Members.AsNoTracking()
                .Where(item => memberIds.Contains(item.MemberId))
                .Select(item => new { item.MemberId, item.FirstName, item.LastName })
                .ToDictionaryAsync(item => item.MemberId,
                    item => $"{item.FirstName} {item.LastName}".Trim(),
                    StringComparer.Ordinal, cancellationToken).ConfigureAwait(false);

            // Each administrator's roles are joined in case-insensitive order, for example
            // "Treasurer" and "admin" become "admin, Treasurer"; an id with no member row shows
            // "Unknown member", and the list is then sorted by display name.
            IReadOnlyList<OrganizationLifecycleAdministrator> administrators =
                rolesByMember.Select(item => new OrganizationLifecycleAdministrator(
                    item.Key,
                    memberNames.GetValueOrDefault(item.Key, "Unknown member"),
                    string.Join(", ", item.Value.OrderBy(value => value,
                        StringComparer.OrdinalIgnoreCase))))
                .OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Counted on the full approved set rather than the capped page, so it can exceed the
            // number of successors.
            int approvedMemberCount = await approvedMemberships.CountAsync(cancellationToken)
                .ConfigureAwait(false);
            int pendingMemberCount = await db.OrganizationMemberships.AsNoTracking().CountAsync(
                item => item.OrganizationId == organizationId &&
                    item.Status == OrganizationMembershipStatus.Pending,
                cancellationToken).ConfigureAwait(false);
            // Direct indexing relies on every listed id having been loaded into memberNames by the
            // lookup above.
            IReadOnlyList<OrganizationLifecycleMemberOption> successors =
                displayMemberIds.Select(memberId => new OrganizationLifecycleMemberOption(memberId,
                    memberNames[memberId])).ToArray();

            // AdministratorCount is the number of distinct approved members holding an
            // administrator role; the last argument flags truncation, for example 620 approved
            // members against 500 listed gives true.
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
        /// Creates the member's set the first time the id is seen, then adds the role; the
        /// case-insensitive set keeps a repeated role name only once.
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
        /// Findings are added in a fixed order: administrator status, role availability, pending
        /// sync, conflicts, pending members, truncation and retention. The report prints them in
        /// this same order.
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

            // Exactly one of these three administrator findings is added: zero is a blocker, one
            // is a warning, and two or more is information, for example 3 gives "3 approved
            // members can administer this organization."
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
            // Checked separately from the administrator count, so an organization without any
            // administrator role gets this blocker as well as the no-administrator one.
            if (assignableAdministratorRoleCount == 0)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Blocker,
                    "No assignable administrator role",
                    "Create an organization-scoped role with Edit access to Organization Administration before assigning a successor."));
            }

            // Any unsent outbox message blocks closure, whether or not it has failed.
            if (pendingSyncCount > 0)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Blocker,
                    "Pending local changes",
                    $"Allow {pendingSyncCount} local change(s) to synchronize successfully before preparing closure."));
            }

            // Even one open conflict is a blocker.
            if (unresolvedConflictCount > 0)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Blocker,
                    "Unresolved sync conflicts",
                    $"Resolve {unresolvedConflictCount} conflict(s) before relying on an archival backup."));
            }

            // Pending memberships only warn and never block.
            if (pendingMemberCount > 0)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Warning,
                    "Pending member invitations",
                    $"Review {pendingMemberCount} pending membership(s) before a transition."));
            }

            // True only when approved members exceed the listed page, for example 501 approved
            // with 500 listed.
            if (memberListTruncated)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Warning,
                    "Large member directory",
                    $"Successor choices are limited to the first {MaximumListedMembers} approved members on this device."));
            }

            // Retention is informational only and never blocks; 0 financial and 4 activity records
            // still add it.
            if (financialRecordCount + activityRecordCount > 0)
            {
                findings.Add(new OrganizationLifecycleFinding(
                    OrganizationLifecycleFindingLevel.Information,
                    "Retention required",
                    $"A closure plan must retain {financialRecordCount} financial and {activityRecordCount} activity record(s)."));
            }

            // Fallback that keeps the returned list from being empty.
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
