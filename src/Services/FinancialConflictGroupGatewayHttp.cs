using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CharitySync.Helpers;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

/// <summary>
/// HTTP gateway to the FinancialConflictGroupEndpoint (group reads) and the
/// FinancialGroupCommandEndpoint (whole-group commands) functions.
/// </summary>
public sealed class FinancialConflictGroupGateway(
    HttpClient httpClient,
    IFirebaseIdTokenProvider tokenProvider,
    IOptions<FirebaseSyncOptions> options) : IFinancialConflictGroupGateway
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly FirebaseSyncOptions _options = options.Value;

    /// <summary>
    /// Reads the complete server group that holds one record. With an expected fingerprint the
    /// server answers only while the group is still that version.
    /// </summary>
    public async Task<FinancialConflictGroupSnapshot> GetAsync(
        string organizationId,
        string tableName,
        string recordId,
        string? expectedFingerprint = null,
        CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.Serialize(new { action = "get", organizationId, tableName, recordId, expectedFingerprint }, JsonOptions);
        var (status, reply) = await PostAsync(_options.FinancialConflictGroupEndpoint, nameof(FirebaseSyncOptions.FinancialConflictGroupEndpoint), body, cancellationToken).ConfigureAwait(false);
        if (status != HttpStatusCode.OK)
            throw new InvalidOperationException($"The financial group could not be read from the server ({(int)status}). Nothing was changed.");
        var snapshot = JsonSerializer.Deserialize<FinancialConflictGroupSnapshot>(reply, JsonOptions);
        // The server must answer for the organization asked about; callers judge Complete.
        if (snapshot is null || snapshot.OrganizationId != organizationId || snapshot.Records is null)
            throw new InvalidOperationException("The server returned no financial group for this organization. Nothing was changed.");
        return snapshot;
    }

    /// <summary>
    /// Reads, for a source-backed repair of an incomplete group, the records of the group the server
    /// holds and which of the proposed records it lacks.
    /// </summary>
    public async Task<FinancialHistoricalRawSnapshot> GetHistoricalRepairAsync(
        string organizationId,
        string tableName,
        string recordId,
        string kind,
        string groupId,
        IReadOnlyList<FinancialHistoricalRepairKey> proposedKeys,
        CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.Serialize(new { action = "historicalRepair", organizationId, tableName, recordId, kind, groupId, proposedKeys }, JsonOptions);
        var (status, reply) = await PostAsync(_options.FinancialConflictGroupEndpoint, nameof(FirebaseSyncOptions.FinancialConflictGroupEndpoint), body, cancellationToken).ConfigureAwait(false);
        if (status != HttpStatusCode.OK)
            throw new InvalidOperationException($"The historical repair evidence could not be read from the server ({(int)status}). No operation was submitted.");
        return JsonSerializer.Deserialize<FinancialHistoricalRawSnapshot>(reply, JsonOptions)
            ?? throw new InvalidOperationException("The server returned no historical repair evidence. No operation was submitted.");
    }

    public Task<FinancialProtectedHistoricalSnapshot> GetProtectedHistoricalRepairAsync(string organizationId, string tableName, string recordId,
        string kind, string groupId, string sourceCommandId, CancellationToken cancellationToken = default)
        => GetProtectedProofAsync(organizationId, tableName, recordId, kind, groupId, sourceCommandId, null, null, cancellationToken);

    public Task<FinancialProtectedHistoricalSnapshot> GetProtectedHistoricalStatementRepairAsync(string organizationId, string tableName, string recordId,
        string kind, string groupId, string sourceCommandId, CancellationToken cancellationToken = default)
        => GetProtectedProofAsync(organizationId, tableName, recordId, kind, groupId, sourceCommandId, "StatementBatch", null, cancellationToken);

    public Task<FinancialProtectedHistoricalSnapshot> GetProtectedHistoricalMultiStatementRepairAsync(string organizationId, string tableName, string recordId,
        string kind, string groupId, string sourceCommandId, IReadOnlyList<string> additionalSourceCommandIds, CancellationToken cancellationToken = default)
        => GetProtectedProofAsync(organizationId, tableName, recordId, kind, groupId, sourceCommandId, "MultiStatementBatch",
            NormalizeProtectedSourceIds(sourceCommandId, additionalSourceCommandIds), cancellationToken);

    /// <summary>
    /// Reads the server's proof of a group's protected originals from an accepted source command:
    /// the exact packet is kept as the proof the typed snapshot is checked against.
    /// </summary>
    private async Task<FinancialProtectedHistoricalSnapshot> GetProtectedProofAsync(string organizationId, string tableName, string recordId,
        string kind, string groupId, string sourceCommandId, string? recoveryScope, IReadOnlyList<string>? additionalSourceCommandIds, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.Serialize(new { action = "protectedHistoricalRepair", organizationId, tableName, recordId, kind, groupId, sourceCommandId, recoveryScope, additionalSourceCommandIds }, JsonOptions);
        var (status, reply) = await PostAsync(_options.FinancialConflictGroupEndpoint, nameof(FirebaseSyncOptions.FinancialConflictGroupEndpoint), body, cancellationToken).ConfigureAwait(false);
        if (status != HttpStatusCode.OK)
            throw new InvalidOperationException(ServerMessage(reply) is { } error
                ? $"The server has no protected-history source proof for this group ({error}). Keep the original accepted-operation evidence."
                : $"The protected-history source proof could not be read ({(int)status}). Keep the original accepted-operation evidence.");
        var snapshot = DecodeProtectedProof(reply);
        ValidateProtectedTransport(snapshot, organizationId, kind, groupId, sourceCommandId);
        return snapshot;
    }

    /// <summary>
    /// Sends a saved protected-history restoration as its exact text; a refusal the server states
    /// is a rejection, any other failure leaves the outcome unknown.
    /// </summary>
    public async Task<FinancialProtectedHistoricalRepairResult> SubmitProtectedHistoricalRepairAsync(string exactPayloadJson, CancellationToken cancellationToken = default)
    {
        using (ReadProtectedRepairPayload(exactPayloadJson)) { }
        var (status, reply) = await PostAsync(_options.FinancialGroupCommandEndpoint, nameof(FirebaseSyncOptions.FinancialGroupCommandEndpoint), exactPayloadJson, cancellationToken).ConfigureAwait(false);
        if (status is HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity)
            throw new FinancialGroupCommandRejectedException(HistoricalRepairFailureMessage(reply), reply);
        if (status != HttpStatusCode.OK)
            throw new InvalidOperationException($"The protected-history restoration's outcome is unknown ({(int)status}). Keep the exact saved request.");
        var result = JsonSerializer.Deserialize<FinancialProtectedHistoricalRepairResult>(reply, JsonOptions)
            ?? throw new InvalidOperationException("The server's answer to the protected-history restoration was empty. Keep the exact saved request.");
        if (result.RequestHash != RequestHash(exactPayloadJson))
            throw new InvalidOperationException("The server's answer does not belong to this exact protected-history request. Keep the exact saved request.");
        return result;
    }

    /// <summary>
    /// Reads, for an archived-reference restoration, the surviving source group the server holds
    /// and which of the named reference records it holds (in any state) or lacks.
    /// </summary>
    public async Task<FinancialHistoricalReferenceSnapshot> GetHistoricalReferencesAsync(
        string organizationId,
        string tableName,
        string recordId,
        string kind,
        string groupId,
        IReadOnlyList<FinancialHistoricalRepairKey> referenceKeys,
        CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.Serialize(new { action = "historicalReferences", organizationId, tableName, recordId, kind, groupId, referenceKeys }, JsonOptions);
        var (status, reply) = await PostAsync(_options.FinancialConflictGroupEndpoint, nameof(FirebaseSyncOptions.FinancialConflictGroupEndpoint), body, cancellationToken).ConfigureAwait(false);
        if (status != HttpStatusCode.OK)
            throw new InvalidOperationException($"The historical references could not be read from the server ({(int)status}). Nothing was submitted.");
        return JsonSerializer.Deserialize<FinancialHistoricalReferenceSnapshot>(reply, JsonOptions)
            ?? throw new InvalidOperationException("The server returned no historical-reference review. Nothing was submitted.");
    }

    /// <summary>
    /// Sends a saved archived-reference restoration as its exact text; a refusal the server states
    /// is a rejection, any other failure leaves the outcome unknown.
    /// </summary>
    public async Task<FinancialHistoricalReferenceResult> SubmitHistoricalReferencesAsync(string exactPayloadJson, CancellationToken cancellationToken = default)
    {
        using (ReadInspectionPayload(exactPayloadJson)) { }
        var (status, reply) = await PostAsync(_options.FinancialGroupCommandEndpoint, nameof(FirebaseSyncOptions.FinancialGroupCommandEndpoint), exactPayloadJson, cancellationToken).ConfigureAwait(false);
        if (status is HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity)
            throw new FinancialGroupCommandRejectedException(ServerMessage(reply) ?? "The server rejected the archived-reference restoration.", reply);
        if (status != HttpStatusCode.OK)
            throw new InvalidOperationException($"The archived-reference restoration's outcome is unknown ({(int)status}). Keep the exact request.");
        var result = JsonSerializer.Deserialize<FinancialHistoricalReferenceResult>(reply, JsonOptions)
            ?? throw new InvalidOperationException("The server's answer to the archived-reference restoration was empty. Keep the exact request.");
        if (result.RequestHash != RequestHash(exactPayloadJson))
            throw new InvalidOperationException("The server's answer does not belong to this exact archived-reference request. Keep the exact request.");
        return result;
    }

    /// <summary>
    /// Sends the saved request bytes unchanged, so the server's request hash is the hash of the
    /// exact saved payload. A refusal the server states is a rejection; any other failure leaves
    /// the outcome unknown.
    /// </summary>
    public async Task<FinancialGroupCommandResult> SubmitAsync(string exactPayloadJson, CancellationToken cancellationToken = default)
    {
        using (ReadInspectionPayload(exactPayloadJson)) { }
        var (status, reply) = await PostAsync(_options.FinancialGroupCommandEndpoint, nameof(FirebaseSyncOptions.FinancialGroupCommandEndpoint), exactPayloadJson, cancellationToken).ConfigureAwait(false);
        if (status is HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity)
            throw new FinancialGroupCommandRejectedException(ServerMessage(reply) ?? "The server rejected the financial operation.", reply);
        if (status != HttpStatusCode.OK)
            throw new InvalidOperationException($"The financial operation's outcome is unknown ({(int)status}). Keep the saved request and retry it unchanged.");
        var result = JsonSerializer.Deserialize<FinancialGroupCommandResult>(reply, JsonOptions)
            ?? throw new InvalidOperationException("The server's answer to the financial operation was empty. Keep the saved request and retry it unchanged.");
        if (!result.Accepted || result.RequestHash != RequestHash(exactPayloadJson))
            throw new InvalidOperationException("The server's answer does not belong to this exact saved request. Keep the saved request for review.");
        return result;
    }

    /// <summary>
    /// Sends a saved whole-group request as its exact text, for the organization it names.
    /// </summary>
    public Task<FinancialGroupCommandResult> SaveAsync(string organizationId, FinancialConflictGroupSaveRequest request, CancellationToken cancellationToken = default)
        => request.OrganizationId == organizationId
            ? SubmitAsync(request.Payload.GetRawText(), cancellationToken)
            : throw new InvalidOperationException("The saved financial request belongs to another organization. Nothing was sent.");

    private const string UnknownCommandOutcome = "The server did not answer the whole-transaction request; whether it was applied is unknown. Keep the saved request and retry it unchanged.";

    /// <summary>
    /// Sends each command's exact text to the group-command function and returns the answer to the
    /// last. A refusal the server states is a rejection; a transport failure, timeout or server
    /// error leaves the outcome unknown; an answer that cannot be read or belongs to another
    /// request is an unreadable result.
    /// </summary>
    public async Task<FinancialConflictGroupSubmissionResult> ResolveAsync(IReadOnlyList<JsonDocument> commands, CancellationToken cancellationToken = default)
    {
        FinancialConflictGroupSubmissionResult? last = null;
        foreach (var command in commands)
        {
            var text = command.RootElement.GetRawText();
            HttpStatusCode status;
            string reply;
            try
            {
                (status, reply) = await PostAsync(_options.FinancialGroupCommandEndpoint, nameof(FirebaseSyncOptions.FinancialGroupCommandEndpoint), text, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is HttpRequestException || (error is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                throw new InvalidOperationException(UnknownCommandOutcome, error);
            }
            if (status is HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity)
                throw new FinancialGroupCommandRejectedException(ServerMessage(reply) ?? "The server rejected the whole-transaction request.", reply);
            if (status != HttpStatusCode.OK) throw new InvalidOperationException(UnknownCommandOutcome);
            var result = JsonSerializer.Deserialize<FinancialGroupCommandResult>(reply, JsonOptions);
            if (result?.Snapshot?.Records is null || !result.Accepted || result.RequestHash != RequestHash(text)
                || result.CommandId != command.RootElement.GetProperty("commandId").GetString())
                throw new JsonException("The server's answer does not belong to this exact whole-transaction request.");
            var groups = result.Snapshot.Records.Where(row => row.TableName is "Income" or "BudgetExpenses"
                    && !(row.Record.TryGetProperty("IsDeleted", out var deleted) && deleted.ValueKind == JsonValueKind.True))
                .Select(row => GroupOf(row) ?? row.RecordId);
            last = new FinancialConflictGroupSubmissionResult([result.Snapshot.GroupId, .. groups], result.Snapshot.Fingerprint, reply);
        }
        return last ?? throw new InvalidOperationException("No whole-transaction request was given. Nothing was sent.");

        static string? GroupOf(FinancialConflictGroupRecord row) =>
            row.Record.TryGetProperty(row.TableName == "Income" ? "IncomeGroupId" : "ExpenseTransactionId", out var group) && group.ValueKind == JsonValueKind.String
                ? group.GetString() : null;
    }

    /// <summary>Whether a request failed without any answer, so it may or may not have been applied.</summary>
    internal static bool IsUnknownCommandOutcome(InvalidOperationException error) => error.Message == UnknownCommandOutcome;

    /// <summary>Whether the server answered but its answer could not be read as this request's result.</summary>
    internal static bool IsUnknownSubmissionOutcome(Exception error) => error is JsonException or NotSupportedException;

    /// <summary>
    /// The whole-group command that records a decision on a reviewed conflict: the reviewed
    /// Firebase fingerprint the server must still hold, and this device's records as evidence.
    /// </summary>
    internal static JsonObject BuildReplacement(string organizationId, string conflictId, string operation,
        FinancialConflictGroupSnapshot snapshot, IReadOnlyList<FinancialConflictGroupRecord> localRecords, string localFingerprint)
    {
        var anchor = localRecords.FirstOrDefault(row => row.RecordId == snapshot.GroupId) ?? localRecords[0];
        return new JsonObject
        {
            ["command"] = new JsonObject
            {
                ["schemaVersion"] = 3, ["commandId"] = UlidGenerator.NewUlid(), ["organizationId"] = organizationId,
                ["conflictId"] = conflictId, ["operation"] = operation, ["groupKind"] = snapshot.Kind, ["groupId"] = snapshot.GroupId,
                ["tableName"] = anchor.TableName, ["recordId"] = anchor.RecordId, ["expectedFingerprint"] = snapshot.Fingerprint,
                ["localFingerprint"] = localFingerprint,
                ["records"] = new JsonArray(localRecords.Select(row => (JsonNode)new JsonObject
                {
                    ["tableName"] = row.TableName, ["recordId"] = row.RecordId, ["record"] = JsonNode.Parse(row.Record.GetRawText())
                }).ToArray())
            }
        };
    }

    public async Task<FinancialSavedCommandStatus> InspectSavedCommandAsync(string exactPayloadJson, CancellationToken cancellationToken = default)
    {
        using var payload = ReadInspectionPayload(exactPayloadJson);
        var root = payload.RootElement;
        var body = JsonSerializer.Serialize(new
        {
            action = "inspect",
            commandId = root.GetProperty("commandId").GetString(),
            organizationId = root.GetProperty("organizationId").GetString(),
            requestHash = RequestHash(exactPayloadJson)
        }, JsonOptions);
        var (status, reply) = await PostAsync(_options.FinancialGroupCommandEndpoint, nameof(FirebaseSyncOptions.FinancialGroupCommandEndpoint), body, cancellationToken).ConfigureAwait(false);
        if (status != HttpStatusCode.OK)
            throw new InvalidOperationException($"The saved operation could not be checked ({(int)status}). Keep the original request; do not recreate it.");
        return JsonSerializer.Deserialize<FinancialSavedCommandStatus>(reply, JsonOptions)
            ?? throw new InvalidOperationException("The server's check of the saved operation was empty. Keep the original request.");
    }

    /// <summary>Lower-case hex SHA-256 of the exact UTF-8 request text.</summary>
    internal static string RequestHash(string exactPayloadJson)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(exactPayloadJson))).ToLowerInvariant();

    private async Task<(HttpStatusCode Status, string Body)> PostAsync(string endpoint, string setting, string json, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new InvalidOperationException($"FirebaseSync:{setting} is required for financial group operations. Nothing was sent.");
        var idToken = await tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(idToken))
            throw new InvalidOperationException("Sign in again before sending financial operations. Nothing was sent.");
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return (response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    private static string? ServerMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String ? error.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses a saved whole-operation request for read-only checks: one JSON object within the
    /// statement size limit that names its command, organization, kind and group.
    /// </summary>
    internal static JsonDocument ReadInspectionPayload(string payloadJson)
    {
        var document = ReadPayload(payloadJson);
        var root = document.RootElement;
        if (new[] { "commandId", "organizationId", "groupKind", "groupId" }.Any(name =>
                !root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString())))
        {
            document.Dispose();
            throw new InvalidOperationException("The saved operation request is incomplete. Keep it for administrator review; nothing was sent.");
        }
        return document;
    }

    /// <summary>
    /// Parses a saved protected-history restoration request (it names its command, organization,
    /// the group it expects and the keys it restores); anything else is refused.
    /// </summary>
    internal static JsonDocument ReadProtectedRepairPayload(string payloadJson)
    {
        var document = ReadPayload(payloadJson);
        var root = document.RootElement;
        if (new[] { "commandId", "organizationId", "expectedGroupKind", "expectedGroupId", "sourceCommandId" }.Any(name =>
                !root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            || !root.TryGetProperty("operation", out var operation) || operation.ValueKind != JsonValueKind.String
            || operation.GetString() != "RestoreProtectedHistoricalRecords"
            || !root.TryGetProperty("recordKeys", out var records) || records.ValueKind != JsonValueKind.Array)
        {
            document.Dispose();
            throw new InvalidOperationException("The saved protected-history repair request is malformed. Keep it for administrator review; nothing was sent.");
        }
        return document;
    }

    /// <summary>The server's stated reason for refusing a historical repair, in words for the reviewer.</summary>
    internal static string HistoricalRepairFailureMessage(string responseJson)
        => ServerMessage(responseJson) is { } error
            ? $"The server refused the historical repair ({error})."
            : "The server refused the historical repair.";

    /// <summary>A command or statement identity as the server issues it: 1 to 128 visible characters.</summary>
    internal static bool ProtectedIdentity(string? id)
        => !string.IsNullOrEmpty(id) && id.Length <= 128 && !id.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));

    private static bool IsHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// The additional source commands of a multi-statement recovery: one to three identities,
    /// trimmed, none equal to the primary source and none repeated.
    /// </summary>
    internal static string[] NormalizeProtectedSourceIds(string sourceCommandId, IReadOnlyList<string>? additionalSourceCommandIds)
    {
        var ids = (additionalSourceCommandIds ?? []).Select(id => id?.Trim() ?? string.Empty).ToArray();
        if (ids.Length is < 1 or > 3 || ids.Any(id => !ProtectedIdentity(id) || id == sourceCommandId)
            || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
            throw new InvalidOperationException("Multi-statement recovery needs one to three additional accepted statement command IDs, different from the primary and from each other. Nothing was requested.");
        return ids;
    }

    /// <summary>
    /// The protected-history answer must be for the organization, group and source command asked
    /// about, carry its fingerprints and every list, and name its groups for a batch scope (the
    /// primary group first).
    /// </summary>
    internal static void ValidateProtectedTransport(FinancialProtectedHistoricalSnapshot snapshot, string organizationId, string kind, string groupId, string sourceCommandId)
    {
        if (snapshot is null || snapshot.SchemaVersion != 3 || snapshot.OrganizationId != organizationId
            || snapshot.Kind != kind || snapshot.GroupId != groupId || snapshot.SourceCommandId != sourceCommandId
            || !IsHash(snapshot.Fingerprint) || !IsHash(snapshot.SourceProofHash)
            || snapshot.Records is null || snapshot.MissingRecords is null || snapshot.RestoreRecords is null
            || snapshot.ProtectedPeriods is null || snapshot.SourceStatements is null
            || snapshot.Records.Concat(snapshot.MissingRecords).Concat(snapshot.RestoreRecords).Concat(snapshot.ProtectedPeriods).Any(row => row is null)
            || (snapshot.RecoveryScope is null
                ? snapshot.RecoveryGroups is not null
                : snapshot.RecoveryGroups is not { Count: > 0 } groups || groups.Any(group => group is null)
                    || groups[0].Kind != kind || groups[0].GroupId != groupId))
            throw new InvalidOperationException("The server's protected-history answer is not the complete source proof for this group. Nothing was submitted.");
    }

    /// <summary>The typed snapshot the exact server packet holds, with that packet kept as its proof.</summary>
    internal static FinancialProtectedHistoricalSnapshot DecodeProtectedProof(string proofJson)
    {
        using (ReadPayload(proofJson)) { }
        return (JsonSerializer.Deserialize<FinancialProtectedHistoricalSnapshot>(proofJson, JsonOptions)
                ?? throw new InvalidOperationException("The protected-history source packet is empty. Nothing was submitted."))
            with { RawProofJson = proofJson };
    }

    /// <summary>
    /// The statements of a multi-statement acceptance: the primary source's statement first, then
    /// one for each additional source command, each with its request hash and bank account.
    /// </summary>
    internal static void ValidateProtectedSourceStatements(
        string sourceCommandId,
        IReadOnlyList<string>? additionalSourceCommandIds,
        IReadOnlyList<FinancialProtectedHistoricalSourceStatement>? sourceStatements,
        string? sourceRequestHash,
        string? sourceStatementId,
        string? sourceFingerprint)
    {
        if (additionalSourceCommandIds is null || sourceStatements is null
            || sourceStatements.Count != additionalSourceCommandIds.Count + 1 || sourceStatements.Any(row => row is null)
            || sourceStatements[0].SourceStatementId != sourceStatementId || sourceStatements[0].SourceRequestHash != sourceRequestHash
            || sourceStatements[0].SourceFingerprint != sourceFingerprint
            || sourceStatements.Any(row => !ProtectedIdentity(row.SourceStatementId) || !IsHash(row.SourceRequestHash) || string.IsNullOrWhiteSpace(row.BankAccountId))
            || sourceStatements.Select(row => row.SourceStatementId).Distinct(StringComparer.Ordinal).Count() != sourceStatements.Count
            || additionalSourceCommandIds.Any(id => !ProtectedIdentity(id) || id == sourceCommandId))
            throw new InvalidOperationException("The accepted recovery does not name exactly one retained statement for each source command. No device records were replaced.");
    }

    /// <summary>
    /// The historical-reference answer must be a reference review for the group asked about, with
    /// its fingerprint, source records and both reference lists.
    /// </summary>
    internal static void ValidateReferenceSnapshotTransport(FinancialHistoricalReferenceSnapshot snapshot, string organizationId, string kind, string groupId)
    {
        if (snapshot is null || snapshot.SchemaVersion != 3 || snapshot.OrganizationId != organizationId
            || snapshot.Kind != kind || snapshot.GroupId != groupId || !snapshot.ReferenceReview || !IsHash(snapshot.Fingerprint)
            || snapshot.Records is null || snapshot.MissingRecords is null || snapshot.ReferenceRecords is null || snapshot.MissingReferences is null
            || snapshot.Records.Count is < 1 or > 100 || snapshot.ReferenceRecords.Count + snapshot.MissingReferences.Count is < 1 or > 100
            || snapshot.Records.Concat(snapshot.ReferenceRecords).Any(row => row is null) || snapshot.MissingReferences.Any(row => row is null))
            throw new InvalidOperationException("The server's historical-reference answer is not a complete reference review for this group. Nothing was submitted.");
    }

    private static JsonDocument ReadPayload(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson)
            || Encoding.UTF8.GetByteCount(payloadJson) > FinancialGroupCommandStore.MaximumStatementJsonBytes)
            throw new InvalidOperationException("The saved operation request is empty or exceeds its size limit.");
        var document = JsonDocument.Parse(payloadJson, new JsonDocumentOptions { MaxDepth = 64 });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            document.Dispose();
            throw new InvalidOperationException("The saved operation request is not a JSON object.");
        }
        return document;
    }

    /// <summary>
    /// The text that protected hashes are taken over: object properties in ordinal name order, array
    /// order kept, no spaces, so the server and this client hash the same value alike.
    /// </summary>
    internal static string ProtectedCanonicalJson(JsonElement value)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream)) Write(writer, value);
        return Encoding.UTF8.GetString(stream.ToArray());

        static void Write(Utf8JsonWriter writer, JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject();
                    foreach (var property in element.EnumerateObject().OrderBy(property => property.Name, StringComparer.Ordinal))
                    {
                        writer.WritePropertyName(property.Name);
                        Write(writer, property.Value);
                    }
                    writer.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    foreach (var item in element.EnumerateArray()) Write(writer, item);
                    writer.WriteEndArray();
                    break;
                default:
                    element.WriteTo(writer);
                    break;
            }
        }
    }
}
