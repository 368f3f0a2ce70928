/*
 * Diagnostics contract: capture a snapshot of application state, and clear the logs.
 */
namespace CharitySync.Services;

public interface IApplicationDiagnosticsService
{
    Task<ApplicationDiagnosticsSnapshot> CaptureAsync(CancellationToken cancellationToken = default);
    Task ClearLogsAsync(CancellationToken cancellationToken = default);
}
