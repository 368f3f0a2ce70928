/*
 * Builds an organization's donation statement for a year, optionally grouped by household, with an
 * optional member id and acknowledgment text.
 */
namespace CharitySync.Services;

public interface IDonationStatementService
{
    Task<DonationStatementReport> BuildAsync(string organizationId, int year, bool groupByHousehold, string? memberId = null, string? acknowledgmentText = null, CancellationToken cancellationToken = default);
}
