/*
 * Asynchronously opens and returns a CharitySyncDbContext for data access, with cancellation.
 */
using CharitySync.Data;

namespace CharitySync.Services;

public interface IApplicationDataSessionFactory
{
    Task<CharitySyncDbContext> OpenAsync(CancellationToken cancellationToken = default);
}
