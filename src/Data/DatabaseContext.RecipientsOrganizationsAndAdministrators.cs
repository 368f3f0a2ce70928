/*
 * Reads and changes the charity database through short-lived EF Core contexts. Each public method
 * opens its own context from _factory and disposes it before returning. Phone and e-mail recipient
 * lookups come at three scopes: the whole database, one organization, or one group within an
 * organization. The scoped lookups build a filtered query and pass it to a shared private helper
 * that projects, de-duplicates and sorts it in the database. Other methods create and update
 * organizations, grant or remove the Application Admin role while refusing to remove the final
 * holder, replace a group's members, delete event instances and list roles, views and grants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data
{
    /// <summary>
    /// Provides access to the SQLite database via EF Core.
    /// </summary>
    public partial class DatabaseContext : IAsyncDisposable
    {
        /// <summary>
        /// Returns every distinct non-deleted phone number, ordered by number.
        /// </summary>
        public virtual async Task<List<DistinctPhoneNumbersEntity>> SelectDistinctPhoneNumbersAsync()
        {
            // Grouping on the number under BINARY collation merges only byte-identical values, so
            // numbers that differ in spacing or punctuation each give their own row. Only
            // PhoneNumber is filled in; the other fields of each result keep their defaults.
            using var context = await _factory.CreateDbContextAsync();
            return await context.PhoneNumbers
                .AsNoTracking()
                .Where(x => !x.IsDeleted)
                .OrderBy(x => x.Number)
                .GroupBy(x => EF.Functions.Collate(x.Number, "BINARY"))
                .Select(x => new DistinctPhoneNumbersEntity { PhoneNumber = x.Key })
                .ToListAsync();
        }

        /// <summary>
        /// Returns non-deleted phone numbers belonging to members in the specified organization.
        /// </summary>
        public async Task<List<DistinctPhoneNumbersEntity>> SelectDistinctPhoneNumbersForOrganizationAsync(string organizationId)
        {
            using var context = await _factory.CreateDbContextAsync();
            // A number qualifies only if it is not deleted, its member is not deleted, and that
            // member has a non-deleted membership in organizationId. All three tests run in the
            // same SQL query, with the membership check as a correlated subquery.
            return await PhoneRecipientsAsync(context, context.PhoneNumbers.AsNoTracking()
                .Where(x => !x.IsDeleted
                    && context.OrganizationMemberships.Any(m => m.MemberId == x.MemberId && m.OrganizationId == organizationId && !m.IsDeleted) && !x.Member.IsDeleted));
        }

        /// <summary>
        /// Returns non-deleted phone numbers belonging to members in the specified group.
        /// </summary>
        public async Task<List<DistinctPhoneNumbersEntity>> SelectDistinctPhoneNumbersForGroupAsync(string groupId, string organizationId)
        {
            using var context = await _factory.CreateDbContextAsync();
            // This query is not run here. It is composed into the main query as an IN subquery, so
            // only one database round trip happens.
            var memberIds = context.GroupToMemberXrefs.AsNoTracking()
                .Where(x => x.GroupId == groupId).Select(x => x.MemberId);
            // The organization filter still applies, so a group member without an active
            // membership in organizationId is left out even though the group lists them.
            return await PhoneRecipientsAsync(context, context.PhoneNumbers.AsNoTracking()
                .Where(x => !x.IsDeleted
                    && context.OrganizationMemberships.Any(m => m.MemberId == x.MemberId && m.OrganizationId == organizationId && !m.IsDeleted) && !x.Member.IsDeleted
                    && memberIds.Contains(x.MemberId)));
        }

        /// <summary>
        /// One recipient row per member and number: the member's name, the phone type (which
        /// decides text or call) and whether the number takes notifications.
        /// </summary>
        private static async Task<List<DistinctPhoneNumbersEntity>> PhoneRecipientsAsync(CharitySyncDbContext context, IQueryable<PhoneNumberEntity> numbers)
        {
            // Distinct covers every projected column, so one number held by two members gives two
            // rows. Example: member A and member B both list 555-0100, which yields two rows. The
            // phone type comes from a correlated subquery and is null when no TypesOfPhoneLines
            // row matches. This subquery is why the helper takes the context.
            var rows = await numbers
                .Select(x => new { x.MemberId, x.Member.FirstName, x.Member.LastName, x.Number, x.SendNotification,
                    TypeOfPhone = context.TypesOfPhoneLines.Where(t => t.TypeOfPhoneLineId == x.TypeOfPhoneLineId).Select(t => t.TypeOfPhone).FirstOrDefault() })
                .Distinct().OrderBy(x => x.Number).ToListAsync();
            // The mapping to result objects runs in memory after ToListAsync, so it keeps the
            // database's order by number.
            return rows.Select(x => new DistinctPhoneNumbersEntity { MemberId = x.MemberId, FirstName = x.FirstName, LastName = x.LastName, PhoneNumber = x.Number, TypeOfPhone = x.TypeOfPhone, SendNotification = x.SendNotification }).ToList();
        }

        /// <summary>
        /// Returns every distinct non-deleted e-mail address, ordered by address.
        /// </summary>
        public virtual async Task<List<DistinctEmailAddressesEntity>> SelectDistinctEmailAddressesAsync()
        {
            using var context = await _factory.CreateDbContextAsync();
            // Behaves like the phone version. BINARY collation keeps addresses that differ only in
            // letter case as separate rows, and only EmailAddress is filled in.
            return await context.EmailAddresses
                .AsNoTracking()
                .Where(x => !x.IsDeleted)
                .OrderBy(x => x.Email)
                .GroupBy(x => EF.Functions.Collate(x.Email, "BINARY"))
                .Select(x => new DistinctEmailAddressesEntity { EmailAddress = x.Key })
                .ToListAsync();
        }

        /// <summary>
        /// Returns non-deleted e-mail addresses belonging to members in the specified organization.
        /// </summary>
        public async Task<List<DistinctEmailAddressesEntity>> SelectDistinctEmailAddressesForOrganizationAsync(string organizationId)
        {
            using var context = await _factory.CreateDbContextAsync();
            // Uses the same three filters as the organization phone lookup: the address is not
            // deleted, the member is not deleted, and the member has an active membership in the
            // organization.
            return await EmailRecipientsAsync(context.EmailAddresses.AsNoTracking()
                .Where(x => !x.IsDeleted
                    && context.OrganizationMemberships.Any(m => m.MemberId == x.MemberId && m.OrganizationId == organizationId && !m.IsDeleted) && !x.Member.IsDeleted));
        }

        /// <summary>
        /// Returns non-deleted e-mail addresses belonging to members in the specified group.
        /// </summary>
        public async Task<List<DistinctEmailAddressesEntity>> SelectDistinctEmailAddressesForGroupAsync(string groupId, string organizationId)
        {
            using var context = await _factory.CreateDbContextAsync();
            // Composed as a subquery of the address query rather than run on its own.
            var memberIds = context.GroupToMemberXrefs.AsNoTracking()
                .Where(x => x.GroupId == groupId).Select(x => x.MemberId);
            return await EmailRecipientsAsync(context.EmailAddresses.AsNoTracking()
                .Where(x => !x.IsDeleted
                    && context.OrganizationMemberships.Any(m => m.MemberId == x.MemberId && m.OrganizationId == organizationId && !m.IsDeleted) && !x.Member.IsDeleted
                    && memberIds.Contains(x.MemberId)));
        }

        /// <summary>
        /// One recipient row per member and address, with the member's name and whether the
        /// address takes notifications.
        /// </summary>
        private static async Task<List<DistinctEmailAddressesEntity>> EmailRecipientsAsync(IQueryable<EmailAddressEntity> addresses)
        {
            // Rows are de-duplicated on member, name, address and flag together. The same address
            // on two members therefore stays as two rows, sorted by address.
            var rows = await addresses
                .Select(x => new { x.MemberId, x.Member!.FirstName, x.Member.LastName, x.Email, x.SendNotification })
                .Distinct().OrderBy(x => x.Email).ToListAsync();
            return rows.Select(x => new DistinctEmailAddressesEntity { MemberId = x.MemberId, FirstName = x.FirstName, LastName = x.LastName, EmailAddress = x.Email, SendNotification = x.SendNotification }).ToList();
        }

        /// <summary>
        /// Creates a new organization and adds the acting member to it via an approved OrganizationMembership.
        /// Returns the new organization's id.
        /// </summary>
        public async Task<string> AddOrganizationAsync(string name, string city, string state, string description, string actingMemberId)
        {
            using var context = await _factory.CreateDbContextAsync();
            // Null inputs become empty strings and surrounding whitespace is removed before
            // anything is stored.
            var org = new OrganizationEntity
            {
                Name = (name ?? string.Empty).Trim(), City = (city ?? string.Empty).Trim(),
                State = (state ?? string.Empty).Trim(), Description = (description ?? string.Empty).Trim()
            };
            context.Organizations.Add(org);
            // The membership copies org.OrganizationId before any save, so it relies on the id
            // already holding its value once the entity is constructed. The acting member is added
            // as Approved directly.
            context.OrganizationMemberships.Add(new OrganizationMembershipEntity
            {
                MemberId = actingMemberId, OrganizationId = org.OrganizationId, Status = OrganizationMembershipStatus.Approved
            });
            // One SaveChangesAsync call writes both the organization and the membership, so they
            // are committed together.
            await context.SaveChangesAsync();
            return org.OrganizationId;
        }

        /// <summary>
        /// Returns true if the given member holds an Application Administrator assignment.
        /// </summary>
        public async Task<bool> EnsureApplicationAdministratorOrganizationAccessAsync(string memberId)
        {
            // A blank member id returns false without opening a context. Otherwise the result is
            // true only when GetApplicationAdministratorAssignmentsAsync returns at least one
            // item.
            if (string.IsNullOrWhiteSpace(memberId)) return false;
            await using var db = await _factory.CreateDbContextAsync();
            var assignments = await GetApplicationAdministratorAssignmentsAsync(db, memberId).ConfigureAwait(false);
            return assignments.Count > 0;
        }

        /// <summary>
        /// Persists organization profile fields for the organization's <c>OrganizationId</c>.
        /// Name, City, State, and Description are trimmed before save. Returns false if the row does not exist.
        /// </summary>
        public async Task<bool> UpdateOrganizationAsync(OrganizationEntity org)
        {
            if (string.IsNullOrWhiteSpace(org.OrganizationId)) return false;
            await using var db = await _factory.CreateDbContextAsync();
            // FindAsync loads the row by key and tracks it, so the edits below apply to that
            // tracked instance, not to the caller's object.
            var row = await db.Organizations.FindAsync(org.OrganizationId);
            if (row == null) return false;
            row.Name = (org.Name ?? string.Empty).Trim();
            row.City = (org.City ?? string.Empty).Trim();
            row.State = (org.State ?? string.Empty).Trim();
            row.Description = (org.Description ?? string.Empty).Trim();
            // Keeps the poll interval between 30 and 3600 seconds. For example, 10 becomes 30,
            // 7200 becomes 3600, and 120 stays 120.
            row.SyncPollIntervalSeconds = Math.Clamp(org.SyncPollIntervalSeconds, 30, 3600);
            // Update marks every property of the row as modified, so the save writes all columns,
            // not only the ones that changed.
            db.Organizations.Update(row);
            await db.SaveChangesAsync();
            return true;
        }

        /// <summary>True when the member holds the Application Admin role.</summary>
        public async Task<bool> IsApplicationAdminAsync(string memberId)
        {
            await using var db = await _factory.CreateDbContextAsync();
            // Roles are matched by name alone, so a role called Application Admin in any
            // organization counts. The query runs as a subquery of the AnyAsync below.
            var adminRoleIds = db.Roles.AsNoTracking()
                .Where(role => role.RoleName == "Application Admin")
                .Select(role => role.RoleId);
            return await db.RoleToMemberXrefs.AsNoTracking()
                .AnyAsync(link => link.MemberId == memberId && adminRoleIds.Contains(link.RoleId));
        }

        /// <summary>
        /// Grants or removes Application Administrator access for a member.
        /// The acting member must already be an Application Administrator.
        /// </summary>
        public async Task<bool> SetApplicationAdministratorAsync(string actingMemberId, string memberId, bool enabled)
        {
            // Null or whitespace ids become empty and are rejected before any database work.
            actingMemberId = (actingMemberId ?? string.Empty).Trim();
            memberId = (memberId ?? string.Empty).Trim();
            if (actingMemberId.Length == 0 || memberId.Length == 0)
                throw new ArgumentException("The acting administrator and target member are required.");

            // The scope is opened before the context and lives until the method ends, so the save
            // below happens inside it.
            using var scope = SyncMutationContext.Begin("OrganizationAccessView", null);
            await using var db = await _factory.CreateDbContextAsync();

            // Roles with an empty OrganizationId sort first, then by RoleId, which makes
            // applicationAdminRoles[0] the preferred role for new grants. Example: R2 with an
            // empty OrganizationId and R1 in an organization give the list [R2, R1].
            var applicationAdminRoles = await db.Roles.AsNoTracking()
                .Where(role => role.RoleName == "Application Admin")
                .OrderBy(role => role.OrganizationId == string.Empty ? 0 : 1)
                .ThenBy(role => role.RoleId)
                .Select(role => role.RoleId)
                .ToListAsync().ConfigureAwait(false);
            if (applicationAdminRoles.Count == 0)
                throw new InvalidOperationException("The Application Administrator role is not configured.");

            // The in-memory role list becomes an IN list, and the acting member must hold a link
            // to one of those roles.
            var activeAdministrator = await db.RoleToMemberXrefs.AsNoTracking().AnyAsync(link =>
                link.MemberId == actingMemberId && applicationAdminRoles.Contains(link.RoleId)).ConfigureAwait(false);
            if (!activeAdministrator)
                throw new UnauthorizedAccessException("Only an Application Administrator can change platform administrator access.");

            if (!await db.Members.AsNoTracking().AnyAsync(member => member.MemberId == memberId).ConfigureAwait(false))
                throw new InvalidOperationException("The selected member is no longer available.");

            // IgnoreQueryFilters lifts any global filters, so soft-deleted links load too. This
            // lets enabling revive an old link instead of inserting a second one.
            var assignments = await db.RoleToMemberXrefs.IgnoreQueryFilters()
                .Where(link => link.MemberId == memberId && applicationAdminRoles.Contains(link.RoleId))
                .ToListAsync().ConfigureAwait(false);
            if (enabled)
            {
                // The member is already active, so the method returns false and nothing is saved.
                if (assignments.Any(link => !link.IsDeleted))
                    return false;
                // A soft-deleted link is revived if one exists. Otherwise a new link is made to
                // the first role in the ordered list.
                var existing = assignments.FirstOrDefault();
                if (existing == null)
                    db.RoleToMemberXrefs.Add(new RoleToMemberXrefEntity
                    {
                        MemberId = memberId, RoleId = applicationAdminRoles[0]
                    });
                else
                {
                    existing.IsDeleted = false;
                    existing.DeletedAtUtc = null;
                }
            }
            else
            {
                // Self-removal is refused before the last-administrator check, using ordinal,
                // case-sensitive id comparison.
                if (string.Equals(actingMemberId, memberId, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "You cannot remove your own Application Administrator access.");
                // Every active link is removed, so a member linked to several Application Admin
                // roles loses all of them. A member with no active link returns false.
                var active = assignments.Where(link => !link.IsDeleted).ToArray();
                if (active.Length == 0)
                    return false;
                if (await IsLastApplicationAdministratorAsync(db, memberId).ConfigureAwait(false))
                    throw new InvalidOperationException("The final Application Administrator cannot be removed.");
                db.RoleToMemberXrefs.RemoveRange(active);
            }

            // Reaching the save means something changed, which is why the method returns true.
            await db.SaveChangesAsync().ConfigureAwait(false);
            return true;
        }

        /// <summary>Determines whether removing this role from the member preserves administration.</summary>
        public async Task<bool> CanRemoveGlobalRoleFromMemberAsync(string roleId, string memberId)
        {
            await using var db = await _factory.CreateDbContextAsync();
            // A role that is not named Application Admin can always be removed. The method does
            // not check that memberId actually holds the role.
            if (!await db.Roles.AsNoTracking()
                    .AnyAsync(role => role.RoleId == roleId && role.RoleName == "Application Admin"))
                return true;
            bool isLast = await IsLastApplicationAdministratorAsync(db, memberId).ConfigureAwait(false);
            return !isLast;
        }

        /// <summary>
        /// Collects the distinct members holding any Application Admin role. The result is true
        /// only when exactly one such member exists and it is memberId. Example: A holds two admin
        /// roles, giving [A]; the result is true for A and false for B. With no holders the result
        /// is false.
        /// </summary>
        private static async Task<bool> IsLastApplicationAdministratorAsync(
            CharitySyncDbContext db,
            string memberId)
        {
            var adminRoleIds = db.Roles.AsNoTracking()
                .Where(role => role.RoleName == "Application Admin")
                .Select(role => role.RoleId);
            var memberIds = await db.RoleToMemberXrefs.AsNoTracking()
                .Where(link => adminRoleIds.Contains(link.RoleId))
                .Select(link => link.MemberId)
                .Distinct()
                .ToListAsync().ConfigureAwait(false);
            return memberIds.Count == 1 && string.Equals(memberIds[0], memberId, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when viewNameId names a non-deleted view called OrganizationAccessView.
        /// </summary>
        private static Task<bool> IsOrganizationAdministrationViewAsync(CharitySyncDbContext db, string viewNameId)
            => db.ViewNames.AsNoTracking().AnyAsync(view => view.ViewNameId == viewNameId
                && view.ViewName == "OrganizationAccessView" && !view.IsDeleted);

        /// <summary>
        /// True when the role has an access level that compares at or above Edit on a non-deleted
        /// OrganizationAccessView.
        /// </summary>
        private static Task<bool> RoleCanEditOrganizationAdministrationAsync(
            CharitySyncDbContext db, string roleId)
            => db.RoleToViewXrefs.AsNoTracking().AnyAsync(mapping => mapping.RoleId == roleId
                && mapping.AccessLevel >= ViewAccessLevel.Edit
                && db.ViewNames.Any(view => view.ViewNameId == mapping.ViewNameId
                    && view.ViewName == "OrganizationAccessView" && !view.IsDeleted));

        public async Task<IReadOnlyList<string>> GetMemberIdsForGroupAsync(string groupId)
        {
            await using var db = await _factory.CreateDbContextAsync();
            // No ordering or de-duplication is applied, so the ids come back in whatever order the
            // database returns.
            return await db.GroupToMemberXrefs.AsNoTracking()
                .Where(x => x.GroupId == groupId)
                .Select(x => x.MemberId)
                .ToListAsync();
        }

        public async Task SaveGroupMembersAsync(string groupId, IEnumerable<string> memberIds)
        {
            await using var db = await _factory.CreateDbContextAsync();
            // Replaces the whole membership. All existing links are removed and the given ids are
            // added in one save, so an empty list clears the group.
            var existing = await db.GroupToMemberXrefs.Where(x => x.GroupId == groupId)
                .ToListAsync();
            db.GroupToMemberXrefs.RemoveRange(existing);

            // Distinct uses case-sensitive string equality, so ids that differ only in case are
            // both added.
            foreach (var memberId in memberIds.Distinct())
                db.GroupToMemberXrefs.Add(new GroupToMemberXrefEntity { GroupId = groupId, MemberId = memberId });
            await db.SaveChangesAsync();
        }

        public async Task<int> DeleteEventInstancesForDefinitionAsync(string eventDefinitionId)
        {
            await using var db = await _factory.CreateDbContextAsync();
            var rows = await db.EventInstances.Where(i => i.EventDefinitionId == eventDefinitionId)
                .ToListAsync();
            // Returns 0 without saving when the definition has no instances. Otherwise it returns
            // the number of instances removed.
            if (rows.Count == 0)
                return 0;
            db.EventInstances.RemoveRange(rows);
            await db.SaveChangesAsync().ConfigureAwait(false);
            return rows.Count;
        }

        /// <summary>Returns every Role in the database, ordered by RoleName.</summary>
        public async Task<List<RoleEntity>> GetRolesAsync()
        {
            await using var db = await _factory.CreateDbContextAsync();
            // No organization filter is applied, so roles from every organization appear together
            // in one list.
            return await db.Roles.AsNoTracking().OrderBy(r => r.RoleName).ToListAsync();
        }

        /// <summary>Returns every ViewName, ordered by name.</summary>
        public async Task<List<ViewNameEntity>> GetViewNamesAsync()
        {
            await using var db = await _factory.CreateDbContextAsync();
            return await db.ViewNames.AsNoTracking().OrderBy(v => v.ViewName).ToListAsync();
        }

        /// <summary>
        /// Returns every active role permission grant joined with its Role and ViewName.
        /// </summary>
        public async Task<List<RoleToViewMapDto>> GetRoleToViewMappingsAsync()
        {
            await using var db = await _factory.CreateDbContextAsync();
            // Grants at the None level are excluded. The inner joins also drop any grant whose
            // role or view row is not returned.
            return await db.RoleToViewXrefs.AsNoTracking()
                .Where(grant => grant.AccessLevel > ViewAccessLevel.None)
                .Join(db.Roles.AsNoTracking(), grant => grant.RoleId, role => role.RoleId, (grant, role) => new { grant, role })
                .Join(db.ViewNames.AsNoTracking(), item => item.grant.ViewNameId, view => view.ViewNameId, (item, view) => new RoleToViewMapDto
                {
                    RoleToViewXrefId = item.grant.RoleToViewXrefId, RoleId = item.role.RoleId, RoleName = item.role.RoleName,
                    ViewNameId = view.ViewNameId, ViewName = view.ViewName, AccessLevel = item.grant.AccessLevel
                })
                .OrderBy(map => map.RoleName).ThenBy(map => map.ViewName)
                .ToListAsync();
        }

        /// <summary>Grants a Role edit access to a ViewName.</summary>
        public async Task<bool> AddRoleToViewMappingAsync(string roleId, string viewNameId)
        {
            // The result is whatever SetRoleToViewAccessAsync returns for an Edit grant with both
            // trailing arguments null.
            return await SetRoleToViewAccessAsync(roleId, viewNameId, CharitySync.Data.Entities.ViewAccessLevel.Edit, null, null);
        }

    }
}
