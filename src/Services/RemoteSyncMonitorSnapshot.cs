/*
 * Captures a point-in-time view of remote sync monitoring: app and session readiness, signal
 * streaming status, attempt and success times, fallback and backoff deadlines, and failure count.
 */
namespace CharitySync.Services;

/// <summary>
/// As a positional record, instances compare by value across all eleven fields, so two snapshots
/// are equal only when every field matches.
/// </summary>
public sealed record RemoteSyncMonitorSnapshot(
    bool IsAppActive,
    bool IsSessionReady,
    string ActiveOrganizationId,
    bool SignalStreamingConfigured,
    bool SignalStreamActive,
    string LastTrigger,
    DateTimeOffset? LastAttemptUtc,
    DateTimeOffset? LastSuccessUtc,
    DateTimeOffset? NextFallbackDueUtc,
    DateTimeOffset? FailureBackoffUntilUtc,
    int ConsecutiveFailures);
