/*
 * Immutable records describe the recovery of a financial conflict group. A review states whether
 * the group can be restored, lists the missing records, and counts the records that exist, are
 * pending in the queue, conflict, or have unknown originals. A versioned snapshot records a
 * checkpointed recovery result. The review also carries internal init-only data that only code in
 * the same assembly can set.
 */
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace CharitySync.Services;

/// <summary>
/// Each missing record is identified by its table name plus record id.
/// </summary>
public sealed record FinancialHistoricalRecoveryRecord(
    string TableName,
    string RecordId,
    string Description);

public sealed record FinancialHistoricalRecoveryReview(
    string OrganizationId,
    string Kind,
    string GroupId,
    bool CanRestore,
    string Guidance,
    IReadOnlyList<FinancialHistoricalRecoveryRecord> MissingRecords,
    int ExistingRecordCount,
    int PendingQueueCount,
    int ConflictCount,
    int UnknownOriginalCount)
{
    /// <summary>
    /// These internal identifiers default to an empty string when an object initializer leaves them
    /// unset.
    /// </summary>
    internal string ConflictId { get; init; } = string.Empty;
    internal string MemberId { get; init; } = string.Empty;
    internal string LocalFingerprint { get; init; } = string.Empty;
    /// <summary>
    /// When this stays null, HasVerifiedServerGroup reports false.
    /// </summary>
    internal FinancialConflictGroupSnapshot? Snapshot { get; init; }
    internal string SeedTable { get; init; } = string.Empty;
    internal string SeedId { get; init; } = string.Empty;

    /// <summary>
    /// True when this review carries a conflict group snapshot.
    /// </summary>
    public bool HasVerifiedServerGroup => Snapshot is not null;
}

/// <summary>
/// Serialized, checkpointed recovery result for a normalized financial
/// conflict group.
/// </summary>
public sealed record FinancialHistoricalReferenceSnapshot(
    int SchemaVersion,
    string OrganizationId,
    string Kind,
    string GroupId,
    string Fingerprint,
    bool Complete,
    bool RepairReview,
    IReadOnlyList<FinancialConflictGroupRecord> Records,
    IReadOnlyList<FinancialHistoricalRepairKey> MissingRecords,
    bool ReferenceReview,
    IReadOnlyList<FinancialConflictGroupRecord> ReferenceRecords,
    IReadOnlyList<FinancialHistoricalRepairKey> MissingReferences,
    bool ReferenceRestoration = false,
    IReadOnlyList<FinancialConflictGroupRecord>? RestoredReferences = null);
