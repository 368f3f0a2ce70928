using System.Text.Json;

namespace CharitySync.Services;

/// <summary>
/// Read-only answer of the group-command function for one saved request: Accepted,
/// AcceptedResultRetired or Unproven, with the hash of the request it inspected.
/// </summary>
public sealed record FinancialSavedCommandStatus(
    string CommandId,
    string OrganizationId,
    string Outcome,
    string RequestHash,
    long? CommittedAtUtc);

/// <summary>
/// Server proof of protected historical records: the group's current records, the missing ones
/// and the ones a restoration would write back, with the source command that established them.
/// </summary>
public sealed record FinancialProtectedHistoricalSnapshot(
    int SchemaVersion,
    string OrganizationId,
    string Kind,
    string GroupId,
    string Fingerprint,
    IReadOnlyList<FinancialConflictGroupRecord> Records,
    IReadOnlyList<FinancialConflictGroupRecord> MissingRecords,
    IReadOnlyList<FinancialConflictGroupRecord> RestoreRecords,
    string? RecoveryScope,
    IReadOnlyList<FinancialProtectedHistoricalGroup>? RecoveryGroups,
    IReadOnlyList<FinancialConflictGroupRecord> ProtectedPeriods,
    string SourceCommandId,
    IReadOnlyList<string>? AdditionalSourceCommandIds,
    string? SourceStatementId,
    IReadOnlyList<FinancialProtectedHistoricalSourceStatement> SourceStatements,
    string? SourceFingerprint,
    string SourceProofHash,
    string? SourceRequestHash,
    string? RawProofJson);

public sealed record FinancialProtectedHistoricalGroup(
    string Kind,
    string GroupId,
    IReadOnlyList<FinancialConflictGroupRecord> Records,
    IReadOnlyList<FinancialConflictGroupRecord> MissingRecords,
    IReadOnlyList<FinancialConflictGroupRecord> RestoreRecords,
    string Fingerprint);

public sealed record FinancialProtectedHistoricalSourceStatement(
    string SourceCommandId,
    string SourceStatementId,
    string SourceRequestHash,
    string SourceFingerprint,
    string BankAccountId,
    string? StatementStartDate,
    string StatementEndDate);

public sealed record FinancialProtectedHistoricalGroupReview(
    string Kind,
    string GroupId,
    int OriginalRecordCount,
    int MissingRecordCount)
{
    public bool EntirelyMissing => MissingRecordCount == OriginalRecordCount;
}

public sealed record FinancialProtectedHistoricalRepairResult(
    bool Accepted,
    string CommandId,
    string RequestHash,
    long CommittedAtUtc,
    FinancialConflictGroupSnapshot Snapshot,
    IReadOnlyList<FinancialConflictGroupSnapshot>? RestoredGroups,
    IReadOnlyList<FinancialHistoricalRepairKey>? RestoredRecordKeys,
    string SourceCommandId,
    IReadOnlyList<string>? AdditionalSourceCommandIds,
    IReadOnlyList<FinancialProtectedHistoricalSourceStatement>? SourceStatements,
    string SourceProofHash,
    string? RecoveryScope,
    bool ProtectedRestoration);
