/*
 * Checks whether an organization, and optionally global data, has changed. It also acknowledges
 * the current state, given the same organization id and includeGlobal flag.
 */
namespace CharitySync.Services;

public interface IFirebaseSyncChangeProbe
{
    Task<FirebaseSyncChangeProbeResult> CheckAsync(
        string organizationId,
        bool includeGlobal,
        CancellationToken cancellationToken = default);

    Task AcknowledgeCurrentAsync(
        string organizationId,
        bool includeGlobal,
        CancellationToken cancellationToken = default);
}
