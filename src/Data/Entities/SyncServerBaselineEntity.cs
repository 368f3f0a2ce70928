/*
 * Holds one server copy of a record as JSON, with its version and capture time, identified by
 * organization, table and record id. Every string starts empty rather than null.
 */
namespace CharitySync.Data.Entities;

/// <summary>One durable last-known-good server payload per synced primary record.</summary>
public sealed class SyncServerBaselineEntity
{
    public string OrganizationId { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string RecordId { get; set; } = string.Empty;
    public string ServerRecordJson { get; set; } = string.Empty;
    public int Version { get; set; }
    public long CapturedUtc { get; set; }
}
