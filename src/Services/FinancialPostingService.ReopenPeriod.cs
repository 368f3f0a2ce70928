/*
 * Reopens one closed accounting period inside the sync coordinator: it checks the actor and
 * reason, loads the period's cohort and evidence, refuses a deleted, already reopened or
 * non-latest close, then saves the close marked reopened with the trimmed reason.
 */
using CharitySync.Data;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    public Task<FinancialPostingResult> ReopenPeriodAsync(string organizationId, string closeId, string reason, string memberId, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
    {
        RequireActor(memberId); RequirePeriodReason(reason);
        await using CharitySyncDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        Cohort cohort = await ReadPeriodCohortAsync(db, organizationId, closeId, cancellationToken).ConfigureAwait(false);
        // Single throws unless the cohort holds exactly one close row with this id.
        FinancialConflictGroupRecord close = cohort.Records.Single(row => row.TableName == "FinancialPeriodCloses" && row.RecordId == closeId);
        if (Deleted(close.Record) || Bool(close.Record, "IsReopened")) throw new InvalidOperationException("Select an existing closed accounting period to reopen.");
        // The three later steps (the later-period check, the clean check and the serialized
        // submission) all use this one evidence list.
        IReadOnlyList<FinancialConflictGroupRecord> evidence = await ReadPeriodEvidenceAsync(db, organizationId, closeId, cancellationToken, null, true).ConfigureAwait(false);
        // Later closed periods must be reopened first.
        if (evidence.Any(row => row.TableName == "FinancialPeriodCloses" && !Deleted(row.Record) && !Bool(row.Record, "IsReopened") && row.RecordId != closeId && Date(row.Record, "PeriodEnd").Date > Date(close.Record, "PeriodEnd").Date)) throw new InvalidOperationException("Reopen later closed accounting periods first.");
        // Runs after the ordering check, so a period with later closes fails with that message
        // first.
        await RequirePeriodCleanAsync(db, organizationId, evidence, cancellationToken, true).ConfigureAwait(false);
        FinancialConflictGroupRecord reopened = Set(close, ("IsReopened", true), ("ReopenReason", reason!.Trim()), ("ReopenedAtUtc", null), ("ReopenedByMemberId", null));
        // Only the reopened close row is saved, and the serialized evidence goes with the
        // submission.
        return await SaveAndSubmitAsync(db, organizationId, cohort, [reopened], "ReopenPeriod", reason!.Trim(), cancellationToken, "BankAccountView", null, SerializePeriodEvidence(evidence)).ConfigureAwait(false);
    }, cancellationToken);
}
