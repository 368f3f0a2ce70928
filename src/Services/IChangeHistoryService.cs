/*
 * Lists recent change history for an organization filtered by a search string, and restores one
 * entry, both on behalf of an actor member.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public interface IChangeHistoryService
{
    Task<IReadOnlyList<ChangeHistoryEntity>> GetRecentAsync(string organizationId, string actorMemberId, string search, CancellationToken cancellationToken = default);
    Task RestoreAsync(string changeHistoryId, string actorMemberId, CancellationToken cancellationToken = default);
}
