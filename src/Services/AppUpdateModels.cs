
namespace CharitySync.Services;

/// <summary>
/// Only State and Message are required; the remaining details stay null unless supplied.
/// </summary>
public sealed record AppUpdateResult(
    AppUpdateState State,
    string Message,
    string? LatestVersion = null,
    string? LatestBuild = null,
    string? UpdateUrl = null,
    string? ReleaseNotes = null,
    DateTimeOffset? PublishedAtUtc = null,
    string? Sha256 = null,
    long? SizeBytes = null,
    string? FileName = null);

public sealed record AppUpdateProgress(long BytesReceived, long? TotalBytes)
{
    /// <summary>
    /// Unknown or non-positive totals report zero progress; the clamp keeps overshoot at 1, so 150
    /// of 100 bytes gives 1.0.
    /// </summary>
    public double Fraction => TotalBytes is > 0
        ? Math.Clamp(BytesReceived / (double)TotalBytes.Value, 0d, 1d)
        : 0d;
}

public sealed record AppUpdateActionResult(bool Success, string Message);

/// <summary>
/// The running app as the About page shows it; Device is blank when the platform reports none.
/// </summary>
public sealed record AppRuntimeDetails(
    string ApplicationName,
    string PackageName,
    string Version,
    string Build,
    string Platform,
    string OperatingSystem,
    string Device);
