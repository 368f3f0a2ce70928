using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents a dynamic transaction income category per organization (e.g., Tithe, Offering).
/// </summary>
public class IncomeTypeEntity : AuditableEntity
{
    /// <summary>
    /// Gets or sets the unique identifier for the income type.
    /// </summary>
    public string IncomeTypeId { get; set; } = UlidGenerator.NewUlid();

    /// <summary>
    /// Gets or sets the user-facing name (e.g., "Tithe").
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets an optional description detailing the income type rule context.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the organization identifier key isolated per server tenant.
    /// </summary>
    public string? OrganizationId { get; set; }
}
