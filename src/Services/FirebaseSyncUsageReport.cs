/*
 * Holds one UTC day's usage snapshot with its default and debug limits, and derives dashboard
 * totals from the per-user rows.
 */
namespace CharitySync.Services;

public sealed record FirebaseSyncUsageReport(
    long GeneratedAtUtc,
    string UtcDay,
    int DefaultDailyRequestLimit,
    long DefaultDailyResponseByteLimit,
    int DebugDailyRequestLimit,
    long DebugDailyResponseByteLimit,
    IReadOnlyList<FirebaseSyncUsageUser> Users)
{
    /// <summary>
    /// A user whose requests were all denied today still counts as active.
    /// </summary>
    public int ActiveUsersToday => Users.Count(user => user.TodayRequestCount > 0 || user.TodayDeniedRequestCount > 0);

    public int RequestsToday => Users.Sum(user => user.TodayRequestCount);

    public long DownloadedToday => Users.Sum(user => user.TodayResponseBytes);

    public int UsersNeedingAttention => Users.Count(user => user.IsNearLimit);
}
