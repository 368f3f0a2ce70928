#nullable enable

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    private static readonly Dictionary<string, string[]> ReferenceLabelFields = new(StringComparer.Ordinal)
    {
        ["Funds"] = ["FundId", "OrganizationId", "Name", "Description"],
        ["BankAccounts"] = ["BankAccountId", "OrganizationId", "AccountName", "BankName", "AccountType"],
        ["BudgetCategories"] = ["BudgetCategoryId", "OrganizationId", "Name"],
        ["ExpenseVendors"] = ["ExpenseVendorId", "OrganizationId", "Name"]
    };

    public Task<FinancialRecoveryEvidenceReview> ReviewEvidenceAsync(
        string conflictId,
        CancellationToken cancellationToken = default)
        => syncCoordinator.ExecuteAsync(async () =>
        {
            var member = RequireMember();
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            await RequireEvidenceAccessAsync(db, string.Empty, member, cancellationToken).ConfigureAwait(false);
            await RequireEvidenceSizeAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
            var safeConflict = await RequireConflictAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
            // Access is checked again once the conflict's organization is known, and once more
            // against the organization the built review reports.
            await RequireEvidenceAccessAsync(db, safeConflict.OrganizationId, member, cancellationToken).ConfigureAwait(false);
            var review = await BuildEvidenceReviewAsync(db, safeConflict, member, cancellationToken, new EvidenceObservation(), true).ConfigureAwait(false);
            await RequireEvidenceAccessAsync(db, review.OrganizationId, member, cancellationToken).ConfigureAwait(false);
            return review;
        }, cancellationToken);

    public Task RecordEvidenceReviewAsync(
        FinancialRecoveryEvidenceReview review,
        string sourceReferences,
        string reason,
        CancellationToken cancellationToken = default)
        => syncCoordinator.ExecuteAsync(async () =>
        {
            ArgumentNullException.ThrowIfNull(review);
            // Length limits count characters before trimming. Whitespace-only input is rejected.
            if (string.IsNullOrWhiteSpace(sourceReferences) || sourceReferences.Length > 2000 ||
                string.IsNullOrWhiteSpace(reason) || reason.Length > 1000)
            {
                throw new InvalidOperationException("Enter source-document references (up to 2,000 characters) and an audit reason (up to 1,000 characters). Nothing was resolved.");
            }

            EnsureSameMember(review.MemberId);
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            await RequireEvidenceAccessAsync(db, review.OrganizationId, review.MemberId, cancellationToken).ConfigureAwait(false);
            await RequireEvidenceSizeAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
            var safeConflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
            // The organization is compared again after reloading the conflict, so a review taken
            // under one organization cannot be recorded against another.
            if (safeConflict.OrganizationId != review.OrganizationId)
            {
                throw new InvalidOperationException("The selected organization changed. Review the original evidence again.");
            }

            await RequireEvidenceAccessAsync(db, review.OrganizationId, review.MemberId, cancellationToken).ConfigureAwait(false);
            var observation = new EvidenceObservation();
            var freshReview = await BuildEvidenceReviewAsync(db, safeConflict, review.MemberId, cancellationToken, observation, true).ConfigureAwait(false);
            // The fingerprint ties this record to the exact evidence the administrator reviewed.
            // Any change in local or server evidence since then rejects the write before a
            // transaction is opened.
            if (freshReview.ReviewFingerprint != review.ReviewFingerprint)
            {
                throw new InvalidOperationException("The evidence changed after review. Nothing was recorded or resolved; review again.");
            }

            // The fingerprint is checked twice: once before the transaction and again inside it,
            // after the change tracker is cleared. The second check reads the conflict again, so
            // it cannot reuse entities cached by the first pass. The same observation object is
            // passed on so the locked pass can be compared with the one the member saw.
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            // Clearing the tracker makes the locked rebuild read the database again rather than
            // tracked copies. Without this, a change committed between the two checks could go
            // unnoticed.
            db.ChangeTracker.Clear();
            var conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
            var lockedReview = await BuildEvidenceReviewAsync(db, conflict, review.MemberId, cancellationToken, observation, false).ConfigureAwait(false);
            if (lockedReview.OrganizationId != review.OrganizationId ||
                lockedReview.ReviewFingerprint != review.ReviewFingerprint)
            {
                throw new InvalidOperationException("The local or server evidence changed after review. Nothing was recorded or resolved; review again.");
            }

            await RequireEvidenceAccessAsync(db, review.OrganizationId, review.MemberId, cancellationToken).ConfigureAwait(false);
            var afterJson = JsonSerializer.Serialize(new
            {
                Version = 1, Review = lockedReview,
                SourceReferences = sourceReferences.Trim(), Reason = reason.Trim(),
                ResolutionPerformed = false, FinancialMutationPerformed = false
            });
            // The limit is counted in UTF-8 bytes of the whole serialized packet, not in
            // characters. It is checked before anything is added, so the audit is either written
            // whole or not at all.
            if (Encoding.UTF8.GetByteCount(afterJson) > EvidenceLimit)
            {
                throw new InvalidOperationException("The complete review audit exceeds 8 MiB. No partial evidence was recorded.");
            }

            // Only a ChangeHistory row is added here, and no financial entity is touched. The
            // payload's ResolutionPerformed and FinancialMutationPerformed flags are fixed to
            // false to match that.
            db.SuppressAuditInfo = true;
            db.ChangeHistory.Add(new ChangeHistoryEntity
            {
                OrganizationId = review.OrganizationId,
                EntityType = "FinancialRecoveryEvidence",
                EntityId = review.ConflictId,
                Action = "HistoricalFinancialEvidenceReviewRecorded",
                IsRestorable = false,
                Summary = $"Recorded administrator evidence review only; no financial operation was retried, repaired, reconciled or resolved. {reason.Trim()}",
                AfterJson = afterJson,
                ChangedByMemberId = review.MemberId,
                ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
            // The member is checked again just before saving. This makes sure the same signed-in
            // member is still present when the audit row is written, after the awaits above.
            EnsureSameMember(review.MemberId);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    private static void ValidateProtectedAccepted(
        FinancialProtectedHistoricalRepairResult result,
        FinancialGroupCommandEntity command,
        FinancialProtectedHistoricalSnapshot proof,
        SyncConflictEntity conflict)
    {
        // Acceptance must echo this command and this exact source proof. It needs a positive
        // commit time and a 64-character hex request hash. Its restored keys, sorted ordinally,
        // must equal the proof's missing records one for one.
        if (!result.Accepted || !result.ProtectedRestoration || result.CommandId != command.CommandId ||
            result.CommittedAtUtc <= 0 ||
            result.RequestHash is not { Length: 64 } requestHash || !requestHash.All(Uri.IsHexDigit) ||
            result.SourceCommandId != proof.SourceCommandId ||
            result.SourceProofHash != proof.SourceProofHash ||
            result.RecoveryScope != proof.RecoveryScope ||
            result.RestoredRecordKeys is null ||
            result.RestoredRecordKeys.Any(row => row is null) ||
            !result.RestoredRecordKeys.Select(row => $"{row.TableName}/{row.RecordId}").Order(StringComparer.Ordinal).SequenceEqual(
                ProtectedGroups(proof).SelectMany(group => group.MissingRecords)
                    .Select(row => $"{row.TableName}/{row.RecordId}").Order(StringComparer.Ordinal)))
        {
            throw new InvalidOperationException("The server did not confirm this exact missing-original protected-history request.");
        }

        ValidateSnapshot(result.Snapshot, conflict, false);
        if (result.Snapshot.Kind != proof.Kind || result.Snapshot.GroupId != proof.GroupId)
        {
            throw new InvalidOperationException("The accepted protected group identity changed.");
        }

        void RequireExactOriginals(FinancialConflictGroupSnapshot accepted, FinancialConflictGroupSnapshot originals)
        {
            // The accepted and original record key sets must match exactly. Each original's
            // canonical JSON must equal its accepted counterpart. Single() throws if a key appears
            // more than once in the accepted records.
            if (!accepted.Records.Select(Key).Order(StringComparer.Ordinal)
                .SequenceEqual(originals.Records.Select(Key).Order(StringComparer.Ordinal)) ||
                originals.Records.Any(row => FinancialConflictGroupGateway.ProtectedCanonicalJson(row.Record) !=
                    FinancialConflictGroupGateway.ProtectedCanonicalJson(
                        accepted.Records.Single(item => Key(item) == Key(row)).Record)))
            {
                throw new InvalidOperationException("Protected restoration changed an original record's business values, native version or immutable accounting stamps. Keep the exact source proof; no local records were replaced.");
            }
        }

        RequireExactOriginals(result.Snapshot, ProtectedOverlay(proof));
        // Only multi-statement batches may carry additional source commands and statements. Both
        // must match the proof exactly, with the additional command ids in the same order.
        if (proof.RecoveryScope == "MultiStatementBatch")
        {
            FinancialConflictGroupGateway.ValidateProtectedSourceStatements(
                proof.SourceCommandId,
                result.AdditionalSourceCommandIds,
                result.SourceStatements,
                proof.SourceRequestHash,
                proof.SourceStatementId,
                proof.SourceFingerprint);
            if (!proof.AdditionalSourceCommandIds.SequenceEqual(result.AdditionalSourceCommandIds, StringComparer.Ordinal) ||
                FinancialConflictGroupGateway.ProtectedCanonicalJson(JsonSerializer.SerializeToElement(proof.SourceStatements)) !=
                    FinancialConflictGroupGateway.ProtectedCanonicalJson(JsonSerializer.SerializeToElement(result.SourceStatements)))
            {
                throw new InvalidOperationException("The accepted recovery changed the exact retained statement sources or their account identities. No device records were replaced.");
            }
        }
        else if (result.AdditionalSourceCommandIds is not null || result.SourceStatements is not null)
        {
            throw new InvalidOperationException("This saved request cannot accept unsolicited additional statement sources.");
        }

        if (proof.RecoveryScope is "StatementBatch" or "MultiStatementBatch")
        {
                var expectedGroups = ProtectedGroups(proof);
                // Batch scopes must return exactly one distinct Kind/GroupId per expected group,
                // with no null entries.
                if (result.RestoredGroups is null || result.RestoredGroups.Count != expectedGroups.Count ||
                    result.RestoredGroups.Any(group => group is null) ||
                    result.RestoredGroups.Select(group => $"{group.Kind}/{group.GroupId}")
                        .Distinct(StringComparer.Ordinal).Count() != expectedGroups.Count)
                {
                    throw new InvalidOperationException(
                        "The server did not confirm every original group in the exact protected statement-batch request.");
                }

                foreach (var group in expectedGroups)
                {
                    var accepted = result.RestoredGroups.SingleOrDefault(row => row.Kind == group.Kind && row.GroupId == group.GroupId)
                                   ?? throw new InvalidOperationException(
                                       "A source-derived protected group is missing from the acceptance.");
                    var groupProof = ProtectedGroupOverlay(proof, group);
                    // Each group is checked against a conflict built from its first proof record.
                    // This relies on every group overlay holding at least one record.
                    var first = groupProof.Records[0];
                    ValidateSnapshot(accepted, new SyncConflictEntity
                    {
                        OrganizationId = proof.OrganizationId,
                        TableName = first.TableName,
                        RecordId = first.RecordId
                    }, false);
                    RequireExactOriginals(accepted, groupProof);
                    // The primary group's batch entry must serialize identically to the top-level
                    // snapshot, so the two results cannot disagree.
                    if (group.Kind == proof.Kind && group.GroupId == proof.GroupId &&
                        FinancialConflictGroupGateway.ProtectedCanonicalJson(JsonSerializer.SerializeToElement(accepted)) !=
                            FinancialConflictGroupGateway.ProtectedCanonicalJson(
                                JsonSerializer.SerializeToElement(result.Snapshot)))
                    {
                        throw new InvalidOperationException("The primary protected acceptance differs from its batch result.");
                    }
                }
        }
        else if (result.RestoredGroups is not null)
        {
            throw new InvalidOperationException("A single-group request cannot accept an unsolicited batch result.");
        }
    }

    private async Task<FinancialConflictGroupSnapshot?> ReadEvidenceServerAsync(
        SyncConflictEntity conflict,
        CancellationToken ct)
    {
        try
        {
            var server = await gateway.GetAsync(
                conflict.OrganizationId, conflict.TableName, conflict.RecordId, null, ct).ConfigureAwait(false);
            ValidateHistoricalSnapshot(server, conflict);
            return server;
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or HttpRequestException)
        {
            return null;
        }
    }

    private static JsonElement EvidenceJson(string json, string organizationId)
    {
        // Blank input and anything above 4 MiB of UTF-8 are refused before parsing. This keeps
        // oversized retained JSON from being loaded into a document.
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > 4 * 1024 * 1024)
        {
            throw new InvalidOperationException("Retained evidence is missing or exceeds its safe review limit.");
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("Retained evidence is unreadable. Keep the original source for manual review.", ex);
        }

        using (document)
        {
            // The root must be an object with no repeated property names, so a lookup cannot pick
            // between two values. Its OrganizationId must equal the requested organization
            // exactly, using ordinal comparison.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                HasDuplicatePropertyNames(document.RootElement) ||
                !BelongsToOrganization(document.RootElement))
            {
                throw new InvalidOperationException("Retained evidence is ambiguous or belongs to another organization. Preserve the source for manual review.");
            }

            // The root is cloned because the document is disposed when the using block ends. The
            // returned element must outlive it.
            return document.RootElement.Clone();
        }

        bool BelongsToOrganization(JsonElement element) => Text(element, "OrganizationId") == organizationId;
    }

    private static async Task RequireEvidenceSizeAsync(
        CharitySyncDbContext db,
        string conflictId,
        CancellationToken ct)
    {
        // The size is the sum of the three JSON columns in UTF-16 characters, not bytes. The cast
        // to long keeps the sum from overflowing int. For example, three columns of 1,500,000
        // characters each total 4,500,000, which is above the 4,194,304 limit. A resolved or
        // missing conflict yields 0 and passes, and RequireConflictAsync then rejects it.
        var size = await db.SyncConflicts
            .Where(row => row.SyncConflictId == conflictId && row.ResolvedUtc == null)
            .Select(row => row.LocalRecordJson.Length + (long)(row.ServerRecordJson ?? string.Empty).Length +
                           (row.OriginalServerRecordJson ?? string.Empty).Length)
            .SingleOrDefaultAsync(ct).ConfigureAwait(false);
        if (size > 4L * 1024 * 1024)
        {
            throw new InvalidOperationException("The selected conflict exceeds the safe evidence limit. Its source remains retained; no partial packet was created.");
        }
    }

    private static void RequireEvidenceRow(string table, string id, JsonElement row, string organizationId)
    {
        // Each supported table maps to its own primary-key field. Any other table gets an empty
        // field name and is rejected below.
        var idField = table switch
        {
            "Income" => "IncomeId",
            "IncomeSplitFundAllocation" => "IncomeSplitFundAllocationEntityId",
            "ExpenseTransactions" => "ExpenseTransactionId",
            "BudgetExpenses" => "BudgetExpenseId",
            _ => string.Empty
        };
        if (idField.Length == 0 || Text(row, idField) != id || Text(row, "OrganizationId") != organizationId)
        {
            throw new InvalidOperationException("A retained source record's organization or identity is inconsistent. Nothing was resolved.");
        }
    }

}
