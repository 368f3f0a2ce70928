using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

/// <summary>
/// HTML template for meeting minutes. Optional <see cref="GroupId"/> matches the meeting's agenda template;
/// null applies to any meeting when other templates are unset.
/// </summary>
public class MeetingMinutesTemplateEntity : AuditableEntity
{
    public string MeetingMinutesTemplateEntityId { get; set; } = Helpers.UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    /// <summary>Agenda group ("template") this default applies to; null = org-wide fallback.</summary>
    public string? GroupId { get; set; }
    public required string Name { get; set; }
    /// <summary>RTF or HTML body (KanbanRTF-compatible).</summary>
    public required string HtmlTemplate { get; set; }
    /// <summary>At most one row per group may be active; inactive rows are kept for history.</summary>
    public bool IsActive { get; set; } = true;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
