/*
 * Immutable records that carry the evidence for reviewing a financial recovery conflict: single
 * evidence entries, and a review that groups them with identifiers, guidance text, a fingerprint
 * and counts.
 */
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// One piece of evidence, tied to a source and to a row by table name and record id.
/// </summary>
public sealed record FinancialRecoveryEvidenceEntry(
    string Source,
    string TableName,
    string RecordId,
    string EvidenceJson);

public sealed record FinancialRecoveryEvidenceReview(
    string OrganizationId,
    string MemberId,
    string ConflictId,
    string RecordLabel,
    string ReviewFingerprint,
    string Guidance,
    string ServerEvidenceSummary,
    bool HasCompleteServerGroup,
    IReadOnlyList<FinancialRecoveryEvidenceEntry> Entries,
    int PendingQueueCount,
    int ConflictCount,
    int UnknownOriginalCount);
