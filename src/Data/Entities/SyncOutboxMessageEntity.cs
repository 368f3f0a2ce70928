/*
 * Describes one queued sync write: the table, record and operation, a JSON payload with an
 * expected version, the server baseline it was based on, and retry state in AttemptCount,
 * ProcessedUtc and LastError.
 */
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

public sealed class SyncOutboxMessageEntity
{
    /// <summary>
    /// The key is generated as a new ULID when the object is constructed.
    /// </summary>
    [Key]
    public string SyncOutboxMessageId { get; set; } = CharitySync.Helpers.UlidGenerator.NewUlid();

    public string? OrganizationId { get; set; }

    public string? SourceView { get; set; }

    public string TableName { get; set; } = string.Empty;

    public string? RecordId { get; set; }

    /// <summary>
    /// Rows created without an explicit operation default to UpsertTable.
    /// </summary>
    public string Operation { get; set; } = "UpsertTable";

    public string? PayloadJson { get; set; }

    public int? ExpectedVersion { get; set; }

    public string? OriginalServerRecordJson { get; set; }

    public int? OriginalServerVersion { get; set; }

    public long? BaselineCapturedUtc { get; set; }

    public long OccurredUtc { get; set; }

    public int AttemptCount { get; set; }

    public long? ProcessedUtc { get; set; }

    public string? LastError { get; set; }
}
