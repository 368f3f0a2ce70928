/*
 * Handles sync conflicts. A timestamp policy picks a side for ordinary fields. A review record
 * carries a conflict that needs a person's decision: it exposes display text, whether financial
 * review applies, guidance, and a three-way comparison against the server response's "current"
 * object. Static helpers produce a field-by-field difference listing between a local record and
 * that server object.
 */
using System.Text.Json;

namespace CharitySync.Services;

/// <summary>Default conflict policy for ordinary fields where the newest committed change prevails.</summary>
public sealed class LatestUpdateWinsConflictPolicy : ISyncConflictPolicy
{
    /// <summary>
    /// Matching content returns Equivalent. When both times are known, a tie goes to remote (100 vs
    /// 100 gives UseRemote) and a newer local time wins (101 vs 100 gives KeepLocal). When only one
    /// time is known, that side wins; when neither is, local is kept.
    /// </summary>
    public SyncConflictDecision Resolve(long? localUpdatedUtc, long? remoteUpdatedUtc, bool contentMatches)
    {
        if (contentMatches)
            return SyncConflictDecision.Equivalent;
        if (localUpdatedUtc is not null && remoteUpdatedUtc is not null)
            return localUpdatedUtc.Value <= remoteUpdatedUtc.Value
                ? SyncConflictDecision.UseRemote
                : SyncConflictDecision.KeepLocal;
        if (localUpdatedUtc is not null)
            return SyncConflictDecision.KeepLocal;
        return remoteUpdatedUtc is not null
            ? SyncConflictDecision.UseRemote
            : SyncConflictDecision.KeepLocal;
    }
}

/// <summary>Review item presented when a queued change conflicts and cannot be merged safely.</summary>
public sealed record SyncConflictReviewItem(
    string ConflictId,
    string CommandId,
    string OrganizationId,
    string TableName,
    string RecordId,
    long DetectedUtc,
    string LocalRecordJson,
    string ServerRecordJson,
    string? OriginalServerRecordJson = null,
    int? OriginalServerVersion = null,
    long? BaselineCapturedUtc = null)
{
    public string DetectedDisplay => UnixTimeDisplay.Format(DetectedUtc);

    public bool RequiresFinancialReview => FinancialSyncConflictPolicy.RequiresReview(TableName);

    public string ResolutionGuidance => RequiresFinancialReview
        ? "Financial conflict: select one receipt or payment and choose Review whole receipt or payment. Compare every allocation before accepting Firebase, or keep both versions for an accounting correction. Do not retry a stale financial snapshot. Deposits and closed books require their accounting workflow."
        : "Review the differences before accepting Firebase or retrying the local edit.";

    /// <summary>
    /// This is recomputed on every access, so reading BaselineSummary and DifferencesDisplay each
    /// runs a full comparison.
    /// </summary>
    public SyncThreeWayComparisonResult ThreeWayComparison =>
        SyncThreeWayComparison.Compare(
            TableName,
            RecordId,
            OrganizationId,
            OriginalServerRecordJson,
            OriginalServerVersion,
            LocalRecordJson,
            CurrentRecordJson(ServerRecordJson));

    public string BaselineSummary => ThreeWayComparison.Summary;

    public string DifferencesDisplay => ThreeWayComparison.DisplayText;

    /// <summary>
    /// Returns null for invalid JSON, for a root that is not an object, or for a missing or
    /// non-object "current"; a null response is parsed as "{}".
    /// </summary>
    private static string? CurrentRecordJson(string? response)
    {
        try {
            using var document = JsonDocument.Parse(response ?? "{}");
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("current", out var current) &&
                   current.ValueKind == JsonValueKind.Object
                ? current.GetRawText()
                : null;
        }
        catch (JsonException) {
            return null;
        }
    }

    /// <summary>
    /// Property names are matched ignoring case. Metadata fields are skipped and at most 16 lines
    /// are listed. Example: local {"Amount":5} against current {"Amount":6,"Memo":"x"} gives
    /// "Amount: This device 5 | Firebase 6" and "Memo: This device not supplied | Firebase x".
    /// </summary>
    internal static string DescribeDifferences(string localJson, string serverJson)
    {
        try {
            using var localDocument = JsonDocument.Parse(localJson);
            using var serverDocument = JsonDocument.Parse(serverJson ?? "{}");
            if (!serverDocument.RootElement.TryGetProperty("current", out var authoritative) ||
                authoritative.ValueKind != JsonValueKind.Object)
                return "No authoritative server record is available. Refresh synchronization; nothing will be deleted.";
            // A non-object local root throws InvalidOperationException, and names that differ only
            // in case throw ArgumentException; both are caught below.
            var local = localDocument.RootElement.EnumerateObject().ToDictionary(
                p => p.Name,
                p => p.Value,
                StringComparer.OrdinalIgnoreCase);
            var server = authoritative.EnumerateObject().ToDictionary(
                p => p.Name,
                p => p.Value,
                StringComparer.OrdinalIgnoreCase);
            var metadata = new HashSet<string>(new[] { "Version", "Lamport", "UpdatedAtUtc", "ServerUpdatedAtUtc", "LastCommandId", "LastModifiedByUserId" }, StringComparer.OrdinalIgnoreCase);
            var differences = local.Keys
                .Union(server.Keys, StringComparer.OrdinalIgnoreCase)
                .Where(name => !metadata.Contains(name))
                .Where(name => !ValuesEqual(local.GetValueOrDefault(name), server.GetValueOrDefault(name)))
                .Take(16)
                .Select(name => $"{name}: This device {Display(local.GetValueOrDefault(name))} | Firebase {Display(server.GetValueOrDefault(name))}")
                .ToArray();
            return differences.Length == 0
                ? "No business-field differences in these saved versions."
                : string.Join(Environment.NewLine, differences);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or ArgumentException) {
            return "The saved versions could not be compared safely. Refresh synchronization; the original data is retained.";
        }
    }

    /// <summary>
    /// A missing property arrives as a default JsonElement with kind Undefined. Text over 120
    /// characters is cut to 120 and followed by an ellipsis.
    /// </summary>
    internal static string Display(JsonElement value) => value.ValueKind is JsonValueKind.Undefined
        ? "not supplied"
        : value.ToString() is { Length: > 120 } text ? text[..120] + "…" : value.ToString();

    /// <summary>
    /// Two present values compare structurally. Otherwise they are equal only if both are missing,
    /// so an explicit JSON null differs from an absent field.
    /// </summary>
    internal static bool ValuesEqual(JsonElement left, JsonElement right) =>
        left.ValueKind is not JsonValueKind.Undefined && right.ValueKind is not JsonValueKind.Undefined
            ? JsonElement.DeepEquals(left, right)
            : left.ValueKind == right.ValueKind;
}
