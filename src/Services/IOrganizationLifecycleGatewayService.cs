/*
 * Drives an organization's lifecycle remotely. A closure request takes the backupSha256 and
 * assessmentSha256 strings and an optional reason. Cancel, archive and restore take the request
 * id, and review also takes an approve flag. Every call, including the plain read, returns the
 * remote lifecycle state.
 */
namespace CharitySync.Services;

public interface IOrganizationLifecycleGatewayService
{
    Task<OrganizationLifecycleRemoteState> GetAsync(string organizationId, CancellationToken cancellationToken = default);

    Task<OrganizationLifecycleRemoteState> RequestClosureAsync(string organizationId,
        string backupSha256, string assessmentSha256, string? reason,
        CancellationToken cancellationToken = default);

    Task<OrganizationLifecycleRemoteState> CancelAsync(string organizationId,
        string requestId, CancellationToken cancellationToken = default);

    Task<OrganizationLifecycleRemoteState> ReviewAsync(string organizationId,
        string requestId, bool approve, CancellationToken cancellationToken = default);

    Task<OrganizationLifecycleRemoteState> ArchiveAsync(string organizationId,
        string requestId, CancellationToken cancellationToken = default);

    Task<OrganizationLifecycleRemoteState> RestoreAsync(string organizationId,
        string requestId, CancellationToken cancellationToken = default);
}
