using CharitySync.Data.Entities;
using Json = System.Text.Json;

namespace CharitySync.Services;

/// <summary>
/// Thrown when Firebase rejects a request because a synchronization quota has been
/// exhausted. <see cref="RetryAfter"/> tells how long to wait before retrying.
/// </summary>
public sealed class FirebaseRateLimitException : Exception
{
    /// <summary>
    /// The message is built once here from the current local time, so the shown resume time does
    /// not update later.
    /// </summary>
    public FirebaseRateLimitException(TimeSpan retryAfter, string? limitScope = null)
        : base(BuildMessage(retryAfter, limitScope))
    {
        RetryAfter = retryAfter;
        LimitScope = limitScope;
    }

    /// <summary>How long the server asked us to wait before retrying.</summary>
    public TimeSpan RetryAfter { get; }

    /// <c>account</c>, <c>firebase</c> or <c>debug_testing</c>, or null when the server did
    /// not identify the scope.
    public string? LimitScope { get; }

    private static string BuildMessage(TimeSpan retryAfter, string? limitScope)
    {
        // The resume time is local wall-clock now plus RetryAfter, in the short "g" format; for
        // example, 30 minutes at 14:00 shows roughly 14:30.
        var resumesAt = DateTimeOffset.Now.Add(retryAfter).ToString("g");
        // "firebase" and null both fall to the generic message; only "account" and "debug_testing"
        // have their own text.
        return limitScope switch
        {
            "account" =>
                "This account reached its administrator-set daily synchronization " +
                $"limit. Local work remains available and synchronization can resume " +
                $"after {resumesAt}; an Application Administrator can review or change " +
                "the limit in Data administration.",
            "debug_testing" =>
                "Debug/live-testing reached its fixed production Firebase safety limit. " +
                $"Testing can resume after {resumesAt}; installed user limits are unaffected.",
            _ =>
                "Firebase temporarily limited synchronization. CharitySync will retry " +
                $"after {resumesAt}."
        };
    }
}
