/*
 * Produces a lifecycle assessment for one organization, given its id.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CharitySync.Services;

public interface IOrganizationLifecycleService
{
    Task<OrganizationLifecycleAssessment> AssessAsync(
        string organizationId,
        CancellationToken cancellationToken = default);
}
