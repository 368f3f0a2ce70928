/*
 * Records one posted financial adjustment for an organization. It holds a type string, an amount
 * and an effective date, optional source and destination bank accounts and funds, allocations kept
 * as a JSON string, a link to a source record, and a pointer to another adjustment's id.
 */
using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

public sealed class FinancialAdjustmentEntity : AuditableEntity
{
    public string FinancialAdjustmentId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public string AdjustmentType { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public DateTime EffectiveDate { get; set; } = DateTime.Today;
    public string? SourceBankAccountId { get; set; }
    public string? DestinationBankAccountId { get; set; }
    public string? SourceRecordType { get; set; }
    public string? SourceRecordId { get; set; }
    public string? FundId { get; set; }
    public string? FundAllocationsJson { get; set; }
    public string? DestinationFundId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string? ReversesFinancialAdjustmentId { get; set; }
    public long PostedAtUtc { get; set; }
    public string? PostedByMemberId { get; set; }
    /// <summary>
    /// The source and destination sides each keep their own cleared flag, statement cycle id and
    /// timestamp, so each side can be reconciled on its own.
    /// </summary>
    public bool SourceCleared { get; set; }
    public string? SourceReconciledBankStatementCycleId { get; set; }
    public long? SourceReconciledAtUtc { get; set; }
    public bool DestinationCleared { get; set; }
    public string? DestinationReconciledBankStatementCycleId { get; set; }
    public long? DestinationReconciledAtUtc { get; set; }
}
