/*
 * Incremental sync for an active organization, which callers set and which may be null. It can
 * sync that organization, optionally with global data, or sync global data alone.
 */
namespace CharitySync.Services;

public interface IFirebaseIncrementalSyncService
{
    void SetActiveOrganization(string? organizationId);
    Task SynchronizeActiveOrganizationAsync(bool includeGlobal = false, CancellationToken cancellationToken = default);
    Task SynchronizeGlobalAsync(CancellationToken cancellationToken = default);
}
