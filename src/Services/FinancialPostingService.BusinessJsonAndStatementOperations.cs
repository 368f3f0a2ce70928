/*
 * Builds normalized, comparable JSON from conflict-group records, reads typed values out of record
 * JSON, and runs five statement workflows: save, match, finalize, unmatch and reopen. Each
 * workflow runs inside syncCoordinator.ExecuteAsync with its own DbContext. It reads the
 * statement's cohort through ReadStatementCohortAsync, requires the group to be clean with
 * RequireCleanAsync, then rewrites copies of the group's records with Set. It hands the proposed
 * set to SaveAndSubmitAsync, so a workflow that throws before that call saves nothing. Records are
 * immutable copies, so the group read from the database stays unchanged for comparison.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService
    : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService,
        IFinancialAdjustmentPostingService
{
    /// <summary>
    /// Produces a canonical string for a record's business content. The raw JSON becomes the entity
    /// type mapped to the table, and each mapped property outside Metadata and the ignored names is
    /// read back from it. Names are sorted ordinally and values are normalized by BusinessValue, so
    /// two records that differ only in JSON property order, metadata, decimal trailing zeros or
    /// DateTime kind yield the same text. A null ignored list counts as empty.
    /// </summary>
    private static string BusinessJson(CharitySyncDbContext db, FinancialConflictGroupRecord row, string[] ignored = null)
    {
        var entityType = EntityType(db, row.TableName);
        var entity = JsonSerializer.Deserialize(row.Record.GetRawText(), entityType.ClrType, JsonOptions);
        return JsonSerializer.Serialize(entityType.GetProperties()
            .Where(property => !Metadata.Contains(property.Name) && !(ignored ?? []).Contains(property.Name))
            .OrderBy(property => property.Name, StringComparer.Ordinal)
            .ToDictionary(property => property.Name, property => BusinessValue(property.PropertyInfo.GetValue(entity))));
    }

    /// <summary>
    /// A decimal is written through its G29 text, so 12.50m and 12.5m both end up as the JSON
    /// number 12.5. A DateTime loses its kind, so equal ticks marked Utc and Local serialize alike,
    /// without a "Z" or an offset.
    /// </summary>
    private static object BusinessValue(object value) => value switch
    {
        decimal amount => JsonSerializer.Deserialize<JsonElement>(amount.ToString("G29", System.Globalization.CultureInfo.InvariantCulture)),
        DateTime date => DateTime.SpecifyKind(date, DateTimeKind.Unspecified),
        _ => value
    };

    /// <summary>
    /// Returns a copy of the row whose top-level JSON fields are overwritten or added by the given
    /// (name, value) pairs, and leaves the input row untouched. A later pair with the same name
    /// wins, and a null value becomes JSON null. Names match ordinally, so a name must use the
    /// record's exact casing. A differently cased name adds a second key instead of replacing the
    /// first. ToDictionary throws if the record already holds a duplicate property name.
    /// </summary>
    private static FinancialConflictGroupRecord Set(FinancialConflictGroupRecord row, params (string, object)[] values)
    {
        var fields = row.Record.EnumerateObject()
            .ToDictionary(property => property.Name, property => property.Value, StringComparer.Ordinal);
        foreach (var (name, value) in values) fields[name] = JsonSerializer.SerializeToElement(value);
        return row with { Record = JsonSerializer.SerializeToElement(fields) };
    }

    /// <summary>
    /// Loads the live entity for a posting table and id, bypassing global query filters so rows
    /// those filters would hide are still found. An unlisted table yields null here, while
    /// PrimaryKey throws for one; the two switches list the same eleven tables and must be kept in
    /// step.
    /// </summary>
    private static Task<object> FindAsync(CharitySyncDbContext db, string table, string id, CancellationToken ct) => table switch
    {
        "Income" => Find(db.Incomes.IgnoreQueryFilters().Where(row => row.IncomeId == id), ct),
        "IncomeSplitFundAllocation" => Find(db.IncomeSplitFundAllocations.IgnoreQueryFilters()
            .Where(row => row.IncomeSplitFundAllocationEntityId == id), ct),
        "ExpenseTransactions" => Find(db.ExpenseTransactions.IgnoreQueryFilters().Where(row => row.ExpenseTransactionId == id), ct),
        "BudgetExpenses" => Find(db.BudgetExpenses.IgnoreQueryFilters().Where(row => row.BudgetExpenseId == id), ct),
        "DepositBatches" => Find(db.DepositBatches.IgnoreQueryFilters().Where(row => row.DepositBatchId == id), ct),
        "DepositBatchAllocations" => Find(db.DepositBatchAllocations.IgnoreQueryFilters()
            .Where(row => row.DepositBatchAllocationId == id), ct),
        "BankStatementCycles" => Find(db.BankStatementCycles.IgnoreQueryFilters().Where(row => row.BankStatementCycleId == id), ct),
        "BankStatementIncomeXrefs" => Find(db.BankStatementIncomeXrefs.IgnoreQueryFilters()
            .Where(row => row.BankStatementIncomeXrefId == id), ct),
        "BankStatementImportSessions" => Find(db.BankStatementImportSessions.IgnoreQueryFilters()
            .Where(row => row.BankStatementImportSessionId == id), ct),
        "FinancialAdjustments" => Find(db.FinancialAdjustments.IgnoreQueryFilters().Where(row => row.FinancialAdjustmentId == id), ct),
        "FinancialPeriodCloses" => Find(db.FinancialPeriodCloses.IgnoreQueryFilters()
            .Where(row => row.FinancialPeriodCloseId == id), ct),
        _ => Task.FromResult<object>(null)
    };

    /// <summary>
    /// SingleOrDefaultAsync returns null when nothing matches and throws when more than one row
    /// matches the id.
    /// </summary>
    private static async Task<object> Find<T>(IQueryable<T> query, CancellationToken ct) where T : class =>
        await query.SingleOrDefaultAsync(ct).ConfigureAwait(false);

    /// <summary>
    /// Gives the key property that FindAsync filters on for each table. An unsupported name throws
    /// instead of returning a value.
    /// </summary>
    private static string PrimaryKey(string table) => table switch
    {
        "Income" => "IncomeId",
        "IncomeSplitFundAllocation" => "IncomeSplitFundAllocationEntityId",
        "ExpenseTransactions" => "ExpenseTransactionId",
        "BudgetExpenses" => "BudgetExpenseId",
        "DepositBatches" => "DepositBatchId",
        "DepositBatchAllocations" => "DepositBatchAllocationId",
        "BankStatementCycles" => "BankStatementCycleId",
        "BankStatementIncomeXrefs" => "BankStatementIncomeXrefId",
        "BankStatementImportSessions" => "BankStatementImportSessionId",
        "FinancialAdjustments" => "FinancialAdjustmentId",
        "FinancialPeriodCloses" => "FinancialPeriodCloseId",
        _ => throw new InvalidOperationException("Unsupported financial posting table.")
    };

    /// <summary>
    /// Sorts ordinally by "Table/RecordId", so submissions have a deterministic order; "Income/a"
    /// sorts before "IncomeSplitFundAllocation/a" because '/' is below 'S'.
    /// </summary>
    private static FinancialConflictGroupRecord[] Ordered(IEnumerable<FinancialConflictGroupRecord> rows) =>
        rows.OrderBy(Key, StringComparer.Ordinal).ToArray();

    private static string Key(FinancialConflictGroupRecord row) => row.TableName + "/" + row.RecordId;

    /// <summary>
    /// Finds a property case-insensitively and takes the first match. A non-object row or a missing
    /// name returns default(JsonElement), whose ValueKind is Undefined, so callers test ValueKind
    /// rather than catching.
    /// </summary>
    private static JsonElement Property(JsonElement row, string name)
    {
        if (row.ValueKind == JsonValueKind.Object)
            foreach (var property in row.EnumerateObject())
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return default;
    }

    /// <summary>
    /// Only a JSON string yields text; a number, a boolean, null or a missing property all give
    /// null.
    /// </summary>
    private static string Text(JsonElement row, string name)
    {
        var value = Property(row, name);
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Only a literal JSON true counts; "true" as a string, 1, null or a missing field read as
    /// false.
    /// </summary>
    private static bool Bool(JsonElement row, string name) => Property(row, name).ValueKind == JsonValueKind.True;

    private static bool Deleted(JsonElement row) => Bool(row, "IsDeleted");

    /// <summary>
    /// Falls back to 0 when Version is missing, not a number, fractional or outside the Int32
    /// range.
    /// </summary>
    private static int Version(JsonElement row) =>
        Property(row, "Version") is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var result) ? result : 0;

    /// <summary>
    /// Accepts only a JSON number that fits a decimal and already has at most two decimal places.
    /// For example 12.3 and 12.30 pass, while 12.345 throws because Math.Round gives 12.34.
    /// </summary>
    private static decimal Money(JsonElement row, string name)
    {
        var value = Property(row, name);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var amount) || Math.Round(amount, 2) != amount)
            throw new InvalidOperationException("A posting amount is missing or is not an exact cent value.");
        return amount;
    }

    /// <summary>
    /// Parses with DateTime.TryParse and the current culture. A missing or non-string field gives
    /// null text, which fails the parse and throws.
    /// </summary>
    private static DateTime Date(JsonElement row, string name) =>
        DateTime.TryParse(Text(row, name), out var result) ? result
            : throw new InvalidOperationException("A posting date is missing or invalid.");

    /// <summary>
    /// Recursively reports whether any object, at any depth, holds two property names that are
    /// equal ignoring case, such as {"Cleared":true,"cleared":false}. Property would silently read
    /// only the first of such a pair.
    /// </summary>
    private static bool HasAliases(JsonElement row) => row.ValueKind switch
    {
        JsonValueKind.Array => row.EnumerateArray().Any(HasAliases),
        JsonValueKind.Object => row.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != row.EnumerateObject().Count() || row.EnumerateObject().Any(property => HasAliases(property.Value)),
        _ => false
    };

    public Task<FinancialPostingResult> SaveStatementAsync(string organizationId,
        BankStatementCycleEntity statement, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            // The statement must belong to the caller's organization and carry an id before any
            // database work starts.
            if (statement is null || statement.OrganizationId != organizationId ||
                string.IsNullOrWhiteSpace(statement.BankStatementCycleId))
                throw new InvalidOperationException("Select an identified statement in the current organization.");
            // Round-trips the entity through JSON to get a separate draft, so nothing below
            // touches the caller's object.
            var draft = JsonSerializer.Deserialize<BankStatementCycleEntity>(JsonSerializer.Serialize(statement));
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // The draft is passed along with the id so the cohort can be read for a statement that
            // may not be saved yet.
            var group = await ReadStatementCohortAsync(db, organizationId, draft.BankStatementCycleId,
                cancellationToken, draft).ConfigureAwait(false);
            await RequireCleanAsync(db, organizationId, group, cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if the cohort holds more than one statement-cycle row.
            var current = group.Records.SingleOrDefault(row => row.TableName == "BankStatementCycles");
            // Dates are stored with .Date, dropping any time of day. Without an existing row,
            // Record builds a new one from the whole draft.
            var cycle = current is not null
                // Preserve reviewed cleared pages and statement-only Ignore choices; only statement identity and balance fields change.
                ? Set(current, ("BankAccountId", draft.BankAccountId),
                    ("StatementStartDate", draft.StatementStartDate?.Date), ("CycleDate", draft.CycleDate.Date),
                    ("OpeningBalance", draft.OpeningBalance), ("StatementTotal", draft.StatementTotal),
                    ("InterestEarned", draft.InterestEarned))
                : Record(db, "BankStatementCycles", draft.BankStatementCycleId, draft);
            // Replaces the statement row and keeps every other cohort row as read.
            var proposed = group.Records.Where(row => row.TableName != "BankStatementCycles").Append(cycle).ToList();
            // Runs on the unordered proposed list before it is sorted and submitted together with
            // the statement.
            await PrepareStatementInterestAsync(db, organizationId, draft, proposed, cancellationToken).ConfigureAwait(false);
            return await SaveAndSubmitAsync(db, organizationId, group, Ordered(proposed), "SaveStatement",
                "Save the selected bank statement and its exact reported interest receipt together.", cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>
    /// Clears every book item the selected suggestions name, whole (a deposit with all its
    /// receipts, a payment with all its lines, one bank leg of an adjustment), links it to the
    /// statement as its match (what unmatching and unclearing remove), and records the
    /// import of the statement file, all in one statement submission. Returns the number of
    /// matches applied.
    /// </summary>
    public Task<int> MatchStatementAsync(string organizationId, string bankAccountId,
        string? bankStatementCycleId, IEnumerable<StatementMatchSuggestion> suggestions,
        BankStatementImportDocument? document = null,
        string? fileName = null, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            // Both ids are required before the database is opened; a null suggestions sequence
            // throws at the Where below.
            if (string.IsNullOrWhiteSpace(bankAccountId) || string.IsNullOrWhiteSpace(bankStatementCycleId))
                throw new InvalidOperationException("Select the statement and its bank account before matching.");
            // Suggestions without a match are dropped and are neither applied nor counted in the
            // return value.
            var selected = suggestions.Where(item => item.HasMatch).ToArray();
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var group = await ReadStatementCohortAsync(db, organizationId, bankStatementCycleId, cancellationToken).ConfigureAwait(false);
            var cycle = StatementCycle(group);
            // The range is resolved and the group checked before the reconciled and account test,
            // so a finalized statement or another account's statement is refused without any row
            // changing.
            await ResolveStatementRangeAsync(db, cycle, cancellationToken).ConfigureAwait(false);
            await RequireCleanAsync(db, organizationId, group, cancellationToken).ConfigureAwait(false);
            if (cycle.IsReconciled || cycle.BankAccountId != bankAccountId)
                throw new InvalidOperationException("Matches can only be applied to an open statement of the selected account. No bank records were changed.");
            var proposed = group.Records.ToList();
            foreach (var match in selected)
            {
                var (kind, id) = (match.MatchKind, match.MatchId!);
                // An adjustment id has the form "targetId|Side". For "A1|Source" the target is
                // "A1" and the fields set are SourceCleared and
                // SourceReconciledBankStatementCycleId. For other kinds side is null, and null +
                // "Cleared" is just "Cleared". An adjustment id must contain '|'.
                var side = kind == StatementMatchKind.FinancialAdjustment ? id[(id.IndexOf('|') + 1)..] : null;
                var targetId = side is null ? id : id[..id.IndexOf('|')];
                var hits = 0;
                for (var index = 0; index < proposed.Count; index++)
                {
                    var row = proposed[index];
                    // Deleted rows are never cleared or linked, and they do not count as hits.
                    if (Deleted(row.Record)) continue;
                    // A deposit matches every Income row carrying its DepositBatchId, and an
                    // income target matches by id or IncomeGroupId. An expense transaction matches
                    // its header plus every BudgetExpenses line carrying its ExpenseTransactionId;
                    // && binds before ||, so each table test pairs with its own id test.
                    var hit = kind switch
                    {
                        StatementMatchKind.DepositBatch => row.TableName == "Income" && Text(row.Record, "DepositBatchId") == targetId,
                        StatementMatchKind.IncomeTransaction or StatementMatchKind.Income => row.TableName == "Income"
                            && (row.RecordId == targetId || Text(row.Record, "IncomeGroupId") == targetId),
                        StatementMatchKind.ExpenseTransaction => row.TableName == "ExpenseTransactions" && row.RecordId == targetId
                            || row.TableName == "BudgetExpenses" && Text(row.Record, "ExpenseTransactionId") == targetId,
                        StatementMatchKind.Expense => row.TableName == "BudgetExpenses" && row.RecordId == targetId,
                        StatementMatchKind.FinancialAdjustment => row.TableName == "FinancialAdjustments" && row.RecordId == targetId,
                        _ => false
                    };
                    if (!hit) continue;
                    hits++;
                    // Every hit row is rewritten in the list, so a later suggestion sees the
                    // earlier changes.
                    proposed[index] = Set(row, (side + "Cleared", true), (side + "ReconciledBankStatementCycleId", cycle.BankStatementCycleId));
                }
                // One stale suggestion aborts the whole batch; nothing has been saved yet.
                if (hits == 0)
                    throw new InvalidOperationException("A selected match is no longer an open item of this statement. Refresh the statement; no bank records were changed.");
            }
            if (document is not null)
            {
                // Path.GetFileName keeps only the file name, and a blank name is stored as null.
                var session = new BankStatementImportSessionEntity
                {
                    OrganizationId = organizationId, BankAccountId = bankAccountId, FileFingerprint = document.FileFingerprint,
                    ProfileName = document.ProfileName, FileName = string.IsNullOrWhiteSpace(fileName) ? null! : Path.GetFileName(fileName),
                    RowCount = document.Rows.Count, AppliedMatchCount = selected.Length
                };
                proposed.Add(Record(db, "BankStatementImportSessions", session.BankStatementImportSessionId, session));
            }
            await SaveAndSubmitAsync(db, organizationId, group, Ordered(proposed), "MatchStatement",
                "Clear the bank items matched to the imported statement rows.", cancellationToken).ConfigureAwait(false);
            // Counts applied suggestions, not rows changed: one deposit suggestion that clears
            // three receipts returns 1.
            return selected.Length;
        }, cancellationToken);

    public Task<FinancialPostingResult> FinalizeStatementAsync(string organizationId,
        string bankStatementCycleId, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var group = await ReadStatementCohortAsync(db, organizationId, bankStatementCycleId,
                cancellationToken).ConfigureAwait(false);
            var cycle = StatementCycle(group);
            await ResolveStatementRangeAsync(db, cycle, cancellationToken).ConfigureAwait(false);
            await RequireCleanAsync(db, organizationId, group, cancellationToken).ConfigureAwait(false);
            // Readiness is checked only after the range is resolved and the group is confirmed
            // clean.
            ValidateStatementFinalizationReadiness(group, cycle);
            // Collects live, cleared receipts that fall in this statement. DepositDate is used
            // when it is a JSON string, otherwise DonationDate.
            var pendingIncomes = group.Records.Where(row => row.TableName == "Income" &&
                !Deleted(row.Record) &&
                Bool(row.Record, "Cleared") &&
                InStatement(row.Record, cycle, Property(row.Record,
                    "DepositDate").ValueKind == JsonValueKind.String ? "DepositDate" : "DonationDate",
                    "ReconciledBankStatementCycleId")).ToArray();
            await RequireMonetaryIncomeAsync(db, organizationId, pendingIncomes, cancellationToken).ConfigureAwait(false);
            var balance = StatementBalance(group, cycle);
            // The cleared balance must equal StatementTotal exactly. A total of 1,000.00 against a
            // balance of 990.00 reports a 10.00 difference, formatted as currency in the current
            // culture, and no entry is added.
            if (balance != cycle.StatementTotal)
                throw new InvalidOperationException(
                    $"The selected statement differs by {cycle.StatementTotal - balance:C}. Resolve the actual transactions; no balancing entry was created.");
            // Every cohort row, not only cleared ones, goes through FinalizeStatementRecord.
            var finalized = group.Records.Select(row => FinalizeStatementRecord(row, cycle)).ToArray();
            return await SaveAndSubmitAsync(db, organizationId, group, finalized,
                "FinalizeStatement", "Finalize the selected statement only after its complete cleared balance equals the reported ending balance.",
                cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    public Task<FinancialPostingResult> UnmatchStatementAsync(string organizationId, string bankStatementCycleId,
        IEnumerable<FinancialStatementTarget> targets, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            // A null target list counts as empty; targets with kind None or a blank id are
            // dropped.
            var requested = (targets ?? []).Where(row => row.MatchKind != StatementMatchKind.None && !string.IsNullOrWhiteSpace(row.MatchId)).ToArray();
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var group = await ReadStatementCohortAsync(db, organizationId, bankStatementCycleId, cancellationToken).ConfigureAwait(false);
            var cycle = StatementCycle(group);
            await RequireCleanAsync(db, organizationId, group, cancellationToken).ConfigureAwait(false);
            if (cycle.IsReconciled)
                throw new InvalidOperationException("Reopen the finalized statement before removing its matches.");
            // A target names a receipt or receipt group, a deposit or a payment; its live rows
            // linked to this statement lose the link and their clearing. A target naming one row
            // takes the complete receipt, deposit or payment that row belongs to.
            var seeds = group.Records.Where(row => requested.Any(target => target.MatchId == row.RecordId)).ToArray();
            // An empty request targets every row linked to this statement. A seed row spreads the
            // target to its whole deposit, receipt group or payment. For example, a target naming
            // one receipt with DepositBatchId "D1" takes every row with "D1". The Length > 0 test
            // keeps blank or missing group ids from joining unrelated rows.
            bool Targeted(FinancialConflictGroupRecord row) => requested.Length == 0 || requested.Any(target => target.MatchKind switch
            {
                StatementMatchKind.DepositBatch => Text(row.Record, "DepositBatchId") == target.MatchId,
                StatementMatchKind.Expense or StatementMatchKind.ExpenseTransaction => row.RecordId == target.MatchId || Text(row.Record, "ExpenseTransactionId") == target.MatchId,
                _ => row.RecordId == target.MatchId || Text(row.Record, "IncomeGroupId") == target.MatchId
            }) || seeds.Any(seed => new[] { "DepositBatchId", "IncomeGroupId", "ExpenseTransactionId" }
                .Any(field => Text(seed.Record, field) is { Length: > 0 } id && Text(row.Record, field) == id));
            // A correction is named by its bank line ("id|Source", "id:Destination:Fund:..."); only
            // this account's leg loses its link and clearing.
            var unmatched = group.Records.Select(row => row.TableName == "FinancialAdjustments" && !Deleted(row.Record)
                && requested.Any(target => target.MatchKind == StatementMatchKind.FinancialAdjustment && target.MatchId.Split('|', ':')[0] == row.RecordId)
                    ? ClearAdjustmentStatementLinks(row, cycle, unclear: true)
                : row.TableName is "Income" or "BudgetExpenses" or "ExpenseTransactions" && !Deleted(row.Record)
                && Text(row.Record, "ReconciledBankStatementCycleId") == bankStatementCycleId && Targeted(row)
                    ? Set(row, ("ReconciledBankStatementCycleId", null), ("ReconciledAtUtc", null), ("Cleared", false)) : row).ToArray();
            return await SaveAndSubmitAsync(db, organizationId, group, unmatched, "UnmatchStatement",
                "Remove selected statement matches while preserving immutable transaction imports.", cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    public Task<FinancialPostingResult> ReopenStatementAsync(string organizationId, string bankStatementCycleId,
        string reason, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            // The trimmed reason must be non-blank and no longer than MaximumStatementRecords
            // characters.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > MaximumStatementRecords)
                throw new InvalidOperationException("Enter a statement reopen reason of at most 1,000 characters.");
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var group = await ReadStatementCohortAsync(db, organizationId, bankStatementCycleId,
                cancellationToken).ConfigureAwait(false);
            var cycle = StatementCycle(group);
            await ResolveStatementRangeAsync(db, cycle, cancellationToken).ConfigureAwait(false);
            await RequireCleanAsync(db, organizationId, group, cancellationToken).ConfigureAwait(false);
            // The cycle row becomes unreconciled, its ReopenCount grows by one and RequireActor
            // supplies the reopening member. Adjustments go through ClearAdjustmentStatementLinks
            // without the unclear flag that unmatching passes. Other rows linked to this cycle,
            // deleted ones included, lose the link and its timestamp but keep Cleared, unlike in
            // unmatching.
            var reopened = group.Records.Select(row => row.TableName == "BankStatementCycles" ? Set(row,
                    ("IsReconciled", false), ("ReconciledAtUtc", null), ("ReconciledByMemberId", null),
                    ("ReopenCount", cycle.ReopenCount + 1), ("ReopenedAtUtc", null),
                    ("ReopenedByMemberId", RequireActor(null)), ("ReopenReason", reason.Trim())) :
                row.TableName == "FinancialAdjustments" ? ClearAdjustmentStatementLinks(row, cycle) :
                Text(row.Record, "ReconciledBankStatementCycleId") != cycle.BankStatementCycleId ? row :
                Set(row, ("ReconciledBankStatementCycleId", null), ("ReconciledAtUtc", null))).ToArray();
            // The trimmed reason doubles as the submission's description.
            return await SaveAndSubmitAsync(db, organizationId, group, reopened, "ReopenStatement", reason.Trim(),
                cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
}
