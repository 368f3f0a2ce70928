/*
 * Turns a failed outbox message into display text: the Unix-seconds timestamp becomes a local
 * short date-time, and the status comes from the last error or, if none is recorded, from the
 * attempt count.
 */
namespace CharitySync.Services;

public sealed record SyncOutboxDeadLetter(
    string MessageId,
    string TableName,
    long OccurredUtc,
    int AttemptCount,
    string? LastError)
{
    public string OccurredDisplay => UnixTimeDisplay.Format(OccurredUtc);

    public string StatusDisplay =>
        string.IsNullOrWhiteSpace(LastError)
            ? AttemptCount >= 5
                ? "Synchronization needs attention."
                : "Waiting for an eligible synchronization pass."
            : LastError;

    public bool IsVersionConflict =>
        LastError?.Contains("Version conflict", StringComparison.OrdinalIgnoreCase) is true;
}

internal static class UnixTimeDisplay
{
    public static string Format(long value)
    {
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(value)
                .ToLocalTime()
                .ToString("g");
        }
        catch (ArgumentOutOfRangeException)
        {
            return "Unknown";
        }
    }
}
