/*
 * Immutable per-account sync usage record that holds today's and last-30-day counters plus the
 * daily limits, and derives display strings and utilization ratios from them. StatusText and
 * IsNearLimit build on the two utilization ratios, and the byte-count texts share FormatBytes.
 */
using System;

namespace CharitySync.Services;

public sealed record FirebaseSyncUsageUser(
    string Uid,
    string MemberId,
    string Email,
    string DisplayName,
    bool Disabled,
    int TodayRequestCount,
    long TodayResponseBytes,
    int TodayDeltaRequestCount,
    int TodaySnapshotRequestCount,
    int TodaySnapshotTablePageCount,
    int TodayDebugRequestCount,
    long TodayDebugResponseBytes,
    int TodayDeniedRequestCount,
    int Last30RequestCount,
    long Last30ResponseBytes,
    int Last30SnapshotRequestCount,
    int Last30SnapshotTablePageCount,
    int Last30DeniedRequestCount,
    long? LastRequestAtUtc,
    int DailyRequestLimit,
    long DailyResponseByteLimit,
    bool UsesCustomLimits,
    string LastClientMode)
{
  /// <summary>
  /// Falls back from display name to email to Uid, treating whitespace-only values as missing.
  /// </summary>
  public string AccountName => string.IsNullOrWhiteSpace(DisplayName)
      ? (string.IsNullOrWhiteSpace(Email) ? Uid : Email)
      : DisplayName;

  public string EmailText => !string.IsNullOrWhiteSpace(Email)
      ? Email
      : "No sign-in email";

  public string TodayRequestsText => $"{TodayRequestCount:N0} / {DailyRequestLimit:N0}";

  public string TodayDownloadedText =>
      FormatBytes(TodayResponseBytes) + " / " + FormatBytes(DailyResponseByteLimit);

  public string Last30UsageText =>
      $"{Last30RequestCount:N0} requests • {FormatBytes(Last30ResponseBytes)}";

  public string TodayPayloadRequestsText =>
      $"{TodayDeltaRequestCount:N0} delta • {TodaySnapshotRequestCount:N0} snapshot payloads " +
      $"({TodaySnapshotTablePageCount:N0} table pages)";

  /// <summary>
  /// Null, zero or negative timestamps read as no sync; other values are Unix milliseconds
  /// converted to local time and shown in the current culture's short date/time pattern.
  /// </summary>
  public string LastRequestText =>
      !LastRequestAtUtc.HasValue || LastRequestAtUtc.Value <= 0
          ? "No tracked sync"
          : DateTimeOffset
              .FromUnixTimeMilliseconds(LastRequestAtUtc.Value)
              .ToLocalTime()
              .ToString("g");

  public string LimitSourceText => UsesCustomLimits
      ? "Custom administrator limit"
      : "Application default";

  /// <summary>
  /// Checks run in priority order, so a disabled account reports disabled even when it also has
  /// denied requests.
  /// </summary>
  public string StatusText
  {
    get
    {
      if (Disabled)
        return "Sign-in disabled";
      if (TodayDeniedRequestCount > 0)
        return $"{TodayDeniedRequestCount:N0} denied today";
      if (IsNearLimit)
        return "Approaching limit";
      return "Available";
    }
  }

  /// <summary>
  /// A limit of zero or below yields 0 instead of dividing by zero; clamping makes any overuse read
  /// as 1.
  /// </summary>
  public double RequestUtilization => DailyRequestLimit <= 0
      ? 0
      : Math.Clamp((double)TodayRequestCount / DailyRequestLimit, 0, 1);

  public double DownloadUtilization => DailyResponseByteLimit <= 0
      ? 0
      : Math.Clamp((double)TodayResponseBytes / DailyResponseByteLimit, 0, 1);

  /// <summary>
  /// Either ratio reaching 0.80 qualifies; for example, 800 of 1000 requests gives 0.8. Denied
  /// requests also count.
  /// </summary>
  public bool IsNearLimit =>
      Math.Max(RequestUtilization, DownloadUtilization) >= 0.80 ||
      TodayDeniedRequestCount > 0;

  /// <summary>
  /// Uses binary units with up to two decimals; for example, 1536 becomes 1.5 KiB, while 1023 and
  /// negative values stay in plain bytes.
  /// </summary>
  public static string FormatBytes(long bytes)
  {
    if (bytes >= 1024L * 1024L * 1024L)
      return $"{bytes / 1073741824.0:0.##} GiB";
    if (bytes >= 1024L * 1024L)
      return $"{bytes / 1048576.0:0.##} MiB";
    if (bytes >= 1024L)
      return $"{bytes / 1024.0:0.##} KiB";
    return $"{bytes:N0} B";
  }
}
