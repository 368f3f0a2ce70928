// Another version of FinancialPostingService members, out of the build (see README): members whose
// kept copies stand in the built pieces, moved here from the pieces named before each.
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService
{
    // From FinancialPostingService.3.cs
    /// <summary>
    /// Reopens a closed period. Only the existing close row changes, and the same cleanliness
    /// checks as a close must still pass.
    /// </summary>
    public Task<FinancialPostingResult> ReopenPeriodAsync(string organizationId, string closeId, string reason, string memberId,
        CancellationToken cancellationToken = default) =>
        rut.ExecuteAsync(async () => {
        RequireActor(memberId); RequirePeriodReason(reason);
        await using var db = await ruq.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var group = await ReadPeriodCohortAsync(db, organizationId, closeId, cancellationToken).ConfigureAwait(false);
        var evidence = await ReadPeriodEvidenceAsync(db, organizationId, closeId, cancellationToken).ConfigureAwait(false);
        // Single throws unless the cohort holds exactly one close row. A reopen therefore needs
        // the close present locally.
        var close = group.Records.Single(row => row.TableName == "FinancialPeriodCloses");
        // A record that is not a JSON object is treated like an already reopened one.
        if (close.Record.ValueKind != JsonValueKind.Object || Bool(close.Record, "IsReopened")) throw new InvalidOperationException("This accounting period is already open.");
        await RequirePeriodCleanAsync(db, organizationId, evidence, cancellationToken).ConfigureAwait(false);
        // The reopen time and actor are sent as null. The confirmed record must come back with a
        // positive timestamp and the command's member, which ValidatePeriodAccepted checks.
        return await SaveAndSubmitAsync(db, organizationId, group, new[] { close with { Record = Clone(close.Record, ("IsReopened", true), ("ReopenReason", reason.Trim()), ("ReopenedAtUtc", (long?)null), ("ReopenedByMemberId", (string?)null)) } },
            "ReopenPeriod", reason.Trim(), cancellationToken, "BankAccountView", null, SerializePeriodEvidence(evidence)).ConfigureAwait(false);
        }, cancellationToken);

    // From FinancialPostingService.12.cs
	Task<FinancialSavedOperationOutcomeReview?> IFinancialPeriodService.ReviewSavedOperationOutcomeAsync(string organizationId, string commandId, string memberId, CancellationToken cancellationToken)=>ReviewSavedOperationOutcomeAsync(organizationId, commandId, memberId, cancellationToken);

    // From FinancialPostingService.16.cs
    public async Task<FinancialPostingResult> ReverseDepositAsync(string actor, string organizationId, string batchId, string reason, CancellationToken cancellationToken)
    {
        RequireActor(actor);
        // A blank reason is refused before any database work; the stored reason is trimmed.
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Enter the reason for reversing this deposit.");
        await using CharitySyncDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        Cohort cohort = await ReadCohortAsync(context, organizationId, "DepositBatches", batchId, cancellationToken).ConfigureAwait(false);
        await RequireCleanAsync(context, organizationId, cohort, cancellationToken).ConfigureAwait(false);
        EnsureActiveDeposit(cohort);
        // Reversal marks the batch rather than deleting it. Its receipts lose batch id, deposit
        // date and cleared flag, which makes them eligible for a new deposit under the check in
        // CreateDepositAsync.
        List<FinancialConflictGroupRecord> operations = [.. cohort.Records.Select(row => row.TableName == "DepositBatches"
            ? Set(row, ("IsReversed", true), ("ReversalReason", reason.Trim()), ("ReversedByMemberId", session.MemberId))
            : row.TableName == "Income" && !Deleted(row.Record) && Text(row.Record, "DepositBatchId") == batchId
                ? Set(row, ("DepositBatchId", (object?)null), ("DepositDate", (object?)null), ("Cleared", false))
                : row)];
        return await SaveAndSubmitAsync(context, organizationId, cohort, operations, nameof(IFinancialPostingService.ReverseDepositAsync), "Reverse the exact deposit and return its receipt allocations to undeposited funds.", cancellationToken, "BankAccountView").ConfigureAwait(false);
    }

    // From FinancialPostingService.11.cs (no callers; WireBuild stands nowhere)
    /// <summary>
    /// Each match becomes an anonymous wire object; only the date part of the statement date is
    /// kept, and the reference number is always null.
    /// </summary>
    private static void ApplyWire(StatementMatchSuggestion match,
        StatementMatchKind kind, string id, ref FinancialPostingService.WireBuild build) =>
        build.wireMatches.Add(new
        {
            StatementRowNumber = match.StatementRow.RowNumber,
            StatementDate = match.StatementRow.TransactionDate.Date,
            StatementAmount = match.StatementRow.Amount,
            StatementDescription = match.StatementRow.Description,
            StatementReferenceNumber = (string?)null,
            MatchKind = kind.ToString(),
            TargetId = id
        });
}
