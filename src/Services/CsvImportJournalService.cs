/*
 * Records that judge whether a period's bank statements are ready. Each PeriodAccountReadiness
 * turns one account's statement counts and coverage flag into a ready flag and a status message.
 * PeriodStatementReadiness combines these per-account results with the two Other counts, and every
 * one of them must pass for the period to be ready.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Security.Cryptography;

namespace CharitySync.Services;

public sealed record PeriodAccountReadiness(
    string BankAccountId,
    string AccountName,
    int StatementCount,
    int OpenStatementCount,
    bool HasCompleteCoverage = true)
{
    /// <summary>Ready when at least one statement exists, none remain open, and they cover the period contiguously.</summary>
    public bool IsReady => StatementCount > 0 && OpenStatementCount == 0 && HasCompleteCoverage;

    /// <summary>
    /// Checks run in order: missing statements first, then open ones, then coverage. For example, 3
    /// statements with 1 open reads "1 open statement(s)" even when coverage has a gap.
    /// </summary>
    public string Detail => StatementCount == 0
        ? "Missing bank statement"
        : OpenStatementCount > 0
            ? $"{OpenStatementCount} open statement(s)"
            : HasCompleteCoverage ? "All statements reconciled" : "Statement dates have a gap or overlap";
}

public sealed record PeriodStatementReadiness(
    DateTime StartDate,
    DateTime EndDate,
    IReadOnlyList<PeriodAccountReadiness> Accounts,
    int OtherOpenStatementCount = 0,
    int OtherInvalidStatementCount = 0)
{
    /// <summary>
    /// An empty account list is never ready, even when both Other counts are zero.
    /// </summary>
    public bool IsReady => Accounts.Count > 0
        && Accounts.All(a => a.IsReady)
        && OtherOpenStatementCount == 0
        && OtherInvalidStatementCount == 0;
}
