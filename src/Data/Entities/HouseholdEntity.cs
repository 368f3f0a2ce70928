using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents an organization-scoped household grouping for donors, members, or leads.
/// </summary>
public sealed class HouseholdEntity : AuditableEntity
{
    /// <summary>
    /// Only a name within an organization; members are not linked here.
    /// </summary>
    public string HouseholdId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
