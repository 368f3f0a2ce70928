/*
 * Imports seed pack JSON from a stream, either generally or as initial setup. A separate call
 * checks whether initial setup is currently allowed.
 */
namespace CharitySync.Services;

public interface ISeedPackService
{
    Task<SeedPackImportResult> ImportAsync(Stream json, CancellationToken cancellationToken = default);

    Task<bool> IsInitialSetupAllowedAsync(CancellationToken cancellationToken = default);

    Task<SeedPackImportResult> ImportInitialSetupAsync(Stream json, CancellationToken cancellationToken = default);
}
