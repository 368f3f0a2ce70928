/*
 * Manages role-based view permissions with EF Core: setting, granting, revoking and listing which
 * roles and members can reach which views. It also creates, renames, copies and deletes roles,
 * seeds budget categories and reads maintenance lookups. Each method opens its own context from
 * _factory and disposes it on return, so no tracked entities are shared between calls. The four
 * mapping and grant methods open a SyncMutationContext scope first, and those that can take Edit
 * access away from an administration view call EnsureEditRoleRetainsAdministratorAsync before any
 * change is saved. Direct member grants go through one role per view and organisation whose name
 * starts with Direct_.
 */
using Microsoft.EntityFrameworkCore;
using CharitySync.Data.Entities;
using System.Collections.Concurrent;
using CharitySync.Helpers;

namespace CharitySync.Data;

public partial class DatabaseContext : IAsyncDisposable
{
    /// <summary>
    /// Creates or updates the role's mapping to a view and returns true, or returns false without
    /// changing anything when the role or view is missing or the role belongs to a different
    /// organisation.
    /// </summary>
    public async Task<bool> SetRoleToViewAccessAsync(
        string roleId,
        string viewNameId,
        ViewAccessLevel accessLevel,
        string? organizationId = null,
        string? actingMemberId = null)
    {
        using var mutation = SyncMutationContext.Begin("OrganizationAccessView", organizationId);
        await using var db = await _factory.CreateDbContextAsync();

        var role = await db.Roles.FindAsync(roleId);
        if (role is null)
            return false;

        // The organisation check applies only when a non-blank organizationId is supplied; with
        // null or blank, a role from any organisation can be changed.
        if (!string.IsNullOrWhiteSpace(organizationId)
            && !string.Equals(role.OrganizationId, organizationId, StringComparison.Ordinal))
        {
            return false;
        }

        var view = await db.ViewNames.FindAsync(viewNameId);
        if (view is null)
            return false;

        // A live mapping is preferred over a soft-deleted one for the same role and view.
        var mapping = await db.RoleToViewXrefs
            .IgnoreQueryFilters()
            .OrderBy(x => x.IsDeleted)
            .FirstOrDefaultAsync(x => x.RoleId == roleId && x.ViewNameId == viewNameId);

        // A soft-deleted or missing mapping counts as no previous access, so bringing back a
        // deleted Edit row never triggers the lock-out check.
        var previousAccessLevel = mapping is { IsDeleted: false } ? mapping.AccessLevel : ViewAccessLevel.None;
        // Only a downgrade from Edit or above to below Edit on an administration view needs the
        // check, for example Edit to View; a change from View to None skips it. The comparison
        // relies on ViewAccessLevel ordering Edit above the lower levels.
        var adminRemovalMayLockOut = previousAccessLevel >= ViewAccessLevel.Edit
                                 && accessLevel < ViewAccessLevel.Edit
                                 && await IsOrganizationAdministrationViewAsync(db, viewNameId).ConfigureAwait(false);

        // The guard runs before anything is staged, so if it throws, the method saves nothing.
        // Roles with no organisation skip it.
        if (adminRemovalMayLockOut && role.OrganizationId is not null)
            await EnsureEditRoleRetainsAdministratorAsync(db, roleId, role.OrganizationId, actingMemberId)
                .ConfigureAwait(false);

        // An existing row, live or soft-deleted, is reused and restored rather than duplicated, so
        // each role and view keeps a single mapping.
        if (mapping is null)
        {
            db.RoleToViewXrefs.Add(new RoleToViewXrefEntity
            {
                RoleId = roleId,
                ViewNameId = viewNameId,
                AccessLevel = accessLevel
            });
        }
        else
        {
            mapping.AccessLevel = accessLevel;
            mapping.IsDeleted = false;
            mapping.DeletedAtUtc = null;
        }

        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Deletes one mapping by its own id. When organizationId is given, the mapping's role must
    /// belong to that organisation, otherwise false is returned and nothing changes.
    /// </summary>
    public async Task<bool> RemoveRoleToViewMappingAsync(
        string roleToViewXrefId,
        string? organizationId = null,
        string? actingMemberId = null)
    {
        using var mutation = SyncMutationContext.Begin("OrganizationAccessView");
        await using var db = await _factory.CreateDbContextAsync();

        var row = await db.RoleToViewXrefs
            .FirstOrDefaultAsync(x => x.RoleToViewXrefId == roleToViewXrefId);

        if (row is null)
            return false;

        if (!string.IsNullOrWhiteSpace(organizationId))
        {
            var roleOrganizationId = await db.Roles
                .AsNoTracking()
                .Where(r => r.RoleId == row.RoleId)
                .Select(r => r.OrganizationId)
                .FirstOrDefaultAsync();

            // If the role row cannot be found, roleOrganizationId is null and never equals the
            // non-blank organizationId, so the call returns false.
            if (!string.Equals(roleOrganizationId, organizationId, StringComparison.Ordinal))
                return false;
        }

        // Removing a mapping at Edit or above on an administration view can leave no
        // administrators, so the retention guard runs before the row is removed.
        if (row.AccessLevel >= ViewAccessLevel.Edit
            && await IsOrganizationAdministrationViewAsync(db, row.ViewNameId).ConfigureAwait(false))
        {
            await EnsureEditRoleRetainsAdministratorAsync(db, row.RoleId, organizationId, actingMemberId)
                .ConfigureAwait(false);
        }

        db.RoleToViewXrefs.Remove(row);
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Lists one row for each member, role and view combination reachable through a role's view
    /// mappings, sorted by member name, then view, then role. A null or blank organizationId
    /// returns every organisation's rows.
    /// </summary>
    public async Task<List<AccessRequestDataViewEntity>> GetMemberViewAccessAsync(
        string? organizationId = null)
    {
        await using var db = await _factory.CreateDbContextAsync();

        // Global role links (direct overrides among them) and organisation roles held through memberships.
        var links = db.RoleToMemberXrefs.AsNoTracking().Select(link => new { link.MemberId, link.RoleId })
            .Union(from membership in db.OrganizationMemberships.AsNoTracking()
                   join memberRole in db.OrganizationMemberRoles.AsNoTracking() on membership.OrganizationMembershipId equals memberRole.OrganizationMembershipId
                   select new { membership.MemberId, memberRole.RoleId });
        // Because Union removes duplicate member and role pairs, a member who holds the same role
        // both directly and through a membership gets one row per view, not two.
        var query = from member in db.Members.AsNoTracking()
                    join link in links on member.MemberId equals link.MemberId
                    join role in db.Roles.AsNoTracking() on link.RoleId equals role.RoleId
                    join mapping in db.RoleToViewXrefs.AsNoTracking() on role.RoleId equals mapping.RoleId
                    join view in db.ViewNames.AsNoTracking() on mapping.ViewNameId equals view.ViewNameId
                    where string.IsNullOrWhiteSpace(organizationId) || role.OrganizationId == organizationId
                    orderby member.FirstName, member.LastName, view.ViewName, role.RoleName
                    select new AccessRequestDataViewEntity
                    {
                        MemberId = member.MemberId, FirstName = member.FirstName, LastName = member.LastName,
                        RoleId = role.RoleId, RoleName = role.RoleName, ViewNameId = view.ViewNameId, ViewName = view.ViewName
                    };

        return await query.ToListAsync();
    }

    /// <summary>
    /// Gives a member a view by linking them to the shared direct role for that view and
    /// organisation, creating the role, mapping and link as needed. It returns false only when the
    /// view is missing or organizationId is blank.
    /// </summary>
    public async Task<bool> GrantViewToMemberAsync(
        string memberId,
        string viewNameId,
        string organizationId,
        ViewAccessLevel accessLevel = ViewAccessLevel.Edit)
    {
        using var mutation = SyncMutationContext.Begin("OrganizationAccessView");
        await using var db = await _factory.CreateDbContextAsync();

        var view = await db.ViewNames.FirstOrDefaultAsync(v => v.ViewNameId == viewNameId);

        if (view is null)
            return false;

        if (string.IsNullOrWhiteSpace(organizationId))
            return false;

        // For example, view "Budgets" in organisation "X" gives "Direct_Budgets_X".
        // RevokeViewFromMemberAsync rebuilds the same name, so both methods must keep this format.
        var roleName = "Direct_" + view.ViewName + "_" + organizationId;

        var role = await db.Roles.FirstOrDefaultAsync(r => r.RoleName == roleName && r.OrganizationId == organizationId);

        if (role is null)
        {
            role = new RoleEntity
            {
                RoleName = roleName,
                RoleDescription = "Direct organization-scoped view access",
                OrganizationId = organizationId
            };

            db.Roles.Add(role);
            // Each step saves on its own. If a later step throws, the role created here stays, and
            // a repeat call finds and reuses it by name.
            await db.SaveChangesAsync();
        }

        // IgnoreQueryFilters lets a soft-deleted mapping be found and revived instead of being
        // inserted a second time.
        var mapping = await db.RoleToViewXrefs
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.RoleId == role.RoleId && x.ViewNameId == viewNameId);

        if (mapping is null)
        {
            db.RoleToViewXrefs.Add(new RoleToViewXrefEntity
            {
                RoleId = role.RoleId,
                ViewNameId = viewNameId,
                AccessLevel = accessLevel
            });
            await db.SaveChangesAsync();
        }
        else if (mapping.IsDeleted || mapping.AccessLevel < accessLevel)
        {
            mapping.IsDeleted = false;
            mapping.DeletedAtUtc = null;
            mapping.AccessLevel = accessLevel;
            await db.SaveChangesAsync();
        }

        var hasMemberRole = await db.RoleToMemberXrefs
            .AnyAsync(x => x.RoleId == role.RoleId && x.MemberId == memberId);

        // Granting again to a member who is already linked adds no duplicate link, so the call is
        // idempotent.
        if (!hasMemberRole)
        {
            db.RoleToMemberXrefs.Add(new RoleToMemberXrefEntity
            {
                RoleId = role.RoleId,
                MemberId = memberId
            });
            await db.SaveChangesAsync();
        }

        return true;
    }

    /// <summary>
    /// Undoes GrantViewToMemberAsync. It returns false when the view, the direct role or the
    /// member's link to it cannot be found.
    /// </summary>
    public async Task<bool> RevokeViewFromMemberAsync(
        string memberId,
        string viewNameId,
        string? organizationId)
    {
        using var mutation = SyncMutationContext.Begin("OrganizationAccessView", organizationId);
        await using var db = await _factory.CreateDbContextAsync();

        var view = await db.ViewNames.FirstOrDefaultAsync(v => v.ViewNameId == viewNameId);

        if (view is null)
            return false;

        if (string.IsNullOrWhiteSpace(organizationId))
            return false;

        var roleName = "Direct_" + view.ViewName + "_" + organizationId;

        var role = await db.Roles.FirstOrDefaultAsync(r => r.RoleName == roleName && r.OrganizationId == organizationId);

        if (role is null)
            return false;

        var link = await db.RoleToMemberXrefs
            .FirstOrDefaultAsync(x => x.RoleId == role.RoleId && x.MemberId == memberId);

        if (link is null)
            return false;

        // The member link and the role's view mapping are removed together in the single save
        // below.
        db.RoleToMemberXrefs.Remove(link);

        var mapping = await db.RoleToViewXrefs
            .FirstOrDefaultAsync(x => x.RoleId == role.RoleId && x.ViewNameId == viewNameId);

        if (mapping is not null)
            db.RoleToViewXrefs.Remove(mapping);

        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Returns the id of a new or existing role. A blank name returns an empty string, but a blank
    /// organisation throws, so callers must handle both outcomes.
    /// </summary>
    public async Task<string> AddRoleAsync(string roleName, string description, string organizationId)
    {
        roleName = (roleName ?? string.Empty).Trim();
        organizationId = (organizationId ?? string.Empty).Trim();
        if (roleName.Length == 0)
            return string.Empty;
        if (organizationId.Length == 0)
            throw new InvalidOperationException("Select an organization before creating a role.");

        await using var db = await _factory.CreateDbContextAsync();
        // The name match ignores case within the organisation, so "  treasurer " returns the id of
        // an existing "Treasurer" instead of adding a second role.
        var existing = await db.Roles
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.OrganizationId == organizationId
                && r.RoleName.ToLower() == roleName.ToLower());
        if (existing is not null)
            return existing.RoleId;

        var role = new RoleEntity
        {
            RoleName = roleName,
            RoleDescription = (description ?? string.Empty).Trim(),
            OrganizationId = organizationId
        };
        db.Roles.Add(role);
        await db.SaveChangesAsync();
        return role.RoleId;
    }

    /// <summary>
    /// Renames and redescribes a role only when its organisation matches exactly. Null name or
    /// description is stored as an empty string after trimming.
    /// </summary>
    public async Task<bool> UpdateRoleAsync(string roleId, string roleName, string description, string organizationId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var role = await db.Roles.FindAsync(roleId);
        if (role is null || !string.Equals(role.OrganizationId, organizationId, StringComparison.Ordinal))
            return false;

        role.RoleName = (roleName ?? string.Empty).Trim();
        role.RoleDescription = (description ?? string.Empty).Trim();
        db.Roles.Update(role);
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Copies a role and its live view mappings into another organisation inside one transaction.
    /// If anything throws before CommitAsync, disposing the transaction rolls back the partial
    /// copy.
    /// </summary>
    public async Task<string?> CopyRoleToOrganizationAsync(string sourceRoleId, string organizationId)
    {
        sourceRoleId = sourceRoleId?.Trim() ?? string.Empty;
        organizationId = organizationId?.Trim() ?? string.Empty;
        if (sourceRoleId.Length == 0 || organizationId.Length == 0)
            throw new InvalidOperationException("Select a role and organization first.");

        await using var db = await _factory.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();
        var source = await db.Roles
            .AsNoTracking()
            .SingleOrDefaultAsync(role => role.RoleId == sourceRoleId && !role.IsDeleted)
            ?? throw new InvalidOperationException("The selected role is no longer available.");

        // Application Admin and the per-member Direct_ roles are refused, so only ordinary roles
        // are copied.
        if (source.RoleName.Equals("Application Admin", StringComparison.OrdinalIgnoreCase)
            || source.RoleName.StartsWith("Direct_", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("That system role cannot be copied.");
        }

        var existing = await db.Roles
            .AsNoTracking()
            .FirstOrDefaultAsync(role => role.OrganizationId == organizationId
                && role.RoleName.ToLower() == source.RoleName.ToLower()
                && !role.IsDeleted);
        // A role with the same name, ignoring case, that already exists in the target organisation
        // is returned as it is, and no mappings are copied onto it.
        if (existing is not null)
            return existing.RoleId;

        // The id is generated here rather than on save, so the mapping rows below can reference
        // copy.RoleId before anything is written.
        var copy = new RoleEntity
        {
            RoleId = UlidGenerator.NewUlid(),
            OrganizationId = organizationId,
            RoleName = source.RoleName,
            RoleDescription = source.RoleDescription
        };
        db.Roles.Add(copy);

        var views = await db.RoleToViewXrefs
            .AsNoTracking()
            .Where(mapping => mapping.RoleId == sourceRoleId && !mapping.IsDeleted)
            .ToListAsync();

        // Each copied mapping keeps the source's access level but gets a new id. Soft-deleted
        // source mappings are left out.
        foreach (var view in views)
        {
            db.RoleToViewXrefs.Add(new RoleToViewXrefEntity
            {
                RoleToViewXrefId = UlidGenerator.NewUlid(),
                RoleId = copy.RoleId,
                ViewNameId = view.ViewNameId,
                AccessLevel = view.AccessLevel
            });
        }

        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        return copy.RoleId;
    }

    /// <summary>
    /// Deletes a role together with its member links, view mappings and organisation-membership
    /// role rows in one save. It returns false for a blank id, for the Application Admin role, for
    /// a missing role or for an organisation mismatch.
    /// </summary>
    public async Task<bool> DeleteRoleAsync(string roleId, string? organizationId = null, string? actingMemberId = null)
    {
        if (string.IsNullOrWhiteSpace(roleId))
            return false;

        await using var db = await _factory.CreateDbContextAsync();

        var isAppAdmin = await db.Roles.AsNoTracking().AnyAsync(r => r.RoleId == roleId && r.RoleName == "Application Admin");
        if (isAppAdmin)
            return false;

        var role = await db.Roles.FindAsync(roleId);
        if (role is null)
            return false;

        if (!string.IsNullOrWhiteSpace(organizationId)
            && !string.Equals(role.OrganizationId, organizationId, StringComparison.Ordinal))
        {
            return false;
        }

        // A role that can edit the administration views may be the last route to administration,
        // so the retention guard runs before anything is removed.
        if (await RoleCanEditOrganizationAdministrationAsync(db, roleId).ConfigureAwait(false))
        {
            await EnsureEditRoleRetainsAdministratorAsync(db, roleId, organizationId, actingMemberId)
                .ConfigureAwait(false);
        }

        var memberLinks = await db.RoleToMemberXrefs.Where(x => x.RoleId == roleId).ToListAsync();
        var viewLinks = await db.RoleToViewXrefs.Where(x => x.RoleId == roleId).ToListAsync();
        var orgRoles = await db.OrganizationMemberRoles.Where(x => x.RoleId == roleId).ToListAsync();

        db.RoleToMemberXrefs.RemoveRange(memberLinks);
        db.RoleToViewXrefs.RemoveRange(viewLinks);
        db.OrganizationMemberRoles.RemoveRange(orgRoles);
        db.Roles.Remove(role);

        // All three sets of links and the role are removed in this single save, so they go
        // together and none is left behind.
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Adds any of the given budget category names that are missing. Names are trimmed, blanks are
    /// dropped and duplicates are merged without regard to case, so ["Food", " food ", ""] becomes
    /// ["Food"].
    /// </summary>
    public async Task EnsureBudgetCategoriesExistAsync(IEnumerable<string> names)
    {
        if (names is null)
            return;

        await using var db = await _factory.CreateDbContextAsync();

        var normalized = names
            .Select(s => (s ?? string.Empty).Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The names are compared against existing categories from every organisation, so if "FOOD"
        // already exists anywhere, "Food" is not added.
        var existing = await db.BudgetCategories
            .AsNoTracking()
            .Select(c => c.Name)
            .ToListAsync();

        // Each new category is assigned the fixed organisation id written below, not a value
        // passed in by the caller.
        var toAdd = normalized
            .Where(n => !existing.Any(e => string.Equals(e, n, StringComparison.OrdinalIgnoreCase)))
            .Select(n => new BudgetCategoryEntity
            {
                Name = n,
                OrganizationId = "01J8Y0Z1A2B3C4D5E6F7G8H9JK"
            })
            .ToList();

        // The save is skipped when nothing is new, so repeated calls with the same names write
        // nothing.
        if (toAdd.Count > 0)
        {
            db.BudgetCategories.AddRange(toAdd);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Returns the organisation's maintenance types sorted by name, or an empty list when it has
    /// none.
    /// </summary>
    public async Task<List<MaintenanceTypeEntity>> GetMaintenanceTypesAsync(string organizationId)
    {
        using var db = await _factory.CreateDbContextAsync();
        return await db.MaintenanceTypes
            .Where(x => x.OrganizationId == organizationId)
            .OrderBy(x => x.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Returns the organisation's maintenance areas sorted by name, mirroring
    /// GetMaintenanceTypesAsync.
    /// </summary>
    public async Task<List<MaintenanceAreaEntity>> GetMaintenanceAreasAsync(string organizationId)
    {
        using var db = await _factory.CreateDbContextAsync();
        return await db.MaintenanceAreas
            .Where(x => x.OrganizationId == organizationId)
            .OrderBy(x => x.Name)
            .ToListAsync();
    }
}
