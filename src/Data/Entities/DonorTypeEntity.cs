using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents a dynamic donor classification per organization (e.g., Member, Visitor, Business).
/// </summary>
public class DonorTypeEntity : AuditableEntity
{
    /// <summary>
    /// Gets or sets the unique identifier for the donor type.
    /// </summary>
    public string DonorTypeId { get; set; } = UlidGenerator.NewUlid();

    /// <summary>
    /// Gets or sets the user-facing name (e.g., "Member").
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets an optional description detailing the donor type group rule context.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets a flag indicating whether a member needs to be selected.
    /// </summary>
    public bool? SelectMembers { get; set; }

    /// <summary>
    /// Gets or sets the organization identifier key isolated per server tenant.
    /// </summary>
    public string? OrganizationId { get; set; }
}
