/*
 * Stores one revision of a meeting's minutes as HTML, with its author, a link to the parent
 * revision, and change counts.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

/// <summary>
/// Immutable snapshot of meeting minutes for history, diff, and future sync.
/// </summary>
public class MeetingMinutesRevisionEntity : AuditableEntity
{
    public string MeetingMinutesRevisionEntityId { get; set; } = Helpers.UlidGenerator.NewUlid();
    public string MeetingId { get; set; } = string.Empty;
    public string? ParentRevisionId { get; set; }
    public required string HtmlContent { get; set; }
    public string? AuthorMemberId { get; set; }
    public string? AuthorDisplayName { get; set; }
    /// <summary>
    /// The added and removed character counts and DiffSummary are stored values; nothing in this
    /// class computes them.
    /// </summary>
    public int AddedChars { get; set; }
    public int RemovedChars { get; set; }
    public string? DiffSummary { get; set; }
    /// <summary>
    /// Defaults to the construction time in UTC.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
