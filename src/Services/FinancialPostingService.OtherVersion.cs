// Another version of FinancialPostingService members, out of the build (see README): members whose
// kept copies stand in the built pieces, moved here from the pieces named before each.
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService
{
    // From FinancialPostingService.3.cs
    /// <summary>
    /// Reopens a closed period. Only the existing close row changes, and the same cleanliness
    /// checks as a close must still pass.
    /// </summary>
    public Task<FinancialPostingResult> ReopenPeriodAsync(string organizationId, string closeId, string reason, string memberId,
        CancellationToken cancellationToken = default) =>
        rut.ExecuteAsync(async () => {
        // The actor and reason are checked before a context is opened.
        RequireActor(memberId); RequirePeriodReason(reason);
        // The context is disposed when the work completes, after the submission has finished.
        await using var db = await ruq.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The cohort gives the close row. The evidence read runs the cohort read again and adds
        // the accounts, the other closes and the dated records.
        var group = await ReadPeriodCohortAsync(db, organizationId, closeId, cancellationToken).ConfigureAwait(false);
        var evidence = await ReadPeriodEvidenceAsync(db, organizationId, closeId, cancellationToken).ConfigureAwait(false);
        // Single throws unless the cohort holds exactly one close row.
        var close = group.Records.Single(row => row.TableName == "FinancialPeriodCloses");
        // A close row that is not a JSON object, or one already flagged IsReopened, is refused as
        // already open.
        if (close.Record.ValueKind != JsonValueKind.Object || Bool(close.Record, "IsReopened")) throw new InvalidOperationException("This accounting period is already open.");
        // The state check runs before the cleanliness check, so a period that is already open
        // reports that state rather than its pending changes.
        await RequirePeriodCleanAsync(db, organizationId, evidence, cancellationToken).ConfigureAwait(false);
        // Only the close row is submitted. It is flagged reopened with the trimmed reason, and
        // ReopenedAtUtc and ReopenedByMemberId are sent as null. The serialized evidence travels
        // with the request.
        return await SaveAndSubmitAsync(db, organizationId, group, new[] { close with { Record = Clone(close.Record, ("IsReopened", true), ("ReopenReason", reason.Trim()), ("ReopenedAtUtc", (long?)null), ("ReopenedByMemberId", (string?)null)) } },
            "ReopenPeriod", reason.Trim(), cancellationToken, "BankAccountView", null, SerializePeriodEvidence(evidence)).ConfigureAwait(false);
        }, cancellationToken);

    // From FinancialPostingService.12.cs
	Task<FinancialSavedOperationOutcomeReview?> IFinancialPeriodService.ReviewSavedOperationOutcomeAsync(string organizationId, string commandId, string memberId, CancellationToken cancellationToken)=>ReviewSavedOperationOutcomeAsync(organizationId, commandId, memberId, cancellationToken);

    // From FinancialPostingService.16.cs
    public async Task<FinancialPostingResult> ReverseDepositAsync(string actor, string organizationId, string batchId, string reason, CancellationToken cancellationToken)
    {
        // The actor is checked first, so a missing actor fails before the reason check and before
        // any database read.
        RequireActor(actor);
        // A blank or whitespace reason is refused before a context is opened.
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Enter the reason for reversing this deposit.");
        await using CharitySyncDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The whole deposit is read, including deleted receipts, so the mapping below sees every
        // row of the batch.
        Cohort cohort = await ReadCohortAsync(context, organizationId, "DepositBatches", batchId, cancellationToken).ConfigureAwait(false);
        // Pending changes or conflicts on the cohort stop the reversal before the deposit's state
        // is checked.
        await RequireCleanAsync(context, organizationId, cohort, cancellationToken).ConfigureAwait(false);
        // EnsureActiveDeposit runs on the cohort that has just been read and checked.
        EnsureActiveDeposit(cohort);
        // The batch is flagged reversed with the trimmed reason and the session member. Each live
        // receipt still pointing at this batch loses its DepositBatchId and DepositDate and is set
        // to not cleared. Deleted receipts, allocations and every other row pass through
        // unchanged.
        List<FinancialConflictGroupRecord> operations = [.. cohort.Records.Select(row => row.TableName == "DepositBatches"
            ? Set(row, ("IsReversed", true), ("ReversalReason", reason.Trim()), ("ReversedByMemberId", session.MemberId))
            : row.TableName == "Income" && !Deleted(row.Record) && Text(row.Record, "DepositBatchId") == batchId
                ? Set(row, ("DepositBatchId", (object?)null), ("DepositDate", (object?)null), ("Cleared", false))
                : row)];
        // The operation is named after the interface member, and the full cohort is passed along
        // with the changed rows.
        return await SaveAndSubmitAsync(context, organizationId, cohort, operations, nameof(IFinancialPostingService.ReverseDepositAsync), "Reverse the exact deposit and return its receipt allocations to undeposited funds.", cancellationToken, "BankAccountView").ConfigureAwait(false);
    }

    // From FinancialPostingService.11.cs (no callers; WireBuild stands nowhere)
    /// <summary>
    /// Each match becomes an anonymous wire object; only the date part of the statement date is
    /// kept, and the reference number is always null.
    /// </summary>
    private static void ApplyWire(StatementMatchSuggestion match,
        StatementMatchKind kind, string id, ref FinancialPostingService.WireBuild build) =>
        build.wireMatches.Add(new
        {
            StatementRowNumber = match.StatementRow.RowNumber,
            StatementDate = match.StatementRow.TransactionDate.Date,
            StatementAmount = match.StatementRow.Amount,
            StatementDescription = match.StatementRow.Description,
            StatementReferenceNumber = (string?)null,
            MatchKind = kind.ToString(),
            TargetId = id
        });

    // From FinancialPostingService.3.cs (another data model: FinancialSourceEvaluator, ConflictResolver, SyncOutboxStatus, BankStatementCatalog)
    /// <summary>
    /// Builds the ordered, de-duplicated set of rows a period close depends on. The close row
    /// always comes first. The set is capped at MaximumPeriodDependencyRecords, and every
    /// non-global row must exist in local SQLite.
    /// </summary>
    private static async Task<IReadOnlyList<FinancialConflictGroupRecord>> ReadPeriodEvidenceAsync(CharitySyncDbContext db, string org, string closeId, CancellationToken ct,
        FinancialPeriodCloseEntity? proposedClose = null, bool periodMetadataOnly = false)
    {
        // The period cohort is the starting point; its dates and id drive everything below.
        var group = await ReadPeriodCohortAsync(db, org, closeId, ct, proposedClose).ConfigureAwait(false);
        // builder keeps the output order, and added holds Key(table, id) so that a row reached by
        // two paths is written once.
        var builder = new List<FinancialConflictGroupRecord>();
        var added = new HashSet<string>(StringComparer.Ordinal);
        // AddAsync checks one row. The "__global__" key is honoured only for IncomeTypes and does
        // nothing for other tables, and "__all__" skips the existence check. Any other key must
        // exist locally, or the close throws. The cap is tested after adding, so it throws once
        // builder holds one row more than the maximum.
        async Task AddAsync(string table, string entityKey) {
            if (entityKey == "__global__") {
                if (table == "IncomeTypes" && added.Add(Key(table, entityKey))) builder.Add(Record(db, table, entityKey));
                return;
            }
            if (entityKey != "__all__" && await GetWriteStateAsync(db, male(table), entityKey, ct).ConfigureAwait(false) != StoredWriteState.Existing)
                throw new InvalidOperationException("An accounting-period close depends on a support record unavailable in local SQLite. Synchronize before closing the books.");
            if (added.Add(Key(table, entityKey))) builder.Add(Record(db, table, entityKey));
            if (builder.Count > MaximumPeriodDependencyRecords) throw new InvalidOperationException("This accounting-period close has too many dependency rows for one safe immutable transaction. Split the date range.");
        }
        // Single expects the cohort to hold only the close row. The period runs from PeriodStart
        // to PeriodEnd by date and is inclusive at both ends, which is why the filters below use
        // <= closeEnd.
        var periodRecord = group.Records.Single().Record; var closeStart = Date(periodRecord, "PeriodStart").Date; var closeEnd = Date(periodRecord, "PeriodEnd").Date;
        // The close row is added first, so it heads the evidence.
        await AddAsync("FinancialPeriodCloses", group.Id).ConfigureAwait(false);
        // Metadata-only evidence is the close row alone.
        if (periodMetadataOnly) return builder;
        // This is the list of tables whose write states are wanted, taken once each in the order
        // given.
        var requiredTableOrder = PeriodFinancialTables.Concat(PeriodReferenceTables).Distinct(StringComparer.Ordinal);
        // The ids of every row in these local tables, plus the close id, are gathered in memory,
        // and their write states are fetched in one call. AddBatchAsync can then look a state up
        // without querying for each row.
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
                if (!writeStates.TryGetValue(male(table) + "\u001f" + id, out var state)) throw new InvalidOperationException("Period evidence is not ready.");
                if (state != StoredWriteState.Existing) throw new InvalidOperationException("An accounting-period close depends on a support record unavailable in local SQLite. Synchronize before closing the books.");
                if (builder.Count == MaximumPeriodDependencyRecords) throw new InvalidOperationException("This accounting-period close has too many dependency rows for one safe immutable transaction. Split the date range.");
                builder.Add(Record(db, table, id));
            }
        }
        // The close id is already in added from AddAsync, so this call skips it.
        await AddBatchAsync("FinancialPeriodCloses", [group.Id]).ConfigureAwait(false);
        // Only active accounts carrying a remote modification time join at this point; accounts
        // named by deposits are added later.
        await AddBatchAsync("BankAccounts", db.BankAccounts.ToList().Where(row => row.IsActive == true && Remote(row.BankModifiedDateTimeUtc) != null).Select(row => row.BankAccountId).Distinct(StringComparer.Ordinal)).ConfigureAwait(false);
        // Reconciled, synced cycles whose CycleDate falls within the inclusive period are the
        // closed statements.
        var closedCycles = db.BankStatementCycles.ToList().Where(row => row.IsReconciled == true && Remote(row.BankStatementCycleModifiedDateTimeUtc) != null
            && row.CycleDate.Date >= closeStart && row.CycleDate.Date <= closeEnd).Select(row => row.BankStatementCycleId).Distinct(StringComparer.Ordinal);
        await AddBatchAsync("BankStatementCycles", closedCycles).ConfigureAwait(false);
        // Adds a fund, its categories and each category's payment lines, in that order. A blank
        // fund id adds nothing, and includeFundRow false adds the categories and lines without the
        // fund row.
        async Task AddCategoryFundClosureAsync(string fundId, bool includeFundRow = true) {
            if (string.IsNullOrWhiteSpace(fundId)) return;
            if (includeFundRow) await AddBatchAsync("CategoryFunds", [fundId]).ConfigureAwait(false);
            foreach (var category in db.Categories.ToList().Where(row => row.CategoryFundId == fundId).ToArray()) {
                await AddBatchAsync("Categories", [category.CategoryId]).ConfigureAwait(false);
                await AddBatchAsync("BudgetExpenses", db.BudgetExpenses.ToList().Where(row => row.CategoryId == category.CategoryId).Select(row => row.BudgetExpenseId)).ConfigureAwait(false);
            }
        }
        // Payment headers dated in the period and carrying a remote modification time.
        await AddBatchAsync("ExpenseTransactions", [.. db.ExpenseTransactions.ToList().Where(row => row.ExpenseDate.Date >= closeStart && row.ExpenseDate.Date <= closeEnd && Remote(row.ExpenseModifiedDateTimeUtc) != null).Select(row => row.ExpenseTransactionId)]).ConfigureAwait(false);
        // The receipts dated in the period are kept as an array, because the next three steps each
        // filter them again.
        var incomeInRange = db.Income.ToList().Where(row => Date(row, "IncomeDate").Date >= closeStart && Date(row, "IncomeDate").Date <= closeEnd).ToArray();
        // Only receipts with a remote modification time are added; unsynced receipts in the range
        // are left out.
        await AddBatchAsync("Income", incomeInRange.Where(row => Remote(Remote(row, "ModifiedDateTimeUtc")) != null).Select(row => row.IncomeId)).ConfigureAwait(false);
        // The income graph helper returns the receipt ids whose splits, receipts, funds and
        // payment methods follow.
        var incomeIds = await AddCompleteIncomeGraphAsync(db, org, incomeInRange.Where(row => Remote(Remote(row, "ModifiedDateTimeUtc")) != null), builder, added, add: true, ct).ConfigureAwait(false);
        {
            // A split joins when either of its two income columns names one of these receipts.
            await AddBatchAsync("IncomeSplitFundAllocation", db.IncomeSplitFundAllocations.ToList().Where(row => incomeIds.Contains(row.IncomeId1) || incomeIds.Contains(row.IncomeId2)).Select(row => row.IncomeSplitFundAllocationId)).ConfigureAwait(false);
            // The receipts are resolved before their funds and payment methods, because those rows
            // are matched through any of five receipt columns.
            var receipts = await AddCompleteReceiptSubgraphAsync(db, incomeIds, builder, added, add: true, ct).ConfigureAwait(false);
            await AddBatchAsync("Receipts", receipts).ConfigureAwait(false);
            await AddBatchAsync("ReceiptFunds", db.ReceiptFunds.ToList().Where(row => receipts.Contains(row.ReceiptId1) || receipts.Contains(row.ReceiptId2) || receipts.Contains(row.ReceiptId3) || receipts.Contains(row.ReceiptId4) || receipts.Contains(row.ReceiptId5)).Select(row => row.ReceiptFundId)).ConfigureAwait(false);
            await AddBatchAsync("ReceiptPaymentMethods", db.ReceiptPaymentMethods.ToList().Where(row => receipts.Contains(row.ReceiptId1) || receipts.Contains(row.ReceiptId2) || receipts.Contains(row.ReceiptId3) || receipts.Contains(row.ReceiptId4) || receipts.Contains(row.ReceiptId5)).Select(row => row.ReceiptPaymentMethodId)).ConfigureAwait(false);
        }
        // A synced deposit joins when it is dated in the period, or when it is reversed and its
        // reversal date falls in the period. So a deposit made earlier but reversed inside the
        // period is still included.
        foreach (var batch in db.DepositBatches.ToList().Where(row => Remote(row.DepositBatchModifiedDateTimeUtc) != null && (Date(row.DepositBatchDate).Date >= closeStart && Date(row.DepositBatchDate).Date <= closeEnd || (Bool(row.IsReversed) && row.ReversalDate?.Date >= closeStart && row.ReversalDate?.Date <= closeEnd)))) {
            await AddBatchAsync("DepositBatches", [batch.DepositBatchId]).ConfigureAwait(false);
            var allocations = db.DepositBatchAllocations.ToList().Where(row => row.DepositBatchId == batch.DepositBatchId).ToArray();
            await AddBatchAsync("DepositBatchAllocations", allocations.Select(row => row.DepositBatchAllocationId)).ConfigureAwait(false);
            // Each allocation's fund and the batch's account fund are expanded into their
            // categories and lines.
            foreach (var fundId in allocations.Select(row => row.CategoryFundId).Concat(new[] { batch.AccountCategoryFundId })) await AddCategoryFundClosureAsync(fundId).ConfigureAwait(false);
            await AddBatchAsync("BankAccounts", [batch.BankAccountId]).ConfigureAwait(false);
            var ids = db.Income.ToList().Where(row => row.DepositBatchId == batch.DepositBatchId).Select(row => row.IncomeId).ToHashSet(StringComparer.Ordinal);
            // A deposit with no local receipts is treated as missing support and stops the close.
            if (ids.Count == 0) throw new InvalidOperationException("An accounting-period close depends on a support record unavailable in local SQLite. Synchronize before closing the books.");
            await AddBatchAsync("Income", ids).ConfigureAwait(false);
            await AddBatchAsync("IncomeSplitFundAllocation", db.IncomeSplitFundAllocations.ToList().Where(row => ids.Contains(row.IncomeId1) || ids.Contains(row.IncomeId2)).Select(row => row.IncomeSplitFundAllocationId)).ConfigureAwait(false);
            var receipts = await AddCompleteReceiptSubgraphAsync(db, ids, builder, added, add: true, ct).ConfigureAwait(false);
            await AddBatchAsync("Receipts", receipts).ConfigureAwait(false);
            await AddBatchAsync("ReceiptFunds", db.ReceiptFunds.ToList().Where(row => receipts.Contains(row.ReceiptId1) || receipts.Contains(row.ReceiptId2) || receipts.Contains(row.ReceiptId3) || receipts.Contains(row.ReceiptId4) || receipts.Contains(row.ReceiptId5)).Select(row => row.ReceiptFundId)).ConfigureAwait(false);
            await AddBatchAsync("ReceiptPaymentMethods", db.ReceiptPaymentMethods.ToList().Where(row => receipts.Contains(row.ReceiptId1) || receipts.Contains(row.ReceiptId2) || receipts.Contains(row.ReceiptId3) || receipts.Contains(row.ReceiptId4) || receipts.Contains(row.ReceiptId5)).Select(row => row.ReceiptPaymentMethodId)).ConfigureAwait(false);
        }
        // Each closed statement in the period pulls in any cycle of the same account whose dates
        // overlap it.
        foreach (var cycle in db.BankStatementCycles.ToList().Where(row => row.IsReconciled == true && Remote(row.BankStatementCycleModifiedDateTimeUtc) != null && row.CycleDate.Date >= closeStart && row.CycleDate.Date <= closeEnd)) {
            var finish = cycle.CycleDate.Date;
            // The start is the parsed StatementStartDate. Otherwise it is the day after the
            // account's latest earlier cycle, and otherwise the first of the CycleDate's month.
            // For a cycle ending 31 March with a previous one on 28 February, the start is 1
            // March.
            var start = DateTime.TryParse(cycle.StatementStartDate, out var parsed) ? parsed.Date : db.BankStatementCycles.ToList().Where(row => row.BankAccountId == cycle.BankAccountId && row.CycleDate.Date < finish)
                .Select(row => (DateTime?)row.CycleDate.Date).Max()?.AddDays(1) ?? new DateTime(finish.Year, finish.Month, 1);
            // The candidates are other cycles of the account that start no later than finish and
            // end no earlier than start.
            foreach (var overlapping in db.BankStatementCycles.ToList().Where(row => row.BankAccountId == cycle.BankAccountId && row.BankStatementCycleId != cycle.BankStatementCycleId
                && CycleStart(row).Date <= finish && row.CycleDate.Date >= start)) {
                var overlapStart = CycleStart(overlapping).Date < start ? start : CycleStart(overlapping).Date;
                var overlapEnd = overlapping.CycleDate.Date > finish ? finish : overlapping.CycleDate.Date;
                // shared is the later of the overlap's start and start, so it is never before
                // start.
                var shared = (DateTime.Compare(overlapStart, start) < 0 ? start : overlapStart).Date;
                var cycleStart = CycleStart(cycle).Date;
                var overlappingStart = CycleStart(overlapping).Date;
                // The overlapping cycle is skipped when either cycle's start lies between the
                // other's start and shared. If CycleStart gives 1 March for the cycle and 15
                // February for a neighbour ending 10 March, shared is 1 March, so the first test
                // holds and the neighbour is not added.
                if ((DateTime.Compare(cycleStart, overlappingStart) >= 0 && DateTime.Compare(cycleStart, shared) <= 0) ||
                    (DateTime.Compare(overlappingStart, cycleStart) >= 0 && DateTime.Compare(overlappingStart, shared) <= 0)) continue;
                await AddBatchAsync("BankStatementCycles", [overlapping.BankStatementCycleId]).ConfigureAwait(false);
            }
        }
        // Members go through AddAsync, so each synced member is checked for existence one at a
        // time and counts toward the cap.
        foreach (var member in db.Members.ToList().Where(row => Remote(row.ModifiedDateTimeUtc) != null)) await AddAsync("Members", member.MemberId).ConfigureAwait(false);
        {
            // These are the income types actually used by synced receipts dated in the period.
            var taxableIncomeTypeIds = (await db.Income.ToListAsync(ct).ConfigureAwait(false))
                .Where(row => !string.IsNullOrWhiteSpace(row.IncomeTypeId) && Date(row, "IncomeDate").Date >= closeStart && Date(row, "IncomeDate").Date <= closeEnd && Remote(Remote(row, "ModifiedDateTimeUtc")) != null)
                .Select(row => row.IncomeTypeId!)
                .ToHashSet(StringComparer.Ordinal);
            // A used type may be the organisation's own or a global one, while an unused type
            // joins only when it is the organisation's. The uncategorized type sorts first, and
            // the rest sort by ordinal id.
            var requiredIncomeTypes = db.IncomeTypes.ToList().Where(row => taxableIncomeTypeIds.Contains(row.IncomeTypeId)
                ? (row.OrganizationId == org || row.OrganizationId == FinancialConstants.GlobalOrganizationId)
                : row.OrganizationId == org).OrderBy(row => row.IncomeTypeId == FinancialConstants.UncategorizedIncomeTypeId ? 0 : 1).ThenBy(row => row.IncomeTypeId, StringComparer.Ordinal).ToArray();
            await AddBatchAsync("IncomeTypes", requiredIncomeTypes.Select(row => row.IncomeTypeId)).ConfigureAwait(false);
        }
        return builder;
    }

    // From FinancialPostingService.3.cs (another data model: FinancialSourceEvaluator, ConflictResolver, SyncOutboxStatus, BankStatementCatalog)
    /// <summary>
    /// Requires every source in the evidence to evaluate as posted and every bank and financial
    /// control to be open and current. Any failure throws and nothing is saved.
    /// </summary>
    private async Task RequirePeriodCleanAsync(CharitySyncDbContext db, string org, IReadOnlyList<FinancialConflictGroupRecord> evidence, CancellationToken ct, bool periodMetadataOnly = false)
    {
        // Single throws unless the evidence holds exactly one close row; the two bounds are
        // date-only and inclusive.
        var periodStart = Date(evidence.Single(row => row.TableName == "FinancialPeriodCloses").Record, "PeriodStart").Date;
        var periodEnd = Date(evidence.Single(row => row.TableName == "FinancialPeriodCloses").Record, "PeriodEnd").Date;
        // For metadata-only changes, the posting authorities are checked only when the
        // organisation row exists locally, and no record-level check follows.
        if (periodMetadataOnly) {
            var exists = await db.Organizations.AnyAsync(row => row.OrganizationId == org, ct).ConfigureAwait(false);
            if (exists) await RequirePostingAuthoritiesOpenAsync(db, org, periodStart, periodEnd, ct).ConfigureAwait(false);
            return;
        }
        // The full path repeats the authority check over the same period, then checks each record
        // and looks for overlapping periods.
        await RequirePostingAuthoritiesOpenAsync(db, org, Date(evidence.Single(row => row.TableName == "FinancialPeriodCloses").Record, "PeriodStart").Date,
            Date(evidence.Single(row => row.TableName == "FinancialPeriodCloses").Record, "PeriodEnd").Date, ct).ConfigureAwait(false);
        await RequirePostingAuthoritiesOpenForRecordsAsync(db, org, evidence, ct).ConfigureAwait(false);
        await RequireNoOverlappingPeriodAsync(db, evidence, periodStart, periodEnd, ct).ConfigureAwait(false);
        // Each live receipt must evaluate as Posted against its captured authorities; the first
        // one that does not stops the close and names its id.
        foreach (var source in evidence.Where(row => row.TableName == "Income" && !Deleted(row.Record))) {
            var (ctx, summary, proof) = await FinancialSourceEvaluator.CaptureExpectedIncomeAuthoritiesAsync(db, source.Record, ct).ConfigureAwait(false);
            if (FinancialSourceEvaluator.Compare(source.Record, ctx, summary, proof) != FinancialSourceStatus.Posted) throw new InvalidOperationException("Income source " + source.RecordId + " is incomplete, unsafe or unaccounted.");
        }
        // Live deposits that are not reversed must compare as Posted against their dependency
        // proof.
        foreach (var batch in evidence.Where(row => row.TableName == "DepositBatches" && !Deleted(row.Record) && !Bool(row.Record, "IsReversed"))) {
            var proof = await FinancialSourceEvaluator.CaptureDepositBatchDependencyProofAsync(db, batch.Record, ct).ConfigureAwait(false);
            if (FinancialSourceEvaluator.DepositBatchRecord(batch.Record).Compare(proof) != FinancialSourceStatus.Posted) throw new InvalidOperationException("Deposit " + batch.RecordId + " is not current. Post or reverse its exact gift source first.");
        }
        // Live receipt rows must still own exactly the dependent rows their proof captures.
        foreach (var receipt in evidence.Where(row => row.TableName == "Receipts" && !Deleted(row.Record))) {
            var proof = await FinancialSourceEvaluator.CaptureReceiptDependencyProofAsync(db, receipt.Record, ct).ConfigureAwait(false);
            if (FinancialSourceEvaluator.ReceiptRecord(receipt.Record).Compare(proof) != FinancialSourceStatus.Posted) throw new InvalidOperationException("Receipt " + receipt.RecordId + " no longer owns its exact payor and disbursement rows. Synchronize and review it first.");
        }
        // Reversed deposits get a weaker test: the comparison need only avoid Invalid, and an
        // exception while comparing counts as not current.
        foreach (var batch in evidence.Where(row => row.TableName == "DepositBatches" && !Deleted(row.Record) && Bool(row.Record, "IsReversed"))) {
            var proof = await FinancialSourceEvaluator.CaptureDepositBatchDependencyProofAsync(db, batch.Record, ct).ConfigureAwait(false);
            bool incomeCurrent;
            try { incomeCurrent = FinancialSourceEvaluator.DepositBatchRecord(batch.Record).Compare(proof) != FinancialSourceStatus.Invalid; } catch { incomeCurrent = false; }
            if (!incomeCurrent) throw new InvalidOperationException("Reversed deposit " + batch.RecordId + " must close with its current gifts, receipts and bank match in dependency order.");
            // The receipts in the evidence that point at the batch must equal the proof's receipt
            // ids as sets, compared after an ordinal sort.
            if (!evidence.Where(row => row.TableName == "Income" && Text(row.Record, "DepositBatchId") == batch.RecordId).Select(row => row.RecordId).OrderBy(id => id, StringComparer.Ordinal).SequenceEqual(proof.OrderedIncomeIds.OrderBy(id => id, StringComparer.Ordinal))) throw new InvalidOperationException("Reversed deposit " + batch.RecordId + " must close with its current gifts, receipts and bank match in dependency order.");
            // Each receipt in the proof must lead to a receipt whose own proof is Posted. The
            // null-forgiving operator assumes the income proof carries a receipt.
            foreach (var receipt in proof.OrderedIncome.Select(row => new { Record = FinancialSourceEvaluator.IncomeRecord(row) }))
            {
                var incomeProof = await FinancialSourceEvaluator.CaptureIncomeDependencyProofAsync(db, receipt.Record.Record, ct).ConfigureAwait(false);
                var receiptProof = await FinancialSourceEvaluator.CaptureReceiptDependencyProofAsync(db, incomeProof.Receipt!.Record, ct).ConfigureAwait(false);
                if (FinancialSourceEvaluator.ReceiptRecord(incomeProof.Receipt!.Record).Compare(receiptProof) != FinancialSourceStatus.Posted)
                    throw new InvalidOperationException("A gift for reversed deposit " + batch.RecordId + " must close with its current receipt and bank match in dependency order.");
            }
            // This check passes only when no Income or Receipts row in the evidence still names
            // the reversed batch.
            if (evidence.Any(row => row.TableName is "Income" or "Receipts" && Text(row.Record, "DepositBatchId") == batch.RecordId))
                throw new InvalidOperationException("Reversed deposit " + batch.RecordId + " must close with its current social gifts and receipts in dependency order.");
        }
        // Live payment headers must compare as Posted.
        foreach (var disbursement in evidence.Where(row => row.TableName == "ExpenseTransactions" && !Deleted(row.Record))) {
            var proof = await FinancialSourceEvaluator.CaptureExpenseDependencyProofAsync(db, disbursement.Record, ct).ConfigureAwait(false);
            if (FinancialSourceEvaluator.Compare(disbursement.Record, proof) != FinancialSourceStatus.Posted) throw new InvalidOperationException("Payment " + disbursement.RecordId + " is missing, unsafe or unaccounted.");
        }
        // Each live allocation must point at a batch in the evidence that is neither deleted nor
        // reversed.
        foreach (var allocation in evidence.Where(row => row.TableName == "DepositBatchAllocations" && !Deleted(row.Record))) {
            var batch = evidence.SingleOrDefault(row => row.TableName == "DepositBatches" && row.RecordId == Text(allocation.Record, "DepositBatchId"));
            if (batch == null || Deleted(batch.Record) || Bool(batch.Record, "IsReversed")) throw new InvalidOperationException("Current deposit allocation " + allocation.RecordId + " is inconsistent.");
        }
        // A live split must be eligible for the ids in its proof, its original must be found among
        // the ordered splits, and its detail key must equal the original's.
        foreach (var split in evidence.Where(row => row.TableName == "IncomeSplitFundAllocation" && !Deleted(row.Record))) {
            var (ids, original, orderedSplits) = await FinancialSourceEvaluator.CaptureReceiptSplitDependencyProofAsync(db, split.Record, ct).ConfigureAwait(false);
            if (!FinancialSourceEvaluator.SplitRecord(split.Record).IsEligible(ids) || FinancialSourceEvaluator.FindOriginalIn(orderedSplits, original.Record) < 0 || FinancialSourceEvaluator.DetailKey(split.Record) != FinancialSourceEvaluator.DetailKey(original.Record)) throw new InvalidOperationException("Split " + split.RecordId + " is incomplete, unsafe or unaccounted.");
        }
        HashSet<string> bankAccounts = new(StringComparer.Ordinal), closingCashCategories = new(StringComparer.Ordinal);
        // Accounts are gathered from live deposits, paid receipts, payment headers not yet posted,
        // and statement cycles.
        foreach (var batch in evidence.Where(row => row.TableName == "DepositBatches" && !Deleted(row.Record))) bankAccounts.Add(Text(batch.Record, "BankAccountId")!);
        foreach (var cashAfter in evidence.Where(row => row.TableName == "Receipts" && !Deleted(row.Record))) if (Text(cashAfter.Record, "PaymentStatus") == "Paid") bankAccounts.Add(Text(cashAfter.Record, "BankAccountId")!);
        foreach (var disbursement in evidence.Where(row => row.TableName == "ExpenseTransactions" && !Deleted(row.Record))) if (Text(disbursement.Record, "PaymentStatus") != "Posted") bankAccounts.Add(Text(disbursement.Record, "BankAccountId")!);
        foreach (var cycle in evidence.Where(row => row.TableName == "BankStatementCycles" && !Deleted(row.Record))) bankAccounts.Add(Text(cycle.Record, "BankAccountId")!);
        // The other active, synced accounts in the evidence are added after those, sorted by
        // ordinal id.
        var backwardAccounts = evidence.Where(row => row.TableName == "BankAccounts" && !Deleted(row.Record) && Bool(row.Record, "IsActive") && row.PostgreSqlUpdatedAt > 0)
            .Select(row => row.RecordId).Except(bankAccounts, StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();
        foreach (var accountId in backwardAccounts) bankAccounts.Add(accountId);
        // Account ids are passed sorted by ordinal, so the control check sees them in a stable
        // order.
        var capAccounts = bankAccounts.Concat(closingCashCategories).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        // Bank controls are checked against the period start, and financial controls are then
        // checked without the evidence check.
        await RequireBankAccountControlsAsync(db, org, periodStart, capAccounts, ct).ConfigureAwait(false);
        await RequireFinancialControlsCurrentAsync(db, org, ct, checkFinancialEvidence: false).ConfigureAwait(false);
        // A restore-baseline failure is rethrown with the close's own message and the original
        // message appended, and the original is kept as the inner exception.
        try { await WriteCommandHelper.ValidateRestoreBaselineAsync(db, org, ct, periodStart, incomeTypeIdentityOnly: true).ConfigureAwait(false); }
        catch (InvalidOperationException ex) { throw new InvalidOperationException("An accounting-period close rejected unsafe deleted-record retention. You can close once restore and synchronization are complete (" + ex.Message + ")", ex); }
    }

    // From FinancialPostingService.3.cs (another data model: FinancialSourceEvaluator, ConflictResolver, SyncOutboxStatus, BankStatementCatalog)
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
        // Applies the server's answer to a close or reopen: it retires the captured rows, then
        // either regresses the command or persists the accepted terms, all inside one local
        // transaction.
        var operation = command.Operation;
        // The change counts as accepted when it was submitted in this run, or when the fresh close
        // row carries a numeric ClosedAtUtc for a close or ReopenedAtUtc for a reopen. Single
        // expects exactly one fresh record.
        var accepted = submitted || Property(fresh.Records.Single().Record, operation == "ClosePeriod" ? "ClosedAtUtc" : "ReopenedAtUtc").ValueKind == JsonValueKind.Number;
        await using var db = await dbContextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Queries on this context do not track their results unless a step attaches entities
        // itself.
        db.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        // Every step below shares this transaction, so nothing is committed until one of the
        // commit calls runs.
        await using var transaction = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        // The compare-and-delete must match the fresh snapshot; if another command has changed the
        // rows, nothing is retired and the method throws.
        if (!await ExecuteSerializedSqliteImmediateCompareDeleteAsync(db, command, fresh, ct).ConfigureAwait(false))
            throw new InvalidOperationException("Another accounting command changed this dependency set after validation. No retirement was applied.");
        // The evidence is read again inside the transaction, after the retirement.
        var freshPeriodEvidence = await ReadPeriodEvidenceAsync(db, command.OrganizationId, command.GroupId, ct).ConfigureAwait(false);
        var validCycleProof = Json(freshPeriodEvidence.SingleOrDefault(row => row.TableName == "FinancialPeriodCloses"), "cycleImportRetractionProof", capture.CycleImportRetractionProofJson);
        // Superseded cycle-import rows are purged for a close only; a reopen skips this step.
        if (command.Operation == "ClosePeriod")
            await PurgeSupersededCycleImportJournalBoundaryRowsAsync(db, command.OrganizationId, validCycleProof, ct).ConfigureAwait(false);
        // A change that was not accepted is regressed against the captured originals and
        // committed, and the caller receives a regressed result with the group's version.
        if (!accepted) {
            var group = (await ReadVerifiedGroupCohortAsync(db, command, Snapshot(capture.Originals), ct).ConfigureAwait(false)).Cohort;
            await EnsureReferencedPeriodTransactionsRetiredAsync(db, command.OrganizationId, capture.PeriodEvidenceJson, transactionScope: true, ct).ConfigureAwait(false);
            await RegressPendingAcceptedGroupCommandsAsync(db, new[] { command }, group, ct).ConfigureAwait(false);
            await db.SaveChangesAsync(ct).ConfigureAwait(false); await transaction.CommitAsync(ct).ConfigureAwait(false);
            return new FinancialGroupOutboxProcessResult(command.CommandId, command.AcceptedActivityId ?? "", "Finance.FinancialGroupCommandRegressed", command.EntityType, command.GroupId, Version(group), "Final, changed or deleted finance changed before its accounting-period command was acknowledged. Review the current books; no stale request was applied.");
        }
        // On the accepted path, the retirement runs without the transactionScope flag used in the
        // regress branch.
        await EnsureReferencedPeriodTransactionsRetiredAsync(db, command.OrganizationId, capture.PeriodEvidenceJson, ct).ConfigureAwait(false);
        // The order matters: validate, save, acknowledge the remote terms, load and update the
        // period terms, apply retractions, save again, verify, then commit.
        try {
            await FirebaseFinancialPostingRulesValidator.ValidateAcceptedGroupAsync(db, command, fresh.Records).ConfigureAwait(false);
            ValidatePeriodAccepted(db, command, new FinancialGroupCommandResult(new FinancialConflictGroupSnapshot(command.GroupId, fresh.Records), Version(fresh)));
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await AcknowledgeRemoteWriteOperationTermsAsync(db, [new RemoteWriteOperationTerms(command.GroupId, fresh)], transactionScope: true, ct).ConfigureAwait(false);
            await LoadTrackedReferencedPeriodTransactionsAsync(db, command.OrganizationId, capture.PeriodEvidenceJson, ct).ConfigureAwait(false);
            // The fresh close row's PostgreSqlUpdatedAt is written into the captured period terms
            // before the journal rows are loaded.
            ApplyFreshCurrentAfterToPeriodTerms(capture.PeriodEvidenceJson, fresh.Records.Single(row => row.TableName == "FinancialPeriodCloses"), Property(fresh.Records.Single().Record, "PostgreSqlUpdatedAt").GetInt64());
            LoadJournalRows(db, capture.PeriodJournalRows); db.FinancialCommandAcceptances.LoadJournalRows(); db.FinancialGroupCommands.LoadJournalRows();
            await RequirePendingPeriodRetractionsAppliedAsync(db, command.OrganizationId, command.CommandId, command.MemberId, capture.PeriodEvidenceJson, transactionScope: true, ct).ConfigureAwait(false);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            // The persisted changes are verified before the commit, so a mismatch throws into the
            // catch below.
            await RequireAcceptedPeriodChangesPersistedAsync(db, command, capture, ct).ConfigureAwait(false);
            await ValidatePreparedAllocationJournalHandoffAsync(db, command, ct, capture.PeriodEvidenceJson).ConfigureAwait(false);
            await CommitPromptVerifiedTransactionAsync(transaction, command.OrganizationId, ct).ConfigureAwait(false);
        } catch {
            await SaveAndGetFinalLocalRejectionAsync(db, command.CommandId, ct: CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        // The message tells a change confirmed in this run apart from one recovered after the
        // connection was lost.
        return new FinancialGroupOutboxProcessResult(command.CommandId, command.AcceptedActivityId ?? "", "Finance.FinancialPeriodRevisionAccepted", "FinancialPeriodCloses", command.GroupId, Version(fresh), "FinanceView", submitted ? "Service-confirmed accounting-period operation committed exact manifest terms." : "Verified the exact identified atomic manifest after connection loss.");
    }

    // From FinancialPostingService.6.cs (another data model: FinancialSourceEvaluator, ConflictResolver, SyncOutboxStatus, BankStatementCatalog)
    /// <summary>
    /// Applies an accepted command inside one local transaction. Either the command is completed,
    /// or conflicts are recorded and committed, or everything is rolled back.
    /// </summary>
    private async Task<FinancialGroupOutboxProcessResult> ApplyAcceptedAsync(
        FinancialGroupCommandEntity command, Capture capture, FinancialConflictGroupSnapshot fresh,
        bool submitted, CancellationToken ct)
    {
        // Applies an accepted command in one transaction. It either completes the command, records
        // conflicts and commits, or rolls back.
        var db = await dbContextFactory.CreateDbContextAsync(ct);
        // The context is disposed asynchronously, with ConfigureAwait(false), when the block ends.
        await using (db.ConfigureAwait(false))
        {
            // Audit information is suppressed on this context.
            db.SuppressAuditInfo = true;
            // The transaction is disposed at the end of the block; it is rolled back if it was not
            // committed.
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            // The command must still be incomplete; SingleAsync throws if it has completed or is
            // gone.
            var row = await db.FinancialGroupCommands.SingleAsync(item => item.CommandId == command.CommandId && item.CompletedUtc == null, ct);
            // Conflicted builds the shared result that is returned whenever conflicts are recorded
            // instead of completing.
            FinancialGroupOutboxProcessResult Conflicted() => new(new HashSet<string>(), true, true, submitted,
                "This posting was accepted, but newer financial changes must be reviewed before the local records are updated.",
                row.CommandId, new HashSet<string>());

            // The stored server response, when there is one, decides which records are
            // authoritative.
            var response = row.ServerResponseJson is null
                ? null : JsonSerializer.Deserialize<GroupCommandResponse>(row.ServerResponseJson);
            // With normalized records in the response, those identities are read again through the
            // resolver; otherwise the fresh snapshot is used.
            var authoritative = response?.NormalizedRecords is null
                ? fresh
                : new FinancialConflictGroupSnapshot(await ConflictResolver.RecordsAsync(
                    db, row.OrganizationId, response.NormalizedRecords.Select(item => item.Identity), ct));
            // The map starts from authoritative entries for the grouped record. The next line then
            // replaces that entry with the captured snapshot, so success holds what this client
            // sent.
            var success = authoritative.Records
                .Where(found => found.Identity.Table == row.GroupedTableName && found.Identity.Id == row.GroupedRecordId)
                .ToDictionary(found => found.Identity);
            // Single throws unless the capture holds exactly one snapshot of the grouped record.
            success[new ConflictRecordIdentity(row.GroupedTableName, row.GroupedRecordId)] = capture.RecordSnapshots.Single(snapshot => snapshot.TableName == row.GroupedTableName && snapshot.RecordId == row.GroupedRecordId);
            // The local rows for every captured snapshot form the baseline for drift and conflict
            // checks.
            var localRows = await Rows(db, row.OrganizationId, capture.RecordSnapshots, ct);
            // With more than one server conflict, a superseding state is created from them,
            // falling back to a plain state over success. With exactly one conflict carrying
            // remote data, that conflict pairs the remote record with the captured one. With none,
            // there is no overlay.
            var overlay = response?.Conflicts is { Count: > 1 } snapshots
                ? await FinancialSupersedingCommittedState.CreateAsync(db, row, snapshots,
                    new FinancialConflictGroupSnapshot(localRows), ct)
                        ?? new FinancialSupersedingCommittedState(snapshots, success)
                : response?.Conflicts is [{ Remote: { } remote }]
                    ? new FinancialSupersedingCommittedState(
                        [new Service.GroupConflictSnapshot(ConflictKey(row.GroupedTableName, row.GroupedRecordId),
                            new Service.GroupRecordSnapshot(row.GroupedTableName, row.GroupedRecordId, remote.Version, remote.Deleted, remote.Data),
                            new Service.GroupRecordSnapshot(row.GroupedTableName, row.GroupedRecordId, Version(success[new ConflictRecordIdentity(row.GroupedTableName, row.GroupedRecordId)].Record), false, success[new ConflictRecordIdentity(row.GroupedTableName, row.GroupedRecordId)].Record))],
                        success)
                    : null;
            // The overlay path runs only when a superseding workflow is required for it.
            if (overlay is not null
                && await FinancialSupersedingCommittedState.RequireAsync(db, row, overlay, ct) is { } workflow)
            {
                // If the local group has drifted from the accepted snapshot, conflicts are
                // recorded and committed instead of applying the overlay.
                if (FinancialGroupOutboxProcessor.HasImpactedGroupDrift(localRows, overlay.AcceptedSnapshot))
                {
                    await MarkConflictsAsync(db, row, capture, localRows, overlay.AcceptedSnapshot, ct);
                    await tx.CommitAsync(ct);
                    return Conflicted();
                }
                try
                {
                    // The overlay is applied first. Close, reopen and adjustment workflows then
                    // run their allocation step, and any other kind does nothing more here.
                    await FinancialSupersedingCommittedState.ApplyAsync(db, row, workflow, overlay, ct);
                    switch (workflow.Kind)
                    {
                        case "PeriodClosed":
                            await FinancialPeriodFundingAllocationTemplate.ApplyClosedCommandAsync(
                                db, row, capture.PeriodEvidenceJson, ct);
                            break;
                        case "PeriodReopened":
                            await FinancialPeriodFundingAllocationTemplate.ApplyReopenedCommandAsync(
                                db, row, capture.PeriodEvidenceJson, ct);
                            break;
                        case "AdjustmentPosted":
                            await FinancialPeriodFundingAllocationTemplate.PostAdjustmentAsync(
                                db, row, capture.PeriodEvidenceJson!, ct);
                            break;
                    }
                    // The command is completed and its conflict cleared, and the member is
                    // checked, before saving and committing.
                    FinancialGroupCommandStore.Complete(row);
                    row.ConflictId = null;
                    RequireMember(row.MemberId);
                    await db.SaveChangesAsync(ct);
                    await tx.CommitAsync(ct);
                }
                catch
                {
                    await tx.RollbackAsync(ct);
                    throw;
                }
                return new FinancialGroupOutboxProcessResult(
                    new HashSet<string>(), true, true, submitted,
                    "This posting was accepted. Rolling financial state was recalculated from the accepted record.",
                    row.CommandId, new HashSet<string>());
            }

            // Without an overlay, the grouped record must still have the captured version and
            // deletion state; any difference is recorded as a conflict.
            var freshRows = authoritative.Records.ToList();
            if (freshRows.Any(item => item.Identity == new ConflictRecordIdentity(row.GroupedTableName, row.GroupedRecordId)
                && (Version(item.Record) != Version(success[item.Identity].Record) || Deleted(item.Record) != Deleted(success[item.Identity].Record))))
            {
                await MarkConflictsAsync(db, row, capture, localRows, authoritative, ct);
                await tx.CommitAsync(ct);
                return Conflicted();
            }
            // Captured snapshots are keyed by identity so that each authoritative record can be
            // compared with what was sent.
            var previousSnapshots = capture.RecordSnapshots
                .ToDictionary(item => new ConflictRecordIdentity(item.TableName, item.RecordId));
            // Stale keys come from the server's conflicts when it reported any. Otherwise they are
            // the records whose version or deletion differs from the capture.
            var stale = response?.Conflicts is { Count: > 0 } serverConflicts
                ? serverConflicts.Select(item => item.Key).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal)
                : authoritative.Records
                .Where(item => previousSnapshots.TryGetValue(item.Identity, out var old)
                    && (Version(item.Record) != Version(old.Record) || Deleted(item.Record) != Deleted(old.Record)))
                .Select(item => ConflictKey(item.Identity.Table, item.Identity.Id))
                .Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
            var conflicts = authoritative.Conflicts;
            // Stale keys alone do not block. Only authoritative conflicts on records that actually
            // changed are recorded.
            if (stale.Count > 0)
            {
                var changedKeys = authoritative.Records
                    .Where(item => previousSnapshots.TryGetValue(item.Identity, out var old)
                        && (Version(item.Record) != Version(old.Record) || Deleted(item.Record) != Deleted(old.Record)))
                    .Select(item => ConflictKey(item.Identity.Table, item.Identity.Id)).ToHashSet(StringComparer.Ordinal);
                conflicts = authoritative.Conflicts.Where(item => changedKeys.Contains(item.Key)).ToArray();
                if (conflicts.Count > 0)
                {
                    // The conflict view keeps local rows, except that the grouped record is
                    // replaced by its authoritative form.
                    var staleOverlay = new FinancialConflictGroupSnapshot(
                        localRows.Where(item => !(item.Identity.Table == row.GroupedTableName && item.Identity.Id == row.GroupedRecordId)).Concat(
                            authoritative.Records.Where(item => item.Identity.Table == row.GroupedTableName && item.Identity.Id == row.GroupedRecordId)));
                    await MarkConflictsAsync(db, row, capture, localRows, staleOverlay, ct,
                        conflicts.Select(item => item.Key).ToHashSet(StringComparer.Ordinal));
                    await tx.CommitAsync(ct);
                    return Conflicted();
                }
            }
            // With no blocking conflicts the command completes, and the stale keys are returned
            // with the result.
            FinancialGroupCommandStore.Complete(row);
            row.ConflictId = null;
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return new FinancialGroupOutboxProcessResult(new HashSet<string>(), true, true, submitted,
                "Atomic financial posting succeeded and every updated record was committed to Firebase.",
                row.CommandId, stale);
        }
    }
    }

    // From FinancialPostingService.6.cs (another data model: FinancialSourceEvaluator, ConflictResolver, SyncOutboxStatus, BankStatementCatalog)
    /// <summary>
    /// Records conflicts for an accepted command. Where the superseding state can be applied in
    /// full, the command completes instead.
    /// </summary>
    private static async Task MarkConflictsAsync(CharitySyncDbContext db, FinancialGroupCommandEntity command, Capture capture,
        IReadOnlyList<FinancialConflictGroupRecord> localRows, FinancialConflictGroupSnapshot fresh, CancellationToken ct,
        IReadOnlySet<string>? conflictKeys = null)
    {
        // Records the conflicts for an accepted command whose records changed, or completes it
        // when the superseding state can be applied.
        var resolver = new ConflictResolver(command.OrganizationId);
        var pending = new List<SyncOutboxMessageEntity>();
        // ToDictionary throws when two local rows share an identity.
        var localByIdentity = localRows.ToDictionary(row => row.Identity);
        // A record counts as changed when it is present locally and differs in version or
        // deletion.
        var changed = fresh.Records.Where(row => localByIdentity.TryGetValue(row.Identity, out var local)
            && (ConflictResolver.Version(row.Record) != ConflictResolver.Version(local.Record) || ConflictResolver.Deleted(row.Record) != ConflictResolver.Deleted(local.Record))).ToArray();
        // Without explicit keys, every changed record is treated as requested.
        var requestedKeys = conflictKeys?.ToHashSet(StringComparer.Ordinal)
            ?? changed.Select(row => ConflictKey(row.Identity.Table, row.Identity.Id)).ToHashSet(StringComparer.Ordinal);
        // When competing grouped changes exist, they are handled here and the per-record path
        // below is skipped.
        if (GroupedCompeting(db, command, changed) is { Count: > 0 } grouped)
        {
            // The overlay is the local rows with the grouped record swapped for its fresh form.
            var overlay = new FinancialConflictGroupSnapshot(localRows.Where(row => row.Identity.Table != command.GroupedTableName || row.Identity.Id != command.GroupedRecordId).Concat(
                fresh.Records.Where(row => row.Identity.Table == command.GroupedTableName && row.Identity.Id == command.GroupedRecordId)));
            // rejectedAccepted holds the grouped records whose version equals the version of their
            // current data.
            var rejectedAccepted = grouped.Records.Where(row => row.Record.Version == ConflictResolver.Version(row.Record.Current.Data!.Value)).ToArray();
            // The superseding state is applied only when it can be created and no grouped record
            // falls in rejectedAccepted; the command then completes.
            if (await FinancialSupersedingCommittedState.CreateAsync(db, command,
                    grouped.Records.Where(row => row.Record.Version != ConflictResolver.Version(row.Record.Current.Data!.Value)).ToArray(),
                    overlay, ct) is { } committed && rejectedAccepted.Length == 0)
            {
                await FinancialSupersedingCommittedState.ApplyAsync(db, command, committed, overlay, ct);
                FinancialGroupCommandStore.Complete(command); command.ConflictId = null;
                await db.SaveChangesAsync(ct);
                return;
            }
            // Otherwise the changed and rejectedAccepted rows are synced into pending messages.
            // The command gets a pending conflict id and is marked complete, and the drift is
            // settled against the grouped view.
            await resolver.SyncChangedFinancialRecordsAsync(db, new ConflictMutationContext(command.OrganizationId, pending),
                changed.Concat(rejectedAccepted), PendingPrefix + command.CommandId, ct);
            command.ConflictId = PendingPrefix + command.CommandId;
            FinancialGroupCommandStore.Complete(command);
            var groupedView = grouped.Records.Select(row => row.Record).ToList();
            var overlayGroup = new FinancialConflictGroup(grouped.Kind, grouped.GroupId, DateTime.UtcNow, groupedView);
            await FinancialImpactedGroupDriftTemplate.SettleAsync(db, command.OrganizationId,
                await LocalPayloadTemplate.RecordsAsync(db, command.OrganizationId, ResolverCohort(grouped), ct), overlayGroup, ct);
            // Pending outbox rows are added only after the drift is settled, and everything is
            // saved together.
            foreach (var pendingRow in pending)
                db.SyncOutbox.Add(pendingRow);
            await db.SaveChangesAsync(ct);
            return;
        }
        // replacements collects changed rows that are either not requested or could not be synced;
        // they stand as is in the overlay.
        var replacements = new List<FinancialConflictGroupRecord>();
        foreach (var pair in changed)
        {
            var current = pair.Record;
            if (!requestedKeys.Contains(ConflictKey(pair.Identity.Table, pair.Identity.Id)))
            {
                replacements.Add(pair);
                continue;
            }
            // A requested row without a local copy, or one whose sync reports failure, becomes a
            // replacement instead of a resolution.
            if (!localByIdentity.TryGetValue(pair.Identity, out var old) || !await resolver.SyncChangedFinancialRecordsAsync(db,
                    new ConflictMutationContext(command.OrganizationId, pending), new[] { pair },
                    PendingPrefix + command.CommandId, ct))
            {
                replacements.Add(pair);
                continue;
            }
            // A synced row gets causal history and conflict-cause rows comparing its local and
            // current forms, and then its resolution is committed.
            db.ChangeHistory.AddRange(FinancialImpactedGroupDriftTemplate.CausalHistory(
                new FinancialConflictGroup(pair.Identity.Kind, $"{pair.Identity.Table}:{pair.Identity.Id}", DateTime.UtcNow, [old.Record]), [current]));
            db.ConflictCauses.AddRange(FinancialImpactedGroupDriftTemplate.CausalRows(
                command.OrganizationId, [old.Record], [current], first: true));
            pending.AddRange(ConflictResolver.CommitResolution(
                new ConflictMutationContext(command.OrganizationId, pending), new[] { current }));
        }
        // The overlay starts from the local rows and takes the replacement rows over them.
        var overlayRecords = new Dictionary<ConflictRecordIdentity, FinancialConflictGroupRecord>(localByIdentity);
        foreach (var replacement in replacements) overlayRecords[replacement.Identity] = replacement;
        var overlaySnapshot = new FinancialConflictGroupSnapshot(overlayRecords.Values);
        // Pending rows that name a local record carry the pending conflict id as their error
        // message. When there are none, a group overlay row is appended instead.
        var ownedRows = pending.Where(row => localByIdentity.ContainsKey(new ConflictRecordIdentity(row.TableName, row.RecordId))).ToArray();
        if (ownedRows.Length > 0)
            foreach (var owned in ownedRows) owned.ErrorMessage = PendingPrefix + command.CommandId;
        else
            pending.Add(ConflictResolver.AppendGroupOverlay(
                new MutationSession(command.OrganizationId, command.MemberId, pending), command.CommandId, overlaySnapshot));
        // The proof records the command id and the identity and version of each changed record.
        var serverProof = JsonSerializer.Serialize(new
        {
            schemaVersion = 3, commandId = command.CommandId,
            differentRecords = changed.Select(pair => new
            {
                tableName = pair.Identity.Table, pair.Identity.Id, version = ConflictResolver.Version(pair.Record)
            })
        });
        // The conflict id is set before trying to apply a superseding state and cleared again if
        // that succeeds.
        command.ConflictId = PendingPrefix + command.CommandId;
        // Only replacements whose version differs from the local copy take part in the superseding
        // state.
        if (await FinancialSupersedingCommittedState.CreateAsync(db, command,
                replacements.Where(row => ConflictResolver.Version(row.Record) != ConflictResolver.Version(localByIdentity[row.Identity].Record)).ToArray(),
                overlaySnapshot, ct) is { } committedConflict)
        {
            await FinancialSupersedingCommittedState.ApplyAsync(db, command, committedConflict, overlaySnapshot, ct);
            FinancialGroupCommandStore.Complete(command); command.ConflictId = null;
            await db.SaveChangesAsync(ct);
            return;
        }
        // When nothing can be applied, the command is marked conflicted with the proof and cloned
        // replacement records.
        FinancialGroupCommandStore.MarkConflict(command, PostingAcceptanceCodec.Serialize(
            new PostingAcceptance(serverProof, new FinancialConflictGroup(command.Kind, command.GroupId, DateTime.UtcNow,
                replacements.Select(row => row.Record.Clone()).ToArray()))));
        // Owned outbox rows are resumed, and the pending rows are queued and saved with the
        // conflict.
        foreach (var row in ownedRows)
            FinancialImpactedGroupDriftTemplate.ResumeSupersedingTransaction(row);
        foreach (var pendingRow in pending)
            db.SyncOutbox.Add(pendingRow);
        await db.SaveChangesAsync(ct);

    // From FinancialPostingService.8.cs (another data model: FinancialSourceEvaluator, ConflictResolver, SyncOutboxStatus, BankStatementCatalog)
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
            // The context is disposed after the submission completes.
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // The cohort holds the cycle, its receipts, deposits, payments, adjustments and
            // cross-references.
            var group = await ReadStatementCohortAsync(db, organizationId, bankStatementCycleId,
                cancellationToken).ConfigureAwait(false);
            var cycle = StatementCycle(group);
            // The range is resolved before the cleanliness check and before the range is read
            // below.
            await ResolveStatementRangeAsync(db, cycle, cancellationToken).ConfigureAwait(false);
            await RequireStatementCleanAsync(db, organizationId, group, cycle, cancellationToken).ConfigureAwait(false);
            // The account id is checked only for being blank; the cycle's own account is what the
            // later checks use.
            if (string.IsNullOrWhiteSpace(bankAccountId))
                throw new InvalidOperationException("Select the statement bank account before matching.");
            var rows = suggestions.ToArray();
            var statementRange = StatementRange(cycle);
            // Each suggestion needs a trimmed, non-blank transaction id and a positive amount with
            // at most two decimals. For example, 12.345 fails because rounding it to 12.35 changes
            // it.
            if (rows.Any(item => item.BankTransactionId != item.BankTransactionId.Trim()
                || string.IsNullOrWhiteSpace(item.BankTransactionId)
                || item.Amount <= 0
                || Math.Round(item.Amount, 2) != item.Amount))
                throw new InvalidOperationException("Select valid sanitized bank transactions for this statement.");
            // An empty match on an open cycle with no existing links returns 0 without saving
            // anything.
            if (rows.Length == 0)
            {
                var existingIncomeLinks = group.Records.Any(row => row.TableName == "BankStatementIncomeXrefs")
                    || group.Records.Any(row => row.TableName == "Income"
                        && (Text(row.Record, "ReconciledBankStatementCycleId") == cycle.BankStatementCycleId
                            || Text(row.Record, "ReconciledBankTransactionId") is not null));
                var existingXrefLinks = group.Records.Any(row => row.TableName == "BankStatementIncomeXrefs" && !Deleted(row.Record));
                if (!cycle.IsReconciled && !existingIncomeLinks && !existingXrefLinks) return 0;
            }
            // A supplied document must agree with the cycle's account, start and end dates, and
            // interest, when both sides hold an interest value. A document on a reconciled cycle
            // is always refused.
            if (document is not null
                && ((document.BankAccountId != cycle.BankAccountId && !string.IsNullOrWhiteSpace(document.BankAccountId))
                    || StatementDisplayKey(document.StatementStartDate) != StatementDisplayKey(cycle.StatementStartDate)
                    || StatementDisplayKey(document.StatementEndDate) != StatementDisplayKey(cycle.CycleDate)
                    || (cycle.InterestEarned.HasValue && document.InterestEarned.HasValue
                        && document.InterestEarned != cycle.InterestEarned)
                    || cycle.IsReconciled))
                throw new InvalidOperationException("The transaction file must match this selected statement account and the saved statement page.");
            // A reconciled cycle is changed only when at least one suggested match is a candidate
            // for its income and transaction.
            if (cycle.IsReconciled && !rows.Any(item => item.IsSuggestedMatch &&
                Candidate(Object(db, FindAsync(db, "Income", item.IncomeId, cancellationToken)), item.BankTransactionId)))
                throw new InvalidOperationException("Reopen the matched statement before replacing its statement-only reconciliation links.");

            // Cross-references and import sessions are left out of the proposal and are added
            // again below from the suggestions.
            var proposed = group.Records.Where(row =>
                row.TableName is not ("BankStatementIncomeXrefs" or "BankStatementImportSessions")).ToList();
            // One timestamp is used for the reopen, the session saves and the job.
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

            // On a reconciled cycle, the cycle row is reopened with ReopenCount raised by one, the
            // actor and a fixed reason. Deleted cross-references matching a supplied pair are then
            // restored.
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
                    // The candidate check's specific message is rethrown with advice to reopen,
                    // and the original is kept as the inner exception.
                    xrefConflicts = FindConflictingXrefCandidates(group.Records, proposed).Length;
                }
                catch (InvalidOperationException ex) when (
                    ex.Message == "This bank transaction already supports another income source.")
                {
                    throw new InvalidOperationException(
                        "Reopen the matched statement so its bank cross-reference is replaced atomically.", ex);
                }

                // clearedLinks counts live receipts already cleared to a supplied transaction for
                // that same income.
                var clearedLinks = group.Records.Count(row => row.TableName == "Income" &&
                    !Deleted(row.Record) && Text(row.Record, "ReconciledBankTransactionId") is not null &&
                    rows.Any(item => Text(row.Record, "ReconciledBankTransactionId") == item.BankTransactionId &&
                        Guid.TryParse(item.IncomeId, out var id) && Text(row.Record, "IncomeId") == id.ToString()));
                var suppliedClearedLinks = rows.Count(item => group.Records.Any(row =>
                    row.TableName == "Income" && !Deleted(row.Record) &&
                    Text(row.Record, "ReconciledBankTransactionId") == item.BankTransactionId &&
                    Text(row.Record, "IncomeId") == item.IncomeId));
                // Any cleared link, conflicting cross-reference or previous-page conflict, or a
                // supplied row with no matching cleared receipt, throws without changing income.
                var conflicts = clearedLinks + xrefConflicts +
                    proposed.Count(row => row.TableName == "Income" && !Deleted(row.Record) && PreviousPageConflicts(Object(db, FindAsync(db, "Income", row.RecordId, cancellationToken))) != 0);
                if (conflicts != 0 || suppliedClearedLinks != rows.Length)
                    throw new InvalidOperationException("Reopen the matched statement before replacing its statement-only reconciliation links. No income was changed.");
            }

            var newXrefs = new List<FirebaseSyncRecord>();
            var matchedStatementIds = new HashSet<string>(StringComparer.Ordinal);
            var suppliedTransactionIds = new HashSet<string>(StringComparer.Ordinal);
            var targetIncomeIds = rows.Select(item => Parse(item.IncomeId)).ToArray();
            // An income is available when it is live, on this account, cleared, dated in the
            // statement range, paid by bank method, not disbursed, not a transfer or internal
            // adjustment, and has no income types. It must also be unreconciled, targeted, or
            // finalized on the same dates with no interest; not reconciled to a finalized cycle;
            // and have no bank-transaction ledger entry in range without a withdrawal link.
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
            // The identity comes from the stored cycle record when it has a lineage, preferring a
            // supplied file name. Otherwise it comes from the cycle object, with the lineage
            // written in "N" format.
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
            // Fingerprints are kept only for sessions with a FileEncryption value, keyed by
            // transaction id.
            var sessionTransactionIds = new HashSet<string>(sessions.Select(row => row.BankTransactionId), StringComparer.Ordinal);
            var sourceFingerprints = sessions.Where(row => !string.IsNullOrWhiteSpace(row.FileEncryption))
                .ToDictionary(row => row.BankTransactionId,
                    row => (row.ImportBasisHash, row.FileHash, row.ImportSourceFingerprintHash), StringComparer.Ordinal);
            // The cut-off is fifteen minutes before now; a session counts when it was saved before
            // it and its transaction id is not among the session ids.
            var staleAfter = now.AddMinutes(-15);
            var staleSessions = sessions.Where(row => row.SavedAtUtc < staleAfter && !sessionTransactionIds.Contains(row.BankTransactionId)).ToArray();
            foreach (var item in rows.Where(item => item.IsSuggestedMatch))
            {
                // A transaction id supplied twice is refused.
                if (!suppliedTransactionIds.Add(item.BankTransactionId))
                    throw new InvalidOperationException("Each selected bank transaction may be linked only once in this match.");
                var candidateId = Parse(item.IncomeId);
                var existing = group.Records.SingleOrDefault(row => row.TableName == "BankStatementIncomeXrefs" &&
                    Text(row.Record, "BankTransactionId") == item.BankTransactionId &&
                    Text(row.Record, "SourceEntityId") == "Income:" + candidateId);
                // A deleted link on a reconciled cycle was already restored above, so it is
                // skipped here.
                if (existing is { } && Deleted(existing.Record) && cycle.IsReconciled) continue;
                if (RequiresCurrentIdentity(document) && (string.IsNullOrWhiteSpace(item.BankStatementCycleId)
                    || string.IsNullOrWhiteSpace(item.ImportBasisHash))) throw new InvalidOperationException(
                        "The selected statement transaction is missing its verified signed identity.");
                if (item.BankStatementCycleId is not null && item.BankStatementCycleId != cycle.BankStatementCycleId)
                    throw new InvalidOperationException("The selected statement transaction belongs to another statement.");
                // The sessions must share this account and file hash. A known transaction must
                // keep the full supplied set and its stored hashes, and a new one must not reuse
                // the same file fingerprint from another statement.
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
                // Each reconciled cycle id may supply one candidate. On a reconciled cycle, the
                // candidate must already be reconciled to it.
                if ((candidate.ReconciledBankStatementCycleId is not null && !matchedStatementIds.Add(candidate.ReconciledBankStatementCycleId)) ||
                    (cycle.IsReconciled && item.IsSuggestedMatch &&
                    candidate.ReconciledBankStatementCycleId != cycle.BankStatementCycleId))
                    throw new InvalidOperationException("Only one imported statement may supply cleared-income matches.");
                // The bank route is compared without regard to case.
                if (!string.Equals(candidate.BankPaymentMethodNumber, item.BankPaymentMethodNumber, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("A match must use the selected income's trusted bank route.");
                // The match must agree on reference, date and amount, and the account id must
                // round-trip as a GUID. Cash 80.00 plus in-kind 20.00 must equal 100.00, and an
                // upper-case id fails because Guid.ToString() writes lower case.
                if (!BankStatementCatalog.AreCharacterEquivalent(
                    NormalizedBankReferenceNumber(candidate.BankReferenceNumber),
                    NormalizedBankReferenceNumber(item.BankReferenceNumber))
                    || StatementDate(candidate.DepositDate ?? candidate.DonationDate) != StatementDate(item.BankTransactionDate)
                    || candidate.DonationAmountCash + candidate.DonationAmountInKind != item.Amount
                    || candidate.BankAccountId is not { } suppliedBankAccountId
                    || !Guid.TryParse(suppliedBankAccountId, out var suppliedBankGuid)
                    || suppliedBankGuid.ToString() != suppliedBankAccountId)
                    throw new InvalidOperationException("A statement match must agree exactly on route, check, date, amount, and account.");
                // A suggestion without a file hash is refused whenever a file, a file name or a
                // saved session is involved.
                if (item.BankStatementFileHash is null && (document?.Hash is { Length: > 0 } || fileName is not null ||
                    sessionTransactionIds.Contains(item.BankTransactionId)))
                    throw new InvalidOperationException("The verified statement file does not contain this transaction.");
                // The allocation and request ids are derived from these inputs by
                // BankStatementCatalog.Guid and written without hyphens.
                var allocationId = BankStatementCatalog.Guid(organizationId,
                    "BankStatementAllocation", item.BankStatementFileHash, item.BankTransactionId, candidateId.ToString()).ToString("N");
                var requestId = BankStatementCatalog.Guid(organizationId, "BankStatementMatchItem",
                    bankStatementCycleId, BankTransactionRevisionHash(item), candidateId.ToString()).ToString("N");
                // An existing link that is deleted, or that sits on an open cycle, is updated in
                // place instead of creating a new row.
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
            // On an open cycle with a matched statement, the single receipt reconciled to it is
            // selected; Single throws unless there is exactly one.
            var selectedIncome = cycle.IsReconciled ? null : matchedStatementIds.Count == 0 ? null :
                db.Incomes.IgnoreQueryFilters().Single(row => row.OrganizationId == organizationId &&
                    row.ReconciledBankStatementCycleId == matchedStatementIds.Single());
            // The cycle row is rebuilt, and it stays or becomes reconciled when the supplied rows
            // equal the expected link count.
            proposed[proposed.FindIndex(row => row.TableName == "BankStatementCycles")] =
                Set(BankStatementCycleRecord(db, organizationId, document, cycle), ("IsReconciled",
                    cycle.IsReconciled || (matchedStatementIds.Count != 0 && rows.Length == ExpectedLinkCount(db, cycle,
                        selectedIncome ?? throw new InvalidOperationException("Select the cleared income first."),
                        user: RequireActor(null)))));
            if (selectedIncome is not null)
            {
                // Amounts are rounded to cents away from zero, so 10.005 becomes 10.01. The rows
                // must add up to that total and share one reference, date and amount.
                var cashTotal = new[] { decimal.Round(selectedIncome.DonationAmountCash, 2, MidpointRounding.AwayFromZero) };
                var kindTotal = decimal.Round(selectedIncome.DonationAmountInKind, 2, MidpointRounding.AwayFromZero);
                var amount = decimal.Round(cashTotal[0] + kindTotal, 2, MidpointRounding.AwayFromZero);
                if (amount != rows.Select(row => row.Amount).Sum() ||
                    rows.Select(row => new { row.BankReferenceNumber, Date = StatementDate(row.BankTransactionDate), row.Amount })
                        .Distinct().Count() != 1)
                    throw new InvalidOperationException("The selected income must match its supplied check, date, and amount.");
            }
            // A reconciled cycle may not gain new links or lose sessions.
            if (cycle.IsReconciled && (newXrefs.Any() || staleSessions.Any()))
                throw new InvalidOperationException("Reopen the matched statement before changing statement-only links.");
            proposed.AddRange(newXrefs);
            // The document's transactions that need no review must correspond one for one with the
            // rows on id, reference, date, amount and each hash.
            var statementSessions = document?.Transactions.Where(item => !item.NeedsReview).ToArray();
            if (statementSessions != null && (statementSessions.Length != rows.Length || statementSessions.Any(item =>
                    !rows.Any(row => string.Equals(row.BankTransactionId, item.BankTransactionId, StringComparison.Ordinal)) ||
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
            // Transaction ids and basis hashes must each be unique, and the document's lineage
            // must equal the cycle's.
            if (statementSessions != null && (statementSessions.Select(row => row.BankTransactionId).ToHashSet(StringComparer.Ordinal).Count != rows.Length ||
                statementSessions.Select(row => row.ImportBasisHash).ToHashSet(StringComparer.Ordinal).Count != rows.Length ||
                document!.StatementLineageId != cycle.StatementLineageId))
                throw new InvalidOperationException("Each imported statement transaction and its signed source hash may appear only once.");
            // The stale sessions counted above are marked deleted.
            foreach (var row in staleSessions) proposed = ReplaceDeleted(proposed, row, true);
            // A session row is created for each document transaction that has no saved session.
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
            // The job's target is the cycle for plain matching, or the selected receipt for an
            // income correction.
            var job = new FinancialPostingJobEntity { FinancialPostingJobId = Guid.NewGuid(), OrganizationId = organizationId,
                OperationId = Guid.NewGuid(), FinalCommandKind = selectedIncome is null ? null : FinancialPostingCommandKind.RestoreDamagedIncome,
                OperationKind = selectedIncome is null ? FinancialPostingOperationKind.BankActivity : FinancialPostingOperationKind.IncomeCorrection,
                SourceTable = "BankStatementCycles", TargetTable = selectedIncome is null ? "BankStatementCycles" : "Income",
                SourceRecordId = cycle.BankStatementCycleId, TargetRecordId = selectedIncome?.IncomeId.ToString() ?? cycle.BankStatementCycleId,
                SourceVersion = cycle.SyncVersion, BaseTargetVersion = selectedIncome?.SyncVersion ?? cycle.SyncVersion, ActorMemberId = RequireActor(null) };
            // A success trailer still clears the residual dirty row while LoadAsync
            // recovers the already-durable SQLite row and NDJSON log.
            if (db.Database.CurrentTransaction is null) db.FinancialPostingJobs.Add(job);
            // Records are validated and attached only when no transaction is open on the context;
            // otherwise proposedRows stays empty.
            var proposedRows = new List<FirebaseSyncRecord>(proposed.Count + 1);
            if (db.Database.CurrentTransaction is null)
                foreach (var row in proposed)
                {
                    // The source cycle row is stamped with the job's operation id, job id and the
                    // shared timestamp.
                    var candidate = row.TableName == job.SourceTable && row.RecordId == job.SourceRecordId
                        ? Set(row, ("ClientOperationId", job.OperationId), ("FinancialPostingJobId", job.FinancialPostingJobId),
                            ("SourceDateUtc", now)) : row;
                    var entityType = EntityType(db, candidate.TableName);
                    var entity = JsonSerializer.Deserialize(candidate.Record.GetRawText(), entityType.ClrType, JsonOptions);
                    // A cycle whose interest value cannot be tied to the stamped row returns a
                    // manual-correction result instead of throwing.
                    if (candidate.TableName == "BankStatementCycles" && entity is BankStatementCycleEntity validated &&
                        (validated.InterestEarned.HasValue != (candidate == row) ||
                        validated.InterestEarned.HasValue && row.Record.TryGetProperty("InterestEarned", out var oldValue) &&
                        oldValue.ValueKind == JsonValueKind.Null)) return FinancialPostingResult.NeedsManualCorrection(
                            "The statement's signed value cannot be decoded uniquely before the workflow commit.");
                    // The entity's first primary-key property must read back as the record id.
                    var executor = db.Model.FindEntityType(entityType.ClrType)!.FindPrimaryKey()!.Properties[0];
                    if (Convert.ToString(executor.PropertyInfo!.GetValue(entity), System.Globalization.CultureInfo.InvariantCulture) != candidate.RecordId)
                        return FinancialPostingResult.NeedsManualCorrection("The statement's signed value cannot be decoded to its authenticated record.");
                    EnsureOrganization(db, entity, organizationId);
                    // The unchanged source row is added when there is no final command; every
                    // other row is updated.
                    var entityEntry = candidate == row && job.FinalCommandKind is null
                        ? db.Add(entity) : db.Update(entity);
                    // Sync versions are not marked modified, and the integrity hash is taken from
                    // the record; GetProperty throws if it is absent.
                    entityEntry.Property("SyncVersion").IsModified = false;
                    entityEntry.Property("RowVersion").IsModified = false;
                    db.Entry(entity).Property("IntegrityHash").CurrentValue =
                        candidate.Record.GetProperty("IntegrityHash").GetString()!;
                    db.Entry(entity).Property("SourceDateUtc").CurrentValue = now;
                    // The three reconciliation states are set explicitly on the cycle entry.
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
            // The submission carries the ordered rows, a message chosen by whether a receipt was
            // selected, and the job.
            return await SaveAndSubmitAsync(db, organizationId, group, Ordered(proposedRows),
                "FinishStatement", selectedIncome is null
                    ? "Record only exact statement matches without changing income settlement or deposit state." :
                    "Finish statement matching only when supplied matches exactly equal the selected income.",
                cancellationToken, job is null ? BalanceApplyKey(bankStatementCycleId) : null, job).ConfigureAwait(false);
        }, cancellationToken);

    // From FinancialPostingService.6.cs (FinancialGroupOutboxProcessor.ProcessCommandAsync of another version)
    private async Task<FinancialGroupOutboxProcessResult> SubmitSavedAsync(FinancialGroupCommandEntity saved, CancellationToken ct)
    {
        // Processes the saved command, then retries once per second until it completes, needs
        // review, or ct is cancelled.
        var worker = new FinancialGroupOutboxProcessor(dbContextFactory);
        var result = await worker.ProcessCommandAsync(saved.CommandId, ct);
        while (!result.Completed && !result.NeedsReview && !ct.IsCancellationRequested)
        {
            // A cancellation during the delay throws instead of returning the last result.
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
            result = await worker.ProcessCommandAsync(saved.CommandId, ct);
        }
        return result;
    }

    // From FinancialPostingService.6.cs (ConflictResolver of another version)
    private static async Task<Cohort> ReadCohortAsync(CharitySyncDbContext db, string org, string table, string id, CancellationToken ct)
    {
        // The resolver builds the group from the seed table and id.
        var structure = await ConflictResolver.AggregateRecordsAsync(db, org, table, id, ct);
        // With no records, the cohort is labelled Income; for a split seed, IncomeId1 is used as
        // the group id when present.
        return structure.Records.Any()
            ? new Cohort(structure.Kind, structure.GroupId, table, id, structure.Records)
            : new Cohort("Income", table == "IncomeSplitFundAllocation" ? Text(structure.Seed, "IncomeId1") ?? id : id,
                structure.SeedTable, structure.SeedId, structure.Records);
    }

    // From FinancialPostingService.8.cs: body of UnmatchStatementAsync on another FinancialStatementTarget (EntityType, EntityId) and ReconcileAsync
    private Task<FinancialPostingResult> UnmatchStatementOtherVersionAsync(string organizationId, string bankStatementCycleId,
        IEnumerable<FinancialStatementTarget> targets, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(() =>
        {
            // Each target becomes "Type:Id", or null when its type or id is missing, sorted by
            // ordinal.
            var requested = (targets ?? []).Select(row => string.IsNullOrWhiteSpace(row.EntityType) ||
                !row.EntityId.HasValue ? null : row.EntityType + ":" + row.EntityId.Value).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            // The receipts reconciled to this cycle are unlinked; with no targets every one is
            // unlinked, and otherwise only the receipts named as "Income:" targets.
            return ReconcileAsync(organizationId, bankStatementCycleId,
                "UnmatchStatement", "Remove selected cleared-income links while preserving immutable transaction imports.",
                group => Values(group.Records.Where(row => row.TableName == "Income" && !Deleted(row.Record) &&
                    Text(row.Record, "ReconciledBankStatementCycleId") == bankStatementCycleId &&
                    (requested.Length == 0 || requested.Contains("Income:" + Text(row.Record, "IncomeId")))), "BackStatementMatchRemoved", "False", null),
                cancellationToken);
        }, cancellationToken);
}
