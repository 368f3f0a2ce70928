using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents an organization group (e.g., department, committee, service group).
/// </summary>
public class GroupEntity : AuditableEntity
{
    /// <summary>
    /// Gets or sets the unique identifier for the group.
    /// Ulid format for high performance and sort-ability.
    /// </summary>
    public string GroupId { get; set; } = UlidGenerator.NewUlid();

    /// <summary>
    /// Gets or sets the name of the group (e.g., "Youth Ministry").
    /// </summary>
    public required string GroupName { get; set; }

    /// <summary>
    /// Gets or sets a description of the group's purpose and responsibilities.
    /// </summary>
    public required string GroupDescription { get; set; }

    /// <summary>
    /// Gets or sets the street address (line 1).
    /// </summary>
    public required string GroupAddress1 { get; set; }

    /// <summary>
    /// Gets or sets the street address (line 2).
    /// </summary>
    public string? GroupAddress2 { get; set; }

    /// <summary>
    /// Gets or sets the city.
    /// </summary>
    public required string GroupCity { get; set; }

    /// <summary>
    /// Gets or sets the state or province.
    /// </summary>
    public required string GroupState { get; set; }

    /// <summary>
    /// Gets or sets the ZIP or postal code.
    /// </summary>
    public required string GroupZip { get; set; }

    /// <summary>
    /// Gets or sets the foreign key linking this group to its primary organization.
    /// Required for multi-tenant data isolation.
    /// </summary>
    public string? OrganizationId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this group is the default destination
    /// for new communication (SMS/phone) threads.
    /// </summary>
    public bool IsDefaultForMessaging { get; set; } = false;

    /// <summary>
    /// Gets or sets whether this group should be used as the default
    /// participant set when starting an event instance.
    /// </summary>
    public bool IsPrimaryForAttendance { get; set; } = false;
}
