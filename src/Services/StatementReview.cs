/*
 * Immutable review of one bank statement cycle, holding its reconciliation preview and records,
 * plus optional audit fields that AuditSummary turns into one readable line.
 */
namespace CharitySync.Services;

public sealed record StatementReview(
    string BankStatementCycleId,
    string BankAccountId,
    string BankAccountName,
    DateTime StartDate,
    DateTime EndDate,
    bool IsReconciled,
    ReconciliationPreview Preview,
    IReadOnlyList<StatementReviewRecord> Records)
{
    public long? ReconciledAtUtc { get; init; }
    public string? ReconciledByMemberId { get; init; }
    public string? ReopenReason { get; init; }
    /// <summary>
    /// ReconciledAtUtc is read as Unix seconds and shown in local time with the "g" pattern.
    /// Missing values read as "not recorded" or "none". Open statements show only the reopen
    /// reason.
    /// </summary>
    public string AuditSummary =>
        IsReconciled
            ? $"Reconciled: {(ReconciledAtUtc is { } time ? DateTimeOffset.FromUnixTimeSeconds(time).ToLocalTime().ToString("g") : "time not recorded")}; member ID: {ReconciledByMemberId ?? "not recorded"}. Last reopen reason: {ReopenReason ?? "none"}."
            : $"Open statement. Last reopen reason: {ReopenReason ?? "none"}.";
}
