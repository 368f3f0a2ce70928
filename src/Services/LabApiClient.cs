/*
 * Immutable records that describe a review of a financial historical reference, the table records
 * it would write, a key naming one record, and the outcome of submitting it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;

namespace CharitySync.Services;

public sealed record FinancialHistoricalReferenceResult(
    bool Accepted,
    string CommandId,
    string RequestHash,
    long CommittedAtUtc,
    FinancialHistoricalReferenceSnapshot Snapshot);

/// <summary>
/// When omitted, CurrentRecordJson is null and State is "Missing".
/// </summary>
public sealed record FinancialHistoricalReferenceRecord(
    string TableName,
    string RecordId,
    string ProposedRecordJson,
    string? CurrentRecordJson = null,
    string State = "Missing");

/// <summary>
/// Record value equality compares TableName and RecordId, so equal pairs match as dictionary or set
/// keys.
/// </summary>
public sealed record FinancialHistoricalRepairKey(string TableName, string RecordId);

public sealed record FinancialHistoricalReferenceReview(
    string OrganizationId,
    string MemberId,
    string ConflictId,
    string Kind,
    string GroupId,
    string CompleteReferenceJson,
    string SourceReferences,
    string Reason,
    string ReviewFingerprint,
    string Guidance,
    string ProtectionSummary,
    IReadOnlyList<FinancialHistoricalReferenceRecord> Records,
    bool CanSubmit,
    bool HasPendingCommand,
    string? CommandId = null)
{
    /// <summary>
    /// These init-only members are not constructor parameters, so they stay null unless set in an
    /// object initializer.
    /// </summary>
    internal FinancialHistoricalReferenceSnapshot? Snapshot { get; init; }
    internal IReadOnlyList<FinancialConflictGroupRecord> ProposedReferences { get; init; }
    internal string LocalFingerprint { get; init; }
    internal string ExactSavedPayload { get; init; }
}
