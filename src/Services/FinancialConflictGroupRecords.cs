using System.Text.Json;

namespace CharitySync.Services;

public sealed record FinancialConflictGroupRecord(
    string TableName,
    string RecordId,
    JsonElement Record);

/// <summary>
/// Complete and Fingerprint come from the server snapshot; GetAsync can pass a fingerprint back as
/// expectedFingerprint.
/// </summary>
public sealed record FinancialConflictGroupSnapshot(
    int SchemaVersion,
    string OrganizationId,
    string Kind,
    string GroupId,
    string Fingerprint,
    bool Complete,
    IReadOnlyList<FinancialConflictGroupRecord> Records);

public sealed record FinancialGroupCommandResult(
    bool Accepted,
    string CommandId,
    string RequestHash,
    long CommittedAtUtc,
    FinancialConflictGroupSnapshot Snapshot);

/// <summary>
/// Derives from InvalidOperationException, so a catch for that type also catches rejections unless
/// this type is caught first.
/// </summary>
public sealed class FinancialGroupCommandRejectedException : InvalidOperationException
{
    /// <summary>
    /// ServerResponseJson is empty when no server body is supplied, never null.
    /// </summary>
    public FinancialGroupCommandRejectedException(string message, string serverResponseJson = "")
        : base(message) => ServerResponseJson = serverResponseJson;

    public string ServerResponseJson { get; }
}

/// <summary>
/// Only GetAsync must be implemented; every other member has a default that either throws or
/// delegates to GetAsync.
/// </summary>
