/*
 * Immutable record describing one historical financial repair review for a member and conflict:
 * its proposal, records, proposed and current totals, counts, and whether it can be submitted or
 * already has a pending command.
 */
namespace CharitySync.Services;

public sealed record FinancialHistoricalRepairReview(
    string OrganizationId,
    string MemberId,
    string ConflictId,
    string Kind,
    string GroupId,
    string CompleteProposalJson,
    string SourceReferences,
    string Reason,
    string ReviewFingerprint,
    string Guidance,
    IReadOnlyList<FinancialHistoricalRepairRecord> Records,
    decimal ProposedTotal,
    int ProposedAllocationCount,
    int CurrentServerRecordCount,
    int MissingRecordCount,
    bool CanSubmit,
    bool HasPendingCommand,
    string? CommandId = null,
    decimal? CurrentServerTotal = null)
{
    /// <summary>
    /// These internal init-only values sit outside the positional constructor, so Deconstruct
    /// leaves them out, yet record equality still compares them.
    /// </summary>
    internal FinancialHistoricalRawSnapshot? RawSnapshot { get; init; }

    internal FinancialConflictGroupSnapshot? Proposal { get; init; }

    internal string? LocalFingerprint { get; init; }

    internal string? ExactSavedPayload { get; init; }
}
