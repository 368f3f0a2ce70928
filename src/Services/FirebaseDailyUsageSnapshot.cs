namespace CharitySync.Services;

/// <summary>
/// Firebase use of this device for the current UTC day against its emergency limits.
/// </summary>
public sealed record FirebaseDailyUsageSnapshot(
    int RequestCount,
    int MaximumRequests,
    long ResponseBytes,
    long MaximumResponseBytes);
