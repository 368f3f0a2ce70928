/*
 * Creates a database backup and returns a string, with optional cancellation.
 */
namespace CharitySync.Services;

public interface IVerifiedDatabaseBackupService
{
    Task<string> CreateAsync(CancellationToken cancellationToken = default);
}
