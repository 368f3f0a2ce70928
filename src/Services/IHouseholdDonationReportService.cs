/*
 * Builds household donation reports for an organization over a date range, optionally grouped by
 * household. It also resolves a member's donation scope, which requires HouseholdDetails access
 * unless the caller passes another level.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public interface IHouseholdDonationReportService
{
    Task<HouseholdDonationReport> BuildAsync(
        string organizationId,
        DateTime from,
        DateTime to,
        bool groupByHousehold,
        CancellationToken cancellationToken = default);

    Task<HouseholdDonationScope> ResolveScopeAsync(
        string organizationId,
        string memberId,
        bool includeHousehold,
        HouseholdGivingAccessLevel requiredAccess = HouseholdGivingAccessLevel.HouseholdDetails,
        CancellationToken cancellationToken = default);
}
