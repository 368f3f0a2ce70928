/*
 * Builds the review a member sees before accepting the server's current state for a stuck
 * financial group command. It compares each local record with a fresh server snapshot, writes one
 * difference line per record, and binds the whole review input to a SHA-256 digest. It also
 * decides whether a local-only allocation is a never-sent draft that may be archived. The public
 * deposit and clearing operations run their core methods through syncCoordinator.ExecuteAsync.
 * ProcessPendingAsync and RetryPendingAsync reload saved pending commands and pass each one to
 * SubmitSavedAsync.
 */
using System.Text.Json;
using System.Security.Cryptography;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService
    : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService,
      IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    /// <summary>
    /// Sorts each local record into one case: missing from the server (Period or other commands),
    /// differing from the server, or identical (no line). It then adds server rows and, for Period
    /// commands, captured originals that no longer exist locally. A live local-only record that
    /// cannot be proved a never-sent draft aborts the review with InvalidOperationException.
    /// </summary>
    private static FinancialPostingRecoveryReview BuildRecoveryReview(
        CharitySyncDbContext db, FinancialGroupCommandEntity command,
        FinancialConflictGroupSnapshot fresh, RecoveryState state)
    {
        var capture = ReadCapture(command);
        using var payload = JsonDocument.Parse(command.PayloadJson);
        var operation = Text(payload.RootElement, "operation") ?? "Posting";
        // ToDictionary throws ArgumentException when two server records share a key, so a snapshot
        // with a duplicated key fails the review instead of hiding a row.
        var freshByKey = fresh.Records.ToDictionary(Key, StringComparer.Ordinal);
        var acceptedOriginals = command.Kind is "Period"
            ? ValidatePeriodCapture(command, capture) : capture.Originals;
        var acceptedByKey = acceptedOriginals.ToDictionary(Key, StringComparer.Ordinal);
        var differences = new List<FinancialPostingRecoveryDifference>();
        foreach (var local in state.Records)
        {
            var server = freshByKey.GetValueOrDefault(Key(local));
            // For a Period command, a record missing on the server is reported only when it no
            // longer matches its accepted captured original. An unchanged captured record produces
            // no line.
            if (server is null && command.Kind is "Period")
            {
                // A newer interleaved source/reference edit remains local. Its
                // queued envelope is deliberately retained but is not part of
                // the accounting-lock proof and therefore is not conflict-resolved.
                if (!(acceptedByKey.TryGetValue(Key(local), out var original) &&
                      BusinessJson(db, original) == BusinessJson(db, local)))
                {
                    differences.Add(new(local.TableName, local.RecordId,
                        "Newer source/reference draft retained unchanged; the server proof covers only the accounting-period lock."));
                }
            }
            else if (server is null)
            {
                // A deleted local record with no server counterpart only gets an informational
                // line. It does not block the review or take part in retirement.
                if (Deleted(local.Record))
                {
                    differences.Add(new(local.TableName, local.RecordId,
                        "Local-only archived history stays unchanged. It is not uploaded, restored, or used to resolve unproved queued intent."));
                }
                else if (CanRetireUnsentRecoveryDraft(db, command, state, local))
                    differences.Add(new(local.TableName, local.RecordId,
                        "Local-only draft allocation will be archived and retained as a device-only tombstone, not uploaded."));
                else throw new InvalidOperationException(
                    "An allocation absent from the current server transaction is not proved to be a " +
                    "never-sent creation. Use complete-group allocation/deletion repair first; " +
                    "historical or attempted drafts cannot be discarded as new local-only records.");
            }
            else if (BusinessJson(db, server) != BusinessJson(db, local))
            {
                // Compares the union of top-level property names from both sides. A name present
                // on only one side still counts as a difference. For example, local Amount 10
                // against server Amount 12 yields "Amount: 10 → 12".
                using var localJson = JsonDocument.Parse(BusinessJson(db, local));
                using var serverJson = JsonDocument.Parse(BusinessJson(db, server));
                var changed = localJson.RootElement.EnumerateObject().Select(x => x.Name)
                    .Concat(serverJson.RootElement.EnumerateObject().Select(x => x.Name)).Distinct(StringComparer.Ordinal)
                    .Where(name => RecoveryJson(Property(localJson.RootElement, name)) != RecoveryJson(Property(serverJson.RootElement, name)))
                    .Select(name => $"{name}: {RecoveryDisplay(Property(localJson.RootElement, name))} → {RecoveryDisplay(Property(serverJson.RootElement, name))}");
                differences.Add(new(local.TableName, local.RecordId, string.Join("; ", changed)));
            }
        }
        // Server rows with no local counterpart get a line describing what applying them would do,
        // built by DescribeMissingRecoveryCanonical.
        differences.AddRange(fresh.Records.Where(row => !state.Records.Any(local => Key(local) == Key(row)))
            .Select(row => new FinancialPostingRecoveryDifference(row.TableName, row.RecordId,
                DescribeMissingRecoveryCanonical(db, row))));
        // The FinancialPeriodCloses row is excluded here because it is the lock being recovered.
        // The remaining captured source records are only flagged, never rebuilt.
        if (command.Kind is "Period")
            differences.AddRange(acceptedOriginals.Where(row =>
                row.TableName is not "FinancialPeriodCloses" && !state.Records.Any(local => Key(local) == Key(row)))
                .Select(row => new FinancialPostingRecoveryDifference(row.TableName, row.RecordId,
                    "This captured source/reference record is now absent locally. It is not reconstructed by lock recovery; review its original evidence separately.")));
        // The digest input covers the command identity, payload, fingerprint, server response,
        // full server snapshot and local state. Any change to these inputs produces a different
        // digest.
        var canonicalJson = JsonSerializer.Serialize(new { command.CommandId, command.OrganizationId, command.MemberId,
            command.PayloadJson, command.LocalFingerprint, command.ServerResponseJson, ServerRecords = fresh, Local = state });
        // The limit is 8,388,608 UTF-8 bytes. It is checked before hashing, so an oversized review
        // is rejected as a whole rather than truncated.
        if (System.Text.Encoding.UTF8.GetByteCount(canonicalJson) > 8 * 1024 * 1024)
            throw new InvalidOperationException("The complete recovery review exceeds 8 MiB. No partial review was prepared.");
        // Lowercase hex SHA-256, 64 characters.
        var digest = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonicalJson))).ToLowerInvariant();
        var effect = command.Kind is "Period"
            ? "This confirms only the current server accounting-period lock/history. Source transactions, newer source drafts, queued source versions and source conflicts stay unchanged and require separate correction. It does not re-close or re-validate the ledger. No financial action will be resent."
            : "Use the current complete server transaction only after reviewing every listed difference. Replaced device drafts and their exact queued versions/conflicts will be archived before being superseded. Local-only archived history and any unproved intent remain unchanged. This does not send a replacement financial action or rebase expected versions.";
        return new(command.OrganizationId, command.MemberId, command.CommandId, command.Kind,
            command.GroupId, operation, digest, effect, fresh.Records.Count, differences.Count,
            state.Messages.Count, state.Conflicts.Count, differences);
    }
    /// <summary>
    /// Null or missing values show as "(none)", strings appear without quotes, and other values
    /// appear as raw JSON. Anything longer than 180 characters is cut to 180 plus "…", so a
    /// 200-character string shows its first 180.
    /// </summary>
    private static string RecoveryDisplay(JsonElement value)
    {
        var text = value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? "(none)" :
            value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();
        return text.Length <= 180 ? text : text[..180] + "…";
    }
    /// <summary>
    /// Picks the action phrase from the deletion flag first, then from the table and its IsReopened
    /// or IsReconciled flag. A deleted period close therefore reads as retained deleted history,
    /// not as CLOSED.
    /// </summary>
    private static string DescribeMissingRecoveryCanonical(CharitySyncDbContext db, FinancialConflictGroupRecord row)
    {
        var action = Deleted(row.Record) ? "Apply retained deleted server history; do not recreate an active record" : row.TableName switch
        {
            "FinancialPeriodCloses" when !Bool(row.Record, "IsReopened") => "Apply the current CLOSED accounting-period lock/history",
            "FinancialPeriodCloses" => "Apply the current REOPENED accounting-period lock/history",
            "BankStatementCycles" when !Bool(row.Record, "IsReconciled") => "Apply the current OPEN bank statement",
            "BankStatementCycles" => "Apply the current RECONCILED bank statement",
            "FinancialAdjustments" => "Apply the current posted accounting correction; original source records remain retained",
            _ => "Apply the missing current server record"
        };
        // Listed fields appear in this order. Unlisted fields share the sort position
        // priority.Length, so they follow the listed ones in ordinal name order.
        string[] priority =
        [
            "PeriodStart", "PeriodEnd", "IsReopened", "StatementStartDate", "CycleDate", "IsReconciled", "IsDeleted",
            "DonationDate", "DepositDate", "TransactionDate", "DateOccurred", "EffectiveDate", "Amount", "TotalAmount", "StatementTotal", "FundId",
            "DestinationFundId", "IncomeTypeId", "BankAccountId", "SourceBankAccountId", "DestinationBankAccountId",
            "JournalSha256", "JournalLineCount", "DebitTotal", "CreditTotal"
        ];
        using var json = JsonDocument.Parse(BusinessJson(db, row));
        // Leaves out OrganizationId, the table's primary key and null-valued fields, so the
        // summary shows only business content.
        var fields = json.RootElement.EnumerateObject()
            .Where(field => field.Name is not ("OrganizationId") &&
                            field.Name != PrimaryKey(row.TableName) &&
                            field.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
            .OrderBy(field => Array.IndexOf(priority, field.Name) is var index && index >= 0 ? index : priority.Length)
            .ThenBy(field => field.Name, StringComparer.Ordinal)
            .Select(field => $"{field.Name}: {RecoveryDisplay(field.Value)}");
        return $"{action} (server version {Version(row.Record)}). {string.Join("; ", fields)}";
    }
    /// <summary>
    /// A missing property maps to "(undefined)" while JSON null maps to "null", so absent on one
    /// side and null on the other counts as changed, even though both display as "(none)".
    /// </summary>
    private static string RecoveryJson(JsonElement value) =>
        value.ValueKind == JsonValueKind.Undefined ? "(undefined)" : value.GetRawText();
    /// <summary>
    /// Returns true only when every check proves the row is a never-sent creation. These checks
    /// cover the table, version 0 or 1, absence from the capture, request and baselines, and no
    /// clearing, deposit or reconciliation marks. They also require exactly one clean queued
    /// Upsert, only tolerated conflicts, and a queued payload matching the local business content.
    /// </summary>
    private static bool CanRetireUnsentRecoveryDraft(
        CharitySyncDbContext db, FinancialGroupCommandEntity command, RecoveryState state, FinancialConflictGroupRecord row)
    {
        if (row.TableName is not ("Income" or "BudgetExpenses" or "IncomeSplitFundAllocation")
            || Version(row.Record) is < 0 or > 1
            || ReadCapture(command).Originals.Concat(RequestRecords(command)).Any(original => Key(original) == Key(row))
            || state.Baselines.Any(baseline => baseline.TableName == row.TableName && baseline.RecordId == row.RecordId)
            || Bool(row.Record, "Cleared") || Text(row.Record, "DepositBatchId") is { Length: > 0 }
            || Property(row.Record, "DepositDate").ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            || Text(row.Record, "ReconciledBankStatementCycleId") is { Length: > 0 }
            || Property(row.Record, "ReconciledAtUtc").ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
            return false;
        // Zero messages or more than one message for the record both mean the creation cannot be
        // tied to a single queued action.
        var messages = state.Messages.Where(message => message.TableName == row.TableName && message.RecordId == row.RecordId).ToArray();
        if (messages.Length != 1)
            return false;
        var message = messages[0];
        // The message must be a first-version Upsert with no original server state and a non-blank
        // payload. Queue provenance must also report that creation was never attempted.
        if (message.ExpectedVersion is not 0 || message.Operation is not "Upsert"
            || message.OriginalServerVersion.HasValue
            || !string.IsNullOrWhiteSpace(message.OriginalServerRecordJson)
            || string.IsNullOrWhiteSpace(message.PayloadJson)
            || !FinancialQueueProvenance.HasNeverAttemptedCreation(message, state.QueueProvenance))
            return false;
        var hadPrePauseCreationEvidence = HasPrePauseCreationEvidence(db, command, state, row, message);
        // Normally the message needs zero attempts and no error. The single exception is exactly 5
        // attempts with the recovery-paused message, and only when pre-pause creation evidence
        // exists.
        if ((message.AttemptCount != 0 || !string.IsNullOrWhiteSpace(message.LastError)) &&
            !(message.AttemptCount == 5 &&
              message.LastError == RecoveryQueuePausedMessage && hadPrePauseCreationEvidence))
            return false;
        // A conflict carrying original server data rejects retirement. A conflict with server
        // record JSON is tolerated only when it is the generated missing-canonical conflict from
        // this same command and pre-pause evidence exists.
        foreach (var conflict in state.Conflicts.Where(conflict =>
                     conflict.TableName == row.TableName && conflict.RecordId == row.RecordId))
        {
            if (conflict.OriginalServerVersion.HasValue || !string.IsNullOrWhiteSpace(conflict.OriginalServerRecordJson))
                    return false;
            if (!string.IsNullOrWhiteSpace(conflict.ServerRecordJson))
            {
                var sameResolvedPeriod = hadPrePauseCreationEvidence && conflict.CommandId == command.CommandId &&
                    IsGeneratedMissingCanonicalConflict(conflict.ServerRecordJson);
                if (!sameResolvedPeriod)
                    return false;
            }
        }
        try
        {
            // PayloadJson is non-blank by the check above. Malformed JSON lands in the catch and
            // returns false.
            var queued = JsonSerializer.Deserialize<JsonElement>(message.PayloadJson!);
            // The queued payload must be a plain object with no aliases, belong to this
            // organization and record, and carry the same business JSON as the local row.
            return queued.ValueKind is JsonValueKind.Object && !HasAliases(queued)
                && Text(queued, "OrganizationId") == command.OrganizationId
                && Text(queued, PrimaryKey(row.TableName)) == row.RecordId
                && BusinessJson(db, row) == BusinessJson(db, row with { Record = queued });
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds an identity string for an outbox message. AttemptCount and LastError are not
    /// included, so two snapshots that differ only in those fields produce the same string.
    /// </summary>
    private static string RecoveryMessageIdentity(SyncOutboxMessageEntity row) =>
        JsonSerializer.Serialize(new { row.SyncOutboxMessageId, row.TableName, row.Operation,
            row.OrganizationId, row.SourceView, row.RecordId, row.PayloadJson, row.ExpectedVersion, row.OriginalServerRecordJson,
            row.OriginalServerVersion, row.BaselineCapturedUtc, row.OccurredUtc, row.ProcessedUtc });
    /// <summary>
    /// Accepts only an object with exactly two properties: "current" set to JSON null and "reason"
    /// equal to RecoveryMissingCanonicalReason. Any extra property or unparseable text returns
    /// false.
    /// </summary>
    private static bool IsGeneratedMissingCanonicalConflict(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return !HasAliases(document.RootElement) &&
                document.RootElement.ValueKind is JsonValueKind.Object &&
                document.RootElement.EnumerateObject().Count() is 2 &&
                Property(document.RootElement, "current").ValueKind is JsonValueKind.Null &&
                Text(document.RootElement, "reason") == RecoveryMissingCanonicalReason;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A Period command is limited to 1 record. Statement commands use MaximumStatementRecords, and
    /// every other kind uses MaximumRecords.
    /// </summary>
    private static int RecordLimit(string kind) => kind switch
    {
        "Period" => 1,
        "Statement" => MaximumStatementRecords,
        _ => MaximumRecords
    };

    /// <summary>
    /// Each public mutation below delegates to its core method inside syncCoordinator.ExecuteAsync,
    /// passing the same cancellation token to both.
    /// </summary>
    public Task<FinancialPostingResult> SetClearedAsync(
        string organizationId, string tableName, string recordId, bool cleared,
        CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(() => SetClearedCoreAsync(organizationId, tableName, recordId, cleared, cancellationToken), cancellationToken);

    public Task<FinancialPostingResult> CreateDepositAsync(
        string organizationId, string bankAccountId, DateTime depositDate, string reference,
        IEnumerable<string> selectedIncomeIds, string? actor,
        CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(() => CreateDepositCoreAsync(
            actor, organizationId, bankAccountId, depositDate, reference, selectedIncomeIds, cancellationToken), cancellationToken);

    /// <summary>
    /// Passes null as the actor to UpdateDepositCoreAsync.
    /// </summary>
    public Task<FinancialPostingResult> UpdateDepositAsync(
        string organizationId, string batchId, DateTime depositDate, string reference,
        CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(() => UpdateDepositCoreAsync(
            null, organizationId, batchId, depositDate, reference, cancellationToken), cancellationToken);

    public Task<FinancialPostingResult> ReverseDepositAsync(
        string organizationId, string batchId, string reason, string? actor,
        CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(() => ReverseDepositCoreAsync(organizationId, actor, batchId, reason, cancellationToken), cancellationToken);

    /// <summary>
    /// Selects this member's incomplete commands whose ConflictId starts with PendingPrefix and
    /// that have fewer than 5 retries. Commands are ordered oldest first with ties broken by
    /// CommandId. maximumGroups is clamped to 1–4, so 10 becomes 4 and 0 becomes 1.
    /// </summary>
    public async Task<IReadOnlyList<FinancialGroupOutboxProcessResult>> ProcessPendingAsync(
        string organizationId, string memberId, int maximumGroups = 4,
        CancellationToken cancellationToken = default)
    {
        RequireMember(memberId);
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await db.FinancialGroupCommands.AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && row.MemberId == memberId &&
                          row.CompletedUtc == null && row.ConflictId.StartsWith(PendingPrefix) &&
                          row.RetryAttemptCount < 5)
            .OrderBy(row => row.CreatedUtc).ThenBy(row => row.CommandId)
            .Take(Math.Clamp(maximumGroups, 1, 4)).ToListAsync(cancellationToken).ConfigureAwait(false);
        var results = new List<FinancialGroupOutboxProcessResult>();
        // Submits one command at a time, awaiting each before the next. Results come back in
        // selection order.
        foreach (var row in rows)
            results.Add(await SubmitSavedAsync(row, cancellationToken).ConfigureAwait(false));
        return results;
    }

    /// <summary>
    /// Unlike ProcessPendingAsync, this lookup has no completion or retry-count filter. A pending
    /// command that reached the retry limit can still be submitted on request.
    /// </summary>
    public Task<FinancialGroupOutboxProcessResult> RetryPendingAsync(
        string organizationId, string memberId, string commandId,
        CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            RequireMember(memberId);
            FinancialGroupCommandEntity row;
            // The context is scoped to the lookup and disposed before SubmitSavedAsync runs.
            // SingleOrDefaultAsync throws if more than one row matches.
            await using (var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
            {
                row = await db.FinancialGroupCommands.AsNoTracking()
                    .SingleOrDefaultAsync(item => item.CommandId == commandId && item.OrganizationId == organizationId &&
                        item.MemberId == memberId && item.ConflictId.StartsWith(PendingPrefix), cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("The selected saved financial action no longer exists.");
            }
            return await SubmitSavedAsync(row, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
}
