/*
 * Runs a data integrity scan and returns the resulting snapshot.
 */
namespace CharitySync.Services;

public interface IAdminDataIntegrityService
{
    Task<AdminDataIntegritySnapshot> ScanAsync(CancellationToken cancellationToken = default);
}
