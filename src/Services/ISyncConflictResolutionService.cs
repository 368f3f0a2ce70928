/*
 * Lists unresolved sync conflicts and resolves one by id, either by accepting the server side or
 * by retrying the local side. Each resolution reports a bool. Resolved conflicts older than a
 * retention span can be pruned, which returns a count.
 */
using System.Collections.Generic;

namespace CharitySync.Services;

public interface ISyncConflictResolutionService
{
    Task<IReadOnlyList<SyncConflictReviewItem>> GetUnresolvedAsync(CancellationToken cancellationToken = default);

    Task<bool> AcceptServerAsync(string conflictId, CancellationToken cancellationToken = default);

    Task<bool> RetryLocalAsync(string conflictId, CancellationToken cancellationToken = default);

    Task<int> PruneResolvedAsync(TimeSpan retention, CancellationToken cancellationToken = default);
}
