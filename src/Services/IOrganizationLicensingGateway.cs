/*
 * Fetches an organization's license context, optionally as a preview. It also issues a license
 * from a JSON payload string and returns an issue result.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public interface IOrganizationLicensingGateway
{
    Task<OrganizationLicenseContext> GetContextAsync(
        string organizationId,
        bool preview = false,
        CancellationToken cancellationToken = default);

    Task<OrganizationLicenseIssueResult> IssueAsync(string payloadJson,
        CancellationToken cancellationToken = default);
}
