/*
 * Describes an uploaded training document for JSON with camelCase names and adds display text for
 * its size and upload time.
 */
using System.Text.Json.Serialization;

namespace CharitySync.Services;

public sealed record TrainingDocumentItem
{
    [JsonPropertyName("documentId")] public string DocumentId { get; init; } = string.Empty;
    [JsonPropertyName("fileName")] public string FileName { get; init; } = string.Empty;
    [JsonPropertyName("contentType")] public string ContentType { get; init; } = string.Empty;
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; init; }
    [JsonPropertyName("uploadedAtUtc")] public long UploadedAtUtc { get; init; }
    [JsonPropertyName("uploadedByMemberId")] public string UploadedByMemberId { get; init; } = string.Empty;

    /// <summary>
    /// Uses 1024-based units with at most one decimal; 1536 bytes shows as "1.5 KB".
    /// </summary>
    public string SizeText => SizeBytes switch
    {
        < 1024 => $"{SizeBytes} B",
        < 1024 * 1024 => $"{SizeBytes / 1024d:0.#} KB",
        _ => $"{SizeBytes / (1024d * 1024d):0.#} MB"
    };

    /// <summary>
    /// UploadedAtUtc holds Unix milliseconds, shown in local time with the current culture's short
    /// date and time; zero or below gives the fallback text.
    /// </summary>
    public string UploadedText => UploadedAtUtc > 0
        ? DateTimeOffset.FromUnixTimeMilliseconds(UploadedAtUtc).ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
        : "Upload date unavailable";
}
