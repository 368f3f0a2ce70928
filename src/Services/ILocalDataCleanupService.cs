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
}
