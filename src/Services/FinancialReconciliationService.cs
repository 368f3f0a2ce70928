/*
 * Reconciles a bank account's books with its statement. Deposit, clearing, statement-matching,
 * finalize and reopen writes are handed to the posting and statement services. The read and
 * suggestion paths query the database through a fresh context from the factory on each call.
 * Suggestions are built by collecting every uncleared, unreconciled book item for the account as a
 * signed candidate (deposit batches, ungrouped income groups, expenses or whole payments, and
 * adjustment legs). Each statement row then greedily claims its best fit. The aging helpers reuse
 * the same income grouping to total undeposited money by age.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public sealed partial class FinancialReconciliationService
{
    private readonly IDbContextFactory<CharitySyncDbContext> _factory;
    /// <summary>
    /// Can hold null even though the type is non-nullable, because the constructor accepts a
    /// missing service; read it only through PostingService, which throws instead.
    /// </summary>
    private readonly IFinancialPostingService _postingService;
    private readonly IFinancialStatementService? _statementService;

    public FinancialReconciliationService(IDbContextFactory<CharitySyncDbContext> factory, IFinancialPostingService? postingService = null, IFinancialStatementService? statementService = null)
    {
        _factory = factory;
        _postingService = postingService!;
        _statementService = statementService;
    }

    /// <summary>
    /// Uses the explicitly supplied statement service first, then the posting service if that one
    /// also implements the statement interface; with neither available, every statement operation
    /// fails before touching data.
    /// </summary>
    private IFinancialStatementService StatementService =>
        _statementService ?? _postingService as IFinancialStatementService
        ?? throw new InvalidOperationException("Atomic statement posting is not configured. No bank records were changed. Restart the updated app and synchronize before retrying.");

    private IFinancialPostingService PostingService =>
        _postingService ?? throw new InvalidOperationException("Atomic financial posting is not configured. No bank records were changed. Restart the updated app and synchronize before retrying.");

    public Task<FinancialPostingResult> SetClearedAsync(string organizationId, string tableName, string recordId, bool cleared, CancellationToken cancellationToken = default) =>
        PostingService.SetClearedAsync(organizationId, tableName, recordId, cleared, cancellationToken);

    /// <summary>
    /// Collapses income rows into one transaction per group: the date is the earliest deposit date
    /// (or donation date when none), the amount is the sum, and the text is the first row's notes.
    /// For example, split incomes of 40 and 60 become one 100 entry keyed by the split id, labelled
    /// "Split income transaction" when neither has notes.
    /// </summary>
    private static async Task<List<GroupedIncomeTransaction>> GroupIncomeTransactionsAsync(CharitySyncDbContext db, string organizationId, IReadOnlyList<IncomeEntity> rows, CancellationToken cancellationToken)
    {
        if (rows.Count == 0) return new();
        var groupByIncome = await LoadIncomeGroupMapAsync(db, organizationId, rows, cancellationToken).ConfigureAwait(false);
        // Rows with no group entry fall back to their own income id, so an unsplit income forms a
        // group of one.
        return rows.GroupBy(item => groupByIncome.GetValueOrDefault(item.IncomeId, item.IncomeId), StringComparer.Ordinal)
            .Select(group => new GroupedIncomeTransaction(group.Key, group.Min(item => item.DepositDate ?? item.DonationDate), group.First().Notes ?? (group.Count() > 1 ? "Split income transaction" : "Income transaction"), group.Sum(item => item.Amount))).ToList();
    }

    /// <summary>
    /// Maps each income id to a group id: first from split-allocation records that name it in
    /// either slot, then overridden by any explicit IncomeGroupId on the row itself.
    /// </summary>
    private static async Task<Dictionary<string, string?>> LoadIncomeGroupMapAsync(CharitySyncDbContext db, string organizationId, IReadOnlyList<IncomeEntity> rows, CancellationToken cancellationToken)
    {
        if (rows.Count == 0) return new(StringComparer.Ordinal);
        var ids = rows.Select(item => item.IncomeId).ToHashSet(StringComparer.Ordinal);
        // An income named by several split records keeps the id of whichever record the query
        // returns first for it; blank second slots are dropped before grouping.
        var splitMembership = (await db.IncomeSplitFundAllocations.AsNoTracking().Where(item => item.OrganizationId == organizationId && (ids.Contains(item.IncomeId1) || (item.IncomeId2 != null && ids.Contains(item.IncomeId2)))).ToListAsync(cancellationToken).ConfigureAwait(false))
            .SelectMany(split => new[] { split.IncomeId1, split.IncomeId2 }.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => new { IncomeId = id!, GroupId = split.IncomeSplitFundAllocationEntityId }))
            .GroupBy(item => item.IncomeId, StringComparer.Ordinal).ToDictionary(group => group.Key, group => (string?)group.First().GroupId, StringComparer.Ordinal);
        // Explicit group ids run last so they win over split membership.
        foreach (var explicitGroup in rows.Where(i => !string.IsNullOrWhiteSpace(i.IncomeGroupId))) splitMembership[explicitGroup.IncomeId] = explicitGroup.IncomeGroupId!;
        return splitMembership;
    }

    /// <summary>
    /// Whole calendar days between the two dates, ignoring time of day; a transaction dated after
    /// asOf counts as age 0 rather than negative.
    /// </summary>
    private static int AgeInDays(DateTime asOf, DateTime transactionDate) => Math.Max(0, (asOf.Date - transactionDate.Date).Days);

    /// <summary>
    /// Both bounds are inclusive, so with buckets 0–7 and 8–30 a transaction exactly eight days
    /// before asOf lands only in the second one.
    /// </summary>
    private static UndepositedAgingBucket CreateAgingBucket(string label, IReadOnlyCollection<GroupedIncomeTransaction> transactions, DateTime asOf, int minimumAge, int maximumAge)
    {
        var grouped = transactions.Where(item => AgeInDays(asOf, item.TransactionDate) >= minimumAge && AgeInDays(asOf, item.TransactionDate) <= maximumAge).ToList();
        return new UndepositedAgingBucket(label, grouped.Count, grouped.Sum(item => item.Amount));
    }
    /// <summary>
    /// Fixed labels in display order with zero counts and totals, used when there is nothing to
    /// age.
    /// </summary>
    private static IReadOnlyList<UndepositedAgingBucket> CreateEmptyAgingBuckets() => [new("0–7 days", 0, 0m), new("8–30 days", 0, 0m), new("31–60 days", 0, 0m), new("61+ days", 0, 0m)];
    /// <summary>
    /// The posting service does the work; its result is reshaped into the batch id, total and
    /// allocation count.
    /// </summary>
    public async Task<DepositBatchResult> CreateDepositBatchAsync(string organizationId, string bankAccountId, DateTime depositDate, string? reference, IEnumerable<string> selectedIncomeIds, string? postedByMemberId, CancellationToken cancellationToken = default)
    {
        var result = await PostingService.CreateDepositAsync(organizationId, bankAccountId, depositDate, reference, selectedIncomeIds, postedByMemberId, cancellationToken).ConfigureAwait(false);
        return new DepositBatchResult(result.GroupId, result.TotalAmount, result.AllocationCount);
    }

    /// <summary>
    /// Reuses the full statement review and keeps only its preview, so both always agree.
    /// </summary>
    public async Task<ReconciliationPreview> PreviewAsync(string organizationId, string bankStatementCycleId, CancellationToken cancellationToken = default) =>
        (await LoadStatementReviewAsync(organizationId, bankStatementCycleId, cancellationToken).ConfigureAwait(false)).Preview;

    /// <summary>
    /// Reads the cycle and builds the review inside one database transaction so all the queries see
    /// a consistent set of rows; the transaction is disposed without a commit.
    /// </summary>
    public async Task<StatementReview> LoadStatementReviewAsync(string organizationId, string bankStatementCycleId, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var cycle = await LoadCycleAsync(db, organizationId, bankStatementCycleId, cancellationToken).ConfigureAwait(false);
        return await BuildStatementReviewAsync(db, cycle, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the account's deposit batches newest first, each with the number of incomes currently
    /// pointing at it.
    /// </summary>
    public async Task<IReadOnlyList<DepositBatchSummary>> LoadDepositBatchesAsync(string organizationId, string bankAccountId, CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var batches = await db.DepositBatches
            .AsNoTracking()
            .Where(item =>
                item.OrganizationId == organizationId &&
                item.BankAccountId == bankAccountId)
            .OrderByDescending(item => item.DepositDate)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // One grouped query counts incomes per batch across the organisation; batches with no
        // linked incomes get a count of 0.
        var counts = await db.Incomes
            .AsNoTracking()
            .Where(item =>
                item.OrganizationId == organizationId &&
                item.DepositBatchId != null)
            .GroupBy(item => item.DepositBatchId!)
            .Select(group => new
            {
                DepositBatchId = group.Key,
                Count = group.Count()
            })
            .ToDictionaryAsync(item => item.DepositBatchId, item => item.Count, cancellationToken)
            .ConfigureAwait(false);

        return batches.Select(batch => new DepositBatchSummary(
            batch.DepositBatchId,
            batch.DepositDate,
            batch.Reference ?? string.Empty,
            batch.TotalAmount,
            counts.GetValueOrDefault(batch.DepositBatchId, 0),
            batch.IsReversed,
            batch.ReversalReason)).ToList();
    }

    public async Task UpdateDepositBatchAsync(string organizationId, string depositBatchId, DateTime depositDate, string? reference, CancellationToken cancellationToken = default) =>
        await PostingService.UpdateDepositAsync(organizationId, depositBatchId, depositDate, reference, cancellationToken).ConfigureAwait(false);

    public async Task ReverseDepositBatchAsync(string organizationId, string depositBatchId, string reason, string? reversedByMemberId, CancellationToken cancellationToken = default) =>
        await PostingService.ReverseDepositAsync(organizationId, depositBatchId, reason, reversedByMemberId, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Captures the batch date, reference and income ids before reversing, so the caller can
    /// rebuild an equivalent deposit from the returned draft. A batch already reversed is refused
    /// before any write.
    /// </summary>
    public async Task<DepositCorrectionDraft> ReverseForCorrectionAsync(string organizationId, string depositBatchId, string reason, string? reversedByMemberId, CancellationToken cancellationToken = default)
    {
        var slip = await LoadDepositSlipAsync(organizationId, depositBatchId, cancellationToken).ConfigureAwait(false);
        if (slip.Batch.IsReversed)
        {
            throw new InvalidOperationException("This deposit has already been reversed.");
        }

        await ReverseDepositBatchAsync(organizationId, depositBatchId, reason, reversedByMemberId, cancellationToken).ConfigureAwait(false);
        return new DepositCorrectionDraft(
            depositBatchId,
            slip.Batch.DepositDate,
            slip.Batch.Reference,
            slip.Lines.Select(line => line.IncomeId).ToList());
    }

    /// <summary>
    /// Builds a printable slip for one batch. Lines come from the snapshot allocations recorded at
    /// deposit time, ordered by donation date. The line count in the summary is the number of slip
    /// lines, not the live income count.
    /// </summary>
    public async Task<DepositSlip> LoadDepositSlipAsync(
    string organizationId,
    string depositBatchId,
    CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var batch = await db.DepositBatches
            .AsNoTracking()
            .SingleOrDefaultAsync(item =>
                item.OrganizationId == organizationId &&
                item.DepositBatchId == depositBatchId,
                cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("The selected deposit could not be found.");

        // Global query filters are bypassed here and below so an account or allocation those
        // filters would hide still appears on the slip; a missing account name falls back to a
        // generic label.
        var accountName = await db.BankAccounts
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(account =>
                account.OrganizationId == organizationId &&
                account.BankAccountId == batch.BankAccountId)
            .Select(account => account.AccountName)
            .SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false)
            ?? "Bank account";

        var allocations = await db.DepositBatchAllocations
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(allocation =>
                allocation.OrganizationId == organizationId &&
                allocation.DepositBatchId == depositBatchId)
            .OrderBy(allocation => allocation.DonationDate)
            .Select(allocation => new DepositSlipLine(
                allocation.IncomeId,
                allocation.DonationDate,
                allocation.DescriptionSnapshot ?? "Income transaction",
                allocation.AmountSnapshot))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // With no snapshot allocations, the slip falls back to the incomes that currently
        // reference the batch, using their live notes and amounts.
        if (allocations.Count == 0)
        {
            allocations = await db.Incomes
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(income =>
                    income.OrganizationId == organizationId &&
                    income.DepositBatchId == depositBatchId)
                .OrderBy(income => income.DonationDate)
                .Select(income => new DepositSlipLine(
                    income.IncomeId,
                    income.DonationDate,
                    income.Notes ?? "Income transaction",
                    income.Amount))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        var summary = new DepositBatchSummary(
            batch.DepositBatchId,
            batch.DepositDate,
            batch.Reference ?? string.Empty,
            batch.TotalAmount,
            allocations.Count,
            batch.IsReversed,
            batch.ReversalReason);

        return new DepositSlip(summary, accountName, allocations);
    }



    /// <summary>
    /// Returns one suggestion per statement row, in row order; an empty row list returns
    /// immediately without opening a context.
    /// </summary>
    public async Task<IReadOnlyList<StatementMatchSuggestion>> SuggestStatementMatchesAsync(
        string organizationId,
        string bankAccountId,
        IReadOnlyList<BankStatementImportRow> rows,
        CancellationToken cancellationToken = default)
    {
        if (rows.Count == 0)
        {
            return [];
        }

        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Candidates are this account's live bank items that are neither cleared nor reconciled,
        // in bank signs: receipts positive, payments negative.
        var incomes = await db.Incomes.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && item.BankAccountId == bankAccountId
                && !item.IsDeleted && !item.Cleared && item.ReconciledBankStatementCycleId == null)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Reversed or deleted batches are excluded; the next step also drops batches that no
        // uncleared, unreconciled income points to.
        var batches = await db.DepositBatches.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && item.BankAccountId == bankAccountId
                && !item.IsDeleted && !item.IsReversed)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var candidates = batches
            .Where(batch => incomes.Any(item => item.DepositBatchId == batch.DepositBatchId))
            .Select(batch => new MatchCandidate(StatementMatchKind.DepositBatch, batch.DepositBatchId, batch.DepositDate,
                batch.TotalAmount, batch.Reference ?? "Deposit", false))
            .ToList();
        // Only incomes outside any deposit batch are offered individually, after grouping splits,
        // so a deposited income is matched only through its batch.
        candidates.AddRange((await GroupIncomeTransactionsAsync(db, organizationId,
                incomes.Where(item => string.IsNullOrWhiteSpace(item.DepositBatchId)).ToList(), cancellationToken).ConfigureAwait(false))
            .Select(group => new MatchCandidate(StatementMatchKind.IncomeTransaction, group.RecordId, group.TransactionDate,
                group.Amount, group.Description, false)));
        var expenses = await db.BudgetExpenses.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && item.BankAccountId == bankAccountId
                && !item.IsDeleted && !item.Cleared && item.ReconciledBankStatementCycleId == null)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Lines of one payment are matched as the whole payment; a line without a payment header
        // stands alone.
        candidates.AddRange(expenses.GroupBy(item => item.ExpenseTransactionId ?? string.Empty, StringComparer.Ordinal)
            .SelectMany(group => group.Key.Length == 0
                ? group.Select(item => new MatchCandidate(StatementMatchKind.Expense, item.BudgetExpenseId, item.DateOccurred,
                    -item.Amount, item.Vendor ?? item.Description ?? "Expense", false, item.Memo, item.Description))
                : [new MatchCandidate(StatementMatchKind.ExpenseTransaction, group.Key, group.Min(item => item.DateOccurred),
                    -group.Sum(item => item.Amount), group.First().Vendor ?? group.First().Description ?? "Payment", false,
                    group.First().Memo, group.First().Description, group.Max(item => item.DateOccurred))]));
        // Adjustments touching the account on either side are loaded. Only their legs on this
        // account that are uncleared and unreconciled become candidates, keyed as adjustment id
        // plus "|" plus leg so the two legs stay distinct.
        var adjustments = await db.FinancialAdjustments.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && !item.IsDeleted
                && (item.SourceBankAccountId == bankAccountId || item.DestinationBankAccountId == bankAccountId))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        candidates.AddRange(adjustments.SelectMany(FinancialAdjustmentService.GetBankLegs)
            .Where(leg => leg.BankAccountId == bankAccountId && !leg.Cleared && string.IsNullOrWhiteSpace(leg.ReconciledBankStatementCycleId))
            .Select(leg => new MatchCandidate(StatementMatchKind.FinancialAdjustment, leg.FinancialAdjustmentId + "|" + leg.Leg,
                leg.EffectiveDate, leg.Amount, leg.Description, false)));

        // Each book item is suggested for one statement row at most. Among candidates of the same
        // amount the nearest date wins, then the one sharing more words with the bank text.
        var used = new HashSet<string>(StringComparer.Ordinal);
        // Rows are processed in order, so an earlier row claims a shared candidate before a later
        // row can.
        var suggestions = new List<StatementMatchSuggestion>();
        foreach (var row in rows)
        {
            // Candidates already claimed are keyed by kind and id together, since ids of different
            // kinds could coincide. The last ordering on id makes ties deterministic.
            var fits = candidates
                .Where(candidate => !used.Contains(candidate.Kind + "/" + candidate.Id)
                    && Math.Abs(candidate.Amount - row.Amount) < ReconciliationTolerance
                    && CanSuggestMatch(row, candidate))
                .OrderBy(candidate => Math.Abs((candidate.Date.Date - row.TransactionDate.Date).Days))
                .ThenByDescending(candidate => TextAffinity(row.Description, candidate.Description + " " + candidate.Memo))
                .ThenBy(candidate => candidate.Id, StringComparer.Ordinal)
                .ToList();
            // A row with no fitting candidate is still returned, with no match and marked for
            // review.
            if (fits.Count == 0)
            {
                suggestions.Add(new StatementMatchSuggestion(row, StatementMatchKind.None, null, null, "Review"));
                continue;
            }

            // Example: a row of -125.00 with two unclaimed 125.00 expenses one and three days away
            // takes the nearer one, but is marked "Review" because two fitted.
            var best = fits[0];
            used.Add(best.Kind + "/" + best.Id);
            // Only a single fitting item is selected by default; a choice among several is left
            // for review.
            suggestions.Add(new StatementMatchSuggestion(row, best.Kind, best.Id,
                $"{best.Description} ({best.Date:d}, {best.Amount:C})", fits.Count == 1 ? "High" : "Review"));
        }

        return suggestions;
    }

    /// <summary>
    /// True only for positive amounts whose trimmed, case-folded text is exactly one of the three
    /// generic deposit phrases.
    /// </summary>
    private static bool IsCashCheckDeposit(BankStatementImportRow row) =>
        row.Amount > 0m &&
        row.Description.Trim().ToUpperInvariant() is "DEPOSIT" or "CASH DEPOSIT" or "CHECK DEPOSIT";

    /// <summary>
    /// Decides whether a candidate of equal amount may be offered for a row. Zero-amount rows and
    /// rows flagged with a balance discrepancy never receive suggestions.
    /// </summary>
    private static bool CanSuggestMatch(BankStatementImportRow row, MatchCandidate candidate)
    {
        if (row.Amount == 0m || row.HasBalanceDiscrepancy)
        {
            return false;
        }

        // Only single expense lines go through the check-reference test, once with the first date
        // and once with the last; for a lone line both dates are the same.
        if (candidate.Kind == StatementMatchKind.Expense)
        {
            var candidateLastDate = candidate.LastDate ?? candidate.Date;
            return BankCheckReference.CanMatch(row.Description, candidate.Date, row.TransactionDate, candidate.LedgerDescription, candidate.Memo) &&
                   BankCheckReference.CanMatch(row.Description, candidateLastDate, row.TransactionDate, candidate.LedgerDescription, candidate.Memo);
        }

        // Every other kind, including grouped payments, is refused for a row that carries a check
        // reference.
        if (row.CheckReference is not null)
        {
            return false;
        }

        // Both the earliest and latest dates must be within five days of the row. For example,
        // payment lines dated four days before and two days after the row fit, but a line seven
        // days before rejects the whole payment.
        var candidateLastDateForRegularMatch = candidate.LastDate ?? candidate.Date;
        return Math.Abs((candidate.Date.Date - row.TransactionDate.Date).Days) <= 5 &&
               Math.Abs((candidateLastDateForRegularMatch.Date - row.TransactionDate.Date).Days) <= 5;
    }

    /// <summary>
    /// Applies selected matches to one saved statement cycle; a blank cycle id throws before the
    /// statement service is reached, and no import document is passed.
    /// </summary>
    public Task<int> ApplyStatementMatchesAsync(
        string organizationId,
        string bankAccountId,
        IEnumerable<StatementMatchSuggestion> suggestions,
        CancellationToken cancellationToken = default,
        string? bankStatementCycleId = null) =>
        StatementService.MatchStatementAsync(organizationId, bankAccountId, RequireSelectedCycle(bankStatementCycleId), suggestions, null, null, cancellationToken);

    /// <summary>
    /// Same path as ApplyStatementMatchesAsync but also hands over the parsed document and file
    /// name, so the import receipt is stored together with the matches.
    /// </summary>
    public Task<int> ApplyStatementImportAsync(string organizationId, string bankAccountId, BankStatementImportDocument document, string fileName, IEnumerable<StatementMatchSuggestion> suggestions, string? importedByMemberId, CancellationToken cancellationToken = default, string? bankStatementCycleId = null) =>
        StatementService.MatchStatementAsync(organizationId, bankAccountId, RequireSelectedCycle(bankStatementCycleId), suggestions, document, fileName, cancellationToken);

    /// <summary>
    /// Null, empty or whitespace-only ids are all rejected with the same message.
    /// </summary>
    private static string RequireSelectedCycle(string? id) => string.IsNullOrWhiteSpace(id) ? throw new InvalidOperationException("Select one saved statement month before applying matches. No bank records were changed.") : id;

    /// <summary>
    /// Detects a file already imported for this account by its fingerprint; the same file on
    /// another account is not counted.
    /// </summary>
    public async Task<bool> HasImportedStatementAsync(
        string organizationId,
        string bankAccountId,
        string fileFingerprint,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        return await db.BankStatementImportSessions
            .AsNoTracking()
            .AnyAsync(session =>
                session.OrganizationId == organizationId &&
                session.BankAccountId == bankAccountId &&
                session.FileFingerprint == fileFingerprint,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Always returns a faulted task and writes nothing, so receipts can only be recorded through
    /// the combined import-and-match call.
    /// </summary>
    public Task RecordStatementImportAsync(
        string organizationId,
        string bankAccountId,
        BankStatementImportDocument document,
        string fileName,
        int appliedMatchCount,
        string? importedByMemberId,
        CancellationToken cancellationToken = default) =>
        Task.FromException(new InvalidOperationException("An import receipt must be recorded together with its selected statement matches. Use the atomic statement import operation; no records were changed."));

    /// <summary>
    /// Keeps only the file name part of a supplied path, stores null for a blank name, and stamps
    /// the import time as Unix seconds in UTC.
    /// </summary>
    private static BankStatementImportSessionEntity CreateStatementImportSession(
        string organizationId,
        string bankAccountId,
        BankStatementImportDocument document,
        string fileName,
        int appliedMatchCount,
        string? importedByMemberId) =>
        new()
        {
            OrganizationId = organizationId,
            BankAccountId = bankAccountId,
            FileFingerprint = document.FileFingerprint,
            ProfileName = document.ProfileName,
            FileName = string.IsNullOrWhiteSpace(fileName) ? null : Path.GetFileName(fileName),
            RowCount = document.Rows.Count,
            AppliedMatchCount = appliedMatchCount,
            ImportedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ImportedByMemberId = importedByMemberId
        };

    /// <summary>
    /// Finalizes through the statement service first, then rebuilds the preview in a new context so
    /// the returned figures reflect the finalized state.
    /// </summary>
    public async Task<ReconciliationPreview> FinalizeAsync(string organizationId, string bankStatementCycleId, string? reconciledByMemberId, CancellationToken cancellationToken = default)
    {
        await StatementService.FinalizeStatementAsync(organizationId, bankStatementCycleId, cancellationToken).ConfigureAwait(false);
        return await PreviewAsync(organizationId, bankStatementCycleId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The reopen is delegated to the statement service with the cycle and reason.
    /// </summary>
    public Task ReopenAsync(string organizationId, string bankStatementCycleId, string? reason, string? reopenedByMemberId, CancellationToken cancellationToken = default) =>
        StatementService.ReopenStatementAsync(organizationId, bankStatementCycleId, reason, cancellationToken);

}
