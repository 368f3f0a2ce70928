using System.Text;

namespace CharitySync.Services;

/// <summary>
/// Recent structured log entries with the store path and a short support summary.
/// </summary>
public sealed record ApplicationDiagnosticsSnapshot(
    IReadOnlyList<ApplicationDiagnosticEntry> Entries,
    string LogPath,
    string Summary);

/// <summary>
/// Reads the structured log store that the app's logger provider writes.
/// </summary>
public sealed class ApplicationDiagnosticsService(IStructuredLogStore logStore) : IApplicationDiagnosticsService
{
    public const int MaximumEntries = 500;

    public async Task<ApplicationDiagnosticsSnapshot> CaptureAsync(CancellationToken cancellationToken = default)
    {
        var entries = await logStore.ReadRecentAsync(MaximumEntries, cancellationToken).ConfigureAwait(false);
        var errors = entries.Count(entry => IsLevel(entry, "Error") || IsLevel(entry, "Critical"));
        var warnings = entries.Count(entry => IsLevel(entry, "Warning"));
        var latestError = entries
            .Where(entry => IsLevel(entry, "Error") || IsLevel(entry, "Critical"))
            .OrderByDescending(entry => entry.Timestamp)
            .FirstOrDefault();

        var summary = new StringBuilder()
            .AppendLine($"Log entries: {entries.Count} ({errors} error{(errors == 1 ? string.Empty : "s")}, {warnings} warning{(warnings == 1 ? string.Empty : "s")})")
            .Append(latestError is null
                ? "No errors recorded."
                : $"Latest error: {latestError.Timestamp:O} {latestError.Category}: {DiagnosticPrivacy.Sanitize(latestError.Message)}")
            .ToString();
        return new ApplicationDiagnosticsSnapshot(entries, logStore.LogPath, summary);
    }

    public Task ClearLogsAsync(CancellationToken cancellationToken = default)
        => logStore.ClearAsync(cancellationToken);

    private static bool IsLevel(ApplicationDiagnosticEntry entry, string level)
        => string.Equals(entry.Level, level, StringComparison.OrdinalIgnoreCase);
}
