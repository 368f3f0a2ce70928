/*
 * Checks whether a member may inspect a saved financial operation, and declares fixed table-name
 * lists, a metadata column set, JSON options and private record shapes for the finance service.
 * The check first validates the recorded source page. When an auth service is present, it then
 * requires that the signed-in member is the original member and still holds edit permission on a
 * page. Failures are raised as InvalidOperationException with a user-facing message.
 */
using System.Text.Json;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using DocumentFormat.OpenXml;
using System.IO.Compression;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data.Common;

namespace CharitySync.Services;

/// <summary>Command, permission, and atomic write owner for finance.</summary>
public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    /// <summary>
    /// When authService is null, only the page-name check runs and any member passes.
    /// </summary>
    private async Task RequireInspectionAccessAsync(
        string organizationId,
        string memberId,
        string? sourceView)
    {
        // With no source view, permission is tried on these pages in this order and stops at the
        // first one allowed. For example, a member who can edit only IncomeView causes three
        // permission calls.
        string[] candidates = ["BankAccountView", "ExpensesView", "IncomeView", "AdminDataExplorerView"];
        if (sourceView is not null &&
            !candidates.Contains(sourceView))
        {
            throw new InvalidOperationException(
                "The saved financial operation has an unsupported original page. Keep its evidence for administrator review.");
        }
        // Both checks below depend on the auth service, so without it neither the member identity
        // nor the permission is verified.
        if (authService is not null)
        {
            if (authService.GetCurrentMemberId() != memberId)
            {
                throw new InvalidOperationException(
                    "Sign in as the original member before checking a saved operation.");
            }

            bool allowed = false;
            // A named source view is checked on its own, so edit rights on a different finance
            // page do not satisfy it.
            foreach (var view in sourceView is null
                ? candidates
                : [sourceView])
            {
                if (await authService.CanEditViewAsync(
                        memberId,
                        view,
                        organizationId).ConfigureAwait(false))
                {
                    allowed = true;
                    break;
                }
            }
            // Reached when every candidate page was refused, including the single named page.
            if (!allowed)
            {
                throw new InvalidOperationException(
                    "Current financial edit permission in this organization is required to check the original operation.");
            }
        }
    }
    private static readonly string[] ApprovalStamps =
        ["SubmittedAtUtc", "SubmittedByMemberId", "ApprovedAtUtc", "ApprovedByMemberId"];
    private static readonly string[] AdjustmentTables =
    [
        "FinancialAdjustments", "Income", "IncomeSplitFundAllocation", "ExpenseTransactions", "BudgetExpenses"
    ];
    private static readonly string[] PeriodFinancialTables =
    [
        "Income", "IncomeSplitFundAllocation", "ExpenseTransactions", "BudgetExpenses",
        "FinancialAdjustments", "BankStatementCycles", "FinancialPeriodCloses",
        "DepositBatches", "DepositBatchAllocations", "BankStatementIncomeXrefs"
    ];
    private static readonly string[] PeriodReferenceTables =
        ["BankAccounts", "Funds", "BudgetCategories", "IncomeTypes"];
    private sealed record Cohort(
        string Kind,
        string Id,
        string SeedTable,
        string SeedId,
        IReadOnlyList<FinancialConflictGroupRecord> Records);

    /// <summary>
    /// PeriodEvidenceJson defaults to null, so a capture built from only a format version and the
    /// originals carries no period evidence.
    /// </summary>
    private sealed record Capture(
        int FormatVersion,
        IReadOnlyList<FinancialConflictGroupRecord> Originals,
        string? PeriodEvidenceJson = null);
    /// <summary>
    /// Groups the records, outbox messages, conflicts, baselines and two kinds of change-history
    /// rows as read-only lists.
    /// </summary>
    private sealed record RecoveryState(
        IReadOnlyList<FinancialConflictGroupRecord> Records,
        IReadOnlyList<SyncOutboxMessageEntity> Messages,
        IReadOnlyList<SyncConflictEntity> Conflicts,
        IReadOnlyList<SyncServerBaselineEntity> Baselines,
        IReadOnlyList<ChangeHistoryEntity> PreservationEvidence,
        IReadOnlyList<ChangeHistoryEntity> QueueProvenance);
    /// <summary>
    /// Of the table lists here, this is the only one that names both BankStatementImportSessions
    /// and FinancialPeriodCloses.
    /// </summary>
    private static readonly string[] Tables =
    [
        "Income", "IncomeSplitFundAllocation", "ExpenseTransactions", "BudgetExpenses",
        "DepositBatches", "DepositBatchAllocations", "BankStatementCycles",
        "BankStatementIncomeXrefs", "BankStatementImportSessions",
        "FinancialAdjustments", "FinancialPeriodCloses"
    ];
    /// <summary>
    /// Property names are matched without regard to case when reading JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Uses the default string comparer, so membership is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Metadata =
    [
        "Version", "Lamport", "CreatedAtUtc", "UpdatedAtUtc", "ServerUpdatedAtUtc",
        "DeletedAtUtc", "LastModifiedByDeviceId", "LastModifiedByUserId", "LastCommandId",
        "FinancialGroupCommandId"
    ];
    /// <summary>
    /// Includes import sessions but not FinancialPeriodCloses, unlike PeriodFinancialTables.
    /// </summary>
    private static readonly string[] StatementTables =
    [
        "BankStatementCycles", "Income", "IncomeSplitFundAllocation", "ExpenseTransactions",
        "BudgetExpenses", "DepositBatches", "DepositBatchAllocations", "FinancialAdjustments",
        "BankStatementIncomeXrefs", "BankStatementImportSessions"
    ];
}
