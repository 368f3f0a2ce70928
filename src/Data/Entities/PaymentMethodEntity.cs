using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents a dynamic transaction payment method per organization (e.g., Cash, Check, Bank Transfer).
/// </summary>
public class PaymentMethodEntity : AuditableEntity
{
    /// <summary>
    /// Gets or sets the unique identifier for the payment method.
    /// </summary>
    public string PaymentMethodId { get; set; } = UlidGenerator.NewUlid();

    /// <summary>
    /// Gets or sets the user-facing name (e.g., "Check").
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets an optional description detailing the payment method rule context.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the organization identifier key isolated per server tenant.
    /// </summary>
    public string? OrganizationId { get; set; }
}
