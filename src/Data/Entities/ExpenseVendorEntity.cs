/*
 * Holds an organization-scoped expense vendor with a name, an optional email, a review flag and a
 * stored last-four tax id string.
 */
using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

public sealed class ExpenseVendorEntity : AuditableEntity
{
    public string ExpenseVendorId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public bool Requires1099Review { get; set; }
    public string? TaxIdLastFour { get; set; }
}
