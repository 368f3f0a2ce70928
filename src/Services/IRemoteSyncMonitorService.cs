/*
 * Controls the remote sync monitor. It starts and stops it and feeds it the app-active and
 * session-ready states and per-organization poll intervals in seconds. It also triggers a manual
 * sync and reads diagnostics.
 */
namespace CharitySync.Services;

public interface IRemoteSyncMonitorService
{
    void Start();
    Task StopAsync();
    void SetAppActive(bool isActive);
    void SetSessionReady(bool isReady);
    void UpdateOrganizationPollInterval(string? organizationId, int intervalSeconds);
    Task<RemoteSyncManualResult> SynchronizeNowAsync(CancellationToken cancellationToken = default);

    RemoteSyncMonitorSnapshot GetDiagnosticsSnapshot();
}
