/*
 * Checks the server's confirmation of a saved financial group command against what was requested
 * locally: the payload's records and expected versions, the original capture stored with the
 * command, and the shape and scope of the returned snapshot. ValidateAccepted drives this, calling
 * ValidateSnapshot first and then either a kind-specific validator or the generic receipt, payment
 * and deposit checks. RelatedStatementConflictKeys and IsTrustedCanonicalAsync decide which local
 * rows are tied to changed ones and whether a local row still matches server state. The remaining
 * helpers enforce the signed-in member, summarise a posting and turn EF entities into JSON
 * records.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    /// <summary>
    /// Builds an undirected graph over the keys of every captured original and local row in the
    /// four statement tables, then walks it from the dirty keys so the whole connected group is
    /// returned. Dirty keys that are not graph nodes are dropped.
    /// </summary>
    private static HashSet<string> RelatedStatementConflictKeys(Capture capture, IReadOnlyList<FinancialConflictGroupRecord> localRows, IReadOnlySet<string> dirtyKeys)
    {
        var related = capture.Originals.Concat(localRows).Where(row => row.TableName is "Income" or "IncomeSplitFundAllocation" or "ExpenseTransactions" or "BudgetExpenses").ToArray();
        // Distinct is needed because a row can appear both among the originals and the local rows,
        // and ToDictionary would throw on the repeated key.
        var graph = related.Select(Key).Distinct(StringComparer.Ordinal).ToDictionary(key => key, _ => new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);
        void Connect(string first, string second)
        {
            // Self-links and endpoints that are not nodes are ignored, so a link to an
            // ExpenseTransactions or Income key forms only when that exact key string is among the
            // related rows.
            if (first == second || !graph.ContainsKey(first) || !graph.ContainsKey(second)) return;
            graph[first].Add(second); graph[second].Add(first);
        }
        // Each income row sharing a non-empty IncomeGroupId is linked to the group's first row;
        // this star shape is enough to put the whole split in one connected group.
        foreach (var split in related.Where(row => row.TableName == "Income" && Text(row.Record, "IncomeGroupId") is { Length: > 0 }).GroupBy(row => Text(row.Record, "IncomeGroupId"), StringComparer.Ordinal))
        {
            var first = Key(split.First());
            foreach (var row in split) Connect(first, Key(row));
        }
        foreach (var expense in related.Where(row => row.TableName == "BudgetExpenses"))
        {
            var expenseId = Text(expense.Record, "ExpenseTransactionId");
            if (expenseId is { Length: > 0 }) Connect(Key(expense), $"ExpenseTransactions/{expenseId}");
        }
        foreach (var allocation in related.Where(row => row.TableName == "IncomeSplitFundAllocation"))
            foreach (var field in new[] { "IncomeId1", "IncomeId2" })
            {
                var incomeId = Text(allocation.Record, field);
                if (incomeId is { Length: > 0 }) Connect(Key(allocation), $"Income/{incomeId}");
            }
        // Example: dirty holds BudgetExpenses/b1, whose ExpenseTransactionId is e1, and
        // ExpenseTransactions/e1 is a node; the walk returns both keys.
        var result = dirtyKeys.Where(graph.ContainsKey).ToHashSet(StringComparer.Ordinal);
        var pending = new Queue<string>(result);
        while (pending.TryDequeue(out var key))
            foreach (var next in graph[key]) if (result.Add(next)) pending.Enqueue(next);
        return result;
    }

    /// <summary>
    /// Returns false when the server row is missing, the local version is below 1, or the server
    /// version is older than the local one. At equal versions the business JSON must match. When
    /// the server is newer, the stored baseline for this organization, table and record must sit at
    /// exactly the local version, and the local row must still equal that baseline's server JSON.
    /// </summary>
    private static async Task<bool> IsTrustedCanonicalAsync(CharitySyncDbContext db, string org, FinancialConflictGroupRecord local, FinancialConflictGroupSnapshot fresh, CancellationToken ct)
    {
        var server = fresh.Records.SingleOrDefault(row => Key(row) == Key(local));
        if (server is null || Version(local.Record) < 1 || Version(server.Record) < Version(local.Record)) return false;
        if (Version(server.Record) == Version(local.Record)) return BusinessJson(db, server) == BusinessJson(db, local);

        var baseline = await db.SyncServerBaselines.AsNoTracking().SingleOrDefaultAsync(row => row.OrganizationId == org && row.TableName == local.TableName && row.RecordId == local.RecordId, ct).ConfigureAwait(false);
        if (baseline is null || baseline.Version != Version(local.Record) || string.IsNullOrWhiteSpace(baseline.ServerRecordJson)) return false;
        // The with expression keeps the local table and record id and swaps in the baseline
        // record, so both sides go through the same BusinessJson projection.
        var acknowledged = local with { Record = JsonSerializer.Deserialize<JsonElement>(baseline.ServerRecordJson) };
        return BusinessJson(db, local) == BusinessJson(db, acknowledged);
    }

    private static void ValidateAccepted(CharitySyncDbContext db, FinancialGroupCommandEntity command, FinancialGroupCommandResult result)
    {
        // The result must be accepted, carry this command's id and a positive commit time, and
        // echo a 64-character hex request hash.
        if (!result.Accepted || result.CommandId != command.CommandId || result.CommittedAtUtc <= 0 || result.RequestHash is not { Length: 64 } || !result.RequestHash.All(Uri.IsHexDigit))
            throw new InvalidOperationException("The server did not confirm this exact saved posting.");
        ValidateSnapshot(command, result.Snapshot);
        var requested = RequestRecords(command);
        using var document = JsonDocument.Parse(command.PayloadJson);
        var operation = Text(document.RootElement, "operation");
        // Expected versions are keyed as table/recordId; a repeated pair in the payload makes
        // ToDictionary throw.
        var versions = Property(document.RootElement, "expectedVersions").EnumerateArray().ToDictionary(row => Text(row, "tableName") + "/" + Text(row, "recordId"), row => Property(row, "version").GetInt32(), StringComparer.Ordinal);
        // A record with no expected version is held to a floor of 1. Example: expected 3 and
        // returned 2 throws; returned 3 or 4 passes.
        if (result.Snapshot.Records.Any(row => Version(row.Record) < Math.Max(1, versions.GetValueOrDefault(Key(row)))))
            throw new InvalidOperationException("The accepted posting returned inconsistent original or committed record versions.");
        // Sorting both key lists lets any missing, extra or swapped record fail this check.
        if (!result.Snapshot.Records.Select(Key).Order().SequenceEqual(requested.Select(Key).Order(), StringComparer.Ordinal))
            throw new InvalidOperationException("The posting confirmation changed its complete saved membership. Recovery evidence remains retained.");
        // Statement, Period and Adjustment commands return after their own validator and skip the
        // checks below.
        if (command.Kind == "Statement")
        {
            ValidateStatementAccepted(db, command, result);
            return;
        }
        if (command.Kind == "Period")
        {
            ValidatePeriodAccepted(db, command, result);
            return;
        }
        if (command.Kind == "Adjustment")
        {
            ValidateAdjustmentAccepted(db, command, result);
            return;
        }
        // Only requested rows that were in the original capture are compared; newly created rows
        // are skipped.
        var originalKeys = ReadCapture(command).Originals.Select(Key).ToHashSet(StringComparer.Ordinal);
        if (requested.Any(item =>
            {
                if (!originalKeys.Contains(Key(item))) return false;
                var row = result.Snapshot.Records.Single(server => Key(server) == Key(item));
                var serverVersion = Version(row.Record);
                var expected = Math.Max(1, versions.GetValueOrDefault(Key(row)));
                // Fields the server stamps for this operation are checked on their own below.
                string[] stamped = [.. ApprovalServerFields(row.TableName, operation!), .. row.TableName == "DepositBatches"
                    ? new[] { "PostedAtUtc", "PostedByMemberId", "ReversedAtUtc", "ReversedByMemberId" } : []];
                var unchanged = BusinessJson(db, row, stamped) == BusinessJson(db, item, stamped);
                // A row fails only when its version moved off the expected one and it also differs
                // outside the stamped fields. Example: expected 2, server 3, only PostedAtUtc
                // differs, so it passes.
                return serverVersion != expected && !unchanged;
            }))
            throw new InvalidOperationException("The posting confirmation does not match its complete saved request. Recovery evidence remains retained.");
        if (new[] { "UpdateExpenseEvidence", "SubmitExpense", "ApproveExpense", "RejectExpense" }.Contains(operation!)) ValidateApprovalAccepted(command, result);
        if (new[] { "CreateDeposit", "ReverseDeposit" }.Contains(operation!))
        {
            // ValidateSnapshot has already required exactly one DepositBatches row for Deposit
            // commands, so Single finds it there.
            var chronology = result.Snapshot.Records.Single(row => row.TableName == "DepositBatches");
            var field = operation == "CreateDeposit" ? "PostedAtUtc" : "ReversedAtUtc";
            var actor = operation == "CreateDeposit" ? "PostedByMemberId" : "ReversedByMemberId";
            var timestamp = Property(chronology.Record, field);
            // The stamp must be a positive 64-bit number, and the actor must equal the member who
            // saved the command.
            if (timestamp.ValueKind != JsonValueKind.Number || !timestamp.TryGetInt64(out var value) || value <= 0 || Text(chronology.Record, actor) != command.MemberId)
                throw new InvalidOperationException("The posting confirmation has no authenticated posting timestamp and actor.");
        }
    }

    private static void ValidateSnapshot(FinancialGroupCommandEntity command, FinancialConflictGroupSnapshot snapshot)
    {
        // In each kind clause && binds tighter than ||, so a table rule applies only to its own
        // kind; Statement rows are limited only by Tables, and any other kind is rejected. Every
        // row must be a JSON object from a known table, carry the command's organization, have a
        // primary key equal to its RecordId and a version of at least 1.
        if (snapshot is null || !snapshot.Complete || snapshot.SchemaVersion != 3 || snapshot.OrganizationId != command.OrganizationId || snapshot.Kind != command.Kind || snapshot.GroupId != command.GroupId || snapshot.Fingerprint is not { Length: 64 } || !snapshot.Fingerprint.All(Uri.IsHexDigit) || snapshot.Records is not { Count: > 0 } || snapshot.Records.Count > RecordLimit(command.Kind) || snapshot.Records.Any(row => row is null) || snapshot.Records.Select(Key).Distinct(StringComparer.Ordinal).Count() != snapshot.Records.Count || snapshot.Records.Any(row => !Tables.Contains(row.TableName) || row.Record.ValueKind != JsonValueKind.Object || HasAliases(row.Record) || Text(row.Record, "OrganizationId") != command.OrganizationId || Text(row.Record, PrimaryKey(row.TableName)) != row.RecordId || Version(row.Record) < 1 || command.Kind == "Receipt" && row.TableName is not ("Income" or "IncomeSplitFundAllocation") || command.Kind == "Payment" && row.TableName is not ("ExpenseTransactions" or "BudgetExpenses") || command.Kind == "Deposit" && row.TableName is not ("DepositBatches" or "DepositBatchAllocations" or "Income" or "IncomeSplitFundAllocation") || command.Kind == "Period" && row.TableName != "FinancialPeriodCloses" || command.Kind == "Adjustment" && row.TableName is not ("FinancialAdjustments" or "Income" or "IncomeSplitFundAllocation" or "ExpenseTransactions" or "BudgetExpenses") || command.Kind is not ("Receipt" or "Payment" or "Deposit" or "Statement" or "Period" or "Adjustment")))
            throw new InvalidOperationException("The server did not return a complete, scoped posting snapshot. Recovery evidence remains saved.");
        // The cohort check runs on the returned rows with its two other string arguments left
        // empty.
        ValidateCohort(new Cohort(command.Kind, command.GroupId, string.Empty, string.Empty, snapshot.Records));
        // A period snapshot must be exactly one row whose id is the group id.
        if (command.Kind == "Period" && (snapshot.Records.Count != 1 || snapshot.Records[0].RecordId != command.GroupId))
            throw new InvalidOperationException("The posting snapshot has an inconsistent accounting-period identity.");
        // Statement and deposit snapshots need exactly one header row, and its id must be the
        // group id.
        if (command.Kind == "Statement" && (snapshot.Records.Count(row => row.TableName == "BankStatementCycles") != 1 || snapshot.Records.Single(row => row.TableName == "BankStatementCycles").RecordId != command.GroupId))
            throw new InvalidOperationException("The posting snapshot has an inconsistent bank-statement identity.");
        if (command.Kind == "Deposit" && (snapshot.Records.Count(row => row.TableName == "DepositBatches") != 1 || snapshot.Records.Single(row => row.TableName == "DepositBatches").RecordId != command.GroupId))
            throw new InvalidOperationException("The posting snapshot has an inconsistent bank-deposit identity.");
    }

    private static Capture ReadCapture(FinancialGroupCommandEntity command)
    {
        // The capture is read from LocalFingerprint with the shared JSON options; a null result
        // throws.
        var capture = JsonSerializer.Deserialize<Capture>(command.LocalFingerprint, JsonOptions) ?? throw new InvalidOperationException("The original posting capture is missing.");
        // An empty originals list is allowed only for Statement, Period and Adjustment; otherwise
        // the list must be non-null, hold no null rows and no repeated keys, and stay within the
        // kind's record limit.
        if (capture.FormatVersion != 1 || capture.Originals is null || capture.Originals.Count == 0 && command.Kind is not ("Statement" or "Period" or "Adjustment") || capture.Originals.Count > RecordLimit(command.Kind) || capture.Originals.Any(row => row is null) || capture.Originals.Count != capture.Originals.Select(Key).Distinct(StringComparer.Ordinal).Count())
            throw new InvalidOperationException("The original posting capture is incomplete.");
        if (command.Kind == "Period") ValidatePeriodCapture(command, capture);
        return capture;
    }

    /// <summary>
    /// True only when LastError begins with this exact ordinal prefix; a null LastError gives
    /// false.
    /// </summary>
    private static bool RequiresDraftReview(FinancialGroupCommandEntity command) => command.LastError?.StartsWith("Posting accepted; newer local drafts were preserved.", StringComparison.Ordinal) ?? false;

    private static IReadOnlyList<FinancialConflictGroupRecord> RequestRecords(FinancialGroupCommandEntity command)
    {
        using var document = JsonDocument.Parse(command.PayloadJson);
        // Clone copies each record out of the document, which is disposed when the method returns.
        return Property(document.RootElement, "records").EnumerateArray()
            .Select(item => new FinancialConflictGroupRecord(Text(item, "tableName"), Text(item, "recordId"), Property(item, "record").Clone()))
            .ToArray();
    }

    private static bool ConfirmedRejection(FinancialGroupCommandEntity command, string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // A rejection counts only when it says nothing was committed, names this command,
            // echoes a 64-character hex hash and gives a non-empty error other than
            // command_id_reused. Malformed JSON returns false.
            return Bool(document.RootElement, "notCommitted") && Text(document.RootElement, "commandId") == command.CommandId && Text(document.RootElement, "requestHash") is { Length: 64 } h && h.All(Uri.IsHexDigit) && Text(document.RootElement, "error") is { Length: > 0 } error && error != "command_id_reused";
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Chooses the reported amount and count by kind. Receipts, payments and deposits use the batch
    /// TotalAmount when a DepositBatches row exists, otherwise the sum of non-deleted children.
    /// Example: Income rows of 10 and 15 with the 15 deleted give amount 10 and count 1.
    /// </summary>
    private static FinancialPostingResult Summary(string kind, string id, IReadOnlyList<FinancialConflictGroupRecord> records)
    {
        if (kind == "Period")
        {
            var row = records.Single();
            return new FinancialPostingResult(id, Money(row.Record, "DebitTotal"), Property(row.Record, "JournalLineCount").GetInt32());
        }
        if (kind == "Adjustment")
        {
            var row = records.Single(row => row.RecordId == id);
            return new FinancialPostingResult(id, Money(row.Record, "Amount"), 1);
        }
        if (kind == "Statement")
        {
            var row = records.Single(row => row.TableName == "BankStatementCycles" && row.RecordId == id);
            return new FinancialPostingResult(id, Money(row.Record, "StatementTotal"), records.Count(row => row.TableName is "Income" or "BudgetExpenses" && !Deleted(row.Record)));
        }
        var batch = records.SingleOrDefault(row => row.TableName == "DepositBatches");
        var children = records.Where(row => row.TableName == (kind == "Payment" ? "BudgetExpenses" : "Income") && !Deleted(row.Record)).ToArray();
        // When allocation rows exist the count is the number of allocations, otherwise the number
        // of non-deleted children.
        return new FinancialPostingResult(id, batch is null ? children.Sum(row => Money(row.Record, "Amount")) : Money(batch.Record, "TotalAmount"), records.Any(row => row.TableName == "DepositBatchAllocations") ? records.Count(row => row.TableName == "DepositBatchAllocations") : children.Length);
    }

    private string RequireActor(string? actor)
    {
        var member = memberContext.MemberId;
        // A null or blank actor is accepted and the current member is returned; a named actor must
        // equal the signed-in member.
        if (string.IsNullOrWhiteSpace(member) || (!string.IsNullOrWhiteSpace(actor) && actor != member)) throw new InvalidOperationException("Sign in as the current posting member before changing financial records.");
        return member;
    }

    private void RequireMember(string member)
    {
        // Guards a saved command so that only the member who created it can continue it.
        if (RequireActor(null) != member) throw new InvalidOperationException("The signed-in member changed. Keep the saved financial operation and sign in as its original member to recover it.");
    }

    /// <summary>
    /// Blank input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Single throws unless exactly one entity type maps to the table name.
    /// </summary>
    private static IEntityType EntityType(CharitySyncDbContext db, string table) => db.Model.GetEntityTypes().Single(type => type.GetTableName() == table);

    private static FinancialConflictGroupRecord Record(CharitySyncDbContext db, string table, string id, object entity)
    {
        var type = EntityType(db, table);
        // Properties are read by reflection in ordinal name order, which keeps the serialized key
        // order the same for equal entities.
        var values = type.GetProperties().OrderBy(property => property.Name, StringComparer.Ordinal).ToDictionary(property => property.Name, property => property.PropertyInfo!.GetValue(entity));
        return new FinancialConflictGroupRecord(table, id, JsonSerializer.SerializeToElement(values));
    }
}
