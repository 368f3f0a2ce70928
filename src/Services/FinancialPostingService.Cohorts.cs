/*
 * Reads the rows a financial operation touches from the local database and wraps them in a Cohort
 * whose records pass through Ordered before they are returned. ReadCohortAsync builds a receipt,
 * payment or deposit group. The statement and adjustment readers call it for the deposits,
 * payments and sources they reach, and they merge its rows by Key so a row shared by two paths
 * appears once. ReadPeriodEvidenceAsync widens a period cohort with accounts, other closes and
 * dated records. RequirePeriodCleanAsync and ReadRecoveryStateAsync then match those rows against
 * unsent changes, conflicts and baselines by their table name and record id.
 * PrepareStatementDeletionAsync turns a statement cohort into the rows to save when the statement
 * is deleted.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Reads the complete groups a posting works on from local SQLite: a receipt with all its
/// allocations, a payment with its header and lines, a deposit with its receipts and slip, a
/// statement with every bank item of its account and range, an adjustment with the records it
/// corrects. Deleted rows are read too, so a posting never silently drops one.
/// </summary>
public sealed partial class FinancialPostingService
{
    /// <summary>
    /// Chooses the group by the seed row's table: a deposit batch, a receipt in Income, or a
    /// payment line or header. Any other table throws. Every query is filtered by organisation, so
    /// a matching id from another organisation is not found and raises the same "could not be
    /// found" error as a missing row.
    /// </summary>
    private static async Task<Cohort> ReadCohortAsync(CharitySyncDbContext db, string org, string table, string id, CancellationToken ct)
    {
        // Rows are collected in read order and sorted by Ordered only when the Cohort is built, so
        // the order of the steps below does not fix the final order.
        var records = new List<FinancialConflictGroupRecord>();
        if (table == "DepositBatches")
        {
            var batch = await db.DepositBatches.IgnoreQueryFilters().AsNoTracking()
                .SingleOrDefaultAsync(row => row.OrganizationId == org && row.DepositBatchId == id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The selected deposit could not be found. Synchronize and try again.");
            // The batch row is read first and throws when absent; receipts and allocations are
            // added only after it has been found.
            records.Add(Record(db, "DepositBatches", id, batch));
            // Receipts join the deposit through their DepositBatchId. AddIncomesAsync skips a
            // receipt already in the list, so a repeated call cannot add it twice.
            await AddIncomesAsync(db, org, row => row.DepositBatchId == id, records, ct).ConfigureAwait(false);
            foreach (var allocation in await db.DepositBatchAllocations.IgnoreQueryFilters().AsNoTracking()
                         .Where(row => row.OrganizationId == org && row.DepositBatchId == id).ToListAsync(ct).ConfigureAwait(false))
                records.Add(Record(db, "DepositBatchAllocations", allocation.DepositBatchAllocationId, allocation));
            // For a deposit, the group id, seed table and seed id all come from the batch itself.
            return new Cohort("Deposit", id, "DepositBatches", id, Ordered(records));
        }
        if (table == "Income")
        {
            var seed = await db.Incomes.IgnoreQueryFilters().AsNoTracking()
                .SingleOrDefaultAsync(row => row.OrganizationId == org && row.IncomeId == id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The selected receipt could not be found. Synchronize and try again.");
            // A receipt with no IncomeGroupId forms a group of one. With group "G", every receipt
            // of the organisation carrying "G" joins, the seed included.
            var groupId = seed.IncomeGroupId;
            await AddIncomesAsync(db, org, row => groupId == null ? row.IncomeId == id : row.IncomeGroupId == groupId, records, ct).ConfigureAwait(false);
            // A split joins when either of its two receipt columns names a receipt of the group,
            // so a split shared by two receipts of the group is still read as one row.
            var ids = records.Select(row => row.RecordId).ToArray();
            foreach (var split in await db.IncomeSplitFundAllocations.IgnoreQueryFilters().AsNoTracking()
                         .Where(row => row.OrganizationId == org && (ids.Contains(row.IncomeId1) || ids.Contains(row.IncomeId2!)))
                         .ToListAsync(ct).ConfigureAwait(false))
                records.Add(Record(db, "IncomeSplitFundAllocation", split.IncomeSplitFundAllocationEntityId, split));
            // The group id falls back to the seed receipt id when the receipt has no group.
            return new Cohort("Receipt", groupId ?? id, "Income", id, Ordered(records));
        }
        if (table is "BudgetExpenses" or "ExpenseTransactions")
        {
            // A header id is used as given. A line id is looked up, and its ExpenseTransactionId
            // becomes the header; a null there means the line stands alone and the payment group
            // is that line only.
            var transactionId = table == "ExpenseTransactions" ? id : (await db.BudgetExpenses.IgnoreQueryFilters().AsNoTracking()
                .SingleOrDefaultAsync(row => row.OrganizationId == org && row.BudgetExpenseId == id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The selected payment could not be found. Synchronize and try again.")).ExpenseTransactionId;
            // The header query is skipped for a lone line, because comparing against a null header
            // id would match nothing useful.
            if (transactionId is not null)
                foreach (var header in await db.ExpenseTransactions.IgnoreQueryFilters().AsNoTracking()
                             .Where(row => row.OrganizationId == org && row.ExpenseTransactionId == transactionId).ToListAsync(ct).ConfigureAwait(false))
                    records.Add(Record(db, "ExpenseTransactions", header.ExpenseTransactionId, header));
            // With a header, every line under it joins; without one, only the seed line joins.
            foreach (var line in await db.BudgetExpenses.IgnoreQueryFilters().AsNoTracking()
                         .Where(row => row.OrganizationId == org && (transactionId == null ? row.BudgetExpenseId == id : row.ExpenseTransactionId == transactionId))
                         .ToListAsync(ct).ConfigureAwait(false))
                records.Add(Record(db, "BudgetExpenses", line.BudgetExpenseId, line));
            // This catches a header id that matched neither a header nor any line, since that
            // branch does no lookup of its own.
            if (records.Count == 0)
                throw new InvalidOperationException("The selected payment could not be found. Synchronize and try again.");
            // The cohort is keyed by the header when there is one, so opening a payment from any
            // of its lines or from its header gives the same group id.
            return transactionId is null
                ? new Cohort("Payment", id, "BudgetExpenses", id, Ordered(records))
                : new Cohort("Payment", transactionId, "ExpenseTransactions", transactionId, Ordered(records));
        }
        // Deposits, receipts and payments are the only groups this reader builds; a split or
        // adjustment table lands here.
        throw new InvalidOperationException("Select a complete receipt, payment or deposit.");
    }

    /// <summary>
    /// Appends the organisation's receipts that match filter, skipping any whose Income key is
    /// already in records. Because filter is an expression tree it is translated into the database
    /// query, rather than being applied after every receipt of the organisation is loaded.
    /// </summary>
    private static async Task AddIncomesAsync(CharitySyncDbContext db, string org, System.Linq.Expressions.Expression<Func<IncomeEntity, bool>> filter,
        List<FinancialConflictGroupRecord> records, CancellationToken ct)
    {
        foreach (var income in await db.Incomes.IgnoreQueryFilters().AsNoTracking().Where(row => row.OrganizationId == org).Where(filter)
                     .ToListAsync(ct).ConfigureAwait(false))
            if (!records.Any(row => row.TableName == "Income" && row.RecordId == income.IncomeId))
                records.Add(Record(db, "Income", income.IncomeId, income));
    }

    /// <summary>
    /// The statement cohort is the cycle and every bank item of its account dated in its range or
    /// already linked to it, with the deposits, payment headers and receipt allocations those
    /// items belong to. A draft stands for a cycle not yet saved.
    /// </summary>
    private static async Task<Cohort> ReadStatementCohortAsync(CharitySyncDbContext db, string org, string cycleId, CancellationToken ct,
        BankStatementCycleEntity? draft = null)
    {
        // The saved cycle is read past query filters, so a deleted cycle is still found and still
        // wins over a draft.
        var stored = await db.BankStatementCycles.IgnoreQueryFilters().AsNoTracking()
            .SingleOrDefaultAsync(row => row.OrganizationId == org && row.BankStatementCycleId == cycleId, ct).ConfigureAwait(false);
        // The draft is used only when no row is stored under cycleId; when neither exists, the
        // read stops here.
        var cycle = stored ?? draft ?? throw new InvalidOperationException("The selected bank statement could not be found.");
        // The range is resolved on the cycle before its start is read on the next line.
        await ResolveStatementRangeAsync(db, cycle, ct).ConfigureAwait(false);
        // end is the day after CycleDate at midnight and is exclusive. A cycle dated 31 March
        // 14:00 gives an end of 1 April 00:00, so items at any time on 31 March are inside.
        var (start, end, account) = (StatementStart(cycle), cycle.CycleDate.Date.AddDays(1), cycle.BankAccountId);
        var records = new List<FinancialConflictGroupRecord>();
        // A draft is not written as a record, since there is no stored row for it to stand for.
        if (stored is not null) records.Add(Record(db, "BankStatementCycles", cycleId, stored));
        // A receipt joins when it is on the account and dated inside the range, using its deposit
        // date or, without one, its donation date. A receipt already reconciled to this cycle also
        // joins even when its date is outside the range.
        await AddIncomesAsync(db, org, row => row.BankAccountId == account
            && ((row.DepositDate ?? row.DonationDate) >= start && (row.DepositDate ?? row.DonationDate) < end || row.ReconciledBankStatementCycleId == cycleId), records, ct).ConfigureAwait(false);
        // Each deposit reached through these receipts is read whole, so its other receipts and
        // allocations come in too, even when they are dated outside the range.
        var batchIds = records.Select(row => Text(row.Record, "DepositBatchId")).Where(value => !string.IsNullOrEmpty(value)).Distinct().ToArray();
        foreach (var batchId in batchIds)
        {
            var deposit = await ReadCohortAsync(db, org, "DepositBatches", batchId!, ct).ConfigureAwait(false);
            // The deposit's rows are merged by Key, so receipts already present from the range
            // query are not duplicated.
            records.AddRange(deposit.Records.Where(row => !records.Any(existing => Key(existing) == Key(row))));
        }
        // The ids include receipts brought in by the deposits as well as those found by date.
        var incomeIds = records.Where(row => row.TableName == "Income").Select(row => row.RecordId).ToArray();
        foreach (var split in await db.IncomeSplitFundAllocations.IgnoreQueryFilters().AsNoTracking()
                     .Where(row => row.OrganizationId == org && (incomeIds.Contains(row.IncomeId1) || incomeIds.Contains(row.IncomeId2!)))
                     .ToListAsync(ct).ConfigureAwait(false))
        {
            records.Add(Record(db, "IncomeSplitFundAllocation", split.IncomeSplitFundAllocationEntityId, split));
            // A split can name a receipt outside the range. That receipt is pulled in so that both
            // sides of the split are present; the split rows of that newly pulled receipt are not
            // read again here.
            await AddIncomesAsync(db, org, row => row.IncomeId == split.IncomeId1 || row.IncomeId == split.IncomeId2, records, ct).ConfigureAwait(false);
        }
        // Payment lines use the same rule as receipts: on the account, with DateOccurred in
        // [start, end), or already reconciled to this cycle.
        var lines = await db.BudgetExpenses.IgnoreQueryFilters().AsNoTracking()
            .Where(row => row.OrganizationId == org && row.BankAccountId == account
                && (row.DateOccurred >= start && row.DateOccurred < end || row.ReconciledBankStatementCycleId == cycleId))
            .ToListAsync(ct).ConfigureAwait(false);
        // Lines are reduced to their payment key, which is the header when the line has one and
        // the line itself otherwise. Distinct then makes each payment cohort be read once, even
        // when several of its lines fall in the range.
        foreach (var key in lines.Select(row => row.ExpenseTransactionId is null ? ("BudgetExpenses", row.BudgetExpenseId) : ("ExpenseTransactions", row.ExpenseTransactionId)).Distinct())
        {
            var payment = await ReadCohortAsync(db, org, key.Item1, key.Item2, ct).ConfigureAwait(false);
            records.AddRange(payment.Records.Where(row => !records.Any(existing => Key(existing) == Key(row))));
        }
        // An adjustment joins when this account is its source or destination, and it is either
        // dated in the range or reconciled to this cycle on either side.
        foreach (var adjustment in await db.FinancialAdjustments.IgnoreQueryFilters().AsNoTracking()
                     .Where(row => row.OrganizationId == org && (row.SourceBankAccountId == account || row.DestinationBankAccountId == account)
                         && (row.EffectiveDate >= start && row.EffectiveDate < end
                             || row.SourceReconciledBankStatementCycleId == cycleId || row.DestinationReconciledBankStatementCycleId == cycleId))
                     .ToListAsync(ct).ConfigureAwait(false))
            records.Add(Record(db, "FinancialAdjustments", adjustment.FinancialAdjustmentId, adjustment));
        // Only the cross-references naming this cycle are read; cross-references to other cycles
        // of the account stay out.
        foreach (var link in await db.BankStatementIncomeXrefs.IgnoreQueryFilters().AsNoTracking()
                     .Where(row => row.OrganizationId == org && row.BankStatementCycleId == cycleId).ToListAsync(ct).ConfigureAwait(false))
            records.Add(Record(db, "BankStatementIncomeXrefs", link.BankStatementIncomeXrefId, link));
        var group = new Cohort("Statement", cycleId, "BankStatementCycles", cycleId, Ordered(records));
        // The assembled group is validated before any caller can act on it, so a statement cohort
        // that fails the check is never returned.
        ValidateStatementCohort(group);
        return group;
    }

    /// <summary>
    /// An adjustment's cohort is the adjustment, every adjustment naming the same source record
    /// (earlier refunds, voids and reversals) and that source's receipt or payment. A proposed
    /// adjustment not yet saved joins the cohort as it stands.
    /// </summary>
    private static async Task<Cohort> ReadAdjustmentCohortAsync(CharitySyncDbContext db, string org, string adjustmentId, CancellationToken ct,
        FinancialAdjustmentEntity? proposedAdjustment = null)
    {
        // A proposed adjustment is used as given and is not looked up. Its own id still excludes
        // it from the sibling query below.
        var adjustment = proposedAdjustment ?? await db.FinancialAdjustments.IgnoreQueryFilters().AsNoTracking()
            .SingleOrDefaultAsync(row => row.OrganizationId == org && row.FinancialAdjustmentId == adjustmentId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The selected adjustment could not be found. Synchronize and try again.");
        var records = new List<FinancialConflictGroupRecord>();
        // A proposed adjustment has no stored row, so no record is added for it here.
        if (proposedAdjustment is null) records.Add(Record(db, "FinancialAdjustments", adjustmentId, adjustment));
        // Without a source record there are no siblings or source rows to read, and only a
        // reversal link can add more.
        if (!string.IsNullOrWhiteSpace(adjustment.SourceRecordId))
        {
            // Siblings are other adjustments of the organisation naming the same SourceRecordId;
            // the adjustment itself is left out by id.
            foreach (var sibling in await db.FinancialAdjustments.IgnoreQueryFilters().AsNoTracking()
                         .Where(row => row.OrganizationId == org && row.FinancialAdjustmentId != adjustmentId
                             && row.SourceRecordId == adjustment.SourceRecordId).ToListAsync(ct).ConfigureAwait(false))
                records.Add(Record(db, "FinancialAdjustments", sibling.FinancialAdjustmentId, sibling));
            // A source type of Income reads a receipt cohort, and BudgetExpenses reads a payment
            // line. Any other type is read as a payment header id, so an unknown type reaches
            // ReadCohortAsync as ExpenseTransactions.
            var source = adjustment.SourceRecordType == "Income"
                ? await ReadCohortAsync(db, org, "Income", adjustment.SourceRecordId, ct).ConfigureAwait(false)
                : await ReadCohortAsync(db, org, adjustment.SourceRecordType == "BudgetExpenses" ? "BudgetExpenses" : "ExpenseTransactions",
                    adjustment.SourceRecordId, ct).ConfigureAwait(false);
            // The source cohort holds no FinancialAdjustments rows, so adding it without a Key
            // check cannot duplicate the adjustments gathered above.
            records.AddRange(source.Records);
        }
        // The reversed adjustment is read only when no row already present has its id, for example
        // when it is also a sibling of the same source.
        if (!string.IsNullOrWhiteSpace(adjustment.ReversesFinancialAdjustmentId)
            && !records.Any(row => row.TableName == "FinancialAdjustments" && row.RecordId == adjustment.ReversesFinancialAdjustmentId))
            foreach (var original in await db.FinancialAdjustments.IgnoreQueryFilters().AsNoTracking()
                         .Where(row => row.OrganizationId == org && row.FinancialAdjustmentId == adjustment.ReversesFinancialAdjustmentId)
                         .ToListAsync(ct).ConfigureAwait(false))
                records.Add(Record(db, "FinancialAdjustments", original.FinancialAdjustmentId, original));
        // The group is keyed by adjustmentId, even when the rows come from a proposed adjustment.
        return new Cohort("Adjustment", adjustmentId, "FinancialAdjustments", adjustmentId, Ordered(records));
    }

    /// <summary>
    /// A period's evidence is its stored close row, the organisation's bank accounts and other
    /// closes, and every financial record dated in the period, so the submission carries what the
    /// close locks.
    /// </summary>
    private static async Task<IReadOnlyList<FinancialConflictGroupRecord>> ReadPeriodEvidenceAsync(CharitySyncDbContext db, string org, string closeId,
        CancellationToken ct, FinancialPeriodCloseEntity? proposedClose = null, bool periodMetadataOnly = false)
    {
        // The period cohort supplies the close row; a proposed close is passed through so that an
        // unsaved close can still be evaluated.
        var group = await ReadPeriodCohortAsync(db, org, closeId, ct, proposedClose).ConfigureAwait(false);
        // The dates come from the proposed close when one is given; otherwise they come from the
        // single close row of the cohort, and Single throws unless there is exactly one.
        var close = proposedClose ?? group.Records.Single(row => row.TableName == "FinancialPeriodCloses").Record.Deserialize<FinancialPeriodCloseEntity>(JsonOptions)!;
        var records = new List<FinancialConflictGroupRecord>(group.Records);
        // These queries keep the context's query filters, unlike the cohort readers, so rows that
        // the filters hide are not part of the evidence.
        foreach (var account in await db.BankAccounts.AsNoTracking().Where(row => row.OrganizationId == org).ToListAsync(ct).ConfigureAwait(false))
            records.Add(Record(db, "BankAccounts", account.BankAccountId, account));
        // The inclusive end date becomes an exclusive bound: a PeriodEnd of 30 June gives an end
        // of 1 July 00:00.
        var (start, end) = (close.PeriodStart.Date, close.PeriodEnd.Date.AddDays(1));
        // Every other close of the organisation joins, whatever its dates; only this close id is
        // left out.
        foreach (var other in await db.FinancialPeriodCloses.AsNoTracking()
                     .Where(row => row.OrganizationId == org && row.FinancialPeriodCloseId != closeId).ToListAsync(ct).ConfigureAwait(false))
            records.Add(Record(db, "FinancialPeriodCloses", other.FinancialPeriodCloseId, other));
        // With periodMetadataOnly the evidence stops at the cohort, the accounts and the other
        // closes.
        if (!periodMetadataOnly)
        {
            foreach (var cycle in await db.BankStatementCycles.AsNoTracking()
                         .Where(row => row.OrganizationId == org && row.CycleDate >= start && row.CycleDate < end).ToListAsync(ct).ConfigureAwait(false))
                records.Add(Record(db, "BankStatementCycles", cycle.BankStatementCycleId, cycle));
            // Receipts are picked by DonationDate here, not by deposit date as the statement
            // reader does.
            await AddIncomesAsync(db, org, row => row.DonationDate >= start && row.DonationDate < end, records, ct).ConfigureAwait(false);
            foreach (var line in await db.BudgetExpenses.AsNoTracking()
                         .Where(row => row.OrganizationId == org && row.DateOccurred >= start && row.DateOccurred < end).ToListAsync(ct).ConfigureAwait(false))
                records.Add(Record(db, "BudgetExpenses", line.BudgetExpenseId, line));
            foreach (var adjustment in await db.FinancialAdjustments.AsNoTracking()
                         .Where(row => row.OrganizationId == org && row.EffectiveDate >= start && row.EffectiveDate < end).ToListAsync(ct).ConfigureAwait(false))
                records.Add(Record(db, "FinancialAdjustments", adjustment.FinancialAdjustmentId, adjustment));
        }
        // The cap is tested once, after every row has been gathered, so the cohort, accounts and
        // closes all count toward it.
        if (records.Count > MaximumPeriodDependencyRecords)
            throw new InvalidOperationException("The accounting period holds more records than one close can review. Close a shorter period.");
        return records;
    }

    /// <summary>
    /// A period can be closed or reopened only while none of its records has an unsent change or
    /// an unresolved conflict.
    /// </summary>
    private static async Task RequirePeriodCleanAsync(CharitySyncDbContext db, string org, IReadOnlyList<FinancialConflictGroupRecord> evidence,
        CancellationToken ct, bool periodMetadataOnly = false)
    {
        // Either an unsent change or an unresolved conflict on any evidence row blocks the change.
        // Pending rows are checked first.
        if ((await PendingRowsAsync(db, org, evidence, ct).ConfigureAwait(false)).Count > 0
            || await HasUnresolvedConflictsAsync(db, org, evidence, ct).ConfigureAwait(false))
            throw new InvalidOperationException("Synchronize and resolve every pending change in this accounting period before changing its close.");
    }

    /// <summary>
    /// Returns true when any unresolved conflict of the organisation names a record in records.
    /// </summary>
    private static async Task<bool> HasUnresolvedConflictsAsync(CharitySyncDbContext db, string org, IReadOnlyList<FinancialConflictGroupRecord> records, CancellationToken ct)
    {
        // The set is built with Key, while conflicts are looked up as table + "/" + record id, so
        // the check relies on both producing the same text for a row.
        var keys = records.Select(Key).ToHashSet(StringComparer.Ordinal);
        // Only the table and id of unresolved conflicts are loaded; the match against the keys
        // runs in memory.
        return (await db.SyncConflicts.AsNoTracking().Where(row => row.OrganizationId == org && row.ResolvedUtc == null)
                .Select(row => new { row.TableName, row.RecordId }).ToListAsync(ct).ConfigureAwait(false))
            .Any(row => keys.Contains(row.TableName + "/" + row.RecordId));
    }

    /// <summary>
    /// Everything local that touches an accepted operation's records: the local copies, their
    /// unsent changes, conflicts and server baselines, the posting's history and the queue
    /// provenance of those changes.
    /// </summary>
    private static async Task<RecoveryState> ReadRecoveryStateAsync(CharitySyncDbContext db, FinancialGroupCommandEntity command,
        FinancialConflictGroupSnapshot fresh, CancellationToken ct)
    {
        // Every query below is limited to the command's organisation.
        var org = command.OrganizationId;
        // The keys cover both the server's fresh rows and the rows the command asked to write, so
        // a row that appears in only one of the two is still inspected. Distinct drops repeats.
        var keys = fresh.Records.Concat(RequestRecords(command)).Select(row => (row.TableName, row.RecordId)).Distinct().ToArray();
        var records = new List<FinancialConflictGroupRecord>();
        // A key with no local row adds nothing to the local copies, but its messages, conflicts
        // and baselines below are still collected.
        foreach (var (table, id) in keys)
            if (await FindAsync(db, table, id, ct).ConfigureAwait(false) is { } local)
                records.Add(Record(db, table, id, local));
        // The string form table/id is what the in-memory filters below compare against.
        var keySet = keys.Select(key => key.TableName + "/" + key.RecordId).ToHashSet(StringComparer.Ordinal);
        // Only unprocessed outbox messages count as unsent changes; processed ones are ignored.
        var messages = (await db.SyncOutboxMessages.AsNoTracking().Where(row => row.OrganizationId == org && row.ProcessedUtc == null)
            .ToListAsync(ct).ConfigureAwait(false)).Where(row => keySet.Contains(row.TableName + "/" + row.RecordId)).ToList();
        // Conflicts that have been resolved are excluded by ResolvedUtc.
        var conflicts = (await db.SyncConflicts.AsNoTracking().Where(row => row.OrganizationId == org && row.ResolvedUtc == null)
            .ToListAsync(ct).ConfigureAwait(false)).Where(row => keySet.Contains(row.TableName + "/" + row.RecordId)).ToList();
        // Baselines have no processed or resolved state, so every baseline for these keys is kept.
        var baselines = (await db.SyncServerBaselines.AsNoTracking().Where(row => row.OrganizationId == org)
            .ToListAsync(ct).ConfigureAwait(false)).Where(row => keySet.Contains(row.TableName + "/" + row.RecordId)).ToList();
        // History is read for the posting as a whole, keyed by the command's GroupId, and not per
        // record.
        var history = await db.ChangeHistory.AsNoTracking()
            .Where(row => row.OrganizationId == org && row.EntityType == "FinancialPosting" && row.EntityId == command.GroupId)
            .ToListAsync(ct).ConfigureAwait(false);
        // Provenance is loaded only for the unsent messages found above.
        var provenance = await FinancialQueueProvenance.LoadAsync(db, org, messages.Select(row => row.SyncOutboxMessageId), ct).ConfigureAwait(false);
        return new RecoveryState(Ordered(records), messages, conflicts, baselines, history, provenance);
    }

    /// <summary>
    /// A queued creation paused by the recovery counts as made before the pause when its creation
    /// proof was recorded no later than the paused command was saved.
    /// </summary>
    private static bool HasPrePauseCreationEvidence(CharitySyncDbContext db, FinancialGroupCommandEntity command, RecoveryState state,
        FinancialConflictGroupRecord row, SyncOutboxMessageEntity message)
        => message.TableName == row.TableName && message.RecordId == row.RecordId
           && state.QueueProvenance.Any(proof => proof.EntityId == message.SyncOutboxMessageId
               && proof.Action == FinancialQueueProvenance.CreatedAction && proof.ChangedAtUtc <= command.CreatedUtc);

    /// <summary>
    /// Deleting an open statement deletes its cycle and interest link and receipt, and returns
    /// every other record it held to unmatched.
    /// </summary>
    private static Task<FinancialConflictGroupRecord[]> PrepareStatementDeletionAsync(CharitySyncDbContext db, string org, Cohort group,
        BankStatementCycleEntity cycle, CancellationToken ct)
    {
        // A finalized statement has to be reopened first; nothing is prepared for it.
        if (cycle.IsReconciled)
            throw new InvalidOperationException("Reopen the finalized statement before deleting it.");
        // These are the receipt ids named by this cycle's cross-references.
        var interest = group.Records.Where(row => row.TableName == "BankStatementIncomeXrefs" && Text(row.Record, "BankStatementCycleId") == cycle.BankStatementCycleId)
            .Select(row => Text(row.Record, "IncomeId")).ToHashSet(StringComparer.Ordinal);
        // Each row is mapped once. Because && binds tighter than ||, cycle rows are always marked
        // deleted, while cross-reference rows are deleted only when at least one exists. Receipts
        // named by a cross-reference are deleted and uncleared, adjustments pass through
        // ClearAdjustmentStatementLinks, other rows reconciled to this cycle lose their link, and
        // the rest are returned unchanged. The work is synchronous and is wrapped with
        // Task.FromResult.
        return Task.FromResult(group.Records.Select(row =>
            row.TableName == "BankStatementCycles" || row.TableName == "BankStatementIncomeXrefs" && interest.Count > 0
                ? Set(row, ("IsDeleted", true))
                : row.TableName == "Income" && interest.Contains(row.RecordId)
                    ? Set(row, ("IsDeleted", true), ("Cleared", false), ("ReconciledBankStatementCycleId", null), ("ReconciledAtUtc", null))
                    : row.TableName == "FinancialAdjustments" ? ClearAdjustmentStatementLinks(row, cycle)
                    : Text(row.Record, "ReconciledBankStatementCycleId") == cycle.BankStatementCycleId
                        ? Set(row, ("ReconciledBankStatementCycleId", null), ("ReconciledAtUtc", null))
                        : row).ToArray());
    }
}
