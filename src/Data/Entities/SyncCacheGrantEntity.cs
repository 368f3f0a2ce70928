using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

/// <summary>
/// Server-backed local-only cache policy. This records that a primary record may be cached because it was
/// the server's response to an authenticated fetch or resolution request.
/// </summary>
public sealed class SyncCacheGrantEntity
{
    /// <summary>
    /// Unlike most entities here, no id is generated, so callers must assign the key before saving.
    /// </summary>
    [Key]
    public string SyncCacheGrantId { get; set; } = string.Empty;
    public string OrganizationId { get; set; } = string.Empty;
    public string ViewName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string RecordId { get; set; } = string.Empty;
    /// <summary>
    /// Stored as a long timestamp, like the other sync times.
    /// </summary>
    public long GrantedAtUtc { get; set; }
}
