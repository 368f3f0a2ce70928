namespace CharitySync.Services;

/// <summary>
/// Collects metrics for one sync run, from Start through one of Complete, Cancel or Fail.
/// </summary>
public interface IFirebaseSyncMetricsService
{
    FirebaseSyncMetricsSnapshot GetSnapshot();

    /// <summary>
    /// The flags record whether this run covers organisation data, global data or both.
    /// </summary>
    void Start(string? organizationId, bool includeOrganization, bool includeGlobal);

    /// <summary>
    /// Response bytes are nullable because a size may be unknown; snapshot marks a snapshot
    /// response.
    /// </summary>
    void RecordResponse(int recordCount, long? responseBytes, bool snapshot);

    void RecordOrganizationSwitch();

    void RecordMetadataCheck(bool changesDetected);

    /// <summary>
    /// Records how many grants and records were removed, and why.
    /// </summary>
    void RecordCacheReconciliation(int removedGrantCount, int deletedRecordCount, string reason);

    void RecordCompatibility(string? minimumClientVersion, string? recommendedClientVersion);

    void Complete(int changedTableCount);

    void Cancel();

    void Fail();

    /// <summary>
    /// Counts changes left queued because the connection was lost mid-upload.
    /// </summary>
    void RecordDegradedOperation(int deferredCount);

    /// <summary>
    /// True when the named warning was already recorded within the window, so a repeat is skipped.
    /// </summary>
    Task<bool> ShouldRecordWarningMetricAsync(string name, TimeSpan window, CancellationToken cancellationToken = default);
}
