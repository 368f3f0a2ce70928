/*
 * Exposes app-wide sync state: syncing, offline, pending and failed counts, last success, status
 * text and detail text. MarkSyncStarted is synchronous, while the completed, canceled and failed
 * markers are asynchronous. The failed marker takes the causing exception.
 */
namespace CharitySync.Services;

public interface IGlobalSyncStatusService
{
    bool IsSyncing { get; }
    bool IsOffline { get; }
    int PendingCount { get; }
    int FailedCount { get; }
    DateTimeOffset? LastSuccessfulSync { get; }
    string StatusText { get; }
    string DetailText { get; }
    bool HasDeferredRefresh { get; }

    void Start();
    void MarkSyncStarted();
    Task MarkSyncCompletedAsync(CancellationToken cancellationToken = default);
    Task MarkSyncCanceledAsync(CancellationToken cancellationToken = default);
    Task MarkSyncFailedAsync(Exception exception, CancellationToken cancellationToken = default);
    void SetDeferredRefresh(bool value, string? reason = null);
    Task RefreshOutboxAsync(CancellationToken cancellationToken = default);
}
