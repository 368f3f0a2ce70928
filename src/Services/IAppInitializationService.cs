/*
 * Startup contract: prepare the database, and run post-login tasks for a given member and
 * organization.
 */
namespace CharitySync.Services;

public interface IAppInitializationService
{
    Task EnsureDatabaseReadyAsync(CancellationToken cancellationToken = default);
    Task RunPostLoginTasksAsync(string memberId, string organizationId, CancellationToken cancellationToken = default);
}
