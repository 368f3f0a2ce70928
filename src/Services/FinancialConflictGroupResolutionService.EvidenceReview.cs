/*
 * Builds a read-only evidence review of one unresolved sync conflict and records an
 * administrator's acceptance of that review as an audit entry. The review combines this device's
 * rows for every record in the conflict's transaction, unsent outbox changes, open conflicts,
 * server baselines, Firebase's group snapshot and the server outcome of this member's saved
 * requests, then hashes all of it into a SHA-256 fingerprint. Recording rebuilds the review twice:
 * once reading the server, and again inside a database transaction reusing that server observation
 * through a shared EvidenceObservation. The entry is written only if both rebuilt fingerprints
 * equal the reviewed one. Both public methods run their work through syncCoordinator.ExecuteAsync.
 */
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
    /// <summary>
    /// Maps table names to field names, looked up with case-sensitive ordinal comparison.
    /// </summary>
    private static readonly Dictionary<string, string[]> ReferenceLabelFields = new(StringComparer.Ordinal)
    {
        ["Funds"] = ["FundId", "OrganizationId", "Name", "Description"],
        ["BankAccounts"] = ["BankAccountId", "OrganizationId", "AccountName", "BankName", "AccountType"],
        ["BudgetCategories"] = ["BudgetCategoryId", "OrganizationId", "Name"],
        ["ExpenseVendors"] = ["ExpenseVendorId", "OrganizationId", "Name"]
    };

    /// <summary>
    /// Editor rights are checked three times: with string.Empty before the conflict is loaded, with
    /// the conflict's organization, and with the built review's organization. A failing check
    /// throws and nothing is returned.
    /// </summary>
    public Task<FinancialRecoveryEvidenceReview> ReviewEvidenceAsync(
        string conflictId,
        CancellationToken cancellationToken = default)
        => syncCoordinator.ExecuteAsync(async () =>
        {
            var member = RequireMember();
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            await EnsureReviewEditorAsync(db, member, string.Empty, cancellationToken).ConfigureAwait(false);
            // The size check runs before the conflict is loaded, so an oversized conflict is
            // rejected before its JSON is read or parsed.
            await RequireEvidenceSizeAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
            var safeConflict = await RequireConflictAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
            await EnsureReviewEditorAsync(db, member, safeConflict.OrganizationId, cancellationToken).ConfigureAwait(false);
            // The observation is discarded after this call, so a later RecordEvidenceReviewAsync
            // reads the server again instead of trusting this result.
            var review = await BuildEvidenceReviewAsync(db, safeConflict, member, cancellationToken, new EvidenceObservation(), true).ConfigureAwait(false);
            await EnsureReviewEditorAsync(db, member, review.OrganizationId, cancellationToken).ConfigureAwait(false);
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
            // Whitespace-only text is rejected, and the length limits apply to the untrimmed input
            // even though the stored values are trimmed.
            if (string.IsNullOrWhiteSpace(sourceReferences) || sourceReferences.Length > 2000 ||
                string.IsNullOrWhiteSpace(reason) || reason.Length > 1000)
            {
                throw new InvalidOperationException("Enter source-document references (up to 2,000 characters) and an audit reason (up to 1,000 characters). Nothing was resolved.");
            }

            // EnsureSameMember is called with the review's member before any database work and
            // again just before saving.
            EnsureSameMember(review.MemberId);
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            await EnsureReviewEditorAsync(db, review.MemberId, review.OrganizationId, cancellationToken).ConfigureAwait(false);
            await RequireEvidenceSizeAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
            var safeConflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
            // The review's organization comes from the caller, so a conflict that now belongs to
            // another organization is refused before any evidence is rebuilt.
            if (safeConflict.OrganizationId != review.OrganizationId)
            {
                throw new InvalidOperationException("The selected organization changed. Review the original evidence again.");
            }

            await EnsureReviewEditorAsync(db, review.MemberId, review.OrganizationId, cancellationToken).ConfigureAwait(false);
            var observation = new EvidenceObservation();
            // This pass reads the server again and fills the observation. The fingerprint includes
            // the server snapshot's fingerprint, so a server-side change also causes a mismatch.
            var freshReview = await BuildEvidenceReviewAsync(db, safeConflict, review.MemberId, cancellationToken, observation, true).ConfigureAwait(false);
            if (freshReview.ReviewFingerprint != review.ReviewFingerprint)
            {
                throw new InvalidOperationException("The evidence changed after review. Nothing was recorded or resolved; review again.");
            }

            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            // Clearing tracked entities makes the reads inside the transaction come from the
            // database rather than from objects loaded by the earlier pass.
            db.ChangeTracker.Clear();
            var conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
            // readServer is false, so the snapshot and command outcomes come from the observation
            // filled at the previous step. Only a change in this device's data between the two
            // passes can alter the fingerprint here.
            var lockedReview = await BuildEvidenceReviewAsync(db, conflict, review.MemberId, cancellationToken, observation, false).ConfigureAwait(false);
            if (lockedReview.OrganizationId != review.OrganizationId ||
                lockedReview.ReviewFingerprint != review.ReviewFingerprint)
            {
                throw new InvalidOperationException("The local or server evidence changed after review. Nothing was recorded or resolved; review again.");
            }

            await EnsureReviewEditorAsync(db, review.MemberId, review.OrganizationId, cancellationToken).ConfigureAwait(false);
            // The stored JSON includes the full locked review plus explicit false flags showing
            // that no resolution or financial change took place.
            var afterJson = JsonSerializer.Serialize(new
            {
                Version = 1, Review = lockedReview,
                SourceReferences = sourceReferences.Trim(), Reason = reason.Trim(),
                ResolutionPerformed = false, FinancialMutationPerformed = false
            });
            // The limit is compared with UTF-8 bytes, not characters. When it is exceeded, the
            // exception leaves the transaction uncommitted, so nothing is written.
            if (Encoding.UTF8.GetByteCount(afterJson) > EvidenceLimit)
            {
                throw new InvalidOperationException("The complete review audit exceeds 8 MiB. No partial evidence was recorded.");
            }

            db.SuppressAuditInfo = true;
            // IsRestorable is false and the timestamp is stored as Unix seconds.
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
            EnsureSameMember(review.MemberId);
            // If saving or committing throws, the transaction is disposed without a commit and the
            // history row is not kept.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>
    /// Gathers the retained evidence of one conflict without changing anything: this device's rows
    /// of the transaction, their unsent changes, open conflicts and server baselines, Firebase's
    /// complete group and the outcome of this member's saved whole-operation requests for it. The
    /// server is read only on the first pass; a later (locked) pass reuses what that pass observed,
    /// so its fingerprint differs only when the device's evidence changed.
    /// </summary>
    private async Task<FinancialRecoveryEvidenceReview> BuildEvidenceReviewAsync(
        CharitySyncDbContext db,
        SyncConflictEntity conflict,
        string member,
        CancellationToken ct,
        EvidenceObservation observation,
        bool readServer)
    {
        // The null-forgiving operator assumes the conflict has an organization. Every query below
        // filters on this value.
        var organizationId = conflict.OrganizationId!;
        if (readServer) observation.Snapshot = await ReadEvidenceServerAsync(conflict, ct).ConfigureAwait(false);
        var server = observation.Snapshot;
        // The key set is the server's record keys plus the conflict's own key, deduplicated and
        // ordinally sorted so entry order and the fingerprint are stable. For example, server keys
        // "IncomeSplitFundAllocation/b" and "Income/a" plus conflict "Income/a" become
        // ["Income/a", "IncomeSplitFundAllocation/b"]. With no snapshot, only the conflict's key
        // remains.
        var keys = (server?.Records.Select(Key) ?? []).Append(conflict.TableName + "/" + conflict.RecordId).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        var entries = new List<FinancialRecoveryEvidenceEntry>();
        // Each entry stores canonical JSON, so the same content yields the same fingerprint
        // regardless of property order in the source.
        void Add(string source, string table, string id, JsonElement json) => entries.Add(new(source, table, id, CanonicalJson(json)));
        foreach (var key in keys)
        {
            // Splitting at the first '/' keeps any later slashes in the id: "Income/x/y" gives
            // table "Income" and id "x/y".
            var (table, id) = (key[..key.IndexOf('/')], key[(key.IndexOf('/') + 1)..]);
            // A local row must pass the identity check, which throws for any table outside the
            // four known ones.
            if (await FindGroupRowAsync(db, table, id, ct).ConfigureAwait(false) is { } row)
            {
                var json = EvidenceJson(LocalJson(db, row).GetRawText(), organizationId);
                RequireEvidenceRow(table, id, json, organizationId);
                Add("This device", table, id, json);
            }
            // SingleOrDefault throws if the snapshot holds two records with the same key.
            if (server?.Records.SingleOrDefault(item => Key(item) == key) is { } remote) Add("Firebase", table, id, remote.Record);
        }
        var tables = keys.Select(key => key[..key.IndexOf('/')]).Distinct().ToArray();
        // The table filter runs in the database and the exact key match in memory. Ordering by
        // time and then id keeps entries deterministic.
        var messages = (await db.SyncOutboxMessages.AsNoTracking().Where(row => row.OrganizationId == organizationId && row.ProcessedUtc == null && tables.Contains(row.TableName))
            .OrderBy(row => row.OccurredUtc).ThenBy(row => row.SyncOutboxMessageId).ToListAsync(ct).ConfigureAwait(false))
            .Where(row => keys.Contains(row.TableName + "/" + row.RecordId)).ToList();
        foreach (var message in messages)
            Add("Unsent change " + message.SyncOutboxMessageId, message.TableName, message.RecordId!, EvidenceJson(message.PayloadJson ?? string.Empty, organizationId));
        var conflicts = (await db.SyncConflicts.AsNoTracking().Where(row => row.OrganizationId == organizationId && row.ResolvedUtc == null && tables.Contains(row.TableName))
            .OrderBy(row => row.DetectedUtc).ThenBy(row => row.SyncConflictId).ToListAsync(ct).ConfigureAwait(false))
            .Where(row => keys.Contains(row.TableName + "/" + row.RecordId)).ToList();
        foreach (var open in conflicts)
        {
            Add("Conflict " + open.SyncConflictId + " device", open.TableName, open.RecordId, EvidenceJson(open.LocalRecordJson, organizationId));
            // A refusal carries the server's record under "current"; its absence is no evidence.
            using var refusal = JsonDocument.Parse(string.IsNullOrWhiteSpace(open.ServerRecordJson) ? "{}" : open.ServerRecordJson);
            // Only an object under "current" is added; any other shape adds nothing for the
            // Firebase side of that conflict.
            if (Property(refusal.RootElement, "current") is { ValueKind: JsonValueKind.Object } current)
                Add("Conflict " + open.SyncConflictId + " Firebase", open.TableName, open.RecordId, EvidenceJson(current.GetRawText(), organizationId));
            if (!string.IsNullOrWhiteSpace(open.OriginalServerRecordJson))
                Add("Conflict " + open.SyncConflictId + " original", open.TableName, open.RecordId, EvidenceJson(open.OriginalServerRecordJson, organizationId));
        }
        // Baselines are ordered by table and record id because they carry no timestamp ordering
        // here.
        var baselines = (await db.SyncServerBaselines.AsNoTracking().Where(row => row.OrganizationId == organizationId && tables.Contains(row.TableName))
            .OrderBy(row => row.TableName).ThenBy(row => row.RecordId).ToListAsync(ct).ConfigureAwait(false))
            .Where(row => keys.Contains(row.TableName + "/" + row.RecordId)).ToList();
        foreach (var baseline in baselines)
            Add("Latest observed server baseline", baseline.TableName, baseline.RecordId, EvidenceJson(baseline.ServerRecordJson, organizationId));
        // Only this member's retained requests that name one of these records are checked, each
        // once; the locked pass reuses the outcomes the member saw.
        foreach (var command in (await db.FinancialGroupCommands.AsNoTracking().Where(row => row.OrganizationId == organizationId && row.MemberId == member)
            .OrderBy(row => row.CreatedUtc).ThenBy(row => row.CommandId).ToListAsync(ct).ConfigureAwait(false))
            .Where(row => keys.Any(key => row.PayloadJson.Contains(key[(key.IndexOf('/') + 1)..], StringComparison.Ordinal))))
        {
            // Outcomes are fetched only on the server-reading pass and only once per command.
            // InvalidOperationException is recorded as "Unavailable", while other exceptions
            // propagate and abort the review.
            if (readServer && !observation.Outcomes.ContainsKey(command.CommandId))
            {
                try { observation.Outcomes[command.CommandId] = ((await gateway.InspectSavedCommandAsync(command.PayloadJson, ct).ConfigureAwait(false)).Outcome, null); }
                catch (InvalidOperationException) { observation.Outcomes[command.CommandId] = ("Unavailable", null); }
            }
            // A command with no recorded outcome, such as one seen only on the locked pass, is
            // labelled "Not checked".
            var outcome = observation.Outcomes.TryGetValue(command.CommandId, out var seen) ? seen.Status : "Not checked";
            // A saved request is listed under its kind and group id rather than under a table and
            // record id.
            Add("Saved request " + command.CommandId + " (" + (command.CompletedUtc is null ? "pending" : "completed") + ", server outcome " + outcome + ")", command.Kind, command.GroupId, EvidenceJson(command.PayloadJson, organizationId));
        }
        // A record with neither a server baseline nor a retained original has no known original.
        var unknownOriginals = keys.Count(key => !baselines.Any(row => row.TableName + "/" + row.RecordId == key)
            && !conflicts.Any(row => row.TableName + "/" + row.RecordId == key && !string.IsNullOrWhiteSpace(row.OriginalServerRecordJson)));
        // The total is formatted with the current culture's currency format. An unreadable
        // snapshot yields a summary that draws no conclusion.
        var summary = server is null
            ? "Firebase's complete transaction could not be read or validated. Its absence proves nothing about the original request."
            : $"Firebase holds a complete {server.Kind.ToLowerInvariant()} {server.GroupId} of {server.Records.Count} record(s), total {Total(server.Records):C2}, fingerprint {server.Fingerprint}.";
        // The hash covers organization, member, conflict id, all entries, the server fingerprint
        // (null when unread) and the unknown-original count. It is rendered as 64 lowercase hex
        // characters, so any change to any of these changes it.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { organizationId, member, conflict.SyncConflictId, entries, server?.Fingerprint, unknownOriginals })))).ToLowerInvariant();
        return new FinancialRecoveryEvidenceReview(organizationId, member, conflict.SyncConflictId, $"{conflict.TableName} / {conflict.RecordId}", fingerprint,
            EvidenceLimitations, summary, server is not null, entries, messages.Count, conflicts.Count, unknownOriginals);
    }

    /// <summary>
    /// Returns null instead of throwing when the read or validation fails with one of three
    /// exception types. Cancellation and any other exception still propagate.
    /// </summary>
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

    /// <summary>
    /// Accepts only non-empty JSON of at most 4 MiB in UTF-8 bytes whose root is an object with no
    /// duplicate property names and whose OrganizationId equals the given one. Every failure
    /// surfaces as InvalidOperationException.
    /// </summary>
    private static JsonElement EvidenceJson(string json, string organizationId)
    {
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
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                HasDuplicatePropertyNames(document.RootElement) ||
                !BelongsToOrganization(document.RootElement))
            {
                throw new InvalidOperationException("Retained evidence is ambiguous or belongs to another organization. Preserve the source for manual review.");
            }

            // The root is cloned because the document is disposed when the using block ends.
            return document.RootElement.Clone();
        }

        // The match is an exact string comparison, so a missing OrganizationId fails unless Text
        // returns the same value as organizationId.
        bool BelongsToOrganization(JsonElement element) => Text(element, "OrganizationId") == organizationId;
    }

    private static async Task RequireEvidenceSizeAsync(
        CharitySyncDbContext db,
        string conflictId,
        CancellationToken ct)
    {
        // The size is the sum of the three JSON columns' character counts, not bytes. The long
        // cast makes the addition long, so it cannot overflow int.
        var size = await db.SyncConflicts
            .Where(row => row.SyncConflictId == conflictId && row.ResolvedUtc == null)
            .Select(row => row.LocalRecordJson.Length + (long)(row.ServerRecordJson ?? string.Empty).Length +
                           (row.OriginalServerRecordJson ?? string.Empty).Length)
            .SingleOrDefaultAsync(ct).ConfigureAwait(false);
        // When no unresolved conflict matches, the size is 0 and this check passes, leaving the
        // missing conflict to RequireConflictAsync.
        if (size > 4L * 1024 * 1024)
        {
            throw new InvalidOperationException("The selected conflict exceeds the safe evidence limit. Its source remains retained; no partial packet was created.");
        }
    }

    private static void RequireEvidenceRow(string table, string id, JsonElement row, string organizationId)
    {
        // Only four tables have a known id field. Any other table maps to an empty name and is
        // rejected below.
        var idField = table switch
        {
            "Income" => "IncomeId",
            "IncomeSplitFundAllocation" => "IncomeSplitFundAllocationEntityId",
            "ExpenseTransactions" => "ExpenseTransactionId",
            "BudgetExpenses" => "BudgetExpenseId",
            _ => string.Empty
        };
        // The row must name the expected id in its table's id field and carry the conflict's
        // organization, or the whole review fails.
        if (idField.Length == 0 || Text(row, idField) != id || Text(row, "OrganizationId") != organizationId)
        {
            throw new InvalidOperationException("A retained source record's organization or identity is inconsistent. Nothing was resolved.");
        }
    }

}
