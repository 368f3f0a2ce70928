/*
 * Reads and writes a group's attendance data: approved members of an organization, meetings,
 * household members and attendance records. Every method that queries opens its own context from
 * _factory and disposes it in a finally block, so tracked entities never outlive one call.
 * Recurring meetings are stored as an anchor row plus one row per occurrence.
 * EnsureRecurringAttendanceOccurrencesAsync groups meetings by series, picks each series' anchor,
 * computes the current and next occurrence indices and dates, and inserts any missing rows under
 * ids derived from the series id and occurrence time. The create and update methods pass patterns
 * through NormalizeAttendanceRecurrence, so only "Weekly", "Biweekly", "Monthly" or "None" are
 * stored.
 */
using CharitySync.Data.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

public partial class DatabaseContext
{
    //member gets
    public async Task<IReadOnlyList<MembersPrimaryInformationViewEntity>> GetMembersForGroupAsync(
        string groupId, string organizationId)
    {
        // The context lives only for this call, and the finally block disposes it even when a
        // query throws.
        var db = await _factory.CreateDbContextAsync();
        try
        {
            var baseQuery = BuildMembersPrimaryInformationQuery(db);
            // A null or blank organization id skips the membership filter, so every row of the
            // base query is returned.
            if (!string.IsNullOrWhiteSpace(organizationId))
            {
                // Only approved, non-deleted memberships count. The ids are loaded into a list
                // first and then used with Contains in the second query, and Distinct removes
                // repeats when a member has several matching rows.
                var approvedMemberIds = await db.OrganizationMemberships
                    .AsNoTracking()
                    .Where(r => r.OrganizationId == organizationId
                                && r.Status == OrganizationMembershipStatus.Approved
                                && !r.IsDeleted)
                    .Select(r => r.MemberId)
                    .Distinct()
                    .ToListAsync();

                baseQuery = baseQuery.Where(v => approvedMemberIds.Contains(v.MemberId));
            }

            // Sorting is by last name and then first name, so members with the same last name come
            // out in first-name order.
            return await AsReadOnly(baseQuery)
                .OrderBy(v => v.LastName).ThenBy(v => v.FirstName)
                .ToListAsync();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    //meeting gets and creates
    public async Task<IReadOnlyList<MeetingEntity>> GetMeetingsForGroupAsync(string groupId)
        => await GetMeetingsForGroupAsync(groupId, organizationId: null);

    public async Task<IReadOnlyList<MeetingEntity>> GetMeetingsForGroupAsync(
        string groupId, string organizationId)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            var query = db.Meetings.Where(m => m.GroupId == groupId);
            // A blank organization id returns the group's meetings from every organization. The
            // list is sorted newest first.
            if (!string.IsNullOrWhiteSpace(organizationId))
                query = query.Where(m => m.OrganizationId == organizationId);

            return await query.AsNoTracking().OrderByDescending(m => m.MeetingDate).ToListAsync();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns how many occurrence rows were inserted, and 0 when the group has no recurring,
    /// non-deleted meetings. The meetings are loaded with tracking, and the list is reused below as
    /// the set of ids already known.
    /// </summary>
    public async Task<int> EnsureRecurringAttendanceOccurrencesAsync(
        string groupId,
        string organizationId,
        DateTime localNow)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            var recurringMeetings = await db.Meetings
                .Where(meeting => meeting.GroupId == groupId
                                  && meeting.OrganizationId == organizationId
                                  && meeting.IsRecurring
                                  && !meeting.IsDeleted)
                .ToListAsync();

            // Returns before the mutation scope is opened, so nothing is started when there is no
            // work.
            if (recurringMeetings.Count == 0) return 0;

            var created = 0;
            // The inserts and the single SaveChangesAsync run inside this scope, which is disposed
            // after the count is produced.
            using (SyncMutationContext.Begin("AttendanceView", organizationId))
            {
                // Meetings without a series id are left out. Series ids are compared ordinally, so
                // ids that differ only in case form separate series.
                var seriesGroups = recurringMeetings
                    .Where(meeting => !string.IsNullOrWhiteSpace(meeting.RecurrenceSeriesId))
                    .GroupBy(meeting => meeting.RecurrenceSeriesId!, StringComparer.Ordinal)
                    .Select(group => new
                    {
                        SeriesId = group.Key,
                        Meetings = group.ToList()
                    })
                    .ToList();

                foreach (var seriesGroup in seriesGroups)
                {
                    // The anchor is the meeting whose own id equals the series id, which is how
                    // the create and update methods below start a series. If no such row is
                    // loaded, the series' earliest meeting by LocalMeetingDate is used.
                    var anchor = seriesGroup.Meetings.FirstOrDefault(
                                     meeting => string.Equals(
                                         meeting.MeetingId,
                                         seriesGroup.SeriesId,
                                         StringComparison.Ordinal))
                                 ?? seriesGroup.Meetings.OrderBy(
                                     meeting => meeting.LocalMeetingDate).First();

                    var pattern = NormalizeAttendanceRecurrence(anchor.RecurrencePattern);
                    // An unknown pattern on the anchor normalizes to "None", and the series is
                    // skipped.
                    if (pattern == "None") continue;

                    foreach (var index in CurrentAndNextAttendanceOccurrenceIndices(
                                 anchor,
                                 localNow))
                    {
                        // Index 0 is the anchor's own date, which already has a row.
                        if (index <= 0) continue;

                        // The interval is raised to at least 1, so a stored 0 cannot put every
                        // occurrence on the anchor date. Example: a weekly anchor with interval 2
                        // and index 3 gives the anchor date plus 42 days.
                        var occurrenceDate = AttendanceOccurrenceDate(
                            anchor.LocalMeetingDate,
                            pattern,
                            Math.Max(1, anchor.RecurrenceIntervalWeeks),
                            index);
                        // The end date is inclusive and compared by date only, so an occurrence on
                        // the end day itself is still created.
                        if (anchor.RecurrenceEndsOn is { } endsOn
                            && occurrenceDate.Date > endsOn.Date)
                            continue;

                        var occurrenceId = AttendanceOccurrenceId(
                            seriesGroup.SeriesId,
                            occurrenceDate);
                        // The in-memory list is checked first, and it includes occurrences added
                        // earlier in this loop.
                        if (recurringMeetings.Any(meeting =>
                                meeting.MeetingId == occurrenceId))
                            continue;

                        // The database check also finds rows with this id that the first query
                        // filtered out, such as deleted or non-recurring ones, so no duplicate id
                        // is inserted.
                        var exists = await db.Meetings.AnyAsync(
                            meeting => meeting.MeetingId == occurrenceId);
                        if (exists) continue;

                        var occurrence = new MeetingEntity
                        {
                            MeetingId = occurrenceId,
                            GroupId = anchor.GroupId,
                            OrganizationId = anchor.OrganizationId,
                            MeetingDate = occurrenceDate,
                            MeetingName = anchor.MeetingName,
                            RecurrenceSeriesId = seriesGroup.SeriesId,
                            IsRecurring = true,
                            RecurrencePattern = pattern,
                            RecurrenceIntervalWeeks = Math.Max(
                                1,
                                anchor.RecurrenceIntervalWeeks),
                            RecurrenceEndsOn = anchor.RecurrenceEndsOn,
                            RecurrenceTimeZoneId = anchor.RecurrenceTimeZoneId
                        };
                        db.Meetings.Add(occurrence);
                        // Adding the new row to the list lets later iterations see it without
                        // another database round trip.
                        recurringMeetings.Add(occurrence);
                        created++;
                    }
                }

                // All new occurrences are saved in one call, and nothing is saved when none were
                // created.
                if (created > 0) await db.SaveChangesAsync();
                return created;
            }
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns the index of the occurrence in progress and the one after it. When localNow is on or
    /// before the anchor, the result is [0, 1].
    /// </summary>
    private static IReadOnlyList<int> CurrentAndNextAttendanceOccurrenceIndices(
        MeetingEntity anchor,
        DateTime localNow)
    {
        var anchorDate = anchor.LocalMeetingDate;
        if (localNow <= anchorDate) return [0, 1];

        int currentIndex;
        // For monthly series the index is the month difference, lowered by one if that many months
        // after the anchor is still ahead of localNow. Example: anchor on the 31st at 10:00, now
        // the 15th of the second month after it. The difference is 2, but anchor plus 2 months
        // falls on the 31st, which is later than now, so the index becomes 1.
        if (NormalizeAttendanceRecurrence(anchor.RecurrencePattern) == "Monthly")
        {
            currentIndex = Math.Max(
                0,
                (localNow.Year - anchorDate.Year) * 12
                + localNow.Month - anchorDate.Month);
            if (anchorDate.AddMonths(currentIndex) > localNow)
            {
                currentIndex = Math.Max(0, currentIndex - 1);
            }
        }
        else
        {
            // Every other pattern, including "Biweekly", counts whole periods of interval × 7
            // days. Example: 19 days after the anchor with interval 1 gives floor(19 / 7) = 2, so
            // the result is [2, 3].
            var days = Math.Max(0, (localNow - anchorDate).TotalDays);
            currentIndex = Math.Max(
                0,
                (int)Math.Floor(days / (Math.Max(1, anchor.RecurrenceIntervalWeeks) * 7)));
        }

        return [currentIndex, currentIndex + 1];
    }

    /// <summary>
    /// Each date is computed from the anchor and not from the previous occurrence. For months,
    /// AddMonths clamps to the month's last day, so an anchor on the 31st gives the 28th or 29th in
    /// February and the 31st again in March.
    /// </summary>
    private static DateTime AttendanceOccurrenceDate(
        DateTime anchor,
        string pattern,
        int intervalWeeks,
        int index)
        => pattern == "Monthly"
            ? anchor.AddMonths(index)
            : anchor.AddDays(index * intervalWeeks * 7);

    /// <summary>
    /// The id is "weekly-" followed by the first 16 lowercase hex characters of the series id's
    /// SHA-256 hash and a compact UTC timestamp. The same prefix is used for every pattern, and
    /// equal inputs always give the same id.
    /// </summary>
    private static string AttendanceOccurrenceId(
        string seriesId,
        DateTime localDate)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(seriesId));
        var compactSeries = Convert.ToHexString(hash).ToLowerInvariant()[..16];
        // Local and Unspecified values are both converted with ToUniversalTime, which treats
        // Unspecified as local time, so the id depends on the machine's time zone.
        var utcDate = localDate.Kind == DateTimeKind.Utc
            ? localDate
            : localDate.ToUniversalTime();
        // Removing '-' and ':' turns the format into yyyyMMddTHHmmss.fffZ, and [..13] keeps only
        // yyyyMMddTHHmm. Two occurrences in the same UTC minute would therefore get the same id.
        var occurrence = utcDate.ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            System.Globalization.CultureInfo.InvariantCulture)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(":", string.Empty, StringComparison.Ordinal)[..13];
        return $"weekly-{compactSeries}-{occurrence}";
    }

    public async Task<MeetingEntity> CreateOrGetMeetingAsync(
        string groupId, DateTime date)
        => await CreateOrGetMeetingAsync(groupId, date, null, null);

    public async Task<MeetingEntity> CreateOrGetMeetingAsync(
        string groupId,
        DateTime date,
        string? organizationId,
        string? meetingName = null)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            // Matching uses date.Date, so a stored meeting that has a time of day will not match
            // and a second row is created.
            var query = db.Meetings.Where(m => m.GroupId == groupId
                                               && m.MeetingDate == date.Date);
            if (!string.IsNullOrWhiteSpace(organizationId))
                query = query.Where(m => m.OrganizationId == organizationId);

            var existing = await query.FirstOrDefaultAsync();
            if (existing is not null)
            {
                // An existing name is replaced only by a non-blank, trimmed name that differs from
                // it. A null or blank name leaves it as it is.
                var normalizedName = meetingName?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(normalizedName)
                    && existing.MeetingName != normalizedName)
                {
                    existing.MeetingName = normalizedName;
                    await db.SaveChangesAsync();
                }

                return existing;
            }

            // A null organization id is stored as an empty string.
            var meet = new MeetingEntity
            {
                GroupId        = groupId,
                MeetingDate    = date.Date,
                OrganizationId = organizationId ?? "",
                MeetingName = meetingName?.Trim() ?? string.Empty
            };
            db.Meetings.Add(meet);
            await db.SaveChangesAsync();
            return meet;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<MeetingEntity> CreateOrGetAttendanceMeetingAsync(
        string groupId,
        DateTime dateTime,
        string organizationId,
        string meetingName,
        string recurrencePattern,
        string? recurrenceSeriesId = null)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            // Seconds and smaller units are dropped, and the kind is set to Local without
            // converting the value, so lookups match stored meetings to the minute.
            var normalizedDate = new DateTime(
                dateTime.Year,
                dateTime.Month,
                dateTime.Day,
                dateTime.Hour,
                dateTime.Minute,
                0,
                DateTimeKind.Local);
            recurrencePattern = NormalizeAttendanceRecurrence(recurrencePattern);
            var isRecurring = recurrencePattern != "None";
            // Only "Biweekly" gets an interval of 2. "Weekly", "Monthly" and "None" all store 1.
            var intervalWeeks = recurrencePattern == "Biweekly" ? 2 : 1;

            var query = db.Meetings.Where(m => m.GroupId == groupId
                                               && m.MeetingDate == normalizedDate);
            if (!string.IsNullOrWhiteSpace(organizationId))
                query = query.Where(m => m.OrganizationId == organizationId);

            var existing = await query.FirstOrDefaultAsync();
            if (existing is not null)
            {
                var changed = false;
                if (!string.IsNullOrWhiteSpace(meetingName)
                    && existing.MeetingName != meetingName.Trim())
                {
                    existing.MeetingName = meetingName.Trim();
                    changed = true;
                }

                // The recurrence fields, series id and time zone are rewritten only when the
                // recurring flag, pattern or interval differs. A series id passed on a matching
                // meeting is ignored.
                if (existing.IsRecurring != isRecurring
                    || existing.RecurrencePattern != recurrencePattern
                    || existing.RecurrenceIntervalWeeks != intervalWeeks)
                {
                    existing.IsRecurring = isRecurring;
                    existing.RecurrencePattern = recurrencePattern;
                    // A recurring meeting without a supplied series id becomes its own series
                    // anchor, because its MeetingId is used as the series id.
                    existing.RecurrenceSeriesId = isRecurring
                        ? (string.IsNullOrWhiteSpace(recurrenceSeriesId)
                            ? existing.MeetingId
                            : recurrenceSeriesId)
                        : null;
                    existing.RecurrenceIntervalWeeks = intervalWeeks;
                    existing.RecurrenceTimeZoneId = isRecurring
                        ? TimeZoneInfo.Local.Id
                        : null;
                    changed = true;
                }

                if (changed) await db.SaveChangesAsync();
                return existing;
            }

            var meeting = new MeetingEntity
            {
                GroupId = groupId,
                MeetingDate = normalizedDate,
                OrganizationId = organizationId ?? string.Empty,
                MeetingName = meetingName.Trim(),
                IsRecurring = isRecurring,
                RecurrencePattern = recurrencePattern,
                RecurrenceIntervalWeeks = intervalWeeks,
                RecurrenceTimeZoneId = isRecurring ? TimeZoneInfo.Local.Id : null
            };
            // Set after the initializer because it reads MeetingId from the object that was just
            // constructed.
            meeting.RecurrenceSeriesId = isRecurring
                ? (string.IsNullOrWhiteSpace(recurrenceSeriesId)
                    ? meeting.MeetingId
                    : recurrenceSeriesId)
                : null;
            db.Meetings.Add(meeting);
            await db.SaveChangesAsync();
            return meeting;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Does nothing when no meeting has this id. Unlike the create methods, it always saves, and a
    /// blank name becomes "Attendance meeting".
    /// </summary>
    public async Task UpdateAttendanceMeetingDetailsAsync(
        string meetingId,
        string meetingName,
        string recurrencePattern)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            var meeting = await db.Meetings.FirstOrDefaultAsync(
                item => item.MeetingId == meetingId);
            if (meeting is null) return;

            recurrencePattern = NormalizeAttendanceRecurrence(recurrencePattern);
            meeting.MeetingName = string.IsNullOrWhiteSpace(meetingName)
                ? "Attendance meeting"
                : meetingName.Trim();
            meeting.IsRecurring = recurrencePattern != "None";
            meeting.RecurrencePattern = recurrencePattern;
            meeting.RecurrenceIntervalWeeks = recurrencePattern == "Biweekly" ? 2 : 1;
            // A series id that is already set is kept, so a meeting stays in its series when its
            // pattern changes. Setting the pattern to "None" clears the series id.
            meeting.RecurrenceSeriesId = meeting.IsRecurring
                ? (string.IsNullOrWhiteSpace(meeting.RecurrenceSeriesId)
                    ? meeting.MeetingId
                    : meeting.RecurrenceSeriesId)
                : null;
            // The machine's current local time zone id is recorded on every update of a recurring
            // meeting.
            meeting.RecurrenceTimeZoneId = meeting.IsRecurring
                ? TimeZoneInfo.Local.Id
                : null;
            await db.SaveChangesAsync();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    //attendance helper

    private static string NormalizeAttendanceRecurrence(string? value)
    {
        // The match is exact and case-sensitive, so "weekly", null or any other value becomes
        // "None".
        return value switch
        {
            "Weekly" => "Weekly",
            "Biweekly" => "Biweekly",
            "Monthly" => "Monthly",
            _ => "None"
        };
    }

    /// <summary>
    /// Members that belong to the same household as <paramref name="memberId"/>
    /// within the organization. If the member has no household id, only
    /// that one member is returned.
    /// </summary>
    public async Task<IReadOnlyList<MemberEntity>> GetHouseholdMembersAsync(
        string organizationId,
        string memberId)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            // The household id comes from the member's first approved, non-deleted membership in
            // the organization. When no membership exists, the result is null.
            var householdId = await db.OrganizationMemberships
                .AsNoTracking()
                .Where(item => item.OrganizationId == organizationId
                               && item.MemberId == memberId
                               && item.Status == OrganizationMembershipStatus.Approved
                               && !item.IsDeleted)
                .Select(item => item.HouseholdId)
                .FirstOrDefaultAsync();

            // This path checks only that the member row is not deleted, not that the member is
            // approved in the organization.
            if (string.IsNullOrWhiteSpace(householdId))
                return await db.Members.AsNoTracking()
                    .Where(item => item.MemberId == memberId && !item.IsDeleted)
                    .ToListAsync();

            // Includes the requesting member, since that member's own membership carries the same
            // household id.
            var memberIds = await db.OrganizationMemberships
                .AsNoTracking()
                .Where(item => item.OrganizationId == organizationId
                               && item.HouseholdId == householdId
                               && item.Status == OrganizationMembershipStatus.Approved
                               && !item.IsDeleted)
                .Select(item => item.MemberId)
                .Distinct()
                .ToListAsync();

            return await db.Members.AsNoTracking()
                .Where(item => memberIds.Contains(item.MemberId) && !item.IsDeleted)
                .OrderBy(item => item.LastName)
                .ThenBy(item => item.FirstName)
                .ToListAsync();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    //meeting attendance
    public async Task<IReadOnlyList<AttendanceRecordEntity>> GetAttendanceForMeetingAsync(string meetingId)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            // Soft-deleted attendance records are excluded, and the records are returned
            // untracked.
            return await db.AttendanceRecords.AsNoTracking()
                .Where(a => a.MeetingId == meetingId && !a.IsDeleted).ToListAsync();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }
}
