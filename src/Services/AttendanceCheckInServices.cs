using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Recurrence and naming settings used when an attendance session is created on demand.
/// </summary>
public sealed record AttendanceCheckInCreateOptions(
    bool IsRecurring,
    string? RecurrenceSeriesId,
    string? RecurrencePattern,
    int RecurrenceIntervalWeeks,
    DateTime? RecurrenceEndsOn,
    string? RecurrenceTimeZoneId,
    string? MeetingName)
{
    /// <summary>
    /// Copies a meeting's recurrence settings so an on-demand kiosk attendance session matches the source template.
    /// </summary>
    public static AttendanceCheckInCreateOptions FromMeeting(MeetingEntity meeting)
        => new(
            meeting.IsRecurring,
            meeting.RecurrenceSeriesId,
            meeting.RecurrencePattern,
            meeting.RecurrenceIntervalWeeks,
            meeting.RecurrenceEndsOn,
            meeting.RecurrenceTimeZoneId,
            meeting.MeetingName);
}

/// <summary>
/// Presentation-independent choice shown when a group has more than one open meeting.
/// </summary>
public sealed record AttendanceMeetingChoice(string MeetingId, string DisplayName, DateTime MeetingDate);

/// <summary>
/// Presentation-independent choice shown when a phone number belongs to more than one person.
/// </summary>
public sealed record AttendanceHouseholdMember(string MemberId, string DisplayName, bool IsSelf);

/// <summary>
/// Result of the first attendance attempt. The platform shell can ask a needed question,
/// then pass the selected answer into <see cref="AttendanceCheckInService.CheckInAsync"/>.
/// </summary>
public sealed record AttendanceCheckInResolution(
    bool SelectionRequired,
    string? MeetingId,
    IReadOnlyList<AttendanceMeetingChoice> Meetings,
    IReadOnlyList<AttendanceHouseholdMember> HouseholdMembers);

/// <summary>
/// User-facing result after scan or phone attendance is recorded.
/// </summary>
public sealed record AttendanceCheckInReceipt(
    string MeetingId,
    string GroupName,
    DateTime MeetingDate,
    bool AlreadyCheckedIn,
    int CheckedInCount = 1);

/// <summary>
/// A meeting's check-in code, its QR/NFC link and when the code stops working.
/// </summary>
public sealed record AttendanceCheckInSession(
    string MeetingId,
    string Code,
    string CheckInLink,
    DateTime ExpiresAtUtc,
    bool IsRecurring);
