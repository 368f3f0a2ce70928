/*
 * Loads a snapshot of the admin user directory, with cancellation support.
 */
namespace CharitySync.Services;

public interface IAdminUserDirectoryService
{
    Task<AdminUserDirectorySnapshot> LoadAsync(CancellationToken cancellationToken = default);
}
