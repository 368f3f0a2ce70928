/*
 * Captures a snapshot of administrative health, with cancellation support.
 */
namespace CharitySync.Services;

public interface IAdminHealthService
{
    Task<AdminHealthSnapshot> CaptureAsync(CancellationToken cancellationToken = default);
}
