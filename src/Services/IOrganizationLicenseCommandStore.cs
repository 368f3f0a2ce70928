using CharitySync.Data.Entities;

namespace CharitySync.Services;

/// <summary>
/// Durable store for license commands, so that a pending command and its outcome survive restarts.
/// </summary>
public interface IOrganizationLicenseCommandStore
{
    /// <summary>
    /// The pending command is looked up by organisation, member and uid together.
    /// </summary>
    Task<OrganizationLicenseCommandEntity?> GetPendingAsync(string organizationId,
        string memberId,
        string uid,
        CancellationToken cancellationToken = default);

    Task SaveAsync(OrganizationLicenseCommandEntity command, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists the appliedLicences/{organisationId} reconciliation item together with the documented
    /// durable mark, so a concurrent SaveAsync of a pending command cannot erase the outcome.
    /// </summary>
    Task RecordOutcomeAsync(OrganizationLicenseCommandEntity command,
        string outcome,
        string proofJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records that the outcome of a command is unknown.
    /// </summary>
    Task RecordUncertaintyAsync(OrganizationLicenseCommandEntity command, CancellationToken cancellationToken = default);
}
