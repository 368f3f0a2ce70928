namespace CharitySync.Services;

/// <summary>
/// Daily request and response-size budget for Firebase calls; GetSnapshot reports the current
/// usage.
/// </summary>
public interface IFirebaseDailyUsageGuard
{
    FirebaseDailyUsageSnapshot GetSnapshot();

    void ReserveRequest();

    /// <summary>
    /// Content length is nullable because a response may not declare its size.
    /// </summary>
    void CheckDeclaredResponseSize(long? contentLength);

    void RecordResponse(long responseBytes);
}
