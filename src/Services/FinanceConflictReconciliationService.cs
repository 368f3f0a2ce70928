/*
 * Holds two immutable records: a snapshot of one group's records with its fingerprint and missing
 * keys, and a proposed JSON repair for one table row.
 */
namespace CharitySync.Services;

public sealed record FinancialHistoricalRawSnapshot(
    int SchemaVersion,
    string OrganizationId,
    string Kind,
    string GroupId,
    string Fingerprint,
    bool Complete,
    bool RepairReview,
    IReadOnlyList<FinancialConflictGroupRecord> Records,
    IReadOnlyList<FinancialHistoricalRepairKey> MissingRecords);

/// <summary>
/// CurrentRecordJson is optional and defaults to null when omitted.
/// </summary>
public sealed record FinancialHistoricalRepairRecord(
    string TableName,
    string RecordId,
    bool ExistsOnServer,
    string ProposedRecordJson,
    string? CurrentRecordJson = null);
