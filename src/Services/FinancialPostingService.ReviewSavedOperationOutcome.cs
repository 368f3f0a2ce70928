/*
 * Reports, without changing anything, what became of one saved whole-operation financial request
 * for a member in an organization. It loads the stored command row and checks that the payload's
 * identity fields agree with the row. It then has the conflict gateway inspect the saved payload
 * and re-reads the row to confirm nothing changed in the meantime. Membership and inspection
 * access are checked again after each awaited step. A missing row yields an "Unproven" review
 * rather than an error.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    public async Task<FinancialSavedOperationOutcomeReview> ReviewSavedOperationOutcomeAsync(
        string organizationId,
        string memberId,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        RequireMember(memberId);
        // A command ID longer than 128 characters is rejected before any database work, with the
        // same message as blank input.
        if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(commandId) || commandId.Length > 128)
            throw new InvalidOperationException("Select the original saved operation in this organization before checking its outcome.");
        await using var database = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // All three of command, organization and member must match, so a same-ID command saved by
        // another member is treated as absent; more than one match throws.
        var row = await database.FinancialGroupCommands.AsNoTracking()
            .SingleOrDefaultAsync(row => row.CommandId == commandId && row.OrganizationId == organizationId && row.MemberId == memberId, cancellationToken)
            .ConfigureAwait(false);
        if (row is null)
        {
            // Even with no row, access is checked, with no source view, before answering, so
            // absence is only reported to someone allowed to inspect this organization.
            await RequireInspectionAccessAsync(organizationId, memberId, null).ConfigureAwait(false);
            RequireMember(memberId);
            return new FinancialSavedOperationOutcomeReview(
                commandId,
                organizationId,
                "Unproven",
                "No exact whole-operation request was retained for this member and organization. Older row attempts cannot be proved accepted or rejected from retry counts, matching amounts or a missing server receipt. Keep the original queue/conflict and obtain the source register, bank evidence, backup or administrator audit. Do not recreate the transaction or mark it resolved by assumption.",
                null);
        }

        using var payload = FinancialConflictGroupGateway.ReadInspectionPayload(row.PayloadJson);
        var root = payload.RootElement;
        // The payload must name the same command, organization, kind and group as the row. Unless
        // the operation is RestoreProtectedHistoricalRecords, each entry under "records" must also
        // carry this OrganizationId; one record from another organization throws.
        if (Text(root, "commandId") != row.CommandId || Text(root, "organizationId") != organizationId ||
            Text(root, "groupKind") != row.Kind || Text(root, "groupId") != row.GroupId ||
            (Text(root, "operation") != "RestoreProtectedHistoricalRecords" &&
             Property(root, "records").EnumerateArray().Any(row => Text(Property(row, "record"), "OrganizationId") != organizationId)))
        {
            throw new InvalidOperationException("The saved operation's identity or organization is inconsistent. Preserve its original evidence for administrator review; nothing was sent.");
        }

        // Payloads without a source view are checked against the admin data explorer view.
        var sourceView = Text(root, "sourceView") ?? "AdminDataExplorerView";
        await RequireInspectionAccessAsync(organizationId, memberId, sourceView).ConfigureAwait(false);
        var inspected = await conflictGateway.InspectSavedCommandAsync(row.PayloadJson, cancellationToken).ConfigureAwait(false);
        RequireMember(memberId);
        // Re-reading after the gateway call shows whether the row was replaced or removed while it
        // was being inspected. The gateway must echo the same IDs and return one of three known
        // outcomes, so the switch below only sees those values.
        var committedRow = await database.FinancialGroupCommands.AsNoTracking().SingleOrDefaultAsync(
            current => current.CommandId == commandId && current.OrganizationId == organizationId && current.MemberId == memberId, cancellationToken).ConfigureAwait(false);
        if (committedRow is null || committedRow.PayloadJson != row.PayloadJson || committedRow.Kind != row.Kind ||
            committedRow.GroupId != row.GroupId || inspected.CommandId != commandId || inspected.OrganizationId != organizationId ||
            inspected.Outcome is not ("Accepted" or "AcceptedResultRetired" or "Unproven"))
        {
            throw new InvalidOperationException("The saved operation or its scope changed during the check. Refresh the original request; no financial state was changed.");
        }
        // When a server response is retained, its request hash must equal the inspected one; a
        // missing or empty hash skips this comparison.
        if (committedRow.ServerResponseJson is not null)
        {
            using var response = JsonDocument.Parse(committedRow.ServerResponseJson);
            var retainedHash = Text(response.RootElement, "requestHash");
            if (!string.IsNullOrEmpty(retainedHash) && retainedHash != inspected.RequestHash)
                throw new InvalidOperationException("The server outcome conflicts with the device's retained request proof. Keep both for administrator review; no operation was settled.");
        }
        // Checking again after the last read means access revoked during the check stops the
        // outcome from being returned.
        await RequireInspectionAccessAsync(organizationId, memberId, sourceView).ConfigureAwait(false);
        RequireMember(memberId);

        // "Unproven" takes the default arm.
        var explanation = inspected.Outcome switch
        {
            "Accepted" => "Firebase retains the accepted result for this exact saved request. This read-only check did not apply it, retry it or reconcile a bank statement. Use the separate exact-request confirmation/recovery action to refresh the complete transaction; newer drafts must still be reviewed. Do not create a replacement request.",
            "AcceptedResultRetired" => "The permanent command marker proves this exact request was accepted, but its complete result is no longer retained. Never submit it under a new ID or discard its saved evidence. An administrator must compare retained device/backup evidence with the current complete transaction and source documents before any correction. This check did not settle the request or verify a bank balance.",
            _ => "No retained server result or permanent command marker proves this request's outcome. That is not proof it failed or was never submitted. Its exact request, retry count, conflicts and local drafts are unchanged. Preserve them and review source/backup evidence; do not recreate, rebase or mark the transaction resolved by assumption. Any deliberate retry must use the original exact request and command ID."
        };
        // The commit time comes straight from the gateway's inspection.
        return new FinancialSavedOperationOutcomeReview(commandId, organizationId, inspected.Outcome, explanation, inspected.CommittedAtUtc);
    }
}
