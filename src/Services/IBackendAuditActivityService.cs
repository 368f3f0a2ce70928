/*
 * Fetches recent backend audit activity for an organization, up to limit entries (200 by default),
 * either as a list or as a wrapped result.
 */
namespace CharitySync.Services;

public interface IBackendAuditActivityService
{
    Task<IReadOnlyList<BackendAuditActivity>> GetRecentAsync(string organizationId, int limit = 200, CancellationToken cancellationToken = default);
    Task<BackendAuditActivityResult> GetRecentResultAsync(string organizationId, int limit = 200, CancellationToken cancellationToken = default);
}
