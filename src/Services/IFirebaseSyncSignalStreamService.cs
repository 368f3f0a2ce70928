/*
 * Listens on the sync signal stream for an organization id, which may be null, under a required
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CharitySync.Services;

public interface IFirebaseSyncSignalStreamService
{
    Task ListenAsync(string? organizationId, CancellationToken cancellationToken);
}
