/*
 * Defines administrator health checks and a snapshot that tallies them by state and renders a
 * plain-text support summary. Each check maps its state to display text, and the snapshot derives
 * its counts and overall line from its check list.
 */
using System.Text;

namespace CharitySync.Services;

public sealed record AdminHealthCheck(
    string Key,
    string Title,
    AdminHealthState State,
    string Summary,
    string Detail,
    string RecommendedAction)
{
    /// <summary>
    /// Any other state, including an integer cast to an unlisted value, shows as "Unavailable".
    /// </summary>
    public string StateText => State switch
    {
        AdminHealthState.Healthy => "Healthy",
        AdminHealthState.Attention => "Needs attention",
        AdminHealthState.Critical => "Critical",
        _ => "Unavailable"
    };
}

public sealed record AdminHealthInputs(
    bool DatabaseAvailable,
    int PendingMigrationCount,
    int PendingOutboxCount,
    int DeadLetterCount,
    int UnresolvedConflictCount,
    bool FirebaseEnabled,
    FirebaseDailyUsageSnapshot DailyUsage,
    RemoteSyncMonitorSnapshot Monitor,
    FirebaseSyncMetricsSnapshot Metrics,
    string AppCheckStatus);

public sealed record AdminHealthSnapshot(
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<AdminHealthCheck> Checks)
{
    public int CriticalCount => Checks.Count(check => check.State == AdminHealthState.Critical);
    public int AttentionCount => Checks.Count(check => check.State == AdminHealthState.Attention);
    public int HealthyCount => Checks.Count(check => check.State == AdminHealthState.Healthy);

    /// <summary>
    /// Critical outranks attention. One critical and three attention checks read "1 critical
    /// issue", while zero critical and two attention read "2 items need attention".
    /// </summary>
    public string OverallText => CriticalCount > 0
        ? $"{CriticalCount} critical issue{(CriticalCount == 1 ? string.Empty : "s")}"
        : AttentionCount > 0
            ? $"{AttentionCount} item{(AttentionCount == 1 ? string.Empty : "s")} need attention"
            : "All monitored systems healthy";

    public string ToSupportSummary()
    {
        var builder = new StringBuilder()
            .AppendLine("CharitySync administrator health summary")
            .AppendLine($"Captured UTC: {CapturedAtUtc:O}")
            .AppendLine($"Overall: {OverallText}");

        // A blank line precedes each check's block, and an empty list leaves only the three header
        // lines.
        foreach (var check in Checks)
        {
            builder.AppendLine()
                   .AppendLine($"[{check.StateText}] {check.Title}")
                   .AppendLine(check.Summary)
                   .AppendLine(check.Detail)
                   .AppendLine($"Recommended action: {check.RecommendedAction}");
        }

        // TrimEnd removes the newline left by the final AppendLine.
        return builder.ToString().TrimEnd();
    }
}
