/*
 * Reads and writes expense allocations and their payment headers, opening a short-lived DbContext
 * from the factory for each call. The load methods return untracked rows: reference lists filtered
 * by organization, and expenses with fund and account names filled in and header state copied onto
 * grouped rows. SaveAsync handles a single ungrouped expense, SaveTransactionAsync a whole grouped
 * payment, and DeleteAsync soft-deletes either kind. Each write first runs, in order, the
 * pending-posting guard, the editability checks, the correction check and the period-open checks,
 * then calls SaveChangesAsync once. Clearing is handed to the optional posting service.
 */
using System.ComponentModel.DataAnnotations;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Helpers;
using Microsoft.EntityFrameworkCore;

using CharitySync.ViewModels;

namespace CharitySync.Services;

/// <summary>
/// The posting service defaults to null, and only SetClearedAsync uses it, so every other method
/// works without it.
/// </summary>
public sealed class ExpenseApplicationService(
    IDbContextFactory<CharitySyncDbContext> factory,
    IFinancialPostingService? postingService = null) : IExpenseApplicationService
{
    private readonly IDbContextFactory<CharitySyncDbContext> _factory = factory;
    /// <summary>
    /// Stays null when no posting service is supplied; SetClearedAsync checks it before it opens a
    /// context.
    /// </summary>
    private readonly IFinancialPostingService? _postingService = postingService;

    /// <summary>
    /// A blank organizationId turns off every filter: categories, funds and accounts come back for
    /// all organizations, and the defaults and default fund name are null.
    /// </summary>
    public async Task<ExpenseReferenceData> LoadReferenceDataAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var categories = await db.BudgetCategories.AsNoTracking()
            .Where(category => string.IsNullOrWhiteSpace(organizationId)
                || category.OrganizationId == organizationId)
            .OrderBy(category => category.Name)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var fundsQuery = db.Funds.AsNoTracking();
        var accountsQuery = db.BankAccounts.AsNoTracking();
        // Fund and account filters are added only when an organization is given, which matches the
        // category predicate above.
        if (!string.IsNullOrWhiteSpace(organizationId))
        {
            fundsQuery = fundsQuery.Where(fund => fund.OrganizationId == organizationId);
            accountsQuery = accountsQuery.Where(account => account.OrganizationId == organizationId);
        }

        // SingleOrDefaultAsync throws if an organization has more than one defaults row, and
        // returns null if it has none.
        var defaults = string.IsNullOrWhiteSpace(organizationId)
            ? null
            : await db.OrganizationFinancialDefaults.AsNoTracking()
                .SingleOrDefaultAsync(item => item.OrganizationId == organizationId, cancellationToken)
                .ConfigureAwait(false);
        // Looks up the default fund by id alone, without an organization filter; the name is null
        // when no default is set or the fund no longer exists.
        var defaultFundName = string.IsNullOrWhiteSpace(defaults?.DefaultFundId)
            ? null
            : await db.Funds.AsNoTracking()
                .Where(item => item.FundId == defaults.DefaultFundId)
                .Select(item => item.Name)
                .SingleOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

        // The fund and account queries run here, one after another in argument order, on the same
        // context that served the earlier lookups.
        return new ExpenseReferenceData(
            categories,
            await fundsQuery.OrderBy(fund => fund.Name).ToListAsync(cancellationToken).ConfigureAwait(false),
            await accountsQuery.OrderBy(account => account.AccountName).ToListAsync(cancellationToken).ConfigureAwait(false),
            defaults?.DefaultFundId,
            defaultFundName);
    }

    /// <summary>
    /// Returns untracked rows, newest DateOccurred first. Name, approval, receipt and deletion
    /// values set here change only the returned objects and are never saved.
    /// </summary>
    public async Task<IReadOnlyList<BudgetExpenseEntity>> LoadExpensesAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var expenses = await db.BudgetExpenses.AsNoTracking()
            .Where(item => string.IsNullOrWhiteSpace(organizationId)
                || item.OrganizationId == organizationId)
            .OrderByDescending(item => item.DateOccurred)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The fund and bank account names the list shows.
        var fundNames = await db.Funds.AsNoTracking()
            .Where(item => string.IsNullOrWhiteSpace(organizationId) || item.OrganizationId == organizationId)
            .ToDictionaryAsync(item => item.FundId, item => item.Name, cancellationToken).ConfigureAwait(false);
        var accountNames = await db.BankAccounts.AsNoTracking()
            .Where(item => string.IsNullOrWhiteSpace(organizationId) || item.OrganizationId == organizationId)
            .ToDictionaryAsync(item => item.BankAccountId, item => item.AccountName, cancellationToken).ConfigureAwait(false);
        // A null id becomes an empty-string key, so GetValueOrDefault gives a null name both for a
        // missing id and for an unknown one.
        foreach (var expense in expenses)
            (expense.FundName, expense.BankAccountName) = (fundNames.GetValueOrDefault(expense.FundId ?? string.Empty), accountNames.GetValueOrDefault(expense.BankAccountId ?? string.Empty));

        // A grouped allocation takes its lifecycle state from its payment header.
        var transactionIds = expenses
            .Where(item => !string.IsNullOrWhiteSpace(item.ExpenseTransactionId))
            .Select(item => item.ExpenseTransactionId!)
            .ToList();
        // When no row belongs to a payment group, the header query is skipped.
        if (transactionIds.Count > 0)
        {
            // Headers are keyed by id, so each grouped row does one dictionary lookup.
            var headers = await db.ExpenseTransactions.AsNoTracking()
                .Where(item => (string.IsNullOrWhiteSpace(organizationId)
                        || item.OrganizationId == organizationId)
                    && transactionIds.Contains(item.ExpenseTransactionId))
                .ToDictionaryAsync(item => item.ExpenseTransactionId, cancellationToken)
                .ConfigureAwait(false);
            foreach (var expense in expenses)
            {
                // If the header is soft-deleted, the row is shown as deleted with the header's
                // timestamp even when its own flag is false; in that case status and receipt are
                // not copied.
                if (expense.ExpenseTransactionId is not null
                    && headers.TryGetValue(expense.ExpenseTransactionId, out var header)
                    && header.IsDeleted)
                {
                    expense.IsDeleted = true;
                    expense.DeletedAtUtc = header.DeletedAtUtc;
                }
                else if (expense.ExpenseTransactionId is not null
                    && headers.TryGetValue(expense.ExpenseTransactionId, out header))
                {
                    // A live header replaces the row's approval status, receipt and vendor id, so
                    // every allocation in a group shows the same values.
                    expense.ApprovalStatus = header.ApprovalStatus;
                    (expense.ReceiptUri, expense.ReceiptDescription, expense.ExpenseVendorId) = (header.ReceiptUri, header.ReceiptDescription, header.ExpenseVendorId);
                }
            }
        }

        return expenses;
    }

    /// <summary>
    /// Inserts or updates one ungrouped expense; grouped allocations are rejected and must go
    /// through SaveTransactionAsync.
    /// </summary>
    public async Task SaveAsync(
        BudgetExpenseEntity expense,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // FindAsync looks only at the key and returns a tracked row from any organization, which
        // is why ownership is checked below.
        var existing = await db.BudgetExpenses
            .FindAsync([expense.BudgetExpenseId], cancellationToken)
            .ConfigureAwait(false);
        // Runs before any other check, using the incoming expense's organization and id.
        await FinancialPendingPostingGuard.RequireNoPendingAsync(db,
            expense.OrganizationId, [("BudgetExpenses", expense.BudgetExpenseId)], cancellationToken)
            .ConfigureAwait(false);
        // Stops an update from moving an existing row to another organization or overwriting it
        // there.
        if (existing is not null && existing.OrganizationId != expense.OrganizationId)
            throw new InvalidOperationException("This expense belongs to another organization. Refresh the selected organization before saving.");
        // Rejects the save when either the incoming or the stored row has a group id, so a row
        // can't be moved into or out of a payment here.
        if (!string.IsNullOrWhiteSpace(expense.ExpenseTransactionId)
            || !string.IsNullOrWhiteSpace(existing?.ExpenseTransactionId))
            throw new InvalidOperationException("Save this complete payment through its transaction editor; individual grouped allocations cannot be saved separately.");
        // Both the stored and the incoming state are checked, so a row that is already cleared is
        // blocked, and so is an incoming row that marks itself cleared, deleted or reconciled.
        EnsurePaymentEditable(existing is null
            ? [expense]
            : [existing, expense]);
        // Matches corrections only against this expense's id.
        await EnsureNoPaymentAdjustmentAsync(db, expense.OrganizationId,
            [expense.BudgetExpenseId], cancellationToken).ConfigureAwait(false);
        // The period check runs on the old account and date and again on the new ones, so a move
        // between periods is checked at both ends.
        if (existing is not null)
            await FinancialReconciliationService.EnsurePeriodOpenAsync(db,
                existing.OrganizationId, existing.BankAccountId, existing.DateOccurred,
                cancellationToken).ConfigureAwait(false);
        await FinancialReconciliationService.EnsurePeriodOpenAsync(db,
            expense.OrganizationId, expense.BankAccountId, expense.DateOccurred, cancellationToken)
            .ConfigureAwait(false);

        // SetValues copies every matching property of the incoming entity onto the tracked row,
        // including OrganizationId and the deletion fields.
        if (existing is null)
            db.BudgetExpenses.Add(expense);
        else
            db.Entry(existing).CurrentValues.SetValues(expense);

        // No explicit transaction is used; this one SaveChangesAsync writes the insert or update.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates or updates a payment header and all its allocations inside one database transaction,
    /// and returns the header id.
    /// </summary>
    public async Task<string> SaveTransactionAsync(
        ExpenseTransactionDraft transaction,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // If any check below throws, the transaction is disposed without a commit, so nothing from
        // this call is kept.
        await using var databaseTransaction = await db.Database
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Loads the stored, tracked allocations of an existing group; a new payment starts with an
        // empty list.
        List<BudgetExpenseEntity> allocations = string.IsNullOrWhiteSpace(transaction.ExpenseTransactionId)
            ? []
            : await db.BudgetExpenses
                .Where(item => item.OrganizationId == transaction.OrganizationId
                    && item.ExpenseTransactionId == transaction.ExpenseTransactionId)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Only drafts that already carry an id go into this set; drafts without an id become new
        // rows later.
        var allocationIds = transaction.Allocations
            .Where(item => !string.IsNullOrWhiteSpace(item.BudgetExpenseId))
            .Select(item => item.BudgetExpenseId!)
            .ToHashSet();
        // The guard covers the stored rows, every draft id and the header id, which is an empty
        // string for a new payment.
        await FinancialPendingPostingGuard.RequireNoPendingAsync(db,
            transaction.OrganizationId, allocations
                .Select(row => ("BudgetExpenses", row.BudgetExpenseId))
                .Concat(allocationIds.Select(id => ("BudgetExpenses", id)))
                .Append(("ExpenseTransactions", transaction.ExpenseTransactionId ?? string.Empty)), cancellationToken)
            .ConfigureAwait(false);
        // Only stored rows are checked, so a new payment with no stored rows passes.
        EnsurePaymentEditable(allocations);
        // Nulls are dropped before Cast<string>, which turns the nullable header id into the
        // string array the correction check needs.
        await EnsureNoPaymentAdjustmentAsync(db, transaction.OrganizationId,
            allocations.Select(row => row.BudgetExpenseId)
                .Append(transaction.ExpenseTransactionId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Cast<string>()
                .ToArray(),
            cancellationToken).ConfigureAwait(false);
        // Checks the period each stored allocation currently sits in before its account or date
        // can change.
        foreach (var allocation in allocations)
            await FinancialReconciliationService.EnsurePeriodOpenAsync(db,
                allocation.OrganizationId, allocation.BankAccountId, allocation.DateOccurred,
                cancellationToken).ConfigureAwait(false);
        var existingHeader = string.IsNullOrWhiteSpace(transaction.ExpenseTransactionId)
            ? null
            : await db.ExpenseTransactions
                .SingleOrDefaultAsync(item => item.OrganizationId == transaction.OrganizationId
                    && item.ExpenseTransactionId == transaction.ExpenseTransactionId, cancellationToken)
                .ConfigureAwait(false);
        // Runs only for a stored header. A supplied id with no stored header is treated as a new
        // payment that keeps that id.
        if (existingHeader is not null)
        {
            EnsureHeaderEditable(existingHeader);
            // Example: a header total of 100.00 with stored rows of 60.00 and 40.00 passes; rows
            // of 60.00 and 30.00 throw.
            EnsurePaymentComplete(existingHeader, allocations);
            await FinancialReconciliationService.EnsurePeriodOpenAsync(db,
                existingHeader.OrganizationId, existingHeader.BankAccountId,
                existingHeader.TransactionDate, cancellationToken).ConfigureAwait(false);
        }
        // A total that is zero or negative is thrown at once rather than added to the collected
        // errors.
        if (transaction.TotalAmount <= 0)
            throw new ArgumentOutOfRangeException(nameof(transaction.TotalAmount),
                "Payment total must be positive.");

        // Field errors are collected so that one ValidationException, with one line per error,
        // reports all of them.
        var errors = new List<string>();
        // Rejects amounts with more than two decimals: 12.345 differs from its rounded value
        // 12.34, so it fails.
        if (transaction.Allocations.Any(item => item.Amount <= 0
            || item.Amount != decimal.Round(item.Amount, 2)))
            errors.Add("Payment amounts: each allocation must use a positive exact cent value.");
        if (transaction.Allocations.Any(item => string.IsNullOrWhiteSpace(item.BudgetCategoryId)))
            errors.Add("Budget category: choose a category for every allocation.");
        // Distinct ids let the count query below be compared directly with the array length; a
        // blank fund is allowed and skipped.
        var categoryIds = transaction.Allocations
            .Select(row => row.BudgetCategoryId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct()
            .ToArray();
        var fundIds = transaction.Allocations
            .Select(row => row.FundId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct()
            .ToArray();
        // Counts matches only inside this organization. Example: three distinct categories
        // selected and two found gives an error, which also covers ids from another organization.
        if (categoryIds.Length > 0
            && await db.BudgetCategories.AsNoTracking()
                .CountAsync(item => item.OrganizationId == transaction.OrganizationId
                    && categoryIds.Contains(item.BudgetCategoryId), cancellationToken)
                .ConfigureAwait(false) != categoryIds.Length)
            errors.Add("Budget category: a selected category is no longer available. Select a current item.");
        if (fundIds.Length > 0
            && await db.Funds.AsNoTracking()
                .CountAsync(item => item.OrganizationId == transaction.OrganizationId
                    && fundIds.Contains(item.FundId), cancellationToken)
                .ConfigureAwait(false) != fundIds.Length)
            errors.Add("Fund: a selected fund is no longer available. Select a current item.");
        // An untracked lookup of draft ids, used only to detect rows that already belong to
        // another group.
        var selectedRows = allocationIds.Count == 0
            ? []
            : await db.BudgetExpenses.AsNoTracking()
                .Where(item => item.OrganizationId == transaction.OrganizationId
                    && allocationIds.Contains(item.BudgetExpenseId))
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (selectedRows.Any(item => !string.IsNullOrWhiteSpace(item.ExpenseTransactionId)
            && item.ExpenseTransactionId != transaction.ExpenseTransactionId))
            errors.Add("Another payment group already contains one of the selected allocations. Refresh the payment and edit each group separately.");
        // The allocations are compared with the total rounded to cents: a total of 100.004 needs
        // allocations that sum to 100.00, and the header stores 100.00.
        if (transaction.Allocations.Sum(item => item.Amount) != decimal.Round(transaction.TotalAmount, 2))
            errors.Add("Payment total: the allocations must add up exactly to the payment total.");
        if (errors.Count > 0)
            throw new ValidationException(string.Join(Environment.NewLine, errors));

        // The trimmed vendor is written to the header and to every allocation.
        var normalizedVendor = transaction.Vendor?.Trim();
        var header = existingHeader;
        var isNewHeader = header is null;
        // For a new payment the header is created and then filled from the draft by the same
        // assignments as an existing one.
        header ??= new ExpenseTransactionEntity { OrganizationId = transaction.OrganizationId };
        header.TransactionDate = transaction.TransactionDate;
        header.Vendor = normalizedVendor;
        header.TotalAmount = decimal.Round(transaction.TotalAmount, 2);
        header.BankAccountId = transaction.BankAccountId;
        header.ExpenseVendorId = transaction.ExpenseVendorId;
        header.Description = transaction.Description;
        header.Memo = string.IsNullOrWhiteSpace(transaction.Memo) ? null : transaction.Memo.Trim();
        header.ReceiptUri = transaction.ReceiptUri;
        header.ReceiptDescription = transaction.ReceiptDescription;

        if (isNewHeader)
        {
            // A caller-supplied id is kept. Otherwise the id the new entity already carries is
            // used, and the new allocations and the return value take it.
            if (!string.IsNullOrWhiteSpace(transaction.ExpenseTransactionId))
                header.ExpenseTransactionId = transaction.ExpenseTransactionId;
            header.CreatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            db.ExpenseTransactions.Add(header);
        }

        // One timestamp is shared by every row removed in this save.
        var rowTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Stored rows the draft no longer lists are soft-deleted, not removed from the table.
        foreach (var removed in allocations.Where(item => !allocationIds.Contains(item.BudgetExpenseId)))
        {
            removed.IsDeleted = true;
            removed.DeletedAtUtc = rowTimestamp;
        }
        foreach (var draft in transaction.Allocations)
        {
            // A draft without an id, or with an id not in the stored group, has no original and
            // becomes a new row.
            var original = allocations.FirstOrDefault(item => item.BudgetExpenseId == draft.BudgetExpenseId);
            if (original is null)
            {
                // New rows take the header's bank account, date, vendor, description and receipt;
                // updated rows below keep their own description and receipt fields.
                db.BudgetExpenses.Add(new BudgetExpenseEntity
                {
                    BudgetExpenseId = string.IsNullOrWhiteSpace(draft.BudgetExpenseId) ? UlidGenerator.NewUlid() : draft.BudgetExpenseId,
                    OrganizationId = transaction.OrganizationId, ExpenseTransactionId = header.ExpenseTransactionId,
                    BudgetCategoryId = draft.BudgetCategoryId, FundId = draft.FundId, BankAccountId = transaction.BankAccountId,
                    DateOccurred = transaction.TransactionDate, Vendor = normalizedVendor, Amount = draft.Amount,
                    IsDesignated = draft.IsDesignated, Memo = draft.AllocationMemo, Description = transaction.Description,
                    ReceiptUri = transaction.ReceiptUri, ReceiptDescription = transaction.ReceiptDescription,
                    ExpenseVendorId = transaction.ExpenseVendorId
                });
                continue;
            }
            original.BudgetCategoryId = draft.BudgetCategoryId;
            original.FundId = draft.FundId;
            // Every allocation follows the payment's bank account and date.
            original.BankAccountId = transaction.BankAccountId;
            original.Vendor = normalizedVendor;
            original.DateOccurred = transaction.TransactionDate;
            original.Amount = draft.Amount;
            original.IsDesignated = draft.IsDesignated;
            original.Memo = draft.AllocationMemo;
            // Checks the period of each updated row's new account and date after its fields
            // change.
            await FinancialReconciliationService.EnsurePeriodOpenAsync(db,
                original.OrganizationId, original.BankAccountId, original.DateOccurred,
                cancellationToken).ConfigureAwait(false);
        }
        // This check covers the new date and account for new headers and new allocations, which
        // have no per-row check.
        await FinancialReconciliationService.EnsurePeriodOpenAsync(db,
            transaction.OrganizationId, transaction.BankAccountId,
            transaction.TransactionDate, cancellationToken).ConfigureAwait(false);

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The commit comes only after SaveChangesAsync succeeds; the returned id is the one the
        // header and allocations were written with.
        await databaseTransaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return header.ExpenseTransactionId;
    }

    /// <summary>
    /// Soft-deletes an expense. A grouped expense takes every allocation of its payment and the
    /// header with it. An unknown id returns without doing anything.
    /// </summary>
    public async Task DeleteAsync(
        string expenseId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var databaseTransaction = await db.Database
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The lookup is by key only; the organization used below comes from the row that was
        // found.
        var expense = await db.BudgetExpenses
            .FindAsync([expenseId], cancellationToken)
            .ConfigureAwait(false);
        if (expense is null)
            return;

        // An ungrouped expense is deleted on its own; a grouped one loads all rows that share its
        // group id.
        List<BudgetExpenseEntity> allocations = string.IsNullOrWhiteSpace(expense.ExpenseTransactionId)
            ? [expense]
            : await db.BudgetExpenses
                .Where(item => item.OrganizationId == expense.OrganizationId
                    && item.ExpenseTransactionId == expense.ExpenseTransactionId)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        await FinancialPendingPostingGuard.RequireNoPendingAsync(db,
            expense.OrganizationId, allocations
                .Select(row => ("BudgetExpenses", row.BudgetExpenseId))
                .Append(("ExpenseTransactions", expense.ExpenseTransactionId ?? string.Empty)), cancellationToken)
            .ConfigureAwait(false);
        // One deleted, cleared or reconciled row blocks the whole payment.
        EnsurePaymentEditable(allocations);
        await EnsureNoPaymentAdjustmentAsync(db, expense.OrganizationId,
            allocations.Select(row => row.BudgetExpenseId)
                .Append(expense.ExpenseTransactionId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Cast<string>()
                .ToArray(),
            cancellationToken).ConfigureAwait(false);
        // Each row's period is checked before that row is marked deleted; rows marked before a
        // later check throws are rolled back with the transaction.
        foreach (var allocation in allocations)
        {
            await FinancialReconciliationService.EnsurePeriodOpenAsync(db,
                allocation.OrganizationId, allocation.BankAccountId, allocation.DateOccurred,
                cancellationToken).ConfigureAwait(false);
            allocation.IsDeleted = true;
            allocation.DeletedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        // A grouped delete requires the header; if it is missing, the call throws and the
        // transaction rolls back.
        if (!string.IsNullOrWhiteSpace(expense.ExpenseTransactionId))
        {
            var header = await db.ExpenseTransactions
                .SingleOrDefaultAsync(item => item.OrganizationId == expense.OrganizationId
                    && item.ExpenseTransactionId == expense.ExpenseTransactionId, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("This payment's header is missing. Refresh and review the complete payment before deleting it.");
            EnsureHeaderEditable(header);
            // The rows are already flagged deleted in memory, but this check reads only the group
            // id and amount, so the flags do not affect it.
            EnsurePaymentComplete(header, allocations);
            await FinancialReconciliationService.EnsurePeriodOpenAsync(db,
                header.OrganizationId, header.BankAccountId, header.TransactionDate,
                cancellationToken).ConfigureAwait(false);
            header.IsDeleted = true;
            header.DeletedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await databaseTransaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes an empty collection; blocks when any row is deleted, cleared, or reconciled by either
    /// a statement cycle id or a timestamp.
    /// </summary>
    private static void EnsurePaymentEditable(
        IEnumerable<BudgetExpenseEntity> allocations)
    {
        if (allocations.Any(row => row.IsDeleted
            || row.Cleared
            || !string.IsNullOrWhiteSpace(row.ReconciledBankStatementCycleId)
            || row.ReconciledAtUtc.HasValue))
            throw new InvalidOperationException("Cleared, deleted or reconciled payments cannot be edited or deleted directly. Use the account's clearing or accounting correction workflow first.");
    }

    /// <summary>
    /// Example: status "draft" in any letter case with no timestamps or member ids passes; "Draft"
    /// with SubmittedAtUtc set throws.
    /// </summary>
    private static void EnsureHeaderEditable(ExpenseTransactionEntity header)
    {
        // Any state beyond the original local draft carries an additional
        // business fact (clearing, reconciliation, or approval history).
        // Ordinary updates must not overwrite those facts; the explicit
        // approval, clearing and correction services own their transitions.
        if (header.IsDeleted
            || header.Cleared
            || !string.IsNullOrWhiteSpace(header.ReconciledBankStatementCycleId)
            || header.ReconciledAtUtc.HasValue
            || header.SubmittedAtUtc.HasValue
            || header.ApprovedAtUtc.HasValue
            || !string.IsNullOrWhiteSpace(header.SubmittedByMemberId)
            || !string.IsNullOrWhiteSpace(header.ApprovedByMemberId)
            || !string.Equals(header.ApprovalStatus, "Draft", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Cleared, submitted, approved or reconciled payments cannot be edited or deleted directly. Use the payment approval or accounting correction workflow first.");
    }

    /// <summary>
    /// Makes one AnyAsync query; an empty recordIds array matches nothing, so a payment with no
    /// stored ids always passes.
    /// </summary>
    private static async Task EnsureNoPaymentAdjustmentAsync(
        CharitySyncDbContext db,
        string organizationId,
        string[] recordIds,
        CancellationToken ct)
    {
        // A live correction (void or vendor credit) naming the payment blocks it. recordIds may mix
        // allocation ids with the header id, and both are matched against SourceRecordId.
        if (await db.FinancialAdjustments.AsNoTracking()
            .AnyAsync(adjustment => adjustment.OrganizationId == organizationId
                && !adjustment.IsDeleted
                && adjustment.SourceRecordId != null
                && recordIds.Contains(adjustment.SourceRecordId), ct)
            .ConfigureAwait(false))
            throw new InvalidOperationException(
                "This payment has a posted accounting correction. Review the correction instead of editing or deleting the payment.");
    }

    /// <summary>
    /// Throws for an empty list, for any row from another group, or when the amounts don't sum
    /// exactly to the stored total, so a header without allocations can't be edited or deleted
    /// here.
    /// </summary>
    private static void EnsurePaymentComplete(
        ExpenseTransactionEntity header,
        IReadOnlyCollection<BudgetExpenseEntity> allocations)
    {
        if (allocations.Count == 0 || allocations.Any(row => row.ExpenseTransactionId
            != header.ExpenseTransactionId)
            || allocations.Sum(row => row.Amount) != header.TotalAmount)
            throw new InvalidOperationException("This payment's allocations do not match its saved total. Synchronize and review the complete payment before editing or deleting it.");
    }

    /// <summary>
    /// Looks up the expense by id without an organization filter, then hands its organization,
    /// table name, id and flag to the posting service.
    /// </summary>
    public async Task SetClearedAsync(
        string expenseId,
        bool cleared,
        CancellationToken cancellationToken = default)
    {
        // Checked before any database work, so a missing posting service changes nothing.
        if (_postingService is null)
            throw new InvalidOperationException("Atomic financial posting is not configured. No bank records were changed. Restart the updated app and synchronize before retrying.");

        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Read untracked because this context writes nothing; a missing id throws.
        var expense = await db.BudgetExpenses.AsNoTracking()
            .SingleOrDefaultAsync(item => item.BudgetExpenseId == expenseId, cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("The selected payment could not be found. Synchronize and select it again.");
        await _postingService.SetClearedAsync(expense.OrganizationId,
            "BudgetExpenses",
            expense.BudgetExpenseId, cleared, cancellationToken).ConfigureAwait(false);
    }
}
