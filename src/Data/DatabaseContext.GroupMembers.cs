/*
 * Reads members for display or selection, either everyone or only those with an approved,
 * non-deleted membership in one organization, and always orders them by last name and then first
 * name. Each method opens its own short-lived context from the shared factory and queries without
 * change tracking. A blank organization ID takes the same path as the unfiltered overload.
 */
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

public partial class DatabaseContext
{
    public async Task<List<MembersPrimaryInformationViewEntity>> SelectMembersAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await AsReadOnly(BuildMembersPrimaryInformationQuery(db))
            .OrderBy(v => v.LastName)
            .ThenBy(v => v.FirstName)
            .ToListAsync();
    }

    public async Task<List<MemberEntity>> GetMembersAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Members
            .AsNoTracking()
            .OrderBy(m => m.LastName)
            .ThenBy(m => m.FirstName)
            .ToListAsync();
    }

    public async Task<List<MemberEntity>> GetMembersAsync(string organizationId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        // A null, empty or whitespace ID falls back to every member; the inner call opens its own
        // second context.
        if (string.IsNullOrWhiteSpace(organizationId))
            return await GetMembersAsync();

        // The approved member IDs are loaded first and then sent back as a list, so the member
        // query becomes an IN filter over those values. Pending or deleted memberships leave a
        // member out.
        var memberIds = await db.OrganizationMemberships
            .AsNoTracking()
            .Where(r => r.OrganizationId == organizationId && r.Status == OrganizationMembershipStatus.Approved && !r.IsDeleted)
            .Select(r => r.MemberId)
            .Distinct()
            .ToListAsync();

        return await db.Members
            .AsNoTracking()
            .Where(m => memberIds.Contains(m.MemberId))
            .OrderBy(m => m.LastName)
            .ThenBy(m => m.FirstName)
            .ToListAsync();
    }

    public virtual async Task<List<MembersPrimaryInformationViewEntity>> SelectMembersAsync(string organizationId)
    {
        await using var db = await _factory.CreateDbContextAsync();

        if (string.IsNullOrWhiteSpace(organizationId))
        {
            return await AsReadOnly(BuildMembersPrimaryInformationQuery(db))
                .OrderBy(v => v.LastName)
                .ThenBy(v => v.FirstName)
                .ToListAsync();
        }

        // This query is kept un-materialized, so the Contains below turns it into a subquery and
        // the whole filter runs in one database round trip.
        var memberIds = db.OrganizationMemberships
            .AsNoTracking()
            .Where(r => r.OrganizationId == organizationId && r.Status == OrganizationMembershipStatus.Approved && !r.IsDeleted)
            .Select(r => r.MemberId)
            .Distinct();

        return await AsReadOnly(BuildMembersPrimaryInformationQuery(db)
                .Where(v => memberIds.Contains(v.MemberId)))
            .OrderBy(v => v.LastName)
            .ThenBy(v => v.FirstName)
            .ToListAsync();
    }
}
