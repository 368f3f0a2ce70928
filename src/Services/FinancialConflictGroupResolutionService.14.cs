using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    public async Task<FinancialHistoricalRecoveryReview> PrepareHistoricalRecoveryAsync(
        string conflictId,
        CancellationToken cancellationToken)
    {
        // The member is captured before any database work so later checks can compare against it.
        var member = RequireMember();
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var conflict = await RequireConflictAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
        try
        {
            // Null is passed in place of a specific snapshot version.
            var snapshot = await gateway.GetAsync(
                conflict.OrganizationId,
                conflict.TableName,
                conflict.RecordId,
                null,
                cancellationToken).ConfigureAwait(false);
            // Rejects a snapshot that does not match the selected conflict before any local rows
            // are read; its exception is turned into a blocked review below.
            ValidateHistoricalSnapshot(snapshot, conflict);
            // Changed local state is allowed and evidence is bounded, so the review can describe a
            // record that has moved on without reading every related row.
            var localState = await ReadLocalAsync(
                db,
                snapshot,
                conflict,
                cancellationToken,
                allowChangedState: true,
                boundedEvidence: true,
                requireSelectedConflict: true).ConfigureAwait(false);
            var historicalCommands = await ReadHistoricalPendingCommandsAsync(
                db,
                snapshot.OrganizationId,
                cancellationToken).ConfigureAwait(false);
            // The observed member identity is committed above. Once detached proposal
            // reads begin, reject an identity that changed mid-request rather than
            // returning a review for an uncertain member authorization boundary.
            EnsureSameMember(member);
            return await BuildHistoricalReviewAsync(
                    db, conflict, member, snapshot, localState, historicalCommands, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or JsonException)
        {
            // The member identity is rechecked here too, so a blocked review is never returned
            // under a member that changed while the request ran.
            EnsureSameMember(member);
            // A blocked review has an empty table name, no recovery records, and counts of 0, 0,
            // 1, 1; callers rely on these values rather than on an exception.
            var blocked = new FinancialHistoricalRecoveryReview(
                conflict.OrganizationId,
                string.Empty,
                conflict.RecordId,
                false,
                "Recovery is blocked: " + exception.Message +
                    " Keep the original device database or encrypted recovery package. " +
                    "Find the complete original receipt/payment, its fund allocations and any missing account/fund/reference records. " +
                    "Compare the original source and retained request with the current complete Firebase transaction. " +
                    "A newer Firebase value is not the missing original, and an absent row is not proof of deletion or of a failed submission. " +
                    "Use saved-operation outcome checks when an exact request is retained; otherwise obtain an administrator/accountant review before a supported correction. " +
                    "This bounded review does not search all historical records or prove that every related accounting operation has been found.",
                Array.Empty<FinancialHistoricalRecoveryRecord>(),
                0,
                0,
                1,
                1)
            {
                ConflictId = conflictId,
                MemberId = member
            };
            return blocked;
        }
    }
}
