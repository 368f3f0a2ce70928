using System.Text.Json;
using System.Text.Json.Serialization;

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
    IReadOnlyList<FinancialConflictGroupRecord> Records)
{
    /// <summary>
    /// The table of the row that names the group: a payment's header (or its single headerless
    /// line), a receipt's income.
    /// </summary>
    [JsonIgnore]
    public string GroupTableName => Kind != "Payment" ? "Income"
        : Records.Any(row => row.TableName == "ExpenseTransactions") ? "ExpenseTransactions" : "BudgetExpenses";
}

/// <summary>
/// The server's answer to a whole-group resolution: the group id first, then the group each
/// committed allocation belongs to, the group's fingerprint after the commit and the exact reply.
/// </summary>
public sealed record FinancialConflictGroupSubmissionResult(
    IReadOnlyList<string> AllocationIds,
    string ServerFingerprint,
    string ResponseJson)
{
    public void AssertExactReplayResponse()
    {
        if (AllocationIds.Count == 0 || AllocationIds.Any(string.IsNullOrWhiteSpace)
            || ServerFingerprint is not { Length: 64 } || !ServerFingerprint.All(Uri.IsHexDigit))
            throw new InvalidOperationException("Firebase's answer does not identify the committed transaction. The request and local changes remain saved.");
    }
}

/// <summary>A saved whole-group request sent again as it was saved (Payload is its JSON).</summary>
public sealed record FinancialConflictGroupSaveRequest(
    string OrganizationId,
    string CommandId,
    string Kind,
    string GroupId,
    JsonElement Payload);

/// <summary>The server must finish processing a group before this device can apply it.</summary>
public sealed class FinancialGroupServerProcessingRequiredException(string message) : InvalidOperationException(message);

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
