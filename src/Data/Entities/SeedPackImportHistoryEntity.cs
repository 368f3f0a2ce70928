using CharitySync.Helpers;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

/// <summary>Bundled offline seed packs imported flag (by arbitrary pack id string + verification hash).</summary>
public sealed class SeedPackImportHistoryEntity
{
    /// <summary>
    /// The key is generated per row, so importing the same pack again adds another row rather than
    /// replacing one.
    /// </summary>
    [Key]
    public string SeedPackImportHistoryId { get; set; } = UlidGenerator.NewUlid();

    public string PackId { get; set; } = string.Empty;

    /// <summary>
    /// Paired with PackId to identify exactly which pack content was imported.
    /// </summary>
    public string ChecksumSha256 { get; set; } = string.Empty;

    public string ImporterMemberId { get; set; } = string.Empty;

    /// <summary>
    /// Stored as a long timestamp rather than a DateTime.
    /// </summary>
    public long ImportedUtc { get; set; }
}
