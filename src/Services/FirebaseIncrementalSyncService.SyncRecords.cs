/*
 * Declares the nested data shapes the sync service uses: change and snapshot pages read from the
 * server, the envelope and per-view signal for incremental pulls, and the set of commands pushed
 * from the outbox. These types hold data only; other parts of the partial class fill and read
 * them.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace CharitySync.Services;

public sealed partial class FirebaseIncrementalSyncService : IFirebaseIncrementalSyncService
{
    private sealed record SyncChange(string Cursor, string SourceCommandId, string TableName, string RecordId, long ChangedAtUtc, JsonElement Record);
    /// <summary>
    /// As a positional record it compares all three values for equality, so identical submissions
    /// collapse to one entry in OutboxPushResult.
    /// </summary>
    private sealed record SubmittedCommand(string CommandId, string TableName, string RecordId);

    /// <summary>
    /// Inherits set semantics, so adding an equal command twice leaves one entry.
    /// </summary>
    private sealed class OutboxPushResult : HashSet<SubmittedCommand>
    {
        /// <summary>
        /// Uses a case-insensitive ordinal comparer, so "Donors" and "donors" count as one table.
        /// </summary>
        public HashSet<string> AppliedTables { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed record PullResult(IReadOnlySet<string> ChangedTables, bool ContainsExternalChanges);
    /// <summary>
    /// NextRecordId and HasMore carry the paging state between snapshot requests.
    /// </summary>
    private sealed record SnapshotPage(int SchemaVersion, string MinimumClientVersion, string RecommendedClientVersion, List<SnapshotRow> Rows, string NextRecordId, bool HasMore);
    private sealed record SnapshotRow(string RecordId, JsonElement Record);
    private sealed record SnapshotBatchPage(int SchemaVersion, string MinimumClientVersion, string RecommendedClientVersion, List<SnapshotTablePage> Tables);

    /// <summary>
    /// SyncChangesEndpoint reply: per view, the table manifest, the changes past the sent cursor,
    /// the next cursor, whether more pages follow, the view's signal and its live record counts.
    /// </summary>
    private sealed record ChangesEnvelope(
        int SchemaVersion,
        string MinimumClientVersion,
        string RecommendedClientVersion,
        string? OrganizationId,
        Dictionary<string, List<SyncChange>> ChangesByView,
        Dictionary<string, List<string>> TablesByView,
        Dictionary<string, string?>? NextCursors,
        Dictionary<string, bool>? HasMoreByView,
        Dictionary<string, ChangesSignal> Signals,
        Dictionary<string, Dictionary<string, long>>? TableRecordCountsByView,
        long LicenseRevision,
        long? AuthorizationRevision,
        bool LicenseRestricted,
        ChangesCapabilities? Capabilities);
    /// <summary>
    /// SnapshotTables is nullable, so readers must handle a signal that names no tables.
    /// </summary>
    private sealed record ChangesSignal(string? CurrentCursor, long UpdatedAtUtc, bool RequiresSnapshot, List<string>? SnapshotTables);
    private sealed record ChangesCapabilities(bool BatchedSnapshots, int MaxSnapshotTablesPerRequest);
}
