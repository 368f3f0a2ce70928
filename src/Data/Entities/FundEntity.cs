using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents a dynamic organizational fund allocation category per tenant.
/// </summary>
public class FundEntity : AuditableEntity
{
    /// <summary>
    /// Gets or sets the unique identifier for the fund.
    /// </summary>
    public string FundId { get; set; } = UlidGenerator.NewUlid();

    /// <summary>
    /// Gets or sets the user-facing label (e.g., "General Operating Fund").
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets an optional description of the fund's purpose.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the automatically assigned income type ID when a member selects this fund.
    /// </summary>
    public string? DefaultIncomeTypeId { get; set; }

    /// <summary>
    /// Gets or sets the organization identifier key isolated per server tenant.
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;
}
