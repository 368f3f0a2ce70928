using CharitySync.Data;

namespace CharitySync.Services;

public interface IFirebaseSyncScopeProvider
{
    /// <summary>
    /// Builds the sync scope of the current session.
    /// </summary>
    Task<FirebaseSyncScope> BuildCurrentAsync(
        CharitySyncDbContext db,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds a lower-privilege runtime scope for a verified operator-selected
    /// organization. Personal tables remain limited to the authenticated member.
    /// </summary>
    Task<FirebaseSyncScope> BuildOrganizationAsync(
        CharitySyncDbContext db,
        string memberId,
        string organizationId,
        CancellationToken cancellationToken = default);
}
