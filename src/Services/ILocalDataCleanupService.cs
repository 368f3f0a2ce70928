using CharitySync.Data;

namespace CharitySync.Services;

/// <summary>
/// Removes locally cached data of organisations whose access was revoked, and clears the cache on
/// logout.
/// </summary>
public interface ILocalDataCleanupService
{
    /// <summary>
    /// Same purge as the overload below, for the signed-in member.
    /// </summary>
    Task PurgeRevokedOrganizationCachesForCurrentUserAsync(CancellationToken cancellationToken = default);

    Task PurgeRevokedOrganizationCachesAsync(
        string memberId,
        CancellationToken cancellationToken = default);

    Task ClearLocalCacheForLogoutAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gives queued changes that stopped at the attempt limit for a reason the server may lift
    /// (such as a suspended organization) a fresh set of attempts.
    /// </summary>
    Task RequeueRetryableLocalWorkAsync(CharitySyncDbContext db, CancellationToken cancellationToken = default);

    /// <summary>
    /// Leaves the change queued without spending an attempt, noting why it waits.
    /// </summary>
    Task DeferAttemptAsync(CharitySyncDbContext db, string reasonCode, string message, CancellationToken cancellationToken = default);
}
