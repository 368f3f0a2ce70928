using CharitySync.Helpers;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

/// <summary>
/// Records a version mismatch on a synced primary table so the UI can prompt the user to
/// pick local vs. server wins.
/// </summary>
public sealed class SyncConflictEntity
{
    /// <summary>
    /// A fresh ULID per detection, so repeated mismatches on one record produce separate rows.
    /// </summary>
    [Key]
    public string SyncConflictId { get; set; } = UlidGenerator.NewUlid();

    public string CommandId { get; set; } = string.Empty;

    public string TableName { get; set; } = string.Empty;

    public string RecordId { get; set; } = string.Empty;

    public string LocalRecordJson { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a conflict can be stored without a server copy.
    /// </summary>
    public string? ServerRecordJson { get; set; }

    public string? OriginalServerRecordJson { get; set; }

    /// <summary>
    /// Null when no baseline was captured for the record.
    /// </summary>
    public int? OriginalServerVersion { get; set; }

    public long? BaselineCapturedUtc { get; set; }

    public string? OrganizationId { get; set; }

    public long DetectedUtc { get; set; }

    /// <summary>
    /// Null until a resolution time is recorded.
    /// </summary>
    public long? ResolvedUtc { get; set; }
}
