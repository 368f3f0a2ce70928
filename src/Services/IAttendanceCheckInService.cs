/*
 * Attendance check-in for organization meetings: create a session for a meeting or look up an
 * existing one, resolve a code, and check members in by code.
 */
namespace CharitySync.Services;

public interface IAttendanceCheckInService
{
    Task<AttendanceCheckInSession> CreateAsync(string organizationId, string meetingId, CancellationToken cancellationToken = default);
    Task<AttendanceCheckInSession> CreateAsync(string organizationId, string meetingId, AttendanceCheckInCreateOptions options, CancellationToken cancellationToken = default);
    /// <summary>
    /// recurrenceSeriesId is optional, and the nullable result allows for no existing session.
    /// </summary>
    Task<AttendanceCheckInSession?> GetExistingAsync(string organizationId, string meetingId, string? recurrenceSeriesId = null, CancellationToken cancellationToken = default);
    Task<AttendanceCheckInResolution> ResolveAsync(string organizationId, string code, CancellationToken cancellationToken = default);
    /// <summary>
    /// meetingId and memberIds are optional and default to null.
    /// </summary>
    Task<AttendanceCheckInReceipt> CheckInAsync(string organizationId, string code, string? meetingId = null, IReadOnlyCollection<string>? memberIds = null, CancellationToken cancellationToken = default);
}
