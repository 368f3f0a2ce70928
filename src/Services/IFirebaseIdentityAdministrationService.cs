/*
 * Administers Firebase identities. An audit returns a read-only list of items for one
 * organization, and an orphan is disabled by its uid alone.
 */
using System.Collections.Generic;

namespace CharitySync.Services;

public interface IFirebaseIdentityAdministrationService
{
    Task<IReadOnlyList<FirebaseIdentityAuditItem>> AuditAsync(
        string organizationId,
        CancellationToken cancellationToken = default);

    Task DisableOrphanAsync(string uid, CancellationToken cancellationToken = default);
}
