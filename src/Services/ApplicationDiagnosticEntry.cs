using System.Text.Json.Serialization;

namespace CharitySync.Services;

/// <summary>
/// A diagnostic log record with a local display timestamp.
/// </summary>
public sealed record ApplicationDiagnosticEntry(
    DateTimeOffset Timestamp,
    string Level,
    string Category,
    string Message,
    string? Exception)
{
    /// <summary>
    /// Derived display values are left out of JSON so only the raw fields are stored.
    /// </summary>
    [JsonIgnore]
    public string LocalTimestamp => Timestamp.ToLocalTime().ToString("g");

    [JsonIgnore]
    public bool HasException => !string.IsNullOrWhiteSpace(Exception);
}
