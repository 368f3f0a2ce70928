using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace CharitySync.Services;

/// <summary>
/// Writes each log entry as one JSON line to a file in the logs folder, and reads the same file
/// back for diagnostics. Messages are sanitised before they are written.
/// </summary>
public sealed class JsonFileLoggerProvider : ILoggerProvider, IStructuredLogStore
{
    /// <summary>
    /// Serialises append, read and delete among loggers from this provider only. Other processes
    /// writing the same file are not covered.
    /// </summary>
    private readonly object _gate = new();

    public JsonFileLoggerProvider(string logsPath)
    {
        Directory.CreateDirectory(logsPath);
        LogPath = Path.Combine(logsPath, "charitysync-log.jsonl");
    }

    public string LogPath { get; }

    public ILogger CreateLogger(string categoryName) => new JsonFileLogger(this, categoryName);

    public Task<IReadOnlyList<ApplicationDiagnosticEntry>> ReadRecentAsync(
        int maximumEntries,
        CancellationToken cancellationToken = default)
    {
        string[] lines;
        lock (_gate)
            lines = File.Exists(LogPath) ? File.ReadAllLines(LogPath) : [];

        // Newest first; a damaged line is skipped rather than failing the whole read.
        var entries = new List<ApplicationDiagnosticEntry>();
        // The whole file is read, then walked from the end. A maximumEntries of zero or less
        // returns an empty list.
        for (var index = lines.Length - 1; index >= 0 && entries.Count < maximumEntries; index--)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (JsonSerializer.Deserialize<ApplicationDiagnosticEntry>(lines[index]) is { } entry)
                    entries.Add(entry);
            }
            catch (JsonException)
            {
            }
        }

        return Task.FromResult<IReadOnlyList<ApplicationDiagnosticEntry>>(entries);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // Unlike Write, an IOException here reaches the caller.
        lock (_gate)
            File.Delete(LogPath);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }

    private void Write(ApplicationDiagnosticEntry entry)
    {
        // Serialised outside the lock so the lock covers only the file append.
        var line = JsonSerializer.Serialize(entry) + Environment.NewLine;
        try
        {
            lock (_gate)
                File.AppendAllText(LogPath, line);
        }
        catch (IOException)
        {
            // Logging must never break the operation that logs.
        }
    }

    private sealed class JsonFileLogger(JsonFileLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not recorded. Null gives the caller nothing to dispose.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// There is no minimum level here. Every level except None is written.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            provider.Write(new ApplicationDiagnosticEntry(
                DateTimeOffset.UtcNow,
                logLevel.ToString(),
                category,
                DiagnosticPrivacy.Sanitize(formatter(state, exception)),
                exception is null ? null : DiagnosticPrivacy.Sanitize(exception.ToString())));
        }
    }
}
