/*
 * Reports the current runtime details and platform key, checks for an update, and starts one from
 * a check result with optional progress reporting.
 */
namespace CharitySync.Services;

public interface IAppUpdateService
{
    AppRuntimeDetails Current { get; }
    string PlatformKey { get; }
    Task<AppUpdateResult> CheckAsync(CancellationToken cancellationToken = default);
    Task<AppUpdateActionResult> StartUpdateAsync(AppUpdateResult result, IProgress<AppUpdateProgress>? progress = null, CancellationToken cancellationToken = default);
}
