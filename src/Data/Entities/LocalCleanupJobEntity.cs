using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

/// <summary>
/// A queued repair step, such as removing a member after their account no longer exists on the server.
/// </summary>
public class LocalCleanupJobEntity
{
    [Key]
    public string LocalCleanupJobId { get; set; } = Helpers.UlidGenerator.NewUlid();
    public string MemberId { get; set; } = string.Empty;
    public string OrganizationId { get; set; } = string.Empty;
    public long CreatedUtc { get; set; }
    /// <summary>
    /// Stays null until the job has been processed.
    /// </summary>
    public long? ProcessedUtc { get; set; }
    public LocalCleanupJobStatus Status { get; set; }
    public string? Notes { get; set; }
}
