using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;
namespace CharitySync.Services;
public sealed partial class FirebaseIncrementalSyncService : IFirebaseIncrementalSyncService
{
    private sealed record SnapshotTablePage(
        string TableName,
        string ViewName,
        List<SnapshotRow> Rows,
        string? NextRecordId,
        bool HasMore);
    private sealed record ViewSyncState(
        string ViewName,
        SyncCursorEntity Cursor,
        string? SignalCursor,
        string? IntegrityCursor,
        IReadOnlySet<string> SnapshotTables,
        string? SnapshotReason)
    {
        // A reseed replaces the view's entire local data, so it cannot mix with
        // the incremental win_seq pull in the same pass (ordering, cursor updates
        // and the mid-pass guard all assume incremental rows).
        internal bool NeedsSnapshot => SnapshotTables.Count > 0;
    }
    // One fact-table pull that the integrity audit concluded is missing.
    private sealed record SnapshotTableWork(
        string TableName,
        string SourceView,
        IReadOnlyList<string> GrantViews,
        long ExpectedRows,
        string Reason);
    // Rows accumulated for one table across every re-serve the view contributed:
    // a grant change and the real underlying write usually describe the same row,
    // so RecordIds yields the distinct count that proves the copy is complete.
    private sealed class SnapshotTableAccumulator
    {
        /// <summary>
        /// Record ids are compared case-insensitively, so ids differing only in case count as one
        /// row.
        /// </summary>
        internal HashSet<string> RecordIds { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal int AppliedCount { get; set; }
    }
    /// <summary>
    /// Holds the request and byte limits for one pull and forwards each check to the optional daily
    /// usage guard.
    /// </summary>
    internal sealed class PullCircuitBreaker(
        int maximumRequests,
        long maximumResponseBytes,
        IFirebaseDailyUsageGuard? dailyUsageGuard = null)
    {
        private int _requestCount;
        private long _responseBytes;
        internal int RequestCount => _requestCount;
        internal long ResponseBytes => _responseBytes;
        internal void ReserveRequest()
        {
            // The local cap is checked before the daily guard, so a pull that would stop here uses
            // none of the daily allowance.
            if (_requestCount >= maximumRequests)
                throw new InvalidOperationException($"Firebase synchronization stopped at the {maximumRequests}-request safety limit.");
            dailyUsageGuard?.ReserveRequest();
            // The count goes up only once both limits have accepted the request, so a rejected
            // request is never counted.
            _requestCount++;
        }
        internal void CheckDeclaredResponseSize(long? contentLength)
        {
            // Checking the declared length before reading lets an oversized response be refused
            // without downloading it; a missing or zero length skips this check and leaves
            // RecordResponse to enforce the cap.
            if (contentLength is > 0 && contentLength.Value > maximumResponseBytes - _responseBytes)
                throw new InvalidOperationException($"Firebase synchronization stopped before downloading more than {maximumResponseBytes} response bytes.");
            dailyUsageGuard?.CheckDeclaredResponseSize(contentLength);
        }
        internal void RecordResponse(long responseBytes)
        {
            // Comparing against the remaining headroom instead of adding to the running total
            // keeps the sum from overflowing. With a 1000-byte cap and 900 already used, a
            // 150-byte response is refused.
            if (responseBytes < 0 || responseBytes > maximumResponseBytes - _responseBytes)
                throw new InvalidOperationException($"Firebase synchronization stopped after reaching the {maximumResponseBytes}-byte response safety limit.");
            dailyUsageGuard?.RecordResponse(responseBytes);
            _responseBytes += responseBytes;
        }
    }
}
