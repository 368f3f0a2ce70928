/*
 * Decides a sync conflict from optional local and remote update times and a flag saying whether
 * the content matches.
 */
namespace CharitySync.Services;

public interface ISyncConflictPolicy
{
    SyncConflictDecision Resolve(long? localUpdatedUtc, long? remoteUpdatedUtc, bool contentMatches);
}
