/*
 * Reads the organization list and reads or saves the headcount recorded for a meeting. Each call
 * uses its own short-lived context from the shared factory.
 */
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

public partial class DatabaseContext
{
    public async Task<List<OrganizationEntity>> GetOrganizationsAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Organizations.AsNoTracking().OrderBy(o => o.Name).ToListAsync();
    }

    /// <summary>
    /// Reads with tracking, but the context is disposed on return, so the caller gets a detached
    /// entity or null.
    /// </summary>
    public async Task<MeetingHeadcountEntity?> GetHeadcountForMeetingAsync(string meetingId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.MeetingHeadcounts.FirstOrDefaultAsync(h => h.MeetingId == meetingId);
    }

    /// <summary>
    /// Inserts a headcount for the meeting when none exists and otherwise overwrites the first one
    /// found. All three values are replaced together in one SaveChanges.
    /// </summary>
    public async Task SaveHeadcountAsync(string meetingId, int generalCount, int additionalAttendees, bool isHeadcountOnly)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var existing = await db.MeetingHeadcounts.FirstOrDefaultAsync(h => h.MeetingId == meetingId);
        if (existing is null)
        {
            var headcount = new MeetingHeadcountEntity
            {
                MeetingId           = meetingId,
                GeneralCount        = generalCount,
                AdditionalAttendees = additionalAttendees,
                IsHeadcountOnly     = isHeadcountOnly
            };
            db.MeetingHeadcounts.Add(headcount);
        }
        else
        {
            existing.GeneralCount        = generalCount;
            existing.AdditionalAttendees = additionalAttendees;
            existing.IsHeadcountOnly     = isHeadcountOnly;
            // The entity is already tracked from the query above; Update marks every property as
            // modified.
            db.MeetingHeadcounts.Update(existing);
        }
        await db.SaveChangesAsync();
    }
}
