using System.Text;
using System.Text.Json;

namespace CharitySync.Services;

/// <summary>
/// HTTP gateway to the FinancialConflictGroupEndpoint (group reads) and the
/// FinancialGroupCommandEndpoint (whole-group commands) functions.
/// </summary>
public sealed class FinancialConflictGroupGateway
{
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
    /// Parses a saved protected-history restoration request; anything else is refused.
    /// </summary>
    internal static JsonDocument ReadProtectedRepairPayload(string payloadJson)
    {
        var document = ReadInspectionPayload(payloadJson);
        var root = document.RootElement;
        if (!root.TryGetProperty("operation", out var operation) || operation.ValueKind != JsonValueKind.String
            || operation.GetString() != "RestoreProtectedHistoricalRecords"
            || !root.TryGetProperty("records", out var records) || records.ValueKind != JsonValueKind.Array)
        {
            document.Dispose();
            throw new InvalidOperationException("The saved protected-history repair request is malformed. Keep it for administrator review; nothing was sent.");
        }
        return document;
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
