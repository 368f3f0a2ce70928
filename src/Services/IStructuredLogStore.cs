/*
 * Exposes the structured log's path, reads recent diagnostic entries limited by maximumEntries,
 * and clears the log.
 */
namespace CharitySync.Services;

public interface IStructuredLogStore
{
    string LogPath { get; }

    Task<IReadOnlyList<ApplicationDiagnosticEntry>> ReadRecentAsync(
        int maximumEntries,
        CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
