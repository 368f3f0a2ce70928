/*
 * Records a closed accounting period for an organization. It holds the date range, who closed it
 * and why, journal summary values (line count, debit and credit totals, and a digest string), and
 * the fields set when the period is reopened.
 */
using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

public sealed class FinancialPeriodCloseEntity : AuditableEntity
{
    public string FinancialPeriodCloseId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public long ClosedAtUtc { get; set; }
    public string? ClosedByMemberId { get; set; }
    public string Reason { get; set; } = string.Empty;
    public int JournalLineCount { get; set; }
    public decimal DebitTotal { get; set; }
    public decimal CreditTotal { get; set; }
    public string JournalSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Starts at 1 for newly created records.
    /// </summary>
    public int JournalSchemaVersion { get; set; } = 1;
    public bool IsReopened { get; set; }
    public long? ReopenedAtUtc { get; set; }
    public string? ReopenedByMemberId { get; set; }
    public string? ReopenReason { get; set; }
}
