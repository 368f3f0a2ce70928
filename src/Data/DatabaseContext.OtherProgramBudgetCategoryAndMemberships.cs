/*
 * Finds or creates a budget category by case-insensitive name, and reads a member's or an
 * organization's memberships and role assignments, skipping soft-deleted rows. Each method creates
 * its own context from _factory and disposes it before returning, so no tracked entities carry
 * over between calls. Lookups use AsNoTracking because their results are only read or projected
 * into records and tuples.
 */
using Microsoft.EntityFrameworkCore;
using CharitySync.Data.Entities;

namespace CharitySync.Data;

public partial class DatabaseContext : IAsyncDisposable
{
    /// <summary>
    /// Returns the matching category's id, inserting a new row when none matches; blank or
    /// whitespace input returns an empty string without opening a context.
    /// </summary>
    public async Task<string> EnsureBudgetCategoryAsync(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        // Trimming before both the lookup and the insert means " Food " and "food" resolve to the
        // same row, because the comparison lowers both sides.
        name = name.Trim();

        await using var context = await _factory.CreateDbContextAsync();

        var existing = await context.BudgetCategories
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Name.ToLower() == name.ToLower());

        if (existing is not null)
            return existing.BudgetCategoryId;

        var entity = new BudgetCategoryEntity
        {
            Name = name
        };

        context.BudgetCategories.Add(entity);

        try
        {
            await context.SaveChangesAsync();
            // The id is read only after the save succeeds, so the caller gets the value held by
            // the saved entity.
            return entity.BudgetCategoryId;
        }
        catch
        {
            // handle race condition (duplicate insert)
            var retry = await context.BudgetCategories
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Name.ToLower() == name.ToLower());

            // Any exception from the save leads here. If the re-query still finds no matching row,
            // the caller gets an empty string, the same result as blank input, instead of an
            // exception.
            return retry?.BudgetCategoryId ?? string.Empty;
        }
    }

    /// <summary>
    /// Returns one record per role assignment whose membership belongs to organizationId, where
    /// neither the assignment nor the membership is soft-deleted. Ordering by MemberId keeps each
    /// member's assignments adjacent.
    /// </summary>
    public async Task<IReadOnlyList<OrganizationMemberRoleAssignment>> GetOrganizationMemberRoleAssignmentsAsync(string organizationId)
    {
        await using var context = await _factory.CreateDbContextAsync();

        return await context.OrganizationMemberRoles
            .AsNoTracking()
            .Join(
                context.OrganizationMemberships.AsNoTracking(),
                role => role.OrganizationMembershipId,
                membership => membership.OrganizationMembershipId,
                (role, membership) => new { role, membership })
            .Where(x => x.membership.OrganizationId == organizationId && !x.membership.IsDeleted && !x.role.IsDeleted)
            .OrderBy(static x => x.membership.MemberId)
            .Select(static x => new OrganizationMemberRoleAssignment(
                x.role.OrganizationMemberRoleId,
                x.role.OrganizationMembershipId,
                x.membership.OrganizationId,
                x.membership.MemberId,
                x.role.RoleId))
            .ToListAsync();
    }

    public async Task<IReadOnlyList<MemberOrganizationMembershipSummary>> GetMemberOrganizationMembershipsAsync(string memberId)
    {
        await using var context = await _factory.CreateDbContextAsync();

        // The join drops memberships in soft-deleted organizations, and the projection keeps the
        // organization name for sorting.
        var memberships = await context.OrganizationMemberships
            .AsNoTracking()
            .Where(m => m.MemberId == memberId && !m.IsDeleted)
            .Join(
                context.Organizations.AsNoTracking().Where(static org => !org.IsDeleted),
                static m => m.OrganizationId,
                static org => org.OrganizationId,
                static (m, org) => new
                {
                    m.OrganizationMembershipId,
                    m.OrganizationId,
                    OrganizationName = org.Name,
                    m.Status,
                    m.Position
                })
            .ToListAsync();

        // Sorting runs in memory after ToListAsync with OrdinalIgnoreCase, so "acme" and "Acme"
        // order together. The memberId argument fills each summary's member field.
        return [.. memberships
            .OrderBy(static membership => membership.OrganizationName, StringComparer.OrdinalIgnoreCase)
            .Select(membership => new MemberOrganizationMembershipSummary(
                membership.OrganizationMembershipId,
                membership.OrganizationId,
                membership.OrganizationName,
                memberId,
                membership.Status,
                membership.Position))];
    }

    public async Task<IReadOnlyList<(OrganizationEntity Organization, List<RoleEntity> Roles)>> GetMemberOrganizationsWithRolesAsync(string memberId)
    {
        await using var context = await _factory.CreateDbContextAsync();

        var results = new List<(OrganizationEntity Organization, List<RoleEntity> Roles)>();

        // Inner joins drop organizations where the member holds no role. Deleted role assignments
        // are filtered here; deleted roles and organizations are not.
        var data = await context.OrganizationMemberships
            .AsNoTracking()
            .Where(m => m.MemberId == memberId && !m.IsDeleted)
            .Join(context.Organizations, m => m.OrganizationId, o => o.OrganizationId, (m, o) => new { m, o })
            .Select(x => new
            {
                Organization = x.o,
                MembershipId = x.m.OrganizationMembershipId
            })
            .Join(context.OrganizationMemberRoles.Where(r => !r.IsDeleted), x => x.MembershipId, r => r.OrganizationMembershipId,
                (x, r) => new { x.Organization, r.RoleId })
            .Join(context.Roles, x => x.RoleId, ro => ro.RoleId,
                (x, ro) => new { x.Organization, Role = ro })
            .ToListAsync()
            .ConfigureAwait(false);

        // group roles per org
        var grouped = data.GroupBy(x => x.Organization.OrganizationId);

        // Each group's first row supplies the organization entity. The result holds one tuple per
        // organization, in order of first appearance in the query rows.
        foreach (var group in grouped)
        {
            results.Add((group.First().Organization, group.Select(x => x.Role).ToList()));
        }

        // Empty when the member holds no non-deleted role assignment in any membership.
        return results;
    }
}
