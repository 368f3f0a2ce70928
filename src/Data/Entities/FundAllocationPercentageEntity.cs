using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents a dynamic fund rule engine calculating percentage routing splits.
/// </summary>
public class FundAllocationPercentageEntity : AuditableEntity
{
    /// <summary>
    /// Gets or sets the unique identifier for the fund allocation rule.
    /// </summary>
    public string FundAllocationPercentageId { get; set; } = UlidGenerator.NewUlid();

    /// <summary>
    /// Gets or sets the user-facing name (e.g., "Building Fund Rule").
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the identifier of the core source fund.
    /// </summary>
    public string SelectedFundId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the target split identifier for fund allocation percentage 1.
    /// </summary>
    public string ConvertedFundId1 { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the target split percentage value (e.g., 8.00 for 8%).
    /// </summary>
    public decimal ConvertedFund1Percentage { get; set; }

    /// <summary>
    /// Gets or sets the target split identifier for fund allocation percentage 2.
    /// </summary>
    public string ConvertedFundId2 { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the target split percentage value (e.g., 2.00 for 2%).
    /// </summary>
    public decimal ConvertedFund2Percentage { get; set; }

    /// <summary>
    /// Gets or sets optional notes detailing the allocation rule purpose.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Gets or sets the organization identifier key isolated per server tenant.
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;
}
