/*
 * Counts this device's Firebase use for the current UTC day behind one lock. A request is reserved
 * before it is sent, a response's declared length is checked against the bytes left, and the
 * response's actual size is then recorded. Deletions are reserved by an organisation, table and
 * record key. Every method except ReleaseDeleteOperation first calls Roll, which zeroes the
 * counters when the UTC date changes, and GetSnapshot reports the request and byte totals with
 * their limits.
 */
namespace CharitySync.Services;

public sealed record FirebaseDailyUsageSnapshot(
    int RequestCount,
    int MaximumRequests,
    long ResponseBytes,
    long MaximumResponseBytes);

/// <summary>
/// This device's Firebase allowance for one UTC calendar day: 2,400 requests and 128 MiB of
/// responses, and 500 record deletions. The counts start again at midnight UTC.
/// </summary>
public sealed class FirebaseDailyUsageGuard : IFirebaseDailyUsageGuard
{
    public const int MaximumRequests = 2400;
    public const long MaximumResponseBytes = 128L * 1024 * 1024;
    public const int MaximumDeletes = 500;

    private readonly object _gate = new();
    private DateOnly _day = DateOnly.FromDateTime(DateTime.UtcNow);
    private int _requestCount;
    private long _responseBytes;
    private int _deleteCount;
    private readonly HashSet<string> _reservedDeletes = new(StringComparer.Ordinal);

    public FirebaseDailyUsageSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            Roll();
            return new FirebaseDailyUsageSnapshot(_requestCount, MaximumRequests, _responseBytes, MaximumResponseBytes);
        }
    }

    public void ReserveRequest()
    {
        lock (_gate)
        {
            Roll();
            if (_requestCount >= MaximumRequests)
                throw new InvalidOperationException($"This device reached today's limit of {MaximumRequests:N0} Firebase requests. Synchronization resumes after midnight UTC.");
            _requestCount++;
        }
    }

    public void CheckDeclaredResponseSize(long? contentLength)
    {
        lock (_gate)
        {
            Roll();
            // Null, zero and negative lengths pass; otherwise the length must fit what is left.
            // For example, with 120 MiB already recorded, a declared 9 MiB exceeds the 8 MiB left
            // and throws.
            if (contentLength is > 0 && contentLength.Value > MaximumResponseBytes - _responseBytes)
                throw new InvalidOperationException("This device reached today's Firebase download limit. Synchronization resumes after midnight UTC.");
        }
    }

    public void RecordResponse(long responseBytes)
    {
        lock (_gate)
        {
            Roll();
            // Comparing with the bytes left cannot overflow, since _responseBytes never exceeds
            // the maximum; when this throws, nothing is recorded.
            if (responseBytes < 0 || responseBytes > MaximumResponseBytes - _responseBytes)
                throw new InvalidOperationException("This device reached today's Firebase download limit. Synchronization resumes after midnight UTC.");
            _responseBytes += responseBytes;
        }
    }

    public Task ReserveDeleteOperationAsync(string organizationId, string tableName, string recordId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            Roll();
            var key = $"{organizationId}|{tableName}|{recordId}";
            // A key that is still reserved passes even at the limit, and because Add returns false
            // for it, it is not counted twice.
            if (!_reservedDeletes.Contains(key) && _deleteCount >= MaximumDeletes)
                throw new FirebaseIncrementalSyncService.DailyUploadLimitException(
                    $"This device reached today's limit of {MaximumDeletes:N0} deletions. The remaining changes stay queued until after midnight UTC.");
            if (_reservedDeletes.Add(key)) _deleteCount++;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Releases the reservation once the delete was settled; the day's count keeps it.
    /// </summary>
    public void ReleaseDeleteOperation(string organizationId, string tableName, string recordId)
    {
        lock (_gate) _reservedDeletes.Remove($"{organizationId}|{tableName}|{recordId}");
    }

    /// <summary>
    /// Clears the three counters on a new UTC date but keeps _reservedDeletes, so keys reserved
    /// before midnight still pass without being counted.
    /// </summary>
    private void Roll()
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (today == _day) return;
        _day = today;
        _requestCount = 0;
        _responseBytes = 0;
        _deleteCount = 0;
    }
}
