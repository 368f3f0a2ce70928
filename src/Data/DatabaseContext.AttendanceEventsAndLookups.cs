/*
 * Serves data access for meeting attendance, event definitions and yearly event instances,
 * email-to-member lookups, an organization's people-list column settings, and small lookup lists
 * such as budget categories, phone carriers, phone line types, membership definitions and
 * households. Every method that touches the database creates its own context from _factory and
 * disposes it on return, so no tracked entities are shared between calls. Reads use AsNoTracking
 * and hand back detached lists or values. Writes either attach the caller's entity with Add or
 * Update, or load a tracked row, change it and save. Email lookups trim and lower-case the input
 * and compare it with the lower-cased stored address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using Microsoft.Data.Sqlite;


namespace CharitySync.Data;

public partial class DatabaseContext : IAsyncDisposable
{
    /// <summary>
    /// Replaces the whole attendance set for a meeting: every live row is removed and the given
    /// rows are added, in one save; a given row with a stored row's key updates that row. Rows
    /// already marked deleted are left in place.
    /// </summary>
    public async Task SaveAttendanceAsync(string meetingId, IEnumerable<AttendanceRecordEntity> rows)
    {
        await using var db = await _factory.CreateDbContextAsync();

        var meetingInfo = await db.Meetings.AsNoTracking()
            .FirstOrDefaultAsync(m => m.MeetingId == meetingId);

        // When no meeting has this id, orgId is the empty string and every saved row gets that
        // empty organization.
        var orgId = meetingInfo?.OrganizationId ?? string.Empty;

        // Loaded with tracking, so the removals and in-place property changes below are written by
        // the single save.
        var existing = await db.AttendanceRecords
            .Where(a => a.MeetingId == meetingId && !a.IsDeleted)
            .ToListAsync();

        // Removal and insert go through a single SaveChangesAsync, so a failed insert leaves the
        // previous attendance intact. A stored row given again is updated, not removed and added,
        // as one context cannot track two rows with the same key.
        var given = rows.ToList();
        // Example: stored live rows A and B, given rows B and C; A is removed, B is updated in
        // place and C is added.
        db.AttendanceRecords.RemoveRange(existing.Where(e => !given.Any(r => r.AttendanceRecordId == e.AttendanceRecordId)));

        foreach (var r in given)
        {
            // These two assignments overwrite whatever the caller set on its own objects,
            // including rows that end up updated rather than added.
            r.MeetingId = meetingId;           // ensure correct meeting
            r.OrganizationId = orgId;          // ensure correct org
            var stored = existing.Find(e => e.AttendanceRecordId == r.AttendanceRecordId);
            if (stored is null)
                db.AttendanceRecords.Add(r);
            else
                (stored.MemberId, stored.Present, stored.OrganizationId) = (r.MemberId, r.Present, orgId);
        }

        await db.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<EventDefinitionEntity>> GetEventDefinitionsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.EventDefinitions.AsNoTracking().OrderBy(d => d.Name).ToListAsync();
    }

    public async Task<EventDefinitionEntity?> GetEventDefinitionAsync(string id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // FindAsync looks up by primary key and yields null when there is no such row.
        return await db.EventDefinitions.FindAsync(id);
    }

    public async Task<bool> AddOrUpdateEventDefinitionAsync(EventDefinitionEntity def)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // A blank or whitespace id skips the database check and counts as new, so such a
        // definition is always added.
        var exists = !string.IsNullOrWhiteSpace(def.EventDefinitionId) && await db.EventDefinitions.AnyAsync(item => item.EventDefinitionId == def.EventDefinitionId);
        if (exists)
        {
            // Update marks every property modified, so the stored row is overwritten with all of
            // def's values, including ones the caller left unset.
            db.EventDefinitions.Update(def);
        }
        else
        {
            db.EventDefinitions.Add(def);
        }
        await db.SaveChangesAsync();
        // Returns true on every path; a failed save surfaces as an exception from
        // SaveChangesAsync, not as false.
        return true;
    }

    public async Task<bool> DeleteEventDefinitionAsync(string id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var ent = await db.EventDefinitions.FindAsync(id);
        if (ent is null) return false;
        db.EventDefinitions.Remove(ent);
        await db.SaveChangesAsync();
        return true;
    }

    public async Task<IReadOnlyList<EventInstanceEntity>> GetEventInstancesInRangeAsync(DateTime start, DateTime end)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Both bounds are inclusive and only Start is compared, so an end at midnight excludes
        // events later that same day.
        return await db.EventInstances.AsNoTracking().Where(i => i.Start >= start && i.Start <= end).OrderBy(i => i.Start).ToListAsync();
    }

    public async Task<IReadOnlyList<EventInstanceEntity>> GetEventInstancesForYearAsync(int year)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Filters on the stored Year column, not on the year of Start, so the two must be kept
        // consistent by whoever writes instances.
        return await db.EventInstances.AsNoTracking().Where(i => i.Year == year).OrderBy(i => i.Start).ToListAsync();
    }

    public async Task<bool> AddOrUpdateEventInstanceAsync(EventInstanceEntity inst)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // A null instance returns false rather than throwing.
        if (inst is null) return false;

        // ensure OrganizationId is a non-null string (DB may have NOT NULL constraints)
        if (string.IsNullOrWhiteSpace(inst.OrganizationId))
        {
            inst.OrganizationId = string.Empty;
        }

        // If a definition id wasn't provided, try to find a best-match definition (by name or date)
        if (string.IsNullOrWhiteSpace(inst.EventDefinitionId))
        {
            // Takes the first definition whose Name equals the instance's Notes or whose EventDate
            // equals Start's date; with no ordering, which of several matches wins is not fixed by
            // this query.
            var match = await db.EventDefinitions.AsNoTracking().FirstOrDefaultAsync(d => d.Name == inst.Notes || d.EventDate == inst.Start.Date);
            if (match is not null)
            {
                inst.EventDefinitionId = match.EventDefinitionId;
            }
        }

        // As with definitions, a blank id always leads to an insert.
        var exists = !string.IsNullOrWhiteSpace(inst.EventInstanceId) && await db.EventInstances.AnyAsync(item => item.EventInstanceId == inst.EventInstanceId);
        if (!exists)
        {
            db.EventInstances.Add(inst);
        }
        else
        {
            db.EventInstances.Update(inst);
        }
        await db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> DeleteEventInstanceAsync(string id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var ent = await db.EventInstances.FindAsync(id);
        if (ent is null) return false;
        db.EventInstances.Remove(ent);
        await db.SaveChangesAsync();
        return true;
    }

    public async Task<DateTime?> GetPriorYearInstanceDateAsync(string defId, int year)
    {
        // For year N this searches instances recorded under year N - 1.
        var priorYear = year - 1;
        await using var db = await _factory.CreateDbContextAsync();
        // When several prior-year instances exist for the definition, the one with the latest
        // Start is returned; null when there are none.
        var ins = await db.EventInstances.AsNoTracking().Where(i => i.EventDefinitionId == defId && i.Year == priorYear).OrderByDescending(i => i.Start).FirstOrDefaultAsync();
        return ins?.Start;
    }

    public async Task<bool> EmailExistsAsync(string email)
    {
        email = (email ?? string.Empty).Trim().ToLowerInvariant();
        await using var db = await _factory.CreateDbContextAsync();
        // Input is normalized on the client and the stored address is lower-cased in the query, so
        // the match ignores case and surrounding spaces in the input.
        return await db.EmailAddresses.AsNoTracking().AnyAsync(e => e.Email.ToLower() == email);
    }

    public async Task<string?> GetMemberIdByEmailAsync(string email)
    {
        var ids = await GetMemberIdsByEmailAsync(email).ConfigureAwait(false);
        // Yields null both for no match and for an ambiguous address; for example, two members
        // sharing one email give a count of 2 and therefore null.
        return ids.Count == 1 ? ids[0] : null;
    }

    public async Task<IReadOnlyList<string>> GetMemberIdsByEmailAsync(string email)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Normalize for comparison but return the matching emails' MemberId values (may return multiple if duplicates exist)
        var norm = (email ?? string.Empty).Trim().ToLowerInvariant();
        // No Distinct here, so a member with the same address stored twice appears twice in the
        // result.
        var ids = await db.EmailAddresses.AsNoTracking()
            .Where(e => e.Email.ToLower() == norm)
            .Select(e => e.MemberId)
            .ToListAsync();
        return ids ?? new List<string>();
    }

    /// <summary>
    /// Look up member IDs by email for a specific organization
    /// </summary>
    public async Task<IReadOnlyList<string>> GetMemberIdsByEmailForOrganizationAsync(string email, string organizationId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var norm = (email ?? string.Empty).Trim().ToLowerInvariant();
        
        // The joins keep only members holding a non-deleted membership in the given organization;
        // Distinct collapses repeats caused by several matching email rows or memberships.
        var ids = await (from email_entity in db.EmailAddresses.AsNoTracking()
                        join member in db.Members.AsNoTracking() on email_entity.MemberId equals member.MemberId
                        join membership in db.OrganizationMemberships.AsNoTracking() on member.MemberId equals membership.MemberId
                        where email_entity.Email.ToLower() == norm 
                              && membership.OrganizationId == organizationId
                              && !membership.IsDeleted
                        select email_entity.MemberId)
            .Distinct()
            .ToListAsync();
        
        return ids ?? new List<string>();
    }

    public async Task<string?> GetPrimaryEmailForMemberAsync(string memberId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // SingleOrDefaultAsync returns null when the member has no live primary email and throws
        // if more than one live row is marked primary.
        return await db.EmailAddresses.AsNoTracking()
            .Where(email => email.MemberId == memberId && email.IsPrimary && !email.IsDeleted)
            .Select(email => email.Email)
            .SingleOrDefaultAsync();
    }

    public async Task<string?> GetPeopleListColumnsJsonAsync(string organizationId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Null is returned both when the organization is missing or deleted and when its column is
        // null, so callers cannot tell these apart.
        return await db.Organizations.AsNoTracking()
            .Where(organization => organization.OrganizationId == organizationId && !organization.IsDeleted)
            .Select(organization => organization.PeopleListColumnsJson)
            .SingleOrDefaultAsync();
    }

    public async Task<bool> UpdatePeopleListColumnsJsonAsync(string organizationId, string? json)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Tracked, so the assignment below is persisted by SaveChangesAsync.
        var organization = await db.Organizations
            .SingleOrDefaultAsync(item => item.OrganizationId == organizationId && !item.IsDeleted);
        if (organization is null)
        {
            return false;
        }

        // Empty or whitespace-only JSON is stored as null, which clears the saved column layout.
        organization.PeopleListColumnsJson = string.IsNullOrWhiteSpace(json) ? null : json;
        await db.SaveChangesAsync();
        return true;
    }

    public async Task<IReadOnlyList<string>> GetBudgetCategoriesAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Names are de-duplicated before sorting, so categories repeated across rows appear once.
        return await db.BudgetCategories.AsNoTracking()
            .Select(c => c.Name)
            .Distinct()
            .OrderBy(c => c)
            .ToListAsync();
    }

    /// <summary>Fetch all phone carriers ordered by cell carrier name.</summary>
    public virtual async Task<List<PhoneCarrierEntity>> GetPhoneCarriersAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.PhoneCarriers.AsNoTracking()
            .OrderBy(c => c.CellCarrier)
            .ToListAsync();
    }

    /// <summary>Fetch all types of phone lines ordered by phone type label.</summary>
    public virtual async Task<List<TypeOfPhoneLineEntity>> GetTypesOfPhoneLinesAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.TypesOfPhoneLines.AsNoTracking()
            .OrderBy(t => t.TypeOfPhone)
            .ToListAsync();
    }

    public virtual async Task<List<MembershipDefinitionEntity>> GetMembershipDefinitionsAsync(string organizationId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // A blank organization id disables the filter and returns definitions from all
        // organizations.
        return await db.MembershipDefinitions.AsNoTracking()
            .Where(md => string.IsNullOrWhiteSpace(organizationId) || md.OrganizationId == organizationId)
            .OrderBy(md => md.Name)
            .ToListAsync();
    }

    public virtual async Task<List<HouseholdEntity>> GetHouseholdsAsync(string organizationId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Unlike membership definitions, a blank organization id here yields an empty list rather
        // than every household.
        if (string.IsNullOrWhiteSpace(organizationId)) return [];

        return await db.Households.AsNoTracking()
            .Where(household => household.OrganizationId == organizationId)
            .OrderBy(household => household.Name)
            .ToListAsync();
    }

    public virtual async Task<HouseholdEntity> AddHouseholdAsync(string organizationId, string name)
    {
        // Trimming happens before validation, so a whitespace-only organization or name is
        // rejected with ArgumentException.
        organizationId = organizationId?.Trim() ?? string.Empty;
        name = name?.Trim() ?? string.Empty;
        if (organizationId.Length == 0) throw new ArgumentException("An organization is required.", nameof(organizationId));
        if (name.Length == 0) throw new ArgumentException("A household name is required.", nameof(name));

        await using var db = await _factory.CreateDbContextAsync();
        // Names are compared ignoring case within the organization, and an existing row is
        // returned instead of a duplicate. Deleted households are hidden by the soft-delete filter
        // and not matched.
        var existing = await db.Households.FirstOrDefaultAsync(household =>
            household.OrganizationId == organizationId && household.Name.ToLower() == name.ToLower());
        // The existing row is returned with its stored casing; for example, asking for "smith"
        // when "Smith" exists returns the "Smith" household and saves nothing.
        if (existing is not null) return existing;

        var household = new HouseholdEntity { OrganizationId = organizationId, Name = name };
        db.Households.Add(household);
        await db.SaveChangesAsync();
        return household;
    }

    public virtual async Task<bool> AssignMemberHouseholdAsync(string organizationId, string memberId, string? householdId)
    {
        // Blank organization or member ids return false before any database work.
        if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(memberId)) return false;

        await using var db = await _factory.CreateDbContextAsync();
        // Throws if the member has more than one live membership in the same organization; returns
        // false below when there is none.
        var membership = await db.OrganizationMemberships.SingleOrDefaultAsync(item =>
            item.OrganizationId == organizationId && item.MemberId == memberId && !item.IsDeleted);
        if (membership is null) return false;

        // A blank household id becomes null, which unassigns the member from any household.
        householdId = string.IsNullOrWhiteSpace(householdId) ? null : householdId;
        if (householdId is not null)
        {
            var validHousehold = await db.Households.AnyAsync(household =>
                household.HouseholdId == householdId && household.OrganizationId == organizationId && !household.IsDeleted);
            // A household from another organization or a deleted one throws rather than returning
            // false, so callers can tell a bad household apart from a missing membership.
            if (!validHousehold) throw new InvalidOperationException("The selected household does not belong to this organization.");
        }

        // Only the membership row changes; the household itself is not modified.
        membership.HouseholdId = householdId;
        await db.SaveChangesAsync();
        return true;
    }
}
