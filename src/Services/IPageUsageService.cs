/*
 * Tracks navigation per member. It records visits and returns the most-used routes, limited by
 * maximumCount, and the last route. It also stores the last organization id and name and the
 * startup destination, and checks whether a route can be restored. The member id may be null
 * throughout.
 */
namespace CharitySync.Services;

public interface IPageUsageService
{
    void RecordVisit(string? memberId, string? route);

    IReadOnlyList<string> GetMostUsedRoutes(string? memberId, int maximumCount);

    string? GetLastRoute(string? memberId);

    void SetLastOrganization(string? memberId, string? organizationId, string? organizationName = null);

    string? GetLastOrganization(string? memberId);

    string? GetLastOrganizationName(string? memberId);

    AppStartupDestination GetStartupDestination(string? memberId);

    void SetStartupDestination(string? memberId, AppStartupDestination destination);

    bool IsRestorableRoute(string? route);
}
