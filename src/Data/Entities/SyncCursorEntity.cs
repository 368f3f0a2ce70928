using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

/// <summary>Per-view server cursor state for the local edge sync process.</summary>
public sealed class SyncCursorEntity
{
    /// <summary>
    /// The key starts empty and must be assigned by the caller; there is one row per cursor id, not
    /// per view name.
    /// </summary>
    [Key]
    public string SyncCursorId { get; set; } = string.Empty;

    public string OrganizationId { get; set; } = string.Empty;

    public string ViewName { get; set; } = string.Empty;

    /// <summary>Opaque hub-issued cursor for tracking incremental updates.</summary>
    public string? LastCursor { get; set; }

    /// <summary>Opaque hub-issued integrity cursor.</summary>
    public string? LastIntegrityCheckCursor { get; set; }

    /// <summary>UTC time of the last successful sync.</summary>
    public long LastSyncedUtc { get; set; }

    /// <summary>
    /// False for a newly created row.
    /// </summary>
    public bool RequiresSnapshot { get; set; }
}
