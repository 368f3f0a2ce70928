using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

/// <summary>
/// Server-issued financial default selections for one organization. Synced and wiped with organization data.
/// </summary>
public sealed class OrganizationFinancialDefaultsEntity : AuditableEntity
{
    /// <summary>
    /// One row per organization, cleared along with the rest of that organization's data.
    /// </summary>
    public string OrganizationFinancialDefaultsId { get; set; } = Helpers.UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public string? DefaultDonorTypeId { get; set; }
    public string? DefaultPaymentMethodId { get; set; }
    public string? DefaultIncomeTypeId { get; set; }
    public string? DefaultFundId { get; set; }
}
