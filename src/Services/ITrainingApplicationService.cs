/*
 * Reads and saves an organization's training data: its members, its recent sessions, one member by
 * id, and a session's attendances. It saves a session together with its attendances in one call.
 */
using System.Collections.Generic;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public interface ITrainingApplicationService
{
    Task<IReadOnlyList<MemberEntity>> LoadMembersAsync(string organizationId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TrainingSessionEntity>> LoadRecentSessionsAsync(string organizationId, CancellationToken cancellationToken = default);

    Task<MemberEntity?> FindMemberAsync(string memberId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loading and saving attendances take a nullable organization id, whereas the member and
    /// session lists require one.
    /// </summary>
    Task<IReadOnlyList<TrainingAttendanceEntity>> LoadAttendancesAsync(string sessionId,
        string? organizationId,
        CancellationToken cancellationToken = default);

    Task SaveAsync(TrainingSessionEntity session,
        IEnumerable<TrainingAttendanceEntity> attendances,
        string? organizationId,
        CancellationToken cancellationToken = default);
}
