using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using FirebaseSyncRecord = CharitySync.Services.FinancialConflictGroupRecord;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService
    : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService,
        IFinancialAdjustmentPostingService
{
    /// <summary>
    /// Builds a canonical JSON form of a record's business fields: metadata and ignored properties
    /// are removed and names are sorted ordinally, so two records with the same business values
    /// produce identical text.
    /// </summary>
    private static string BusinessJson(CharitySyncDbContext db, FirebaseSyncRecord row, string[] ignored = null)
    {
        var entityType = EntityType(db, row.TableName);
        var entity = JsonSerializer.Deserialize(row.Record.GetRawText(), entityType.ClrType, JsonOptions);
        return JsonSerializer.Serialize(entityType.GetProperties()
            .Where(property => !Metadata.Contains(property.Name) && !(ignored ?? []).Contains(property.Name))
            .OrderBy(property => property.Name, StringComparer.Ordinal)
            .ToDictionary(property => property.Name, property => BusinessValue(property.PropertyInfo.GetValue(entity))));
    }

    private static object BusinessValue(object value) => value switch
    {
        decimal amount => JsonSerializer.Deserialize<JsonElement>(amount.ToString("G29", System.Globalization.CultureInfo.InvariantCulture)),
        DateTime date => DateTime.SpecifyKind(date, DateTimeKind.Unspecified),
        _ => value
    };

    /// <summary>
    /// Returns a copy of the record with the named fields overwritten or added; every other field,
    /// including unknown ones, is carried over unchanged. The last value given for a repeated name
    /// wins.
    /// </summary>
    private static FirebaseSyncRecord Set(FirebaseSyncRecord row, params (string, object)[] values)
    {
        var fields = row.Record.EnumerateObject()
            .ToDictionary(property => property.Name, property => property.Value, StringComparer.Ordinal);
        // The values are serialized with default options, so a null becomes a JSON null rather
        // than removing the field.
        foreach (var (name, value) in values) fields[name] = JsonSerializer.SerializeToElement(value);
        return row with { Record = JsonSerializer.SerializeToElement(fields) };
    }

    /// <summary>
    /// Loads the tracked entity for a synced record, including soft-deleted rows, because the query
    /// filters are bypassed. An unknown table yields null rather than throwing, unlike PrimaryKey.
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
    /// SingleOrDefault throws if more than one row shares the key, instead of silently choosing
    /// one.
    /// </summary>
    private static async Task<object> Find<T>(IQueryable<T> query, CancellationToken ct) where T : class =>
        await query.SingleOrDefaultAsync(ct).ConfigureAwait(false);

    /// <summary>
    /// Must list the same tables as FindAsync; a table added to one but not the other will either
    /// throw here or load as null there.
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
    /// Ordinal ordering on "table/id" gives a stable, culture-independent order for the records in
    /// a submission.
    /// </summary>
    private static FirebaseSyncRecord[] Ordered(IEnumerable<FirebaseSyncRecord> rows) =>
        rows.OrderBy(Key, StringComparer.Ordinal).ToArray();

    private static string Key(FirebaseSyncRecord row) => row.TableName + "/" + row.RecordId;

    private static JsonElement Property(JsonElement row, string name)
    {
        // Names match case-insensitively and the first one found wins; HasAliases is what detects
        // records where two spellings of one name coexist.
        if (row.ValueKind == JsonValueKind.Object)
            foreach (var property in row.EnumerateObject())
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return default;
    }

    private static string Text(JsonElement row, string name)
    {
        var value = Property(row, name);
        // Any non-string value, including a missing property or JSON null, reads as null rather
        // than failing, so callers see absence and wrong type the same way.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static bool Bool(JsonElement row, string name) => Property(row, name).ValueKind == JsonValueKind.True;

    private static bool Deleted(JsonElement row) => Bool(row, "IsDeleted");

    /// <summary>
    /// A missing, non-numeric or out-of-range Version reads as 0 instead of throwing, so an
    /// unversioned record compares as the oldest.
    /// </summary>
    private static int Version(JsonElement row) =>
        Property(row, "Version") is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var result) ? result : 0;

    private static decimal Money(JsonElement row, string name)
    {
        var value = Property(row, name);
        // Only whole-cent amounts pass: 12.34 and 12.340 are accepted, while 12.345 throws.
        // Non-numeric JSON, such as a quoted "12.34", is rejected rather than parsed.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var amount) || Math.Round(amount, 2) != amount)
            throw new InvalidOperationException("A posting amount is missing or is not an exact cent value.");
        return amount;
    }

    /// <summary>
    /// Parsing uses the current culture and throws when the field is missing or is not a string.
    /// </summary>
    private static DateTime Date(JsonElement row, string name) =>
        DateTime.TryParse(Text(row, name), out var result) ? result
            : throw new InvalidOperationException("A posting date is missing or invalid.");

    /// <summary>
    /// Reports true when any object, at any depth, repeats a property name that differs only by
    /// case, for example "Amount" and "amount". Property lookups here ignore case, so such a record
    /// would be ambiguous.
    /// </summary>
    private static bool HasAliases(JsonElement row) => row.ValueKind switch
    {
        JsonValueKind.Array => row.EnumerateArray().Any(HasAliases),
        JsonValueKind.Object => row.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != row.EnumerateObject().Count() || row.EnumerateObject().Any(property => HasAliases(property.Value)),
        _ => false
    };

    /// <summary>
    /// Saves or creates the statement page together with its interest receipt as one submission.
    /// The argument must belong to organizationId and carry a non-blank cycle id.
    /// </summary>
    public Task<FinancialPostingResult> SaveStatementAsync(string organizationId,
        BankStatementCycleEntity statement, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            if (statement is null || statement.OrganizationId != organizationId ||
                string.IsNullOrWhiteSpace(statement.BankStatementCycleId))
                throw new InvalidOperationException("Select an identified statement in the current organization.");
            // A JSON round trip detaches the draft from the caller's instance, so normalizing it
            // further down never mutates the object that was passed in.
            var draft = JsonSerializer.Deserialize<BankStatementCycleEntity>(JsonSerializer.Serialize(statement));
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var group = await ReadStatementCohortAsync(db, organizationId, draft.BankStatementCycleId,
                cancellationToken, draft).ConfigureAwait(false);
            await RequireStatementCleanAsync(db, organizationId, group, draft, cancellationToken).ConfigureAwait(false);
            var current = group.Records.SingleOrDefault(row => row.TableName == "BankStatementCycles");
            var cycle = current is not null
                // Preserve reviewed cleared pages and statement-only Ignore choices; only statement identity and balance fields change.
                ? Set(current, ("BankAccountId", draft.BankAccountId),
                    ("StatementStartDate", draft.StatementStartDate?.Date), ("CycleDate", draft.CycleDate.Date),
                    ("OpeningBalance", draft.OpeningBalance), ("StatementTotal", draft.StatementTotal),
                    ("InterestEarned", draft.InterestEarned))
                : Record(db, "BankStatementCycles", draft.BankStatementCycleId, draft);
            // The cycle record is moved to the end and then re-sorted by Ordered, so the
            // submission order does not depend on where the group placed it.
            var proposed = group.Records.Where(row => row.TableName != "BankStatementCycles").Append(cycle).ToList();
            await PrepareStatementInterestAsync(db, organizationId, draft, proposed, cancellationToken).ConfigureAwait(false);
            return await SaveAndSubmitAsync(db, organizationId, group, Ordered(proposed), "SaveStatement",
                "Save the selected bank statement and its exact reported interest receipt together.", cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>
    /// Records statement-to-income cross-references for the supplied suggestions. A reconciled
    /// statement is reopened here only when each supplied link already exists as a cleared match;
    /// any other change to a reconciled statement throws instead.
    /// </summary>
    public Task<int> MatchStatementAsync(string organizationId, string bankAccountId,
        string bankStatementCycleId, IEnumerable<StatementMatchSuggestion> suggestions,
        BankStatementImportDocument document = null,
        string fileName = null, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var group = await ReadStatementCohortAsync(db, organizationId, bankStatementCycleId,
                cancellationToken).ConfigureAwait(false);
            var cycle = StatementCycle(group);
            await ResolveStatementRangeAsync(db, cycle, cancellationToken).ConfigureAwait(false);
            await RequireStatementCleanAsync(db, organizationId, group, cycle, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(bankAccountId))
                throw new InvalidOperationException("Select the statement bank account before matching.");
            var rows = suggestions.ToArray();
            var statementRange = StatementRange(cycle);
            // Transaction ids must already be trimmed and non-blank, and amounts must be positive
            // whole cents. For example, " T1" or 10.005 rejects the entire batch.
            if (rows.Any(item => item.BankTransactionId != item.BankTransactionId.Trim()
                || string.IsNullOrWhiteSpace(item.BankTransactionId)
                || item.Amount <= 0
                || Math.Round(item.Amount, 2) != item.Amount))
                throw new InvalidOperationException("Select valid sanitized bank transactions for this statement.");
            // An empty selection is a no-op only when the statement is unreconciled and has no
            // income or cross-reference links; otherwise it falls through, so existing links are
            // still validated and replaced.
            if (rows.Length == 0)
            {
                var existingIncomeLinks = group.Records.Any(row => row.TableName == "BankStatementIncomeXrefs")
                    || group.Records.Any(row => row.TableName == "Income"
                        && (Text(row.Record, "ReconciledBankStatementCycleId") == cycle.BankStatementCycleId
                            || Text(row.Record, "ReconciledBankTransactionId") is not null));
                var existingXrefLinks = group.Records.Any(row => row.TableName == "BankStatementIncomeXrefs" && !Deleted(row.Record));
                if (!cycle.IsReconciled && !existingIncomeLinks && !existingXrefLinks) return 0;
            }
            // An import document is accepted only against an unreconciled page with the same
            // account and display dates. Interest is compared only when both sides report a value,
            // and a blank document account is treated as unspecified.
            if (document is not null
                && ((document.BankAccountId != cycle.BankAccountId && !string.IsNullOrWhiteSpace(document.BankAccountId))
                    || StatementDisplayKey(document.StatementStartDate) != StatementDisplayKey(cycle.StatementStartDate)
                    || StatementDisplayKey(document.StatementEndDate) != StatementDisplayKey(cycle.CycleDate)
                    || (cycle.InterestEarned.HasValue && document.InterestEarned.HasValue
                        && document.InterestEarned != cycle.InterestEarned)
                    || cycle.IsReconciled))
                throw new InvalidOperationException("The transaction file must match this selected statement account and the saved statement page.");
            if (cycle.IsReconciled && !rows.Any(item => item.IsSuggestedMatch &&
                Candidate(Object(db, FindAsync(db, "Income", item.IncomeId, cancellationToken)), item.BankTransactionId)))
                throw new InvalidOperationException("Reopen the matched statement before replacing its statement-only reconciliation links.");

            // Existing cross-references and import sessions are left out here and rebuilt below,
            // so links that are not re-supplied drop out of the submission.
            var proposed = group.Records.Where(row =>
                row.TableName is not ("BankStatementIncomeXrefs" or "BankStatementImportSessions")).ToList();
            var now = DateTime.UtcNow;
            // A manual clear on the selected statement is still proof of the page
            // the member is reconciling; rejecting it creates a retry deadlock.
            // Settled rows stay immutable, and any previously saved match for a
            // different account, date range, interest page, or transaction blocks.
            int PreviousPageConflicts(IncomeEntity income) =>
                income.ReconciledBankStatementCycleId != cycle.BankStatementCycleId
                    ? 0
                    : !StatementDatesMatch(income.FinalizedBankStatementCycleId, cycle) ||
                        cycle.IsReconciled ||
                        income.BankAccountId != cycle.BankAccountId ||
                        StatementDate(income.DepositDate ?? income.DonationDate) < statementRange.Start ||
                        StatementDate(income.DepositDate ?? income.DonationDate) >= statementRange.EndUtc ||
                        income.DepositDisbursed ||
                        rows.Any(row => row.BankTransactionId == income.ReconciledBankTransactionId)
                            ? 1 : 0;

            // Repairing a reconciled statement: it is unreconciled with a reopen stamp, the
            // matching cross-references are marked deleted, and any remaining conflict aborts the
            // whole call before income is touched.
            if (cycle.IsReconciled)
            {
                var candidates = group.Records.Where(row =>
                    row.TableName == "BankStatementIncomeXrefs" && !Deleted(row.Record) &&
                    rows.Any(item => Text(row.Record, "BankTransactionId") == item.BankTransactionId &&
                        Guid.TryParse(item.IncomeId, out var id) && Text(row.Record, "SourceEntityId") == "Income:" + id)).ToArray();
                proposed[proposed.FindIndex(row => row.TableName == "BankStatementCycles")] = Set(group.Records.Single(row => row.TableName == "BankStatementCycles"),
                    ("IsReconciled", false), ("ReconciledAtUtc", null), ("ReconciledByMemberId", null), ("ReopenCount", cycle.ReopenCount + 1),
                    ("ReopenedAtUtc", now), ("ReopenedByMemberId", RequireActor(null)), ("ReopenReason", "Changed statement match"));
                foreach (var row in candidates) proposed = ReplaceDeleted(proposed, row, true, RequireActor(null));
                int xrefConflicts;
                try
                {
                    xrefConflicts = FindConflictingXrefCandidates(group.Records, proposed).Length;
                }
                catch (InvalidOperationException ex) when (
                    ex.Message == "This bank transaction already supports another income source.")
                {
                    throw new InvalidOperationException(
                        "Reopen the matched statement so its bank cross-reference is replaced atomically.", ex);
                }

                var clearedLinks = group.Records.Count(row => row.TableName == "Income" &&
                    !Deleted(row.Record) && Text(row.Record, "ReconciledBankTransactionId") is not null &&
                    rows.Any(item => Text(row.Record, "ReconciledBankTransactionId") == item.BankTransactionId &&
                        Guid.TryParse(item.IncomeId, out var id) && Text(row.Record, "IncomeId") == id.ToString()));
                var suppliedClearedLinks = rows.Count(item => group.Records.Any(row =>
                    row.TableName == "Income" && !Deleted(row.Record) &&
                    Text(row.Record, "ReconciledBankTransactionId") == item.BankTransactionId &&
                    Text(row.Record, "IncomeId") == item.IncomeId));
                var conflicts = clearedLinks + xrefConflicts +
                    proposed.Count(row => row.TableName == "Income" && !Deleted(row.Record) && PreviousPageConflicts(Object(db, FindAsync(db, "Income", row.RecordId, cancellationToken))) != 0);
                // Every supplied row must correspond to an existing cleared income link; a single
                // unmatched row aborts the call.
                if (conflicts != 0 || suppliedClearedLinks != rows.Length)
                    throw new InvalidOperationException("Reopen the matched statement before replacing its statement-only reconciliation links. No income was changed.");
            }

            var newXrefs = new List<FirebaseSyncRecord>();
            var matchedStatementIds = new HashSet<string>(StringComparer.Ordinal);
            var suppliedTransactionIds = new HashSet<string>(StringComparer.Ordinal);
            var targetIncomeIds = rows.Select(item => Parse(item.IncomeId)).ToArray();
            // Candidate incomes: cleared bank-method income on this account, dated inside the
            // statement range (start inclusive, end exclusive), not disbursed, not a transfer or
            // internal adjustment, not already on a reconciled cycle, and without a ledger bank
            // entry in range that lacks a withdrawal link.
            var availableIncomes = (await db.Incomes.IgnoreQueryFilters()
                .Where(row => !row.IsDeleted && row.OrganizationId == organizationId
                    && row.BankAccountId == cycle.BankAccountId && row.Cleared
                    && ((row.DepositDate ?? row.DonationDate) >= statementRange.Start
                        && (row.DepositDate ?? row.DonationDate) < statementRange.EndUtc)
                    && row.PaymentMethodTypeId == BankPaymentMethodTypeId
                    && !row.DepositDisbursed
                    && !row.InternalTransferId.HasValue
                    && row.DonationSource != DonationSourceKind.InternalAdjustment.ToString()
                    && row.IncomeTypes == null
                    && (row.ReconciledBankStatementCycleId == null
                        || targetIncomeIds.Contains(row.IncomeId)
                        || (row.ReconciledBankStatementCycleId != cycle.BankStatementCycleId
                            && StatementDisplayKey(cycle.StatementStartDate) == StatementDisplayKey(row.FinalizedStatementStartDate)
                            && StatementDisplayKey(cycle.CycleDate) == StatementDisplayKey(row.FinalizedStatementEndDate)
                            && cycle.InterestEarned == null))
                    && !db.BankStatementCycles.IgnoreQueryFilters().Any(cycle => !cycle.IsDeleted
                        && cycle.OrganizationId == organizationId
                        && cycle.BankStatementCycleId == row.ReconciledBankStatementCycleId
                        && cycle.IsReconciled)
                    && !db.BankAccountLedgerEntries.IgnoreQueryFilters().Any(entry =>
                        !entry.IsDeleted && entry.OrganizationId == organizationId &&
                        entry.BankAccountId == row.BankAccountId &&
                        entry.SourceType == "Income" &&
                        entry.SourceId == row.IncomeId &&
                        entry.EntryType == BankLedgerEntryTypeKind.BankTransaction &&
                        entry.EffectiveDateUtc >= statementRange.Start && entry.EffectiveDateUtc < statementRange.EndUtc &&
                        !db.WithdrawalIncomes.IgnoreQueryFilters().Any(link => !link.IsDeleted &&
                            link.OrganizationId == organizationId && link.IncomeId == row.IncomeId &&
                            link.WithdrawalRecordId == entry.ReferenceRecordId)))
                .AsNoTracking().ToArrayAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(income => income.IncomeId);
            // Identity stored on the saved cycle record wins over the in-memory cycle. The
            // caller's fileName replaces the stored name only when it is non-blank.
            var statementIdentities = group.Records.Where(row => row.TableName == "BankStatementCycles")
                .Select(row =>
                    (Lineage: Text(row.Record, "StatementLineageId"), FileHash: Text(row.Record, "ImportFileHash"),
                        FileName: Text(row.Record, "ImportFileName")))
                .FirstOrDefault() is var (trustedLineage, fileHash, trustedFileName) && trustedLineage is not null
                    ? (trustedLineage, fileHash, string.IsNullOrWhiteSpace(fileName) ? trustedFileName : fileName)
                    : (cycle.StatementLineageId is { } sourceLineage ? sourceLineage.ToString("N") : null,
                        cycle.ImportFileHash, fileName);
            var sessions = await db.BankStatementImportSessions.IgnoreQueryFilters().Where(row =>
                !row.IsDeleted && row.OrganizationId == organizationId &&
                row.BankStatementCycleId == cycle.BankStatementCycleId).AsNoTracking()
                .ToArrayAsync(cancellationToken).ConfigureAwait(false);
            var sessionTransactionIds = new HashSet<string>(sessions.Select(row => row.BankTransactionId), StringComparer.Ordinal);
            var sourceFingerprints = sessions.Where(row => !string.IsNullOrWhiteSpace(row.FileEncryption))
                .ToDictionary(row => row.BankTransactionId,
                    row => (row.ImportBasisHash, row.FileHash, row.ImportSourceFingerprintHash), StringComparer.Ordinal);
            // Sessions older than 15 minutes whose transaction is not in the current session set
            // are soft-deleted below. Because sessionTransactionIds is built from these same
            // sessions, this set is always empty as the code stands.
            var staleAfter = now.AddMinutes(-15);
            var staleSessions = sessions.Where(row => row.SavedAtUtc < staleAfter && !sessionTransactionIds.Contains(row.BankTransactionId)).ToArray();
            foreach (var item in rows.Where(item => item.IsSuggestedMatch))
            {
                // A duplicate transaction id among the suggested rows fails the batch instead of
                // producing two links.
                if (!suppliedTransactionIds.Add(item.BankTransactionId))
                    throw new InvalidOperationException("Each selected bank transaction may be linked only once in this match.");
                var candidateId = Parse(item.IncomeId);
                var existing = group.Records.SingleOrDefault(row => row.TableName == "BankStatementIncomeXrefs" &&
                    Text(row.Record, "BankTransactionId") == item.BankTransactionId &&
                    Text(row.Record, "SourceEntityId") == "Income:" + candidateId);
                // On a reconciled statement, links just deleted by the repair step are skipped and
                // not recreated.
                if (existing is { } && Deleted(existing.Record) && cycle.IsReconciled) continue;
                if (RequiresCurrentIdentity(document) && (string.IsNullOrWhiteSpace(item.BankStatementCycleId)
                    || string.IsNullOrWhiteSpace(item.ImportBasisHash))) throw new InvalidOperationException(
                        "The selected statement transaction is missing its verified signed identity.");
                if (item.BankStatementCycleId is not null && item.BankStatementCycleId != cycle.BankStatementCycleId)
                    throw new InvalidOperationException("The selected statement transaction belongs to another statement.");
                // The selection must come from the same import: every session uses this account
                // and file hash, previously imported ids keep their fingerprints and the set of
                // ids stays the same, and a new id's fingerprint may not already sit under another
                // cycle for the same file.
                if (sessions.Any(row => row.BankAccountId != cycle.BankAccountId || row.FileHash != fileHash) ||
                    (sessionTransactionIds.Contains(item.BankTransactionId) &&
                    (!sessionTransactionIds.SetEquals(rows.Select(row => row.BankTransactionId)) ||
                    !sourceFingerprints.TryGetValue(item.BankTransactionId, out var oldIdentity) ||
                    oldIdentity != (item.ImportBasisHash, item.BankStatementFileHash, item.ImportSourceFingerprintHash))) ||
                    (!sessionTransactionIds.Contains(item.BankTransactionId) && document is not null && fileHash is not null &&
                    db.BankStatementImportSessions.IgnoreQueryFilters().Any(row =>
                        !row.IsDeleted && row.OrganizationId == organizationId &&
                        row.BankStatementCycleId != cycle.BankStatementCycleId &&
                        row.FileHash == fileHash &&
                        row.ImportSourceFingerprintHash == item.ImportSourceFingerprintHash)))
                    throw new InvalidOperationException("The selected transactions do not belong to this exact statement import file.");
                if (!availableIncomes.TryGetValue(candidateId, out var candidate))
                    throw new InvalidOperationException("Every matched income must still be cleared, unlocked, unallocated, and available.");
                // All candidates may carry at most one distinct prior cycle id, so links from two
                // other statements can never be merged into one match.
                if ((candidate.ReconciledBankStatementCycleId is not null && !matchedStatementIds.Add(candidate.ReconciledBankStatementCycleId)) ||
                    (cycle.IsReconciled && item.IsSuggestedMatch &&
                    candidate.ReconciledBankStatementCycleId != cycle.BankStatementCycleId))
                    throw new InvalidOperationException("Only one imported statement may supply cleared-income matches.");
                if (!string.Equals(candidate.BankPaymentMethodNumber, item.BankPaymentMethodNumber, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("A match must use the selected income's trusted bank route.");
                // Exact agreement is required on the normalized reference, the statement date,
                // cash plus in-kind equalling the bank amount, and an account id in canonical Guid
                // "D" format.
                if (!BankStatementCatalog.AreCharacterEquivalent(
                    NormalizedBankReferenceNumber(candidate.BankReferenceNumber),
                    NormalizedBankReferenceNumber(item.BankReferenceNumber))
                    || StatementDate(candidate.DepositDate ?? candidate.DonationDate) != StatementDate(item.BankTransactionDate)
                    || candidate.DonationAmountCash + candidate.DonationAmountInKind != item.Amount
                    || candidate.BankAccountId is not { } suppliedBankAccountId
                    || !Guid.TryParse(suppliedBankAccountId, out var suppliedBankGuid)
                    || suppliedBankGuid.ToString() != suppliedBankAccountId)
                    throw new InvalidOperationException("A statement match must agree exactly on route, check, date, amount, and account.");
                if (item.BankStatementFileHash is null && (document?.Hash is { Length: > 0 } || fileName is not null ||
                    sessionTransactionIds.Contains(item.BankTransactionId)))
                    throw new InvalidOperationException("The verified statement file does not contain this transaction.");
                // Both ids are derived deterministically from the organization, file hash,
                // transaction and income, so a retry of the same match reproduces the same record
                // ids.
                var allocationId = BankStatementCatalog.Guid(organizationId,
                    "BankStatementAllocation", item.BankStatementFileHash, item.BankTransactionId, candidateId.ToString()).ToString("N");
                var requestId = BankStatementCatalog.Guid(organizationId, "BankStatementMatchItem",
                    bankStatementCycleId, BankTransactionRevisionHash(item), candidateId.ToString()).ToString("N");
                // An existing link is revived in place, keeping its sync RowVersion, instead of
                // being added as a new row.
                if (existing is { } && (Deleted(existing.Record) || !cycle.IsReconciled))
                {
                    var rowVersion = Convert.FromBase64String(Text(existing.Record, "RowVersion") ??
                        throw new InvalidOperationException("An active statement match is missing its sync RowVersion."));
                    proposed = ReplaceDeleted(proposed, Set(existing,
                        ("BankTransactionId", item.BankTransactionId),
                        ("BankAccountLineageId", cycle.StatementLineageId?.ToString("D") ??
                            throw new InvalidOperationException("Save or refresh this statement before restoring its match.")),
                        ("BankStatementCycleId", cycle.BankStatementCycleId), ("ImportSourceFingerprintHash", item.ImportSourceFingerprintHash),
                        ("SourceEntityId", "Income:" + candidateId), ("AllocationId", allocationId), ("ImportRequestId", requestId),
                        ("AmountCents", checked((long)(item.Amount * 100m))), ("ReferenceNumber", item.BankReferenceNumber),
                        ("IsDeleted", false), ("DeletedAtUtc", default(DateTime?)), ("DeletedByMemberId", null)));
                    continue;
                }
                var snapshot = JsonSerializer.Deserialize<JsonElement>(JsonSerializer.Serialize((object)new
                {
                    IncomeId = candidate.IncomeId, TransactionId = item.BankTransactionId,
                    ImportBasisHash = item.ImportBasisHash, ImportSourceFingerprintHash = item.ImportSourceFingerprintHash }));
                newXrefs.Add(Record(db, "BankStatementIncomeXrefs", allocationId,
                    new BankStatementIncomeXrefEntity
                    {
                        BankStatementIncomeXrefId = new(allocationId), BankTransactionId = item.BankTransactionId,
                        BankAccountLineageId = cycle.StatementLineageId?.ToString("D") ??
                            throw new InvalidOperationException("Save or refresh this statement before attaching income."),
                        BankStatementCycleId = cycle.BankStatementCycleId,
                        ImportSourceFingerprintHash = item.ImportSourceFingerprintHash,
                        SourceEntityId = "Income:" + candidateId, AllocationId = allocationId, ImportRequestId = requestId,
                        OrganizationId = organizationId, AmountCents = checked((long)(item.Amount * 100m)),
                        OperationId = BankStatementCatalog.Guid(organizationId,
                            cycle.IsReconciled ? "BankStatementMatchRepairOperation" : "BankStatementMatchOperation",
                            requestId, bankStatementCycleId, BankTransactionRevisionHash(item), candidateId.ToString()), ReferenceNumber = item.BankReferenceNumber,
                        DateRecorded = candidate.DateRecorded, IsDeleted = false, AuditRecordState = "Active",
                        Metadata = JsonSerializer.Serialize(new
                        { runtimeDuplicateOperationId = BankStatementCatalog.Guid(organizationId,
                            cycle.IsReconciled ? "BankStatementMatchRepairOperation" : "BankStatementMatchOperation",
                            requestId, bankStatementCycleId, BankTransactionRevisionHash(item), candidateId.ToString()), importState = snapshot,
                            bankAccountSyncLineageId = cycle.StatementLineageId?.ToString("D") ??
                                throw new InvalidOperationException("Save or refresh this statement before attaching income.") },
                            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, Encoder =
                                System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
                    }));
            }
            // When candidates came from a prior cycle, exactly one income must carry that cycle
            // id; Single throws on zero or several.
            var selectedIncome = cycle.IsReconciled ? null : matchedStatementIds.Count == 0 ? null :
                db.Incomes.IgnoreQueryFilters().Single(row => row.OrganizationId == organizationId &&
                    row.ReconciledBankStatementCycleId == matchedStatementIds.Single());
            proposed[proposed.FindIndex(row => row.TableName == "BankStatementCycles")] =
                Set(BankStatementCycleRecord(db, organizationId, document, cycle), ("IsReconciled",
                    cycle.IsReconciled || (matchedStatementIds.Count != 0 && rows.Length == ExpectedLinkCount(db, cycle,
                        selectedIncome ?? throw new InvalidOperationException("Select the cleared income first."),
                        user: RequireActor(null)))));
            if (selectedIncome is not null)
            {
                // Rounding here is away from zero; the sum of the supplied rows must equal this
                // total, and all rows must share one reference, date and amount.
                var cashTotal = new[] { decimal.Round(selectedIncome.DonationAmountCash, 2, MidpointRounding.AwayFromZero) };
                var kindTotal = decimal.Round(selectedIncome.DonationAmountInKind, 2, MidpointRounding.AwayFromZero);
                var amount = decimal.Round(cashTotal[0] + kindTotal, 2, MidpointRounding.AwayFromZero);
                if (amount != rows.Select(row => row.Amount).Sum() ||
                    rows.Select(row => new { row.BankReferenceNumber, Date = StatementDate(row.BankTransactionDate), row.Amount })
                        .Distinct().Count() != 1)
                    throw new InvalidOperationException("The selected income must match its supplied check, date, and amount.");
            }
            // A reconciled statement may only have existing links revived; new links or stale
            // sessions require an explicit reopen first.
            if (cycle.IsReconciled && (newXrefs.Any() || staleSessions.Any()))
                throw new InvalidOperationException("Reopen the matched statement before changing statement-only links.");
            proposed.AddRange(newXrefs);
            var statementSessions = document?.Transactions.Where(item => !item.NeedsReview).ToArray();
            // Every reviewed transaction in the document must correspond one-to-one with a
            // supplied row on reference, date, amount and all three hashes.
            if (statementSessions != null && (statementSessions.Length != rows.Length || statementSessions.Any(item =>
                    NormalizedBankReferenceNumber(item.ReferenceNumber) != NormalizedBankReferenceNumber(rows.SingleOrDefault(row =>
                        string.Equals(row.BankTransactionId, item.BankTransactionId, StringComparison.Ordinal)).BankReferenceNumber) ||
                    StatementDate(item.Date) != StatementDate(rows.SingleOrDefault(row =>
                        string.Equals(row.BankTransactionId, item.BankTransactionId, StringComparison.Ordinal)).BankTransactionDate) ||
                        item.Amount != rows.SingleOrDefault(row =>
                            string.Equals(row.BankTransactionId, item.BankTransactionId, StringComparison.Ordinal))?.Amount ||
                    item.ImportBasisHash != rows.SingleOrDefault(row =>
                            string.Equals(row.BankTransactionId, item.BankTransactionId, StringComparison.Ordinal))?.ImportBasisHash ||
                    item.BankStatementFileHash != rows.SingleOrDefault(row =>
                            string.Equals(row.BankTransactionId, item.BankTransactionId, StringComparison.Ordinal))?.BankStatementFileHash ||
                    item.ImportSourceFingerprintHash != rows.SingleOrDefault(row =>
                            string.Equals(row.BankTransactionId, item.BankTransactionId, StringComparison.Ordinal))?.ImportSourceFingerprintHash)))
                throw new InvalidOperationException("The transaction file must exactly correspond to the selected statement links.");
            // Transaction ids and basis hashes must each be unique across the rows, and the
            // document must carry the cycle's lineage.
            if (statementSessions != null && (statementSessions.Select(row => row.BankTransactionId).ToHashSet(StringComparer.Ordinal).Count != rows.Length ||
                statementSessions.Select(row => row.ImportBasisHash).ToHashSet(StringComparer.Ordinal).Count != rows.Length ||
                document!.StatementLineageId != cycle.StatementLineageId))
                throw new InvalidOperationException("Each imported statement transaction and its signed source hash may appear only once.");
            foreach (var row in staleSessions) proposed = ReplaceDeleted(proposed, row, true);
            // Only transactions without a session are written; session ids are derived from the
            // organization and transaction, so repeats map to the same record.
            foreach (var item in (statementSessions ?? [])
                .Where(item => !sessionTransactionIds.Contains(item.BankTransactionId)))
                proposed.Add(Record(db, "BankStatementImportSessions",
                    StatementRecordId("sessions", organizationId, item.BankTransactionId),
                    new BankStatementImportSessionEntity
                    {
                        BankStatementImportSessionId = StatementRecordId("sessions", organizationId, item.BankTransactionId),
                        BankTransactionId = item.BankTransactionId,
                        OrganizationId = organizationId,
                        BankStatementCycleId = cycle.BankStatementCycleId,
                        BankAccountId = cycle.BankAccountId,
                        FileHash = fileHash,
                        FileEncryption = document.FileEncryption,
                        FileEncryptedBytes = document.EncryptedBytes,
                        ImportBasisHash = item.ImportBasisHash,
                        ImportSourceFingerprintHash = item.ImportSourceFingerprintHash,
                        SavedAtUtc = now,
                        NeedsReview = false,
                        IsDeleted = false
                    }));
            var job = new FinancialPostingJobEntity { FinancialPostingJobId = Guid.NewGuid(), OrganizationId = organizationId,
                OperationId = Guid.NewGuid(), FinalCommandKind = selectedIncome is null ? null : FinancialPostingCommandKind.RestoreDamagedIncome,
                OperationKind = selectedIncome is null ? FinancialPostingOperationKind.BankActivity : FinancialPostingOperationKind.IncomeCorrection,
                SourceTable = "BankStatementCycles", TargetTable = selectedIncome is null ? "BankStatementCycles" : "Income",
                SourceRecordId = cycle.BankStatementCycleId, TargetRecordId = selectedIncome?.IncomeId.ToString() ?? cycle.BankStatementCycleId,
                SourceVersion = cycle.SyncVersion, BaseTargetVersion = selectedIncome?.SyncVersion ?? cycle.SyncVersion, ActorMemberId = RequireActor(null) };
            // A success trailer still clears the residual dirty row while LoadAsync
            // recovers the already-durable SQLite row and NDJSON log.
            if (db.Database.CurrentTransaction is null) db.FinancialPostingJobs.Add(job);
            var proposedRows = new List<FirebaseSyncRecord>(proposed.Count + 1);
            if (db.Database.CurrentTransaction is null)
                foreach (var row in proposed)
                {
                    var candidate = row.TableName == job.SourceTable && row.RecordId == job.SourceRecordId
                        ? Set(row, ("ClientOperationId", job.OperationId), ("FinancialPostingJobId", job.FinancialPostingJobId),
                            ("SourceDateUtc", now)) : row;
                    var entityType = EntityType(db, candidate.TableName);
                    var entity = JsonSerializer.Deserialize(candidate.Record.GetRawText(), entityType.ClrType, JsonOptions);
                    // For the cycle row, interest presence must line up with whether this row was
                    // re-stamped, and a prior null interest is rejected. Either mismatch returns a
                    // manual-correction result instead of committing.
                    if (candidate.TableName == "BankStatementCycles" && entity is BankStatementCycleEntity validated &&
                        (validated.InterestEarned.HasValue != (candidate == row) ||
                        validated.InterestEarned.HasValue && row.Record.TryGetProperty("InterestEarned", out var oldValue) &&
                        oldValue.ValueKind == JsonValueKind.Null)) return FinancialPostingResult.NeedsManualCorrection(
                            "The statement's signed value cannot be decoded uniquely before the workflow commit.");
                    var executor = db.Model.FindEntityType(entityType.ClrType)!.FindPrimaryKey()!.Properties[0];
                    // The deserialized primary key must equal the record id that was submitted, or
                    // the commit is refused.
                    if (Convert.ToString(executor.PropertyInfo!.GetValue(entity), System.Globalization.CultureInfo.InvariantCulture) != candidate.RecordId)
                        return FinancialPostingResult.NeedsManualCorrection("The statement's signed value cannot be decoded to its authenticated record.");
                    EnsureOrganization(db, entity, organizationId);
                    var entityEntry = candidate == row && job.FinalCommandKind is null
                        ? db.Add(entity) : db.Update(entity);
                    // Sync and row versions are excluded from the update so the stored concurrency
                    // values are kept.
                    entityEntry.Property("SyncVersion").IsModified = false;
                    entityEntry.Property("RowVersion").IsModified = false;
                    db.Entry(entity).Property("IntegrityHash").CurrentValue =
                        candidate.Record.GetProperty("IntegrityHash").GetString()!;
                    db.Entry(entity).Property("SourceDateUtc").CurrentValue = now;
                    if (candidate.TableName == "BankStatementCycles")
                    {
                        var entry = db.Entry((BankStatementCycleEntity)entity);
                        entry.Property(item => item.IncomeReconciliationState).CurrentValue =
                            ((BankStatementCycleEntity)(object)entity).IncomeReconciliationState;
                        entry.Property(item => item.BankTransferReconciliationState).CurrentValue =
                            ((BankStatementCycleEntity)(object)entity).BankTransferReconciliationState;
                        entry.Property(item => item.FeeReconciliationState).CurrentValue =
                            ((BankStatementCycleEntity)(object)entity).FeeReconciliationState;
                    }
                    proposedRows.Add(candidate == row && job.FinalCommandKind is null ? candidate
                        : await ExecutorRecordAsync(candidate, cancellationToken).ConfigureAwait(false));
                }
            return await SaveAndSubmitAsync(db, organizationId, group, Ordered(proposedRows),
                "FinishStatement", selectedIncome is null
                    ? "Record only exact statement matches without changing income settlement or deposit state." :
                    "Finish statement matching only when supplied matches exactly equal the selected income.",
                cancellationToken, job is null ? BalanceApplyKey(bankStatementCycleId) : null, job).ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>
    /// Finalizes only when the computed cleared balance equals StatementTotal exactly. A difference
    /// is reported and no balancing entry is ever created.
    /// </summary>
    public Task<FinancialPostingResult> FinalizeStatementAsync(string organizationId,
        string bankStatementCycleId, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var group = await ReadStatementCohortAsync(db, organizationId, bankStatementCycleId,
                cancellationToken).ConfigureAwait(false);
            var cycle = StatementCycle(group);
            await ResolveStatementRangeAsync(db, cycle, cancellationToken).ConfigureAwait(false);
            await RequireStatementCleanAsync(db, organizationId, group, cycle, cancellationToken).ConfigureAwait(false);
            ValidateStatementFinalizationReadiness(group, cycle);
            var pendingIncomes = group.Records.Where(row => row.TableName == "Income" &&
                !Deleted(row.Record) &&
                Bool(row.Record, "Cleared") &&
                InStatement(row.Record, cycle, Property(row.Record,
                    "DepositDate").ValueKind == JsonValueKind.String ? "DepositDate" : "DonationDate",
                    "ReconciledBankStatementCycleId")).ToArray();
            await RequireMonetaryIncomeAsync(db, organizationId, pendingIncomes, cancellationToken).ConfigureAwait(false);
            var balance = StatementBalance(group, cycle);
            if (balance != cycle.StatementTotal)
                throw new InvalidOperationException(
                    $"The selected statement differs by {cycle.StatementTotal - balance:C}. Resolve the actual transactions; no balancing entry was created.");
            var finalized = group.Records.Select(row => FinalizeStatementRecord(row, cycle)).ToArray();
            return await SaveAndSubmitAsync(db, organizationId, group, finalized,
                "FinalizeStatement", "Finalize the selected statement only after its complete cleared balance equals the reported ending balance.",
                cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>
    /// An empty target list removes every cleared-income link for this statement; targets without a
    /// type or id become null and match nothing.
    /// </summary>
    public Task<FinancialPostingResult> UnmatchStatementAsync(string organizationId, string bankStatementCycleId,
        IEnumerable<FinancialStatementTarget> targets, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(() =>
        {
            var requested = (targets ?? []).Select(row => string.IsNullOrWhiteSpace(row.EntityType) ||
                !row.EntityId.HasValue ? null : row.EntityType + ":" + row.EntityId.Value).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            return ReconcileAsync(organizationId, bankStatementCycleId,
                "UnmatchStatement", "Remove selected cleared-income links while preserving immutable transaction imports.",
                group => Values(group.Records.Where(row => row.TableName == "Income" && !Deleted(row.Record) &&
                    Text(row.Record, "ReconciledBankStatementCycleId") == bankStatementCycleId &&
                    (requested.Length == 0 || requested.Contains("Income:" + Text(row.Record, "IncomeId")))), "BackStatementMatchRemoved", "False", null),
                cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// The reason is trimmed; blank reasons and reasons longer than MaximumStatementRecords are
    /// rejected. Income and adjustments pointing at this cycle are unlinked in the same submission.
    /// </summary>
    public Task<FinancialPostingResult> ReopenStatementAsync(string organizationId, string bankStatementCycleId,
        string reason, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > MaximumStatementRecords)
                throw new InvalidOperationException("Enter a statement reopen reason of at most 1,000 characters.");
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var group = await ReadStatementCohortAsync(db, organizationId, bankStatementCycleId,
                cancellationToken).ConfigureAwait(false);
            var cycle = StatementCycle(group);
            await ResolveStatementRangeAsync(db, cycle, cancellationToken).ConfigureAwait(false);
            await RequireStatementCleanAsync(db, organizationId, group, cycle, cancellationToken).ConfigureAwait(false);
            var reopened = group.Records.Select(row => row.TableName == "BankStatementCycles" ? Set(row,
                    ("IsReconciled", false), ("ReconciledAtUtc", null), ("ReconciledByMemberId", null),
                    ("ReopenCount", cycle.ReopenCount + 1), ("ReopenedAtUtc", null),
                    ("ReopenedByMemberId", RequireActor(null)), ("ReopenReason", reason.Trim())) :
                row.TableName == "FinancialAdjustments" ? ClearAdjustmentStatementLinks(row, cycle) :
                Text(row.Record, "ReconciledBankStatementCycleId") != cycle.BankStatementCycleId ? row :
                Set(row, ("ReconciledBankStatementCycleId", null), ("ReconciledAtUtc", null))).ToArray();
            return await SaveAndSubmitAsync(db, organizationId, group, reopened, "ReopenStatement", reason.Trim(),
                cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
}
