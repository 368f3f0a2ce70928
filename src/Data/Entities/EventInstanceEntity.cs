using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents a dynamically generated instance of an Event Definition for a specific year.
/// </summary>
public class EventInstanceEntity : AuditableEntity
{
    /// <summary>
    /// Gets or sets the unique identifier of this event instance.
    /// </summary>
    public string EventInstanceId { get; set; } = UlidGenerator.NewUlid();

    /// <summary>
    /// Gets or sets the recurring event definition that spawned this instance.
    /// </summary>
    public string EventDefinitionId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the organization ID that owns this instance.
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the instance calendar year (e.g., 2026).
    /// </summary>
    public int Year { get; set; }

    /// <summary>
    /// Gets or sets the specific start timestamp of this event instance.
    /// </summary>
    public DateTime Start { get; set; }

    /// <summary>
    /// Gets or sets the specific end timestamp of this event instance.
    /// </summary>
    public DateTime End { get; set; }

    /// <summary>
    /// Gets or sets whether the event instance runs for the entire day.
    /// </summary>
    public bool IsAllDay { get; set; }

    /// <summary>
    /// Gets or sets custom notes specific to this timeline year.
    /// </summary>
    public string? Notes { get; set; }
}
