using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    /// <summary>
    /// Closes one accounting period. It gathers the dependency evidence for the range, requires
    /// every source and bank control in it to be posted and current, and requires the derived
    /// ledger to balance. It then submits the close row together with the journal fingerprint and
    /// the serialized evidence.
    /// </summary>
    public Task<FinancialPostingResult> ClosePeriodAsync(string organizationId, DateTime periodStart, DateTime periodEnd, string reason,
        string memberId, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () => {
        RequireActor(memberId); RequirePeriodReason(reason);
        // The MaxValue date is refused because the coverage check advances a cursor with
        // AddDays(1) past the period end, and that would overflow on the last representable day.
        if (string.IsNullOrWhiteSpace(organizationId) || periodEnd.Date < periodStart.Date || periodEnd.Date == DateTime.MaxValue.Date) throw new InvalidOperationException("Select an organization and a valid accounting-period start and end date.");
        // The new close row is built before any read because its generated id names the cohort and
        // the evidence set, and it is passed on as the proposed close.
        var close = new FinancialPeriodCloseEntity { OrganizationId = organizationId, PeriodStart = periodStart.Date, PeriodEnd = periodEnd.Date, Reason = reason.Trim() };
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The proposed close lets the cohort read succeed while the row does not yet exist in
        // SQLite; the cohort is then empty.
        var group = await ReadPeriodCohortAsync(db, organizationId, close.FinancialPeriodCloseId, cancellationToken, close).ConfigureAwait(false);
        var evidence = await ReadPeriodEvidenceAsync(db, organizationId, close.FinancialPeriodCloseId, cancellationToken, close).ConfigureAwait(false);
        // The source and bank checks run before the readiness and group checks, so a stale or
        // unposted source is reported ahead of coverage gaps.
        await RequirePeriodCleanAsync(db, organizationId, evidence, cancellationToken).ConfigureAwait(false);
        ValidatePeriodCloseReadiness(evidence, close); ValidatePeriodFinancialGroups(evidence);
        var journal = await new FinancialAccountingControlService(dbContextFactory, null, null).BuildGeneralLedgerAsync(organizationId, close.PeriodStart, close.PeriodEnd, cancellationToken).ConfigureAwait(false);
        // The totals must be exactly equal. Any difference, however small, stops the close before
        // anything is written.
        if (journal.DebitTotal != journal.CreditTotal) throw new InvalidOperationException("The derived general ledger is not balanced. No accounting period was closed.");
        // The line count, the totals, the hash and the schema version are stored on the close so a
        // later confirmation can be compared against this exact journal.
        close.JournalLineCount = journal.Lines.Count; close.DebitTotal = journal.DebitTotal; close.CreditTotal = journal.CreditTotal;
        close.JournalSha256 = journal.Sha256; close.JournalSchemaVersion = journal.JournalSchemaVersion;
        var closeRecord = Record(db, "FinancialPeriodCloses", close.FinancialPeriodCloseId, close);
        return await SaveAndSubmitAsync(db, organizationId, group, new[] { closeRecord }, "ClosePeriod", close.Reason, cancellationToken,
            "BankAccountView", new Dictionary<string, object> { ["periodJournal"] = new { journal.JournalSchemaVersion, journal.Lines.Count, journal.DebitTotal, journal.CreditTotal, journal.Sha256 } },
            SerializePeriodEvidence(evidence)).ConfigureAwait(false);
        }, cancellationToken);

    private static void RequirePeriodReason(string reason)
    {
        // The trimmed length is bounded by MaximumStatementRecords. Whitespace-only reasons are
        // rejected.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > MaximumStatementRecords) throw new InvalidOperationException("Enter an accounting-period audit reason of at most 1,000 characters.");
    }

    /// <summary>
    /// Builds the ordered, de-duplicated set of rows a period close depends on. The close row
    /// always comes first. The set is capped at MaximumPeriodDependencyRecords, and every
    /// non-global row must exist in local SQLite.
    /// </summary>
    private static async Task<IReadOnlyList<FinancialConflictGroupRecord>> ReadPeriodEvidenceAsync(CharitySyncDbContext db, string org, string closeId, CancellationToken ct,
        FinancialPeriodCloseEntity? proposedClose = null, bool periodMetadataOnly = false)
    {
        var group = await ReadPeriodCohortAsync(db, org, closeId, ct, proposedClose).ConfigureAwait(false);
        var builder = new List<FinancialConflictGroupRecord>();
        var added = new HashSet<string>(StringComparer.Ordinal);
        async Task AddAsync(string table, string entityKey) {
            // Global keys skip the write-state check. Only the IncomeTypes table records them; any
            // other table ignores a global key.
            if (entityKey == "__global__") {
                if (table == "IncomeTypes" && added.Add(Key(table, entityKey))) builder.Add(Record(db, table, entityKey));
                return;
            }
            // The "__all__" key skips the per-row existence check, but it is still recorded.
            if (entityKey != "__all__" && await GetWriteStateAsync(db, male(table), entityKey, ct).ConfigureAwait(false) != StoredWriteState.Existing)
                throw new InvalidOperationException("An accounting-period close depends on a support record unavailable in local SQLite. Synchronize before closing the books.");
            if (added.Add(Key(table, entityKey))) builder.Add(Record(db, table, entityKey));
            // This check runs after the add, so the throw happens once the count passes the cap.
            if (builder.Count > MaximumPeriodDependencyRecords) throw new InvalidOperationException("This accounting-period close has too many dependency rows for one safe immutable transaction. Split the date range.");
        }
        // Single throws if the cohort is empty, so the close row must be either stored or
        // proposed.
        var periodRecord = group.Records.Single().Record; var closeStart = Date(periodRecord, "PeriodStart").Date; var closeEnd = Date(periodRecord, "PeriodEnd").Date;
        await AddAsync("FinancialPeriodCloses", group.Id).ConfigureAwait(false);
        // Metadata-only callers get just the close row back.
        if (periodMetadataOnly) return builder;
        var requiredTableOrder = PeriodFinancialTables.Concat(PeriodReferenceTables).Distinct(StringComparer.Ordinal);
        // Write states for every candidate id are read in one batch. Each lookup below then uses
        // the in-memory map instead of querying per row.
        var writeStates = await BatchWriteStatesAsync(db, requiredTableOrder, db.Income.ToList().Select(row => row.IncomeId)
            .Concat(db.IncomeSplitFundAllocations.ToList().Select(row => row.IncomeSplitFundAllocationId)).Concat(db.ExpenseTransactions.ToList().Select(row => row.ExpenseTransactionId))
            .Concat(db.BudgetExpenses.ToList().Select(row => row.BudgetExpenseId)).Concat(db.Receipts.ToList().Select(row => row.ReceiptId))
            .Concat(db.ReceiptFunds.ToList().Select(row => row.ReceiptFundId)).Concat(db.ReceiptPaymentMethods.ToList().Select(row => row.ReceiptPaymentMethodId))
            .Concat(db.DepositBatches.ToList().Select(row => row.DepositBatchId)).Concat(db.DepositBatchAllocations.ToList().Select(row => row.DepositBatchAllocationId))
            .Concat(db.BankStatementCycles.ToList().Select(row => row.BankStatementCycleId)), db.BankAccounts.ToList().Select(row => row.BankAccountId)
            .Concat(db.CategoryFunds.ToList().Select(row => row.CategoryFundId)).Concat(db.Categories.ToList().Select(row => row.CategoryId))
            .Concat(db.Members.ToList().Select(row => row.MemberId)).Concat(db.IncomeTypes.ToList().Select(row => row.IncomeTypeId)).Concat(new[] { group.Id }))
            .ConfigureAwait(false);
        async Task AddBatchAsync(string table, IEnumerable<string> ids) {
            foreach (var id in ids) {
                if (!added.Add(Key(table, id))) continue;
                // Keys take the form mapped table name, unit separator (U+001F), id. An id missing
                // from the batch means the map was built before that row appeared.
                if (!writeStates.TryGetValue(male(table) + "\u001f" + id, out var state)) throw new InvalidOperationException("Period evidence is not ready.");
                if (state != StoredWriteState.Existing) throw new InvalidOperationException("An accounting-period close depends on a support record unavailable in local SQLite. Synchronize before closing the books.");
                // This check runs before the add, so the set never grows past the cap here.
                if (builder.Count == MaximumPeriodDependencyRecords) throw new InvalidOperationException("This accounting-period close has too many dependency rows for one safe immutable transaction. Split the date range.");
                builder.Add(Record(db, table, id));
            }
        }
        await AddBatchAsync("FinancialPeriodCloses", [group.Id]).ConfigureAwait(false);
        // Only active accounts that carry a remote modified time are included. Rows never
        // synchronized are left out.
        await AddBatchAsync("BankAccounts", db.BankAccounts.ToList().Where(row => row.IsActive == true && Remote(row.BankModifiedDateTimeUtc) != null).Select(row => row.BankAccountId).Distinct(StringComparer.Ordinal)).ConfigureAwait(false);
        var closedCycles = db.BankStatementCycles.ToList().Where(row => row.IsReconciled == true && Remote(row.BankStatementCycleModifiedDateTimeUtc) != null
            && row.CycleDate.Date >= closeStart && row.CycleDate.Date <= closeEnd).Select(row => row.BankStatementCycleId).Distinct(StringComparer.Ordinal);
        await AddBatchAsync("BankStatementCycles", closedCycles).ConfigureAwait(false);
        // Pulls a fund together with its categories and their budget expenses. A blank fund id is
        // ignored.
        async Task AddCategoryFundClosureAsync(string fundId, bool includeFundRow = true) {
            if (string.IsNullOrWhiteSpace(fundId)) return;
            if (includeFundRow) await AddBatchAsync("CategoryFunds", [fundId]).ConfigureAwait(false);
            foreach (var category in db.Categories.ToList().Where(row => row.CategoryFundId == fundId).ToArray()) {
                await AddBatchAsync("Categories", [category.CategoryId]).ConfigureAwait(false);
                await AddBatchAsync("BudgetExpenses", db.BudgetExpenses.ToList().Where(row => row.CategoryId == category.CategoryId).Select(row => row.BudgetExpenseId)).ConfigureAwait(false);
            }
        }
        await AddBatchAsync("ExpenseTransactions", [.. db.ExpenseTransactions.ToList().Where(row => row.ExpenseDate.Date >= closeStart && row.ExpenseDate.Date <= closeEnd && Remote(row.ExpenseModifiedDateTimeUtc) != null).Select(row => row.ExpenseTransactionId)]).ConfigureAwait(false);
        // Income is selected by its own income date within the inclusive range. Only rows with a
        // remote modified time are added.
        var incomeInRange = db.Income.ToList().Where(row => Date(row, "IncomeDate").Date >= closeStart && Date(row, "IncomeDate").Date <= closeEnd).ToArray();
        await AddBatchAsync("Income", incomeInRange.Where(row => Remote(Remote(row, "ModifiedDateTimeUtc")) != null).Select(row => row.IncomeId)).ConfigureAwait(false);
        // The receipt and split rows below are keyed off the income ids that the graph helper
        // returns.
        var incomeIds = await AddCompleteIncomeGraphAsync(db, org, incomeInRange.Where(row => Remote(Remote(row, "ModifiedDateTimeUtc")) != null), builder, added, add: true, ct).ConfigureAwait(false);
        {
            await AddBatchAsync("IncomeSplitFundAllocation", db.IncomeSplitFundAllocations.ToList().Where(row => incomeIds.Contains(row.IncomeId1) || incomeIds.Contains(row.IncomeId2)).Select(row => row.IncomeSplitFundAllocationId)).ConfigureAwait(false);
            var receipts = await AddCompleteReceiptSubgraphAsync(db, incomeIds, builder, added, add: true, ct).ConfigureAwait(false);
            await AddBatchAsync("Receipts", receipts).ConfigureAwait(false);
            await AddBatchAsync("ReceiptFunds", db.ReceiptFunds.ToList().Where(row => receipts.Contains(row.ReceiptId1) || receipts.Contains(row.ReceiptId2) || receipts.Contains(row.ReceiptId3) || receipts.Contains(row.ReceiptId4) || receipts.Contains(row.ReceiptId5)).Select(row => row.ReceiptFundId)).ConfigureAwait(false);
            await AddBatchAsync("ReceiptPaymentMethods", db.ReceiptPaymentMethods.ToList().Where(row => receipts.Contains(row.ReceiptId1) || receipts.Contains(row.ReceiptId2) || receipts.Contains(row.ReceiptId3) || receipts.Contains(row.ReceiptId4) || receipts.Contains(row.ReceiptId5)).Select(row => row.ReceiptPaymentMethodId)).ConfigureAwait(false);
        }
        // A deposit belongs to the period if its date falls in range, or if it was reversed and
        // the reversal date falls in range. Either way its whole graph is added.
        foreach (var batch in db.DepositBatches.ToList().Where(row => Remote(row.DepositBatchModifiedDateTimeUtc) != null && (Date(row.DepositBatchDate).Date >= closeStart && Date(row.DepositBatchDate).Date <= closeEnd || (Bool(row.IsReversed) && row.ReversalDate?.Date >= closeStart && row.ReversalDate?.Date <= closeEnd)))) {
            await AddBatchAsync("DepositBatches", [batch.DepositBatchId]).ConfigureAwait(false);
            var allocations = db.DepositBatchAllocations.ToList().Where(row => row.DepositBatchId == batch.DepositBatchId).ToArray();
            await AddBatchAsync("DepositBatchAllocations", allocations.Select(row => row.DepositBatchAllocationId)).ConfigureAwait(false);
            // The deposit's own account fund is added alongside the funds of its allocations.
            foreach (var fundId in allocations.Select(row => row.CategoryFundId).Concat(new[] { batch.AccountCategoryFundId })) await AddCategoryFundClosureAsync(fundId).ConfigureAwait(false);
            await AddBatchAsync("BankAccounts", [batch.BankAccountId]).ConfigureAwait(false);
            var ids = db.Income.ToList().Where(row => row.DepositBatchId == batch.DepositBatchId).Select(row => row.IncomeId).ToHashSet(StringComparer.Ordinal);
            // A deposit with no local gifts counts as unsynchronized support data, and the close
            // stops.
            if (ids.Count == 0) throw new InvalidOperationException("An accounting-period close depends on a support record unavailable in local SQLite. Synchronize before closing the books.");
            await AddBatchAsync("Income", ids).ConfigureAwait(false);
            await AddBatchAsync("IncomeSplitFundAllocation", db.IncomeSplitFundAllocations.ToList().Where(row => ids.Contains(row.IncomeId1) || ids.Contains(row.IncomeId2)).Select(row => row.IncomeSplitFundAllocationId)).ConfigureAwait(false);
            var receipts = await AddCompleteReceiptSubgraphAsync(db, ids, builder, added, add: true, ct).ConfigureAwait(false);
            await AddBatchAsync("Receipts", receipts).ConfigureAwait(false);
            await AddBatchAsync("ReceiptFunds", db.ReceiptFunds.ToList().Where(row => receipts.Contains(row.ReceiptId1) || receipts.Contains(row.ReceiptId2) || receipts.Contains(row.ReceiptId3) || receipts.Contains(row.ReceiptId4) || receipts.Contains(row.ReceiptId5)).Select(row => row.ReceiptFundId)).ConfigureAwait(false);
            await AddBatchAsync("ReceiptPaymentMethods", db.ReceiptPaymentMethods.ToList().Where(row => receipts.Contains(row.ReceiptId1) || receipts.Contains(row.ReceiptId2) || receipts.Contains(row.ReceiptId3) || receipts.Contains(row.ReceiptId4) || receipts.Contains(row.ReceiptId5)).Select(row => row.ReceiptPaymentMethodId)).ConfigureAwait(false);
        }
        // For each reconciled cycle in range, other cycles of the same account that overlap its
        // statement span are pulled in.
        foreach (var cycle in db.BankStatementCycles.ToList().Where(row => row.IsReconciled == true && Remote(row.BankStatementCycleModifiedDateTimeUtc) != null && row.CycleDate.Date >= closeStart && row.CycleDate.Date <= closeEnd)) {
            var finish = cycle.CycleDate.Date;
            // The cycle start is the declared statement start if that parses. Otherwise it is the
            // day after the account's previous cycle date, or else the first of the month.
            // Example: a cycle dated the 31st with a previous cycle dated the 15th starts on the
            // 16th.
            var start = DateTime.TryParse(cycle.StatementStartDate, out var parsed) ? parsed.Date : db.BankStatementCycles.ToList().Where(row => row.BankAccountId == cycle.BankAccountId && row.CycleDate.Date < finish)
                .Select(row => (DateTime?)row.CycleDate.Date).Max()?.AddDays(1) ?? new DateTime(finish.Year, finish.Month, 1);
            foreach (var overlapping in db.BankStatementCycles.ToList().Where(row => row.BankAccountId == cycle.BankAccountId && row.BankStatementCycleId != cycle.BankStatementCycleId
                && CycleStart(row).Date <= finish && row.CycleDate.Date >= start)) {
                var overlapStart = CycleStart(overlapping).Date < start ? start : CycleStart(overlapping).Date;
                var overlapEnd = overlapping.CycleDate.Date > finish ? finish : overlapping.CycleDate.Date;
                var shared = (DateTime.Compare(overlapStart, start) < 0 ? start : overlapStart).Date;
                var cycleStart = CycleStart(cycle).Date;
                var overlappingStart = CycleStart(overlapping).Date;
                // An overlapping cycle is skipped when one cycle's start lies between the other's
                // start and the shared start.
                if ((DateTime.Compare(cycleStart, overlappingStart) >= 0 && DateTime.Compare(cycleStart, shared) <= 0) ||
                    (DateTime.Compare(overlappingStart, cycleStart) >= 0 && DateTime.Compare(overlappingStart, shared) <= 0)) continue;
                await AddBatchAsync("BankStatementCycles", [overlapping.BankStatementCycleId]).ConfigureAwait(false);
            }
        }
        // Members are added one by one through the checked path, so each must exist locally.
        foreach (var member in db.Members.ToList().Where(row => Remote(row.ModifiedDateTimeUtc) != null)) await AddAsync("Members", member.MemberId).ConfigureAwait(false);
        {
            var taxableIncomeTypeIds = (await db.Income.ToListAsync(ct).ConfigureAwait(false))
                .Where(row => !string.IsNullOrWhiteSpace(row.IncomeTypeId) && Date(row, "IncomeDate").Date >= closeStart && Date(row, "IncomeDate").Date <= closeEnd && Remote(Remote(row, "ModifiedDateTimeUtc")) != null)
                .Select(row => row.IncomeTypeId!)
                .ToHashSet(StringComparer.Ordinal);
            // Income types used by in-range income may be organization or global rows. Unused
            // types are limited to this organization. The uncategorized type sorts first, and the
            // rest follow in ordinal id order.
            var requiredIncomeTypes = db.IncomeTypes.ToList().Where(row => taxableIncomeTypeIds.Contains(row.IncomeTypeId)
                ? (row.OrganizationId == org || row.OrganizationId == FinancialConstants.GlobalOrganizationId)
                : row.OrganizationId == org).OrderBy(row => row.IncomeTypeId == FinancialConstants.UncategorizedIncomeTypeId ? 0 : 1).ThenBy(row => row.IncomeTypeId, StringComparer.Ordinal).ToArray();
            await AddBatchAsync("IncomeTypes", requiredIncomeTypes.Select(row => row.IncomeTypeId)).ConfigureAwait(false);
        }
        return builder;
    }
    /// <summary>
    /// Requires every source in the evidence to evaluate as posted and every bank and financial
    /// control to be open and current. Any failure throws and nothing is saved.
    /// </summary>
    private async Task RequirePeriodCleanAsync(CharitySyncDbContext db, string org, IReadOnlyList<FinancialConflictGroupRecord> evidence, CancellationToken ct, bool periodMetadataOnly = false)
    {
        // The close row is read from the evidence itself, so the date range checked here is the
        // one that was captured.
        var periodStart = Date(evidence.Single(row => row.TableName == "FinancialPeriodCloses").Record, "PeriodStart").Date;
        var periodEnd = Date(evidence.Single(row => row.TableName == "FinancialPeriodCloses").Record, "PeriodEnd").Date;
        if (periodMetadataOnly) {
            var exists = await db.Organizations.AnyAsync(row => row.OrganizationId == org, ct).ConfigureAwait(false);
            if (exists) await RequirePostingAuthoritiesOpenAsync(db, org, periodStart, periodEnd, ct).ConfigureAwait(false);
            return;
        }
        await RequirePostingAuthoritiesOpenAsync(db, org, Date(evidence.Single(row => row.TableName == "FinancialPeriodCloses").Record, "PeriodStart").Date,
            Date(evidence.Single(row => row.TableName == "FinancialPeriodCloses").Record, "PeriodEnd").Date, ct).ConfigureAwait(false);
        await RequirePostingAuthoritiesOpenForRecordsAsync(db, org, evidence, ct).ConfigureAwait(false);
        await RequireNoOverlappingPeriodAsync(db, evidence, periodStart, periodEnd, ct).ConfigureAwait(false);
        // The checks run in dependency order: gifts, then current deposits, then receipts, then
        // reversed deposits, then payments.
        foreach (var source in evidence.Where(row => row.TableName == "Income" && !Deleted(row.Record))) {
            var (ctx, summary, proof) = await FinancialSourceEvaluator.CaptureExpectedIncomeAuthoritiesAsync(db, source.Record, ct).ConfigureAwait(false);
            if (FinancialSourceEvaluator.Compare(source.Record, ctx, summary, proof) != FinancialSourceStatus.Posted) throw new InvalidOperationException("Income source " + source.RecordId + " is incomplete, unsafe or unaccounted.");
        }
        foreach (var batch in evidence.Where(row => row.TableName == "DepositBatches" && !Deleted(row.Record) && !Bool(row.Record, "IsReversed"))) {
            var proof = await FinancialSourceEvaluator.CaptureDepositBatchDependencyProofAsync(db, batch.Record, ct).ConfigureAwait(false);
            if (FinancialSourceEvaluator.DepositBatchRecord(batch.Record).Compare(proof) != FinancialSourceStatus.Posted) throw new InvalidOperationException("Deposit " + batch.RecordId + " is not current. Post or reverse its exact gift source first.");
        }
        foreach (var receipt in evidence.Where(row => row.TableName == "Receipts" && !Deleted(row.Record))) {
            var proof = await FinancialSourceEvaluator.CaptureReceiptDependencyProofAsync(db, receipt.Record, ct).ConfigureAwait(false);
            if (FinancialSourceEvaluator.ReceiptRecord(receipt.Record).Compare(proof) != FinancialSourceStatus.Posted) throw new InvalidOperationException("Receipt " + receipt.RecordId + " no longer owns its exact payor and disbursement rows. Synchronize and review it first.");
        }
        foreach (var batch in evidence.Where(row => row.TableName == "DepositBatches" && !Deleted(row.Record) && Bool(row.Record, "IsReversed"))) {
            var proof = await FinancialSourceEvaluator.CaptureDepositBatchDependencyProofAsync(db, batch.Record, ct).ConfigureAwait(false);
            bool incomeCurrent;
            // Any exception from evaluating a reversed deposit is treated the same as an invalid
            // result.
            try { incomeCurrent = FinancialSourceEvaluator.DepositBatchRecord(batch.Record).Compare(proof) != FinancialSourceStatus.Invalid; } catch { incomeCurrent = false; }
            if (!incomeCurrent) throw new InvalidOperationException("Reversed deposit " + batch.RecordId + " must close with its current gifts, receipts and bank match in dependency order.");
            // The gifts in the evidence for a reversed deposit must be exactly the ids the proof
            // orders for it, compared in ordinal order.
            if (!evidence.Where(row => row.TableName == "Income" && Text(row.Record, "DepositBatchId") == batch.RecordId).Select(row => row.RecordId).OrderBy(id => id, StringComparer.Ordinal).SequenceEqual(proof.OrderedIncomeIds.OrderBy(id => id, StringComparer.Ordinal))) throw new InvalidOperationException("Reversed deposit " + batch.RecordId + " must close with its current gifts, receipts and bank match in dependency order.");
            foreach (var receipt in proof.OrderedIncome.Select(row => new { Record = FinancialSourceEvaluator.IncomeRecord(row) }))
            {
                var incomeProof = await FinancialSourceEvaluator.CaptureIncomeDependencyProofAsync(db, receipt.Record.Record, ct).ConfigureAwait(false);
                var receiptProof = await FinancialSourceEvaluator.CaptureReceiptDependencyProofAsync(db, incomeProof.Receipt!.Record, ct).ConfigureAwait(false);
                if (FinancialSourceEvaluator.ReceiptRecord(incomeProof.Receipt!.Record).Compare(receiptProof) != FinancialSourceStatus.Posted)
                    throw new InvalidOperationException("A gift for reversed deposit " + batch.RecordId + " must close with its current receipt and bank match in dependency order.");
            }
            if (evidence.Any(row => row.TableName is "Income" or "Receipts" && Text(row.Record, "DepositBatchId") == batch.RecordId))
                throw new InvalidOperationException("Reversed deposit " + batch.RecordId + " must close with its current social gifts and receipts in dependency order.");
        }
        foreach (var disbursement in evidence.Where(row => row.TableName == "ExpenseTransactions" && !Deleted(row.Record))) {
            var proof = await FinancialSourceEvaluator.CaptureExpenseDependencyProofAsync(db, disbursement.Record, ct).ConfigureAwait(false);
            if (FinancialSourceEvaluator.Compare(disbursement.Record, proof) != FinancialSourceStatus.Posted) throw new InvalidOperationException("Payment " + disbursement.RecordId + " is missing, unsafe or unaccounted.");
        }
        foreach (var allocation in evidence.Where(row => row.TableName == "DepositBatchAllocations" && !Deleted(row.Record))) {
            var batch = evidence.SingleOrDefault(row => row.TableName == "DepositBatches" && row.RecordId == Text(allocation.Record, "DepositBatchId"));
            if (batch == null || Deleted(batch.Record) || Bool(batch.Record, "IsReversed")) throw new InvalidOperationException("Current deposit allocation " + allocation.RecordId + " is inconsistent.");
        }
        foreach (var split in evidence.Where(row => row.TableName == "IncomeSplitFundAllocation" && !Deleted(row.Record))) {
            var (ids, original, orderedSplits) = await FinancialSourceEvaluator.CaptureReceiptSplitDependencyProofAsync(db, split.Record, ct).ConfigureAwait(false);
            if (!FinancialSourceEvaluator.SplitRecord(split.Record).IsEligible(ids) || FinancialSourceEvaluator.FindOriginalIn(orderedSplits, original.Record) < 0 || FinancialSourceEvaluator.DetailKey(split.Record) != FinancialSourceEvaluator.DetailKey(original.Record)) throw new InvalidOperationException("Split " + split.RecordId + " is incomplete, unsafe or unaccounted.");
        }
        HashSet<string> bankAccounts = new(StringComparer.Ordinal), closingCashCategories = new(StringComparer.Ordinal);
        foreach (var batch in evidence.Where(row => row.TableName == "DepositBatches" && !Deleted(row.Record))) bankAccounts.Add(Text(batch.Record, "BankAccountId")!);
        foreach (var cashAfter in evidence.Where(row => row.TableName == "Receipts" && !Deleted(row.Record))) if (Text(cashAfter.Record, "PaymentStatus") == "Paid") bankAccounts.Add(Text(cashAfter.Record, "BankAccountId")!);
        foreach (var disbursement in evidence.Where(row => row.TableName == "ExpenseTransactions" && !Deleted(row.Record))) if (Text(disbursement.Record, "PaymentStatus") != "Posted") bankAccounts.Add(Text(disbursement.Record, "BankAccountId")!);
        foreach (var cycle in evidence.Where(row => row.TableName == "BankStatementCycles" && !Deleted(row.Record))) bankAccounts.Add(Text(cycle.Record, "BankAccountId")!);
        // Active, server-stamped accounts not touched by any deposit, receipt, payment or cycle
        // still go through the account controls, in ordinal order.
        var backwardAccounts = evidence.Where(row => row.TableName == "BankAccounts" && !Deleted(row.Record) && Bool(row.Record, "IsActive") && row.PostgreSqlUpdatedAt > 0)
            .Select(row => row.RecordId).Except(bankAccounts, StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();
        foreach (var accountId in backwardAccounts) bankAccounts.Add(accountId);
        var capAccounts = bankAccounts.Concat(closingCashCategories).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        await RequireBankAccountControlsAsync(db, org, periodStart, capAccounts, ct).ConfigureAwait(false);
        await RequireFinancialControlsCurrentAsync(db, org, ct, checkFinancialEvidence: false).ConfigureAwait(false);
        // The restore baseline is checked from the period start and only on income-type identity.
        // Its message is wrapped so the close reason is visible to the user.
        try { await WriteCommandHelper.ValidateRestoreBaselineAsync(db, org, ct, periodStart, incomeTypeIdentityOnly: true).ConfigureAwait(false); }
        catch (InvalidOperationException ex) { throw new InvalidOperationException("An accounting-period close rejected unsafe deleted-record retention. You can close once restore and synchronization are complete (" + ex.Message + ")", ex); }
    }

    /// <summary>
    /// Each payment must form a valid cohort with its budget lines. Each current deposit must do
    /// the same with its gifts, allocations and splits.
    /// </summary>
    private static void ValidatePeriodFinancialGroups(IReadOnlyList<FinancialConflictGroupRecord> evidence) {
        foreach (var header in evidence.Where(row => row.TableName == "ExpenseTransactions" && !Deleted(row.Record))) {
            var records = evidence.Where(row => row == header || row.TableName == "BudgetExpenses" && Text(row.Record, "ExpenseTransactionId") == header.RecordId).ToArray();
            try { ValidateCohort(new Cohort("Payment", header.RecordId, header.TableName, header.RecordId, records)); }
            catch (InvalidOperationException ex) { throw new InvalidOperationException("Payment " + header.RecordId + " has missing or inconsistent allocations. Review the complete payment before closing books.", ex); }
        }
        // An original deposit header and its splits must be the exact settled group.
        foreach (var batch in evidence.Where(row => row.TableName == "DepositBatches" && !Deleted(row.Record) && !Bool(row.Record, "IsReversed"))) {
            var receipts = evidence.Where(row => row.TableName == "Income" && Text(row.Record, "DepositBatchId") == batch.RecordId).ToArray();
            var receiptIds = receipts.Select(row => row.RecordId).ToHashSet(StringComparer.Ordinal);
            var records = new[] { batch }.Concat(receipts).Concat(evidence.Where(row => row.TableName == "DepositBatchAllocations" && Text(row.Record, "DepositBatchId") == batch.RecordId ||
                (row.TableName == "IncomeSplitFundAllocation" && (receiptIds.Contains(Text(row.Record, "IncomeId1") ?? "") || receiptIds.Contains(Text(row.Record, "IncomeId2") ?? ""))))).ToArray();
            try { ValidateCohort(new Cohort("Deposit", batch.RecordId, batch.TableName, batch.RecordId, records)); }
            catch (InvalidOperationException ex) { throw new InvalidOperationException("Deposit " + batch.RecordId + " has missing or inconsistent receipts. Review the complete deposit before closing books.", ex); }
        }
    }

    private static void ValidatePeriodCohort(Cohort group) {
        // A period cohort holds at most the one close row, and that row's id must be the cohort
        // id.
        if (group.Kind != "Period" || group.Records.Count > 1 || group.Records.Any(row => row.TableName != "FinancialPeriodCloses" || row.RecordId != group.Id))
            throw new InvalidOperationException("The accounting-period operation may contain only its one identified period lock.");
    }

    /// <summary>
    /// Reads the stored close, including rows hidden by query filters, so reopened or deleted
    /// closes are still found.
    /// </summary>
    private static async Task<Cohort> ReadPeriodCohortAsync(CharitySyncDbContext db, string org, string closeId, CancellationToken ct,
        FinancialPeriodCloseEntity? proposedClose = null) {
        if (string.IsNullOrWhiteSpace(org) || string.IsNullOrWhiteSpace(closeId)) throw new InvalidOperationException("Select an identified accounting period.");
        var close = await db.FinancialPeriodCloses.AsNoTracking().IgnoreQueryFilters().SingleOrDefaultAsync(row => row.OrganizationId == org && row.FinancialPeriodCloseId == closeId, ct).ConfigureAwait(false);
        if (close == null && proposedClose == null) throw new InvalidOperationException("The accounting-period close is missing. Synchronize before reopening it.");
        return new("Period", closeId, "FinancialPeriodCloses", closeId, close != null ? new[] { Record(db, "FinancialPeriodCloses", closeId, close) } : Array.Empty<FinancialConflictGroupRecord>());
    }

    private static void ValidatePeriodCloseReadiness(IReadOnlyList<FinancialConflictGroupRecord> evidence, FinancialPeriodCloseEntity close) {
        var start = close.PeriodStart.Date; var end = close.PeriodEnd.Date;
        // Ranges overlap when each period starts on or before the other's end. Both ends are
        // inclusive.
        if (evidence.Any(row => row.TableName == "FinancialPeriodCloses" && !Deleted(row.Record) && !Bool(row.Record, "IsReopened") && Date(row.Record, "PeriodStart").Date <= end && Date(row.Record, "PeriodEnd").Date >= start))
            throw new InvalidOperationException("This date range overlaps an already closed accounting period.");
        // Any still-closed period that ends after this one blocks the close, because periods must
        // be closed in date order.
        if (evidence.Any(row => row.TableName == "FinancialPeriodCloses" && !Deleted(row.Record) && !Bool(row.Record, "IsReopened") && Date(row.Record, "PeriodEnd").Date > end))
            throw new InvalidOperationException("Reopen later closed accounting periods before closing an earlier date range.");
        var accounts = evidence.Where(row => row.TableName == "BankAccounts" && !Deleted(row.Record)).ToArray();
        if (accounts.Length == 0) throw new InvalidOperationException("At least one active bank account with reconciled statement coverage is required before closing the books.");
        var cycles = evidence.Where(row => row.TableName == "BankStatementCycles" && !Deleted(row.Record)).Select(row => {
            var finish = Date(row.Record, "CycleDate").Date;
            var previous = evidence.Where(other => other.TableName == "BankStatementCycles" && !Deleted(other.Record) &&
                Text(other.Record, "BankAccountId") == Text(row.Record, "BankAccountId") && Date(other.Record, "CycleDate").Date < finish).Select(other => (DateTime?)Date(other.Record, "CycleDate").Date).Max();
            // The start is derived the same way as in the evidence read: declared start, else the
            // day after the previous cycle, else the first of the month.
            var declaredStart = DateTime.TryParse(Text(row.Record, "StatementStartDate"), out var parsed) ? parsed.Date : previous?.AddDays(1) ?? new DateTime(finish.Year, finish.Month, 1);
            return (Row: row, Start: declaredStart, End: finish);
        }).ToArray();
        if (cycles.Any(cycle => cycle.Start <= end && cycle.End >= start && !Bool(cycle.Row.Record, "IsReconciled")))
            throw new InvalidOperationException("Reconcile every bank statement overlapping this accounting period before closing its books.");
        foreach (var account in accounts) {
            var covered = start; DateTime? previousEnd = null;
            // The walk goes through the account's cycles in start order, moving a covered cursor
            // forward. Example: for a period from the 1st to the 30th, cycles 1–15 and 16–30 leave
            // the cursor on the 31st and pass. Cycles 1–10 and 12–30 stop at the 12th, leaving the
            // 11th uncovered.
            foreach (var cycle in cycles.Where(cycle => Text(cycle.Row.Record, "BankAccountId") == account.RecordId && cycle.Start <= end && cycle.End >= start).OrderBy(cycle => cycle.Start).ThenBy(cycle => cycle.End)) {
                var clippedStart = cycle.Start < start ? start : cycle.Start; var clippedEnd = cycle.End > end ? end : cycle.End;
                // After clipping to the period, cycles may not share a day.
                if (previousEnd != null && clippedStart <= previousEnd) throw new InvalidOperationException("Reconciled bank statements overlap within the selected accounting period. Review their actual statement date ranges before closing.");
                previousEnd = clippedEnd;
                if (cycle.Start > covered) break;
                if (cycle.End < cycle.Start) break;
                if (clippedEnd >= covered) covered = clippedEnd.AddDays(1);
            }
            if (covered <= end) throw new InvalidOperationException("Every active bank account needs reconciled statement coverage for every day of the selected accounting period; a statement month or date range is missing.");
        }
    }

    private static Task EnsurePeriodOperationOpenAsync(CharitySyncDbContext db, string org, Cohort group, IReadOnlyList<FinancialConflictGroupRecord> proposed, string operation, CancellationToken ct) {
        // Only the close and reopen operations are accepted here. Each must change exactly one
        // live close row, matching this cohort and organization.
        if (operation is not "ClosePeriod" and not "ReopenPeriod" || proposed.Count != 1 || proposed.Single().TableName != "FinancialPeriodCloses" || proposed.Single().RecordId != group.Id || Text(proposed.Single().Record, "OrganizationId") != org || Deleted(proposed.Single().Record))
            throw new InvalidOperationException("Only one identified accounting-period lock may be changed by this operation.");
        return Task.CompletedTask;
    }

    private static void ValidatePeriodAccepted(CharitySyncDbContext db, FinancialGroupCommandEntity command, FinancialGroupCommandResult result) {
        using var payload = JsonDocument.Parse(command.PayloadJson);
        var operation = Text(payload.RootElement, "operation");
        var requested = RequestRecords(command).Single();
        var fresh = result.Snapshot.Records.Single();
        // The server-set time and actor fields are excluded from the business comparison and then
        // checked on their own. The time must be a positive integer, and the actor must be the
        // command's member.
        var controls = operation == "ClosePeriod" ? new[] { "ClosedAtUtc", "ClosedByMemberId" } : new[] { "ReopenedAtUtc", "ReopenedByMemberId" };
        if (operation is not ("ClosePeriod" or "ReopenPeriod") || BusinessJson(db, requested, controls) != BusinessJson(db, fresh, controls) ||
            Property(fresh.Record, controls[0]).ValueKind != JsonValueKind.Number || !Property(fresh.Record, controls[0]).TryGetInt64(out var accepted) || accepted <= 0L || Text(fresh.Record, controls[1]) != command.MemberId)
            throw new InvalidOperationException("The accounting-period confirmation does not match its exact saved close, journal fingerprint or authenticated actor and timestamp.");
    }

    private static string SerializePeriodEvidence(IReadOnlyList<FinancialConflictGroupRecord> evidence) {
        var serialized = JsonSerializer.Serialize(evidence);
        // The limit is 2 MiB, which is 2,097,152 UTF-8 bytes, and it is applied before anything is
        // submitted.
        if (Encoding.UTF8.GetByteCount(serialized) > 2097152)
            throw new InvalidOperationException("The private accounting-period dependency proof exceeds 2 MiB. No partial close was submitted.");
        return serialized;
    }

    private static IReadOnlyList<FinancialConflictGroupRecord> ValidatePeriodCapture(FinancialGroupCommandEntity command, Capture capture) {
        using var payload = JsonDocument.Parse(command.PayloadJson);
        var operation = Text(payload.RootElement, "operation");
        // A close captures no original rows. A reopen captures exactly its own close row. The
        // evidence must be present and within the same byte limit.
        if (operation is not ("ClosePeriod" or "ReopenPeriod") || (operation == "ClosePeriod" && capture.Originals.Count != 0) ||
            (operation == "ReopenPeriod" && (capture.Originals.Count != 1 || capture.Originals[0].TableName != "FinancialPeriodCloses" || capture.Originals[0].RecordId != command.GroupId)) ||
            string.IsNullOrWhiteSpace(capture.PeriodEvidenceJson) || Encoding.UTF8.GetByteCount(capture.PeriodEvidenceJson) > 2097152)
            throw new InvalidOperationException("The private accounting-period proof is missing or does not match its immutable close operation.");
        var evidence = JsonSerializer.Deserialize<FinancialConflictGroupRecord[]>(capture.PeriodEvidenceJson, JsonOptions) ?? throw new InvalidOperationException("The private accounting-period dependency proof is invalid.");
        ValidatePeriodEvidence(evidence, command.OrganizationId);
        // A reopen's evidence may contain only close rows.
        if (operation == "ReopenPeriod" && evidence.Any(row => row.TableName != "FinancialPeriodCloses"))
            throw new InvalidOperationException("An accounting-period reopen may capture only its immutable close history, not replacement financial source rows.");
        return evidence;
    }

    private static void ValidatePeriodEvidence(IReadOnlyList<FinancialConflictGroupRecord> evidence, string org)
    {
        // The evidence must hold 1 to MaximumPeriodDependencyRecords non-null rows with unique
        // keys, all from the known tables. Every row must be a JSON object without aliases and
        // belong to this organization; income types may also be global or have no organization.
        if (evidence.Count is < 1 or > MaximumPeriodDependencyRecords || evidence.Any(row => row == null) || evidence.Select(Key).Distinct(StringComparer.Ordinal).Count() != evidence.Count ||
            evidence.Any(row => !(PeriodFinancialTables.Contains(row.TableName) || PeriodReferenceTables.Contains(row.TableName)) || row.Record.ValueKind != JsonValueKind.Object || HasAliases(row.Record) || string.IsNullOrWhiteSpace(row.RecordId) || (row.TableName != "IncomeTypes" && Text(row.Record, "OrganizationId") != org) || (row.TableName == "IncomeTypes" && Text(row.Record, "OrganizationId") is { Length: > 0 } organizationId && organizationId != org && organizationId != "__global__")))
            throw new InvalidOperationException("The private accounting-period dependency proof is incomplete, mixed-organization or exceeds its safe bound.");
    }

    /// <summary>
    /// Applies a confirmed period change inside one local transaction. It first compares and
    /// retires the captured rows, then either regresses the command or verifies and persists the
    /// accepted terms.
    /// </summary>
    private async Task<FinancialGroupOutboxProcessResult> ApplyAcceptedPeriodAsync(
        FinancialGroupCommandEntity command,
        Capture capture,
        FinancialConflictGroupSnapshot fresh,
        bool submitted,
        CancellationToken ct)
    {
        var operation = command.Operation;
        // A change counts as accepted if it was submitted in this run, or if the server has
        // already stamped its close or reopen time, which covers recovery after a lost connection.
        var accepted = submitted || Property(fresh.Records.Single().Record, operation == "ClosePeriod" ? "ClosedAtUtc" : "ReopenedAtUtc").ValueKind == JsonValueKind.Number;
        await using var db = await dbContextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        db.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        await using var transaction = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        // The serialized compare-delete must succeed before anything else in the transaction.
        // Otherwise another command has changed the dependency set since validation.
        if (!await ExecuteSerializedSqliteImmediateCompareDeleteAsync(db, command, fresh, ct).ConfigureAwait(false))
            throw new InvalidOperationException("Another accounting command changed this dependency set after validation. No retirement was applied.");
        var freshPeriodEvidence = await ReadPeriodEvidenceAsync(db, command.OrganizationId, command.GroupId, ct).ConfigureAwait(false);
        var validCycleProof = Json(freshPeriodEvidence.SingleOrDefault(row => row.TableName == "FinancialPeriodCloses"), "cycleImportRetractionProof", capture.CycleImportRetractionProofJson);
        if (command.Operation == "ClosePeriod")
            await PurgeSupersededCycleImportJournalBoundaryRowsAsync(db, command.OrganizationId, validCycleProof, ct).ConfigureAwait(false);
        // When the change was not accepted, the command is regressed and committed without
        // applying the stale request.
        if (!accepted) {
            var group = (await ReadVerifiedGroupCohortAsync(db, command, Snapshot(capture.Originals), ct).ConfigureAwait(false)).Cohort;
            await EnsureReferencedPeriodTransactionsRetiredAsync(db, command.OrganizationId, capture.PeriodEvidenceJson, transactionScope: true, ct).ConfigureAwait(false);
            await RegressPendingAcceptedGroupCommandsAsync(db, new[] { command }, group, ct).ConfigureAwait(false);
            await db.SaveChangesAsync(ct).ConfigureAwait(false); await transaction.CommitAsync(ct).ConfigureAwait(false);
            return new FinancialGroupOutboxProcessResult(command.CommandId, command.AcceptedActivityId ?? "", "Finance.FinancialGroupCommandRegressed", command.EntityType, command.GroupId, Version(group), "Final, changed or deleted finance changed before its accounting-period command was acknowledged. Review the current books; no stale request was applied.");
        }
        await EnsureReferencedPeriodTransactionsRetiredAsync(db, command.OrganizationId, capture.PeriodEvidenceJson, ct).ConfigureAwait(false);
        try {
            await FirebaseFinancialPostingRulesValidator.ValidateAcceptedGroupAsync(db, command, fresh.Records).ConfigureAwait(false);
            ValidatePeriodAccepted(db, command, new FinancialGroupCommandResult(new FinancialConflictGroupSnapshot(command.GroupId, fresh.Records), Version(fresh)));
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await AcknowledgeRemoteWriteOperationTermsAsync(db, [new RemoteWriteOperationTerms(command.GroupId, fresh)], transactionScope: true, ct).ConfigureAwait(false);
            await LoadTrackedReferencedPeriodTransactionsAsync(db, command.OrganizationId, capture.PeriodEvidenceJson, ct).ConfigureAwait(false);
            ApplyFreshCurrentAfterToPeriodTerms(capture.PeriodEvidenceJson, fresh.Records.Single(row => row.TableName == "FinancialPeriodCloses"), Property(fresh.Records.Single().Record, "PostgreSqlUpdatedAt").GetInt64());
            LoadJournalRows(db, capture.PeriodJournalRows); db.FinancialCommandAcceptances.LoadJournalRows(); db.FinancialGroupCommands.LoadJournalRows();
            await RequirePendingPeriodRetractionsAppliedAsync(db, command.OrganizationId, command.CommandId, command.MemberId, capture.PeriodEvidenceJson, transactionScope: true, ct).ConfigureAwait(false);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await RequireAcceptedPeriodChangesPersistedAsync(db, command, capture, ct).ConfigureAwait(false);
            await ValidatePreparedAllocationJournalHandoffAsync(db, command, ct, capture.PeriodEvidenceJson).ConfigureAwait(false);
            await CommitPromptVerifiedTransactionAsync(transaction, command.OrganizationId, ct).ConfigureAwait(false);
        } catch {
            // The rejection is saved with CancellationToken.None so a cancelled caller still
            // records it. The original exception is then rethrown.
            await SaveAndGetFinalLocalRejectionAsync(db, command.CommandId, ct: CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        return new FinancialGroupOutboxProcessResult(command.CommandId, command.AcceptedActivityId ?? "", "Finance.FinancialPeriodRevisionAccepted", "FinancialPeriodCloses", command.GroupId, Version(fresh), "FinanceView", submitted ? "Service-confirmed accounting-period operation committed exact manifest terms." : "Verified the exact identified atomic manifest after connection loss.");
    }

    public Task<FinancialPostingRecoveryReview> ReviewAcceptedRecoveryAsync(string organizationId, string memberId, string commandId,
            CancellationToken cancellationToken = default) =>
            syncCoordinator.ExecuteAsync(async () => {
                RequireMember(memberId);
                await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
                var command = await RequireRecoveryCommandAsync(db, organizationId, memberId, commandId, cancellationToken).ConfigureAwait(false);
                await RequireRecoveryAccessAsync(command).ConfigureAwait(false);
                var fresh = await ReadRecoveryCanonicalAsync(db, command, cancellationToken).ConfigureAwait(false);
                var state = await ReadRecoveryStateAsync(db, command, fresh, cancellationToken).ConfigureAwait(false);
                // Membership is checked again after the reads, so the review is built only for a
                // member still valid at that point.
                RequireMember(memberId);
                return BuildRecoveryReview(db, command, fresh, state);
            }, cancellationToken);
}
