/*
 * Builds the statement-review rows for a bank statement cycle, and reconciles or unreconciles a
 * selected deposit batch against database state. It also books leftover transfer statement lines
 * and holds helpers that take apart spreadsheet packages. For the review, candidate deposit
 * batches become generated bank transactions, which are pooled with the statement lines and scored
 * by StatementReconciliationMatcher; each statement line then gets one status row. Reconciling
 * checks giving-transfer fees, saves the opening balance, marks the batch reconciled and links its
 * items to the statement upload; unreconciling undoes these steps and detaches transfer lines.
 * Most loaders open their own database context, and merchant ledger accounts are resolved through
 * gift channels.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace CharitySync.Services;

/// <summary>
/// Application service that coordinates the native Receipting reconciliation workflow:
/// statement-cycle ingestion, deposit-batch aggregation, and reconciliation ledger state.
/// </summary>
public sealed partial class FinancialReconciliationService
{
    /// <summary>
    /// Produces one review row per statement line, with the batch behind it, a status and a
    /// confidence label; generated deposit lines with no statement counterpart join the matching
    /// pool but get no row of their own.
    /// </summary>
    public async Task<StatementReview> BuildStatementReviewAsync(
        BankStatementCycleEntity cycle,
        IReadOnlyList<BankStatementTransactionEntity> statementTransactions,
        IReadOnlyList<ChartOfAccountEntity> tenantAccounts,
        IEnumerable<DepositBatchEntity> allBatches,
        CancellationToken cancellationToken = default)
    {
        // A batch is a candidate if HasAuthoritativeDepositBatch accepts it, whatever its
        // organization, account or reconciled flag, or if it is unreconciled and on the cycle's
        // organization and bank account. Newest deposit comes first, so the FirstOrDefault lookups
        // further down prefer the latest batch when several fit.
        var availableBatches = allBatches
            .Where(batch => HasAuthoritativeDepositBatch(batch)
                || (!batch.IsReconciled && batch.OrganizationId == cycle.OrganizationId && batch.BankAccountId == cycle.BankAccountId))
            .OrderByDescending(batch => batch.DepositDate)
            .ToList();

        // The matching and row building run on a thread-pool thread; the token only stops the work
        // if it is cancelled before the delegate starts.
        return await Task.Run(() =>
        {
            // Generated deposit transactions are kept when they post to the cycle's bank account
            // or carry no bank account id at all.
            var generatedTransactions = DepositBatchPostingService
                .BuildBankDepositTransactions(availableBatches, tenantAccounts)
                .Where(transaction => transaction.BankAccountId == cycle.BankAccountId
                    || string.IsNullOrWhiteSpace(transaction.BankAccountId))
                .ToList();
            // Every statement line enters the pool tagged "Statement"; generated lines are added
            // next, tagged "Deposit batch".
            var availableTransactions = new List<(BankStatementTransactionEntity Transaction, string Role)>();
            availableTransactions.AddRange(statementTransactions.Select(transaction => (transaction, "Statement")));
            // A generated transaction that already pairs with some statement line under
            // IsReconcilableBankTransactionPair is dropped, so each deposit appears in the pool at
            // most once, through its statement line.
            var generatedOnlyTransactions = generatedTransactions
                .Where(generated => !statementTransactions.Any(statement => IsReconcilableBankTransactionPair(generated, statement)))
                .ToList();
            availableTransactions.AddRange(generatedOnlyTransactions.Select(transaction => (transaction, "Deposit batch")));

            // The result is looked up by statement transaction id; a line with no entry gets a
            // null match and falls into the default status branch.
            var matching = StatementReconciliationMatcher.Match(statementTransactions, availableTransactions);
            // The default rule pack goes into the returned review unchanged.
            var rulePack = StatementReconciliationMatcher.BuildDefaultRulePack();
            var rows = new List<StatementReconciliationRow>();

            // Rows follow posting date, then DateKey, whatever order the caller supplied.
            foreach (var item in statementTransactions.OrderBy(item => item.PostingDate).ThenBy(item => item.DateKey))
            {
                var match = matching.ByStatementTransactionId.GetValueOrDefault(item.Id);
                var matchedGenerated = match?.GeneratedTransaction;
                // The batch is found first by the matched generated transaction's SourceId
                // compared with batch Id; an empty or null SourceId skips this lookup.
                var batch = matchedGenerated?.SourceId is { Length: > 0 } sourceId
                    ? availableBatches.FirstOrDefault(entry => entry.Id == sourceId)
                    : null;
                // As a fallback, each candidate batch is rebuilt as a bank transaction and the
                // first (newest) that pairs with this statement line is used, even when the
                // matcher found nothing.
                batch ??= availableBatches.FirstOrDefault(candidate =>
                    IsReconcilableBankTransactionPair(BuildBankTransaction(candidate, tenantAccounts), item));

                var sourceKind = batch is null ? "Bank statement" : "Deposit batch";
                // At or above PerfectMatchScore gives "Reconciled". A positive but lower score
                // gives "Reconciled with variance" if the batch is already reconciled, else "Needs
                // matching". No match, or a score of zero or less, gives "Reconciled" only for a
                // reconciled batch. Example: score 40 with a reconciled batch gives "Reconciled
                // with variance".
                var status = match switch
                {
                    { Score: >= StatementReconciliationMatcher.PerfectMatchScore } => "Reconciled",
                    { Score: > 0 } when batch is { IsReconciled: true } => "Reconciled with variance",
                    { Score: > 0 } => "Needs matching",
                    _ => batch is { IsReconciled: true } ? "Reconciled" : "Needs matching"
                };

                rows.Add(new StatementReconciliationRow
                {
                    StatementTransaction = item,
                    DepositBatch = batch,
                    SourceKind = sourceKind,
                    Component = $"{sourceKind}: {item.Description}",
                    Status = status,
                    MatchConfidence = match?.ConfidenceLabel ?? (batch is { IsReconciled: true } ? "Matched" : "Needs matching"),
                    AppRecord = batch is not null
                        ? $"{batch.Note} · {batch.DepositDate:yyyy-MM-dd}"
                        : string.Empty,
                    AdjustedAmount = batch?.TotalAmount ?? item.Amount,
                    ReconciledDate = batch?.ReconciledDate
                });
            }

            return new StatementReview
            {
                Rows = rows,
                RulePack = rulePack
            };
        }, cancellationToken);
    }

    /// <summary>
    /// The start is the statement's own start date when set, else the day after the previous cycle
    /// for the same organization and bank account, else the first of the cycle month. The second
    /// value is midnight after the cycle day.
    /// </summary>
    public async Task<(DateTime cycleStart, DateTime cycleEndInclusive)> GetCycleDepositWindowAsync(
        BankStatementCycleEntity cycle,
        CharitySyncDbContext db,
        CancellationToken cancellationToken = default)
    {
        if (cycle.StatementStartDate.HasValue)
        {
            // Date parts are taken so any time of day on the stored values does not shift the
            // window.
            return (cycle.StatementStartDate!.Value.Date, cycle.CycleDate.Date.AddDays(1));
        }

        // Finds the latest earlier cycle on the same organization and account; the projection to
        // DateTime? makes "none" come back as null rather than DateTime.MinValue.
        var previousCycleDate = await db.BankStatementCycles
            .AsNoTracking()
            .Where(item => item.OrganizationId == cycle.OrganizationId
                && item.BankAccountId == cycle.BankAccountId
                && item.CycleDate < cycle.CycleDate)
            .OrderByDescending(item => item.CycleDate)
            .Select(item => (DateTime?)item.CycleDate)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // Example: a previous cycle on day 15 gives a start on day 16; with no earlier cycle, a
        // cycle on day 20 starts on day 1 of its month.
        var cycleStart = previousCycleDate is null
            ? new DateTime(cycle.CycleDate.Year, cycle.CycleDate.Month, 1)
            : previousCycleDate.Value.Date.AddDays(1);

        return (cycleStart, cycle.CycleDate.Date.AddDays(1));
    }

    /// <summary>
    /// Lists the unreconciled batches of one organization and bank account, newest first, each
    /// paired with how many donation links point at it.
    /// </summary>
    public async Task<IReadOnlyList<DepositBatchSummary>> LoadReconcilableBatchSummariesAsync(
        string organizationId,
        string bankAccountId,
        CancellationToken cancellationToken = default)
    {
        // The context is disposed when the method returns; both queries are untracked reads.
        await using var db = await CharitySyncContextService.CreateDbContextAsync().ConfigureAwait(false);
        var batches = await db.DepositBatches.AsNoTracking()
            .Where(item => !item.IsReconciled
                && item.OrganizationId == organizationId
                && item.BankAccountId == bankAccountId)
            .OrderByDescending(item => item.DepositDate)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Count the donation lines linked to each candidate batch.
        var batchIds = batches.Select(item => item.Id).ToList();
        // Links are grouped per batch id inside the query, so only one count per batch is returned
        // rather than every link row.
        var lineCounts = await db.DonationDepositLinks.AsNoTracking()
            .Where(link => batchIds.Contains(link.DepositBatchId))
            .GroupBy(link => link.DepositBatchId)
            .Select(group => new { group.Key, Count = group.Count() })
            .ToDictionaryAsync(item => item.Key!, item => item.Count, cancellationToken)
            .ConfigureAwait(false);

        return batches.Select(batch =>
        {
            // A batch with no links is absent from the dictionary, and GetValueOrDefault gives it
            // 0. The stored DonationCount is passed separately, so the two counts can differ.
            var totalCount = lineCounts.GetValueOrDefault(batch.Id);
            return new DepositBatchSummary(batch, batch.DonationCount, totalCount, batch.TotalAmount);
        }).ToList();
    }

    // Loads the donations for a deposit date — the suggested contents of that deposit.
    public async Task<List<ReconcilableDonationItem>> LoadReconcilableDonationItemsAsync(DateTime depositDate)
    {
        // Recurring giving customer ids are loaded once and handed to FromEntity for every
        // donation row.
        var defaults = await CharitySyncContextService.CreateDbContextAsync().ConfigureAwait(false);
        var recurringCustomerIds = await GetRecurringGivingCustomerIdsAsync(defaults).ConfigureAwait(false);
        // Matches on the date part only, so a donation at any time on the deposit day counts; rows
        // whose IsArchived is true are left out. Results are ordered by CustCCName.
        var rows = await defaults.Donations.AsNoTracking()
            .Where(item => item.DonationDate.Date == depositDate.Date
                && item.IsArchived != true)
            .OrderBy(item => item.CustCCName)
            .ToListAsync();
        var items = rows.Select(item => ReconcilableDonationItem.FromEntity(item, recurringCustomerIds)).ToList();
        // Channel ids are lowercased and de-duplicated before the ledger lookup, and each item
        // below is looked up by its lowercased id to line up with the lowercase keys of the
        // returned dictionary.
        var channelIds = items.Select(item => item.ChannelId.ToLower()).Distinct().ToList();
        var merchantAccounts = await GetMerchantLedgerAccountsAsync(defaults, channelIds).ConfigureAwait(false);
        foreach (var item in items)
        {
            // An item whose channel has no usable ledger account ends up with both merchant fields
            // null.
            merchantAccounts.TryGetValue(item.ChannelId.ToLower(), out var ledgerAccount);
            item.MerchantLedgerAccountId = ledgerAccount?.Id;
            item.MerchantAccountNumber = ledgerAccount?.AccountNumber;
        }

        return items;
    }

    /// <summary>
    /// Maps gift channel ids, as lowercase keys, to their non-archived chart-of-accounts entry. It
    /// reads channels first, then accounts, and returns an empty map early without querying
    /// accounts when there is nothing to look up.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, ChartOfAccountEntity>> GetMerchantLedgerAccountsAsync(
        CharitySyncDbContext context,
        IReadOnlyList<string> channelIds)
    {
        if (channelIds.Count == 0)
        {
            return new Dictionary<string, ChartOfAccountEntity>();
        }

        // Only channels in the given list that have a non-empty LedgerAccountId are read, and only
        // their id and ledger id are projected.
        var channels = await context.GiftChannel.AsNoTracking()
            .Where(item => channelIds.Contains(item.Id)
                && item.LedgerAccountId != null
                && item.LedgerAccountId.Length > 0)
            .Select(item => new { item.Id, item.LedgerAccountId })
            .ToListAsync();
        // Several channels can share one ledger account, so ids are de-duplicated before the
        // account query.
        var merchantLedgerIds = channels
            .Select(item => item.LedgerAccountId!)
            .Distinct()
            .ToList();
        if (merchantLedgerIds.Count == 0)
        {
            return new Dictionary<string, ChartOfAccountEntity>();
        }

        // Archived accounts are excluded here, so a channel pointing at one is dropped in the next
        // step.
        var merchantAccounts = await context.ChartOfAccounts.AsNoTracking()
            .Where(account => merchantLedgerIds.Contains(account.Id) && account.IsArchived != true)
            .ToDictionaryAsync(account => account.Id, account => account);

        // Channels whose account was not loaded are skipped. Ids differing only in case collapse
        // into one key, and the first channel in that group decides the account.
        return channels
            .Where(item => merchantAccounts.ContainsKey(item.LedgerAccountId!))
            .GroupBy(item => item.Id.ToLowerInvariant())
            .ToDictionary(group => group.Key, group => merchantAccounts[group.First().LedgerAccountId!]);
    }

    /// <summary>
    /// Returns null when the batch id does not exist under the given organization and bank account.
    /// Otherwise it gathers merchant accounts and posting aggregates for the batch, optionally adds
    /// a managed transfer's charge, and hands everything to DepositBatchPostingService.Build.
    /// </summary>
    public async Task<DepositBatchPostingFileSet?> LoadDepositBatchPostingFilesAsync(
        string depositBatchId,
        string organizationId,
        string bankAccountId,
        string? managedBankTransferId = null,
        CancellationToken cancellationToken = default)
    {
        var db = await CharitySyncContextService.CreateDbContextAsync().ConfigureAwait(false);
        var batch = await db.DepositBatches.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == depositBatchId
                && item.OrganizationId == organizationId
                && item.BankAccountId == bankAccountId, cancellationToken)
            .ConfigureAwait(false);

        if (batch is null)
        {
            return null;
        }

        // The distinct gift channel ids of the donations linked to this batch decide which
        // merchant ledger accounts are resolved.
        var channelIds = await db.DonationDepositLinks.AsNoTracking()
            .Where(link => link.DepositBatchId == depositBatchId)
            .Select(link => link.Donation!.GiftChannelId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var merchantAccounts = await GetMerchantLedgerAccountsAsync(db, channelIds).ConfigureAwait(false);

        var postingGroups = await DepositBatchPostingService
            .LoadPostingAggregatesAsync(db, new[] { depositBatchId }, cancellationToken)
            .ConfigureAwait(false);
        // A batch with no aggregates gets an empty DepositBatchPostingAggregates, so Build always
        // receives an object.
        postingGroups.TryGetValue(depositBatchId, out var groups);
        groups ??= new DepositBatchPostingAggregates();

        if (managedBankTransferId is { Length: > 0 } transferId)
        {
            // The pending deposit must have the given id and belong to this same batch; a transfer
            // id from another batch is ignored.
            var pending = await db.PendingDeposits.AsNoTracking()
                .FirstOrDefaultAsync(item => item.Id == transferId
                    && item.DepositBatchId == batch.Id, cancellationToken)
                .ConfigureAwait(false);

            // The charge is only added when the pending deposit names an expense account and its
            // amount is positive. It adds to any charge already on that account, so 5.00 existing
            // plus 2.50 pending gives 7.50.
            if (pending?.ExpenseAccountId is { Length: > 0 } expenseAccountId && pending.Amount > 0)
            {
                groups.ManagedServiceChargesByAccountId[expenseAccountId] =
                    groups.ManagedServiceChargesByAccountId.GetValueOrDefault(expenseAccountId) + pending.Amount;
            }
        }

        return DepositBatchPostingService.Build(batch, groups, merchantAccounts);
    }

    public async Task<ReconcilePreparation?> PrepareReconciliationAsync(
        BankScreenState screenState,
        CancellationToken cancellationToken = default)
    {
        // Without a selected batch nothing is validated or saved, and null is returned.
        var selectedBatch = screenState.SelectedBeforeBatch;
        if (selectedBatch is null)
        {
            return null;
        }

        // The opening balance is saved before the batch is marked reconciled. Transfer detail is
        // validated first, so a fee mismatch throws before anything is saved or accepted.
        ValidateReconciledTransferDetail(screenState.MatchingTransactions);
        await ReconciliationService.SaveFormattedBeforeReconciledOpeningBalanceAsync(screenState).ConfigureAwait(false);

        // The batch is marked reconciled in the open context before the transfer detail is
        // accepted.
        ReconciliationService.ReconcileBatchInOpenDb(selectedBatch);
        await ReconciliationService.AcceptReconciledTransferDetailAsync(screenState.MatchingTransactions).ConfigureAwait(false);

        // Bank statements: link every just-reconciled item (donations AND transfers)
        // that is ON this statement's own bank account to the statement, so nothing
        // shows "Needs matching" or falls loose into another account's statement.
        // Items on OTHER accounts (e.g. a check deposit that also hit this statement)
        // keep their own withdrawal matching.
        var statementUpload = screenState.StatementUpload;
        // Statement linking happens only with a non-draft statement upload (IsWorkingDraft null
        // counts as not draft) and a batch that has a bank account id.
        if (statementUpload is not null
            && statementUpload.IsWorkingDraft != true
            && selectedBatch.BankAccountId is { Length: > 0 } statementAccountId)
        {
            var items = await DepositBatchPostingService.LoadReconcilableGivingItemsAsync(
                    new[] { selectedBatch }, cancellationToken)
                .ConfigureAwait(false);
            // All item ids of the batch are gathered; deposit-kind items are removed in the next
            // steps so only their batch line is matched.
            var itemIds = items.ConvertAll(item => item.Item.Id);
            // Deposit batches are matched as one deposit line each; the individual
            // donations behind a batch must NOT be linked line-by-line.
            var batchDepositIds = items
                .Where(item => item.Item.ItemKind == ReconciledItemKind.Deposit)
                .Select(item => item.Item.BatchId)
                .ToList();
            var linkableIds = itemIds.Where(id => !batchDepositIds.Contains(id)).ToList();
            var db = await CharitySyncContextService.CreateDbContextAsync().ConfigureAwait(false);
            // Reconciled yearly records already tied to this batch supply the amounts and fees
            // used for each transfer's statement line.
            var reconciledByBatch = await db.ReconciledYearlyTransaction.AsNoTracking()
                .Where(item => item.IsReconciled && item.DepositBatchId == selectedBatch.Id)
                .ToListAsync(cancellationToken).ConfigureAwait(false);

            if (linkableIds.Count > 0)
            {
                // Every linkable item, whichever account it is on, gets the statement upload id as
                // its bank transaction id.
                await UpdateDonationsBankTransactionIdAsync(linkableIds, statementUpload.Id).ConfigureAwait(false);
            }

            // Items on THIS statement's account — donations and transfers alike — are
            // linked to the statement. Items on OTHER accounts (e.g. a check deposit
            // that also hit this statement) keep their own withdrawal matching.
            var onThisAccountDonationIds = items
                .Where(item => item.Item.ErpKind == ErpTransactionKind.Donation
                    && item.TargetAccountId == statementAccountId)
                .Select(item => item.Item.BatchId)
                .Where(id => linkableIds.Contains(id))
                .ToList();
            // When a transfer has several reconciled records, only the first one is used.
            var reconciledByTransfer = reconciledByBatch
                .Where(item => item.BankTransferId is not null)
                .GroupBy(item => item.BankTransferId!)
                .ToDictionary(group => group.Key, group => group.First());
            foreach (var transfer in screenState.MatchingTransactions)
            {
                // Transfers with no reconciled record on this batch are left alone.
                if (!reconciledByTransfer.TryGetValue(transfer.Id, out var accounting))
                {
                    continue;
                }

                // The statement line is attached at the record's Amount plus the fee total derived
                // from its bank, platform and processing fees; for example 100.00 with 3.20 in
                // fees gives 103.20.
                var banked = accounting.Amount +
                             renvitraKernel.Services.AccountingCalculations.BankTransferDepositFeesTotal(
                                 accounting.BankFee, accounting.PlatformFee, accounting.ProcessingFee);
                // Which account counts as "this account" depends on the transfer type.
                // SydaroGiving transfers are checked against the target ERP account. All other
                // types are checked against CrMdBankAccountId.
                var onThisAccount = transfer.TransferType == TransferType.SydaroGiving
                    ? transfer.TargetErpAccountId == statementAccountId
                    : transfer.CrMdBankAccountId == statementAccountId;
                if (onThisAccount)
                {
                    // The pair is attached using the transfer's own date and the banked amount
                    // computed above.
                    await AttachBankTransferStatementlinePairAsync(
                        transfer.Id, transfer.TransferDate, banked, statementUpload).ConfigureAwait(false);
                }
            }

            // Only donation-kind items on this statement's account that were also linkable get the
            // statement id on their ledger deposit.
            await UpdateLedgerDepositBankStatementIdAsync(onThisAccountDonationIds, statementUpload.Id)
                .ConfigureAwait(false);
        }

        // The save is marked complete whether or not statement linking ran.
        screenState.Reconciliation.CompleteReconciliationSave();
        return new ReconcilePreparation(selectedBatch.OrganizationId, selectedBatch.BankAccountId);
    }

    public async Task<ReconcilePreparation?> UnreconcileBatchAsync(
        BankScreenState screenState,
        CancellationToken cancellationToken = default)
    {
        // Nothing is undone without a selected batch, and null is returned.
        if (!screenState.HasSelectedBeforeBatch)
        {
            return null;
        }

        var selectedBatch = screenState.SelectedBeforeBatch!;
        // Deposit links and exported giving items are both loaded before any change, since every
        // undo step below reads them.
        var deposits = await DepositBatchPostingService.LoadReconcilableDepositLinksAsync(
                [selectedBatch],
                cancellationToken)
            .ConfigureAwait(false);
        var depositLinks = deposits.SelectMany(item => item.DonationDepositLinks).ToList();
        var exportedItems = await DepositBatchPostingService.LoadReconcilableGivingItemsAsync(
                [selectedBatch],
                cancellationToken)
            .ConfigureAwait(false);
        // Ledger donation ids come from donation-kind exported items with a non-blank BatchId,
        // de-duplicated.
        var ledgerDonationIds = exportedItems
            .Where(item => item.Item.ErpKind == ErpTransactionKind.Donation && !string.IsNullOrWhiteSpace(item.Item.BatchId))
            .Select(item => item.Item.BatchId)
            .Distinct()
            .ToList();
        // The undo order mirrors the reconcile in reverse: transfer detail first, then the visible
        // transactions' transfer fields, the open-context detail, the donations' statement links,
        // and finally the batch flag.
        await ReconciliationService.UndoReconciledTransferDetailAsync(depositLinks, exportedItems).ConfigureAwait(false);
        // Only the screen's visible transactions are reset here, in memory.
        foreach (var transaction in screenState.VisibleTransactions)
        {
            ReconciliationService.UndoTransferTransactionFields(transaction);
        }

        ReconciliationService.UndoReconciledTransferDetailInOpenDb(depositLinks, exportedItems);
        await RemoveDonationsFromBankStatementAsync(ledgerDonationIds).ConfigureAwait(false);
        ReconciliationService.UnreconcileBatchInOpenDb(selectedBatch);

        // Detach this deposit's transfer statement lines from the statement and
        // clear the booked-by-match deposit journal so the transfer can be
        // matched (re-booked) again.
        var depositTransferIds = depositLinks
            .Where(link => (link.BankTransferId ?? link.BankTransaction?.BankTransferId) is { Length: > 0 })
            .Select(link => link.BankTransferId ?? link.BankTransaction!.BankTransferId!)
            .Distinct()
            .ToList();
        // Transfer ids come from a link's own BankTransferId, falling back to its bank
        // transaction's only when the own id is null; a link whose id ends up null or empty is
        // left out.
        if (depositTransferIds.Count > 0)
        {
            var detachDb = await CharitySyncContextService.CreateDbContextAsync().ConfigureAwait(false);
            // This query is tracked, so the field changes below are written by the single
            // SaveChangesAsync after the loop.
            var depositBooked = await detachDb.ReconciledYearlyTransaction
                .Where(item => depositTransferIds.Contains(item.BankTransferId!) && item.IsReconciled)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            // Each reconciled record has its statement lines detached, then returns to an unbooked
            // state with no batch or statement, so the transfer can be matched again.
            foreach (var accounting in depositBooked)
            {
                await DetachBankTransferlinesFromStatementAsync(accounting.BankTransferId!).ConfigureAwait(false);
                accounting.IsReconciled = false;
                accounting.DepositBatchId = null;
                accounting.BankStatementId = null;
                accounting.BankPostingStatus = "Not Booked";
                // Local time is stored.
                accounting.LastModified = DateTime.Now;
            }
            await detachDb.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        return new ReconcilePreparation(selectedBatch.OrganizationId, selectedBatch.BankAccountId);
    }

    // Books the statement lines that never got a matched deposit directly:
    // matched pairs first, then the remaining candidates on their own.
    public async Task BookUnmatchedTransferlinesAsync(CancellationToken cancellationToken = default)
    {
        // When there are no unmatched statement lines the method returns before loading candidates
        // or booking anything.
        var db = await CharitySyncContextService.CreateDbContextAsync().ConfigureAwait(false);
        var statementlines = await UnmatchedBookingWeb.LoadUnmatchedStatementlinesAsync(db).ConfigureAwait(false);
        if (statementlines.Count == 0)
        {
            return;
        }

        var candidates = await UnmatchedBookingWeb.LoadBookableCandidatesAsync(db).ConfigureAwait(false);
        // Automatic matching of giving transfers runs on the same context that loaded the lines
        // and candidates, before any pairs are derived.
        await UnmatchedBookingWeb.AutoMatchGivingTransfersAsync(db, statementlines, candidates).ConfigureAwait(false);

        // Transfer transactions are ensured for every transfer id in both lists before pairs are
        // derived and booked.
        await ReconciliationService.EnsureTransferTransactionsAsync(
            UnmatchedBookingWeb.CollectTransferIds([.. statementlines, .. candidates])).ConfigureAwait(false);

        var pairs = UnmatchedBookingWeb.DeriveTransferlinePairs(statementlines, candidates);
        // Booking uses a second, fresh context rather than the one used for loading and
        // auto-matching.
        var bookingDb = await CharitySyncContextService.CreateDbContextAsync().ConfigureAwait(false);
        var result = await UnmatchedBookingWeb.BookMatchedPairsAsync(bookingDb, pairs).ConfigureAwait(false);
        // Candidates left out of the booked pairs are then booked on their own, using the items
        // the pair booking returned.
        await UnmatchedBookingWeb.BookCandidatesAloneAsync(bookingDb, result.Items).ConfigureAwait(false);
        // Null transfer ids are dropped by OfType before the second ensure pass over the booked
        // items.
        await ReconciliationService.EnsureTransferTransactionsAsync(
            result.Items.Select(item => item.BankTransferId).OfType<string>().ToList()).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws InvalidOperationException for the first giving transfer whose platform fee does not
    /// fit its split. Other transfer types, and transfers whose breakdown variance is within 0.01,
    /// pass without checks.
    /// </summary>
    private static void ValidateReconciledTransferDetail(IReadOnlyList<RenvitraTransfer> visibleTransfers)
    {
        foreach (var transfer in visibleTransfers)
        {
            if (transfer.TransferType != TransferType.GivingTransfer)
            {
                continue;
            }

            // The breakdown is built from the total and the cash, card, debit and PayPal parts;
            // its variance is the amount the split does not explain.
            var breakdown = renvitraKernel.Services.MerchantAccountingBreakdown.FromSplit(
                transfer.TotalAmount,
                transfer.CashDepositAmount,
                transfer.CcAmount,
                transfer.DebitCardAmount,
                transfer.PaypalAmount);
            var storedVariance = Math.Abs(breakdown.VarianceAmount);
            if (storedVariance <= 0.01m)
            {
                continue;
            }

            // The expected platform fee is computed from the same five amounts, and stored fees
            // are compared with it within a 0.01 tolerance.
            var computedPlatformFee = renvitraKernel.Services.AccountingCalculations.ComputePlatformFee(
                transfer.TotalAmount,
                transfer.CashDepositAmount,
                transfer.CcAmount,
                transfer.DebitCardAmount,
                transfer.PaypalAmount);

            // For the transfer that is the same instance as RenvitraTransfer.Active, a missing fee
            // counts as zero; a fee under 0.01 or more than 0.01 away from the computed fee blocks
            // the reconcile.
            if (ReferenceEquals(RenvitraTransfer.Active, transfer)
                && (Math.Abs(RenvitraTransfer.Active.PlatformFee ?? 0m) < 0.01m
                    || Math.Abs((RenvitraTransfer.Active.PlatformFee ?? 0m) - computedPlatformFee) > 0.01m))
            {
                throw new InvalidOperationException($"Off-account giving transfer {transfer.Id} has {storedVariance:C2} variance not saved as PlatformFee with {transfer.TotalAmount:C2} on ThisBookingDate \u226460 DTD. Reconcile blocked because SD fee must equal 0.1% + $0.30 per slip \u2014 if not, recompute fees before reconcile.");
            }

            // Other transfers only fail when they carry a positive fee that differs by more than
            // 0.01, for example 1.35 stored against 1.30 computed; a null or zero fee passes.
            if (!ReferenceEquals(RenvitraTransfer.Active, transfer)
                && transfer.PlatformFee is > 0 && Math.Abs(transfer.PlatformFee.Value - computedPlatformFee) > 0.01m)
            {
                throw new InvalidOperationException($"Off-account giving transfer {transfer.Id} has PlatformFee {transfer.PlatformFee.Value:C2} with {transfer.TotalAmount:C2} on ThisBookingDate \u226460 DTD. Reconcile blocked because SD fee must equal 0.1% + $0.30 per slip \u2014 if not, recompute fees before reconcile.");
            }
        }
    }

    /// <summary>
    /// Splits a spreadsheet zip package into the first worksheet part and the parts to keep,
    /// dropping the shared strings part. The input stream is closed when the archive is disposed.
    /// </summary>
    private static async Task ReadWorkbookParts(
        Stream input,
        List<(string Path, string Content)> keepParts,
        List<(string Path, string Content)> worksheets,
        string? worksheetSharedStringsPath)
    {
        using var archive = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: false);
        // Entries are read in case-insensitive name order, so both lists come out in a stable
        // order.
        foreach (var entry in archive.Entries.OrderBy(item => item.FullName, StringComparer.OrdinalIgnoreCase))
        {
            await using var stream = entry.Open();
            using var reader = new StreamReader(stream);
            var content = await reader.ReadToEndAsync();

            // Only the part at exactly "xl/worksheets/sheet1.xml" goes into worksheets.
            if (entry.FullName.Equals("xl/worksheets/sheet1.xml", StringComparison.OrdinalIgnoreCase))
            {
                worksheets.Add((entry.FullName, content));
            }
            else if (entry.FullName.Equals(worksheetSharedStringsPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            else
            {
                keepParts.Add((entry.FullName, content));
            }
        }
    }

    /// <summary>
    /// Follows the package relationships from the first sheet listed in workbook.xml to its rels
    /// file and returns the shared strings target resolved against the sheet's directory. It
    /// returns null when any part, relationship or target along the way is missing.
    /// </summary>
    private static async Task<string?> FindWorksheetSharedStringsPath(Stream input)
    {
        // The archive leaves the input open, so the same stream is still usable after this method
        // returns.
        using var archive = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
        var workbookEntry = archive.GetEntry("xl/workbook.xml");
        var workbookRelsEntry = archive.GetEntry("xl/_rels/workbook.xml.rels");
        // These are the namespace of the sheet's relationship id attribute and the relationship
        // type URI of a shared strings part.
        const string workbookRelNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string sharedStringsRelationshipType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings";

        if (workbookEntry is null || workbookRelsEntry is null)
        {
            return null;
        }

        await using var workbookStream = workbookEntry.Open();
        var workbook = await XDocument.LoadAsync(workbookStream, LoadOptions.None, CancellationToken.None);
        XNamespace workbookMain = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // Only the first sheet element under sheets is used; its relationship id then selects the
        // matching entry in the workbook rels.
        var firstSheet = workbook.Root?.Element(workbookMain + "sheets")?.Element(workbookMain + "sheet");
        var firstSheetRelId = firstSheet?.Attribute(XName.Get("id", workbookRelNamespace))?.Value;

        await using var workbookRelsStream = workbookRelsEntry.Open();
        var workbookRels = await XDocument.LoadAsync(workbookRelsStream, LoadOptions.None, CancellationToken.None);
        XNamespace packageRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        var sheetRel = workbookRels.Root?
            .Elements(packageRel + "Relationship")
            .FirstOrDefault(item => item.Attribute("Id")?.Value == firstSheetRelId);
        var sheetTarget = sheetRel?.Attribute("Target")?.Value;
        if (string.IsNullOrWhiteSpace(sheetTarget))
        {
            return null;
        }

        // The fallback "xl" applies only when GetDirectoryName returns null; a target with no
        // directory gives an empty string and takes the "xl/_rels" branch below.
        var worksheetDir = Path.GetDirectoryName(sheetTarget) ?? "xl";
        var worksheetFile = Path.GetFileName(sheetTarget);
        // Example: a target of "sheet1.xml" has no directory, so the rels path becomes
        // "xl/_rels/sheet1.xml.rels".
        var worksheetRelsPath = string.IsNullOrWhiteSpace(worksheetDir)
            ? $"xl/_rels/{worksheetFile}.rels"
            : $"{worksheetDir}/_rels/{worksheetFile}.rels";
        var worksheetRelsEntry = archive.GetEntry(worksheetRelsPath);
        if (worksheetRelsEntry is null)
        {
            return null;
        }

        await using var worksheetRelsStream = worksheetRelsEntry.Open();
        var worksheetRelsDoc = await XDocument.LoadAsync(worksheetRelsStream, LoadOptions.None, CancellationToken.None);
        // The first relationship of the shared strings type is taken; any further ones are
        // ignored.
        var sharedStringsRel = worksheetRelsDoc.Root?
            .Elements(packageRel + "Relationship")
            .FirstOrDefault(item => item.Attribute("Type")?.Value == sharedStringsRelationshipType);
        var sharedStringsTarget = sharedStringsRel?.Attribute("Target")?.Value;
        if (string.IsNullOrWhiteSpace(sharedStringsTarget))
        {
            return null;
        }

        // Without a sheet directory only the file name of the target is returned; otherwise the
        // joined path has backslashes turned into forward slashes, matching zip entry names.
        return string.IsNullOrWhiteSpace(worksheetDir)
            ? Path.GetFileName(sharedStringsTarget)
            : $"{worksheetDir}/{sharedStringsTarget}".Replace("\\", "/");
    }

    /// <summary>
    /// Builds a cell whose text sits inside the cell as an inline string, so it needs no shared
    /// strings table; the reference goes into the r attribute unchanged.
    /// </summary>
    private static XElement BuildInlineStringCell(string reference, string value, XNamespace main)
    {
        return new XElement(
            main + "c",
            new XAttribute("r", reference),
            new XAttribute("t", "inlineStr"),
            new XElement(
                main + "is",
                new XElement(main + "t", value)));
    }
}
