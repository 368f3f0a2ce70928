using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// A bank account of an organization; statements, deposits and expenses point at it.
/// </summary>
public class BankAccountEntity : AuditableEntity
{
    public string BankAccountId { get; set; } = UlidGenerator.NewUlid();
    public required string AccountName { get; set; }
    public required string AccountType { get; set; }
    public required string BankName { get; set; }
    public bool IsPrimary { get; set; }
    public string OrganizationId { get; set; } = string.Empty;
}
