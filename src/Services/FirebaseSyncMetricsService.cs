/*
 * Keeps one immutable snapshot of sync diagnostics and replaces it under a single lock on each
 * update. A run is driven by Start, then any Record calls, then Complete, Cancel or Fail, which
 * stamp the end time and result. Start resets only the per-run request, record, byte and table
 * counters. Organization-switch, metadata, cache-hit and reconciliation counts, the last deletion
 * reason and the server versions keep carrying over across runs.
 */
namespace CharitySync.Services;

/// <summary>
/// Updates never modify an instance; they build a new one with a with-expression, so a snapshot
/// that has already been handed out never changes.
/// </summary>
public sealed record FirebaseSyncMetricsSnapshot(
    string? OrganizationId,
    bool IncludedOrganization,
    bool IncludedGlobal,
    DateTimeOffset? StartedUtc,
    DateTimeOffset? CompletedUtc,
    int RequestCount,
    int DeltaRecordCount,
    int SnapshotRecordCount,
    long ResponseBytes,
    int ChangedTableCount,
    int OrganizationSwitchCount,
    int MetadataCheckCount,
    int MetadataChangeCount,
    int CacheHitCount,
    int ReconciledGrantCount,
    int DeletedCachedRecordCount,
    string? LastCacheDeletionReason,
    string? ServerMinimumClientVersion,
    string? ServerRecommendedClientVersion,
    bool UpdateRecommended,
    string Result);

/// <summary>Thread-safe in-memory diagnostics for backend sync executions.</summary>
public sealed class FirebaseSyncMetricsService : IFirebaseSyncMetricsService
{
    private readonly object _gate = new();
    private FirebaseSyncMetricsSnapshot _snapshot = new(
        OrganizationId: null,
        IncludedOrganization: false,
        IncludedGlobal: false,
        StartedUtc: null,
        CompletedUtc: null,
        RequestCount: 0,
        DeltaRecordCount: 0,
        SnapshotRecordCount: 0,
        ResponseBytes: 0,
        ChangedTableCount: 0,
        OrganizationSwitchCount: 0,
        MetadataCheckCount: 0,
        MetadataChangeCount: 0,
        CacheHitCount: 0,
        ReconciledGrantCount: 0,
        DeletedCachedRecordCount: 0,
        LastCacheDeletionReason: null,
        ServerMinimumClientVersion: null,
        ServerRecommendedClientVersion: null,
        UpdateRecommended: false,
        Result: "Not started");

    /// <summary>
    /// Holds the last recording time for each warning name, keyed by exact ordinal match. Entries
    /// are only added or overwritten, never removed.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _warningsRecordedUtc = new(StringComparer.Ordinal);

    public void RecordDegradedOperation(int deferredCount)
    {
        // Only Result changes here. The count is clamped, so -3 produces "0 changes remain
        // queued".
        lock (_gate) _snapshot = _snapshot with { Result = $"Connection unavailable; {Math.Max(0, deferredCount)} changes remain queued" };
    }

    public Task<bool> ShouldRecordWarningMetricAsync(string name, TimeSpan window, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            // Inside the window it returns true without refreshing the stored time, so the window
            // runs from the first recording rather than the latest call. For example, with a
            // 5-minute window after a recording at t=0, a call at t=3 min returns true and a call
            // at t=6 min returns false and restarts the window.
            if (_warningsRecordedUtc.TryGetValue(name, out var last) && now - last < window)
                return Task.FromResult(true);
            _warningsRecordedUtc[name] = now;
            return Task.FromResult(false);
        }
    }

    public FirebaseSyncMetricsSnapshot GetSnapshot()
    {
        // Returning the reference is enough because the record is replaced, never mutated.
        lock (_gate) return _snapshot;
    }

    public void Start(string organizationId, bool includeOrganization, bool includeGlobal)
    {
        lock (_gate)
        {
            _snapshot = _snapshot with
            {
                OrganizationId = organizationId,
                IncludedOrganization = includeOrganization,
                IncludedGlobal = includeGlobal,
                StartedUtc = DateTimeOffset.UtcNow,
                CompletedUtc = null,
                RequestCount = 0,
                DeltaRecordCount = 0,
                SnapshotRecordCount = 0,
                ResponseBytes = 0,
                ChangedTableCount = 0,
                Result = "Synchronizing"
            };
        }
    }

    public void RecordOrganizationSwitch()
    {
        lock (_gate) _snapshot = _snapshot with { OrganizationSwitchCount = _snapshot.OrganizationSwitchCount + 1 };
    }

    public void RecordMetadataCheck(bool changesDetected)
    {
        lock (_gate)
        {
            // Each check counts once, as either a change or a cache hit. Because none of these
            // counters is ever reset, MetadataCheckCount always equals the other two summed.
            _snapshot = _snapshot with
            {
                MetadataCheckCount = _snapshot.MetadataCheckCount + 1,
                MetadataChangeCount = _snapshot.MetadataChangeCount + (changesDetected ? 1 : 0),
                CacheHitCount = _snapshot.CacheHitCount + (!changesDetected ? 1 : 0)
            };
        }
    }

    public void RecordCacheReconciliation(int removedGrantCount, int deletedRecordCount, string reason)
    {
        lock (_gate)
        {
            _snapshot = _snapshot with
            {
                ReconciledGrantCount = _snapshot.ReconciledGrantCount + Math.Max(0, removedGrantCount),
                DeletedCachedRecordCount = _snapshot.DeletedCachedRecordCount + Math.Max(0, deletedRecordCount),
                LastCacheDeletionReason = deletedRecordCount > 0 ? reason : _snapshot.LastCacheDeletionReason
            };
        }
    }

    public void RecordResponse(int recordCount, long? responseBytes, bool snapshot)
    {
        lock (_gate)
        {
            // Each call counts as one request. recordCount goes to the delta total or the snapshot
            // total depending on the flag, and a null or negative byte count adds 0.
            _snapshot = _snapshot with
            {
                RequestCount = _snapshot.RequestCount + 1,
                DeltaRecordCount = _snapshot.DeltaRecordCount + (snapshot ? 0 : recordCount),
                SnapshotRecordCount = _snapshot.SnapshotRecordCount + (snapshot ? recordCount : 0),
                ResponseBytes = _snapshot.ResponseBytes + Math.Max(0L, responseBytes ?? 0L)
            };
        }
    }

    public void RecordCompatibility(string minimumClientVersion, string recommendedClientVersion)
    {
        lock (_gate)
        {
            _snapshot = _snapshot with
            {
                ServerMinimumClientVersion = minimumClientVersion,
                ServerRecommendedClientVersion = recommendedClientVersion,
                UpdateRecommended = !string.IsNullOrWhiteSpace(recommendedClientVersion) &&
                    FirebaseSyncContract.CompareVersions(FirebaseSyncContract.CurrentClientVersion, recommendedClientVersion) < 0
            };
        }
    }
    public void Complete(int changedTableCount) => Finish("Completed", changedTableCount);
    /// <summary>
    /// Cancel and Fail keep whatever table count is already stored rather than taking a new one.
    /// </summary>
    public void Cancel() => Finish("Canceled", _snapshot.ChangedTableCount);
    public void Fail() => Finish("Failed", _snapshot.ChangedTableCount);

    /// <summary>
    /// Sets CompletedUtc, the table count and Result together, and leaves every accumulated counter
    /// as it was.
    /// </summary>
    private void Finish(string result, int changedTableCount)
    {
        lock (_gate)
        {
            _snapshot = _snapshot with
            {
                CompletedUtc = DateTimeOffset.UtcNow,
                ChangedTableCount = changedTableCount,
                Result = result
            };
        }
    }
}
