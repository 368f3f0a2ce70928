using Microsoft.Extensions.Logging;

namespace CharitySync.Services;

public sealed class OperationErrorReporter : IOperationErrorReporter
{
    private readonly ILogger<OperationErrorReporter> _logger;

    public OperationErrorReporter(ILogger<OperationErrorReporter> logger)
    {
        _logger = logger;
    }

    public string Report(Exception exception, string operation, string userMessage)
    {
        // An eight-character uppercase hex reference, such as "3F9A0C1B", ties the user-facing
        // message to this log entry.
        string reference = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        // Diagnostics can include local paths, membership details, network errors, and exception
        // payloads, so they are sanitized before they reach the log.
        LoggerExtensions.LogError(_logger, "Operation {Operation} failed. Reference {Reference}. Diagnostic: {Diagnostic}",
            operation,
            reference,
            DiagnosticPrivacy.Sanitize(exception.ToString()));

        // The user sees only their own message and the reference, never exception details.
        return userMessage + " Reference: " + reference + ".";
    }
}
