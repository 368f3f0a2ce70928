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

    /// <summary>
    /// Reserves one of today's record deletions before the delete is sent; a key already reserved
    /// is not counted twice.
    /// </summary>
    Task ReserveDeleteOperationAsync(string organizationId, string tableName, string recordId, CancellationToken cancellationToken = default);

    void ReleaseDeleteOperation(string organizationId, string tableName, string recordId);
}
