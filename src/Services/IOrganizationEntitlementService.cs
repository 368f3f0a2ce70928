/*
 * Narrows locally granted view and table access levels for a member in an organization. Each
 * narrowing has an asynchronous form and a synchronous Cached form. Alongside these sit a refresh
 * call for a member, Enabled and RequiresRefresh flags, observers for revision numbers, and a
 * session reset.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public interface IOrganizationEntitlementService
{
    bool Enabled { get; }

    bool RequiresRefresh { get; }

    Task RefreshAsync(string? memberId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Restricts a whole map of local grants at once, keyed by name, and returns a read-only map of
    /// the same shape.
    /// </summary>
    Task<IReadOnlyDictionary<string, ViewAccessLevel>> RestrictAsync(
        string? memberId,
        string organizationId,
        IReadOnlyDictionary<string, ViewAccessLevel> localGrants,
        CancellationToken cancellationToken = default);

    ViewAccessLevel RestrictCached(string? memberId, string organizationId, string viewName, ViewAccessLevel localLevel);

    Task<ViewAccessLevel> RestrictTableAsync(
        string? memberId,
        string organizationId,
        string tableName,
        ViewAccessLevel localLevel,
        CancellationToken cancellationToken = default);

    ViewAccessLevel RestrictTableCached(string? memberId, string organizationId, string tableName, ViewAccessLevel localLevel);

    /// <summary>
    /// License revisions are observed per organization, whose id may be null. Authorization
    /// revisions carry no organization id.
    /// </summary>
    Task ObserveLicenseRevisionAsync(string? organizationId, long revision, CancellationToken cancellationToken = default);
    Task ObserveAuthorizationRevisionAsync(long revision, CancellationToken cancellationToken = default);

    void ClearSession();
}
