/*
 * Manages vendors and builds ledger and statement-readiness views from the local database, and
 * passes expense and period-close actions to optional online services. Each public method opens
 * and disposes its own context from the factory, so no tracked entities are shared between calls.
 * The online-backed methods check that their service was supplied before doing anything, and they
 * never write approval or lock state locally. The readiness check loads capped sets of account and
 * statement-cycle rows, fills in missing statement start dates, and then tests whether each
 * account's cycles cover the period without gaps or overlaps.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Maintains vendors, forwards expense approvals and period close/reopen
/// requests to the online services, and builds ledger and statement-readiness
/// views from the local database.
/// </summary>
public sealed class FinancialAccountingControlService
{
    /// <summary>
    /// A fresh context is created from this factory inside each method and disposed when that
    /// method returns.
    /// </summary>
    private readonly IDbContextFactory<CharitySyncDbContext> _factory;
    /// <summary>
    /// Either online service may be absent; every method that depends on one throws
    /// InvalidOperationException before forwarding anything.
    /// </summary>
    private readonly IFinancialApprovalService? _approvalService;
    private readonly IFinancialPeriodService? _periodService;

    public const int CurrentJournalSchemaVersion = 5;

    public FinancialAccountingControlService(
        IDbContextFactory<CharitySyncDbContext> factory,
        IFinancialApprovalService? approvalService = null,
        IFinancialPeriodService? periodService = null)
    {
        _factory = factory;
        _approvalService = approvalService;
        _periodService = periodService;
    }

    public async Task<IReadOnlyList<ExpenseVendorEntity>> LoadVendorsAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        // This is a read-only, untracked query that returns only the organization's non-deleted
        // vendors, sorted by name.
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await db.ExpenseVendors
            .AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && !item.IsDeleted)
            .OrderBy(item => item.Name)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveVendorAsync(ExpenseVendorEntity vendor, CancellationToken cancellationToken = default)
    {
        // Trimming changes the caller's object, so a name of only whitespace becomes empty and is
        // rejected on the next line.
        vendor.Name = vendor.Name.Trim();
        if (vendor.Name.Length == 0)
            throw new InvalidOperationException("Enter a vendor name.");
        // A null or blank tax ID fragment is accepted as absent; any other value must be exactly
        // four characters that all pass char.IsDigit.
        if (!string.IsNullOrWhiteSpace(vendor.TaxIdLastFour)
            && (vendor.TaxIdLastFour.Length != 4 || vendor.TaxIdLastFour.Any(character => !char.IsDigit(character))))
        {
            throw new InvalidOperationException("Store only the last four digits of the vendor tax ID.");
        }

        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // This is an upsert keyed on ExpenseVendorId. If no row matches, the passed entity is
        // inserted; otherwise its values are copied onto the tracked row. SingleOrDefaultAsync
        // throws if more than one row matches.
        var existing = await db.ExpenseVendors.SingleOrDefaultAsync(
            item => item.ExpenseVendorId == vendor.ExpenseVendorId, cancellationToken).ConfigureAwait(false);
        if (existing is null) db.ExpenseVendors.Add(vendor);
        else db.Entry(existing).CurrentValues.SetValues(vendor);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards a draft's receipt URI and description to the online approval service.
    /// </summary>
    public async Task UpdateExpenseEvidenceAsync(
        string organizationId,
        string transactionId,
        string? receiptUri,
        string? description,
        CancellationToken cancellationToken = default)
    {
        // The check runs before the call, so nothing is sent to the online service when it is
        // missing.
        if (_approvalService is null)
        {
            throw new InvalidOperationException(
                "Online complete-payment approval is unavailable. No evidence or approval records were changed.");
        }

        await _approvalService.UpdateExpenseEvidenceAsync(
            organizationId, transactionId, receiptUri, description, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Submits a draft payment through the online approval service.
    /// </summary>
    public async Task SubmitExpenseAsync(
        string organizationId,
        string transactionId,
        string memberId,
        CancellationToken cancellationToken = default)
    {
        if (_approvalService is null)
        {
            throw new InvalidOperationException(
                "Online complete-payment approval is unavailable. No payment was submitted locally.");
        }

        // The submitting member's ID is passed through unchanged for the online service to record.
        await _approvalService.SubmitExpenseAsync(organizationId, transactionId, memberId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a member's approval or rejection decision through the online
    /// approval service; no decision is changed locally.
    /// </summary>
    public async Task DecideExpenseAsync(
        string organizationId,
        string transactionId,
        bool approve,
        string? note,
        string memberId,
        CancellationToken cancellationToken = default)
    {
        if (_approvalService is null)
        {
            throw new InvalidOperationException(
                "Online complete-payment approval is unavailable. No approval decision was changed locally.");
        }

        // A true value for approve is an approval and false is a rejection; the optional note goes
        // along with the decision.
        await _approvalService.DecideExpenseAsync(
            organizationId, transactionId, approve, note, memberId, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<GeneralLedgerSnapshot> BuildGeneralLedgerAsync(
        string organizationId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken cancellationToken = default)
    {
        // Times are dropped and the end is made exclusive. A period from the 1st to the 31st
        // becomes midnight on the 1st up to, but not including, midnight after the 31st, so
        // entries at any time on the 31st still count.
        var start = periodStart.Date;
        var endExclusive = periodEnd.Date.AddDays(1);
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Global query filters are bypassed so that rows those filters would hide can still supply
        // display names. ToDictionaryAsync throws if an ID appears twice.
        var accounts = await db.BankAccounts.AsNoTracking().IgnoreQueryFilters()
            .Where(item => item.OrganizationId == organizationId)
            .ToDictionaryAsync(item => item.BankAccountId, item => item.AccountName, cancellationToken).ConfigureAwait(false);
        var funds = await db.Funds.AsNoTracking().IgnoreQueryFilters()
            .Where(item => item.OrganizationId == organizationId)
            .ToDictionaryAsync(item => item.FundId, item => item.Name, cancellationToken).ConfigureAwait(false);
        var categories = await db.BudgetCategories.AsNoTracking().IgnoreQueryFilters()
            .Where(item => item.OrganizationId == organizationId)
            .ToDictionaryAsync(item => item.BudgetCategoryId, item => item.Name, cancellationToken).ConfigureAwait(false);
        // Income types not tied to any organization are included too: those whose organization is
        // null, empty, or the "__global__" marker.
        var incomeTypes = await db.IncomeTypes.AsNoTracking().IgnoreQueryFilters()
            .Where(item => item.OrganizationId == organizationId
                || item.OrganizationId == null
                || item.OrganizationId == ""
                || item.OrganizationId == "__global__")
            .ToDictionaryAsync(item => item.IncomeTypeId, item => item.Name, cancellationToken).ConfigureAwait(false);
        // An income row is included when either its donation date or its deposit date falls in the
        // period, so a gift made earlier but deposited within the period still appears.
        var income = await db.Incomes.AsNoTracking().Where(item =>
            item.OrganizationId == organizationId && !item.IsDeleted &&
            ((item.DonationDate >= start && item.DonationDate < endExclusive) ||
             (item.DepositDate != null && item.DepositDate >= start && item.DepositDate < endExclusive)))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var expenses = await db.BudgetExpenses.AsNoTracking().Where(item =>
            item.OrganizationId == organizationId && item.DateOccurred >= start &&
            item.DateOccurred < endExclusive && !item.IsDeleted)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var adjustments = await db.FinancialAdjustments.AsNoTracking().Where(item =>
            item.OrganizationId == organizationId && item.EffectiveDate >= start &&
            item.EffectiveDate < endExclusive && !item.IsDeleted)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // The caller's original period bounds are passed to the builder, not the normalized start
        // and exclusive end.
        return FinancialGeneralLedgerBuilder.Build(periodStart, periodEnd, income, expenses, adjustments,
            accounts, funds, categories, incomeTypes);
    }

    public async Task<PeriodStatementReadiness> LoadPeriodStatementReadinessAsync(
        string organizationId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken cancellationToken = default)
    {
        // Arguments are checked before any database context is opened.
        if (string.IsNullOrWhiteSpace(organizationId))
            throw new ArgumentException("Select an organization.", nameof(organizationId));
        if (periodEnd.Date < periodStart.Date)
            throw new InvalidOperationException("The close end date must be on or after its start date.");

        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await LoadPeriodStatementReadinessAsync(db, organizationId, periodStart, periodEnd, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<PeriodStatementReadiness> LoadPeriodStatementReadinessAsync(
        CharitySyncDbContext db,
        string organizationId,
        DateTime periodStart,
        DateTime periodEnd,
        CancellationToken cancellationToken)
    {
        // The query takes one row more than the limit of 100, so going over the limit can be
        // detected without loading every account.
        var accountRows = await db.BankAccounts.AsNoTracking().IgnoreQueryFilters()
            .Where(item => item.OrganizationId == organizationId)
            .OrderBy(item => item.AccountName)
            .Select(item => new
            {
                item.BankAccountId,
                item.AccountName,
                item.BankName,
                item.IsDeleted
            })
            .Take(101)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var historyRows = await db.BankStatementCycles.AsNoTracking().IgnoreQueryFilters()
            .Where(item => item.OrganizationId == organizationId)
            .Select(item => new
            {
                item.BankAccountId,
                item.IsReconciled,
                item.StatementStartDate,
                item.CycleDate,
                item.IsDeleted
            })
            .Take(1001)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Going over either cap throws instead of returning a readiness result built from
        // truncated data.
        if (accountRows.Count > 100
            || historyRows.Count > 1000)
        {
            throw new InvalidOperationException(
                "The complete statement-readiness history exceeds its safe review limit. No partial readiness was reported.");
        }
        // Deleted accounts are left out of the per-account results. They stay in knownAccountIds
        // so their cycles are not counted as orphaned, and they also go into inactiveAccountIds
        // for the final count.
        var accounts = accountRows.Where(item => !item.IsDeleted).ToList();
        var knownAccountIds = accountRows.Select(item => item.BankAccountId)
            .ToHashSet(StringComparer.Ordinal);
        var inactiveAccountIds = accountRows.Where(item => item.IsDeleted)
            .Select(item => item.BankAccountId)
            .ToHashSet(StringComparer.Ordinal);
        // Deleted cycles are dropped before start dates are derived, so they never act as the
        // previous cycle for another one.
        var history = historyRows.Where(item => !item.IsDeleted).ToList();

        var cycles = history.Select(cycle =>
        {
            // This finds the latest earlier cycle date for the same account. Each cycle scans the
            // whole list, which is bounded by the 1000-row cap.
            var previous = history
                .Where(other => other.BankAccountId == cycle.BankAccountId
                    && other.CycleDate.Date < cycle.CycleDate.Date)
                .Select(other => (DateTime?)other.CycleDate.Date)
                .Max();
            // An explicit start date is used when present. Otherwise the start is the day after
            // the previous cycle, or the first of the cycle's month if there is none. For example,
            // a cycle on the 20th whose previous cycle was the 15th starts on the 16th.
            var statementStart = cycle.StatementStartDate?.Date
                ?? (previous is null ? new DateTime(cycle.CycleDate.Year, cycle.CycleDate.Month, 1) : previous.Value.AddDays(1));
            return new
            {
                cycle.BankAccountId,
                cycle.IsReconciled,
                StatementStartDate = statementStart,
                CycleDate = cycle.CycleDate.Date
            };
        })
        .Where(cycle => cycle.CycleDate >= periodStart.Date && cycle.StatementStartDate <= periodEnd.Date)
        .ToList();

        // This walks the account's cycles in start order with a pointer to the first uncovered
        // day. A cycle starting before the period is clipped to the period start. Each cycle must
        // begin exactly at the pointer and must not end before it starts; then the pointer moves
        // to the day after the cycle ends. For a period from the 1st to the 31st, cycles 1st–15th
        // and 16th–31st move the pointer 1 → 16 → 32 and pass. A second cycle starting on the 17th
        // fails. With no cycles, the account fails.
        bool periodFullyCovered(string accountId)
        {
            var uncovered = periodStart.Date;
            foreach (var cycle in cycles.Where(item => item.BankAccountId == accountId)
                .OrderBy(item => item.StatementStartDate))
            {
                var effectiveStart = cycle.StatementStartDate < periodStart.Date ? periodStart.Date : cycle.StatementStartDate;
                // Rejecting a cycle date of DateTime.MaxValue keeps the AddDays(1) below from
                // throwing ArgumentOutOfRangeException.
                if (cycle.CycleDate < cycle.StatementStartDate || effectiveStart != uncovered || cycle.CycleDate == DateTime.MaxValue.Date)
                    return false;
                uncovered = cycle.CycleDate.Date.AddDays(1);
            }
            return uncovered >= periodEnd.Date.AddDays(1);
        }

        // The display name falls back to BankName when AccountName is blank. Both counts include
        // only cycles that overlap the period.
        var accountsReadiness = accounts.Select(account => new PeriodAccountReadiness(
            account.BankAccountId,
            string.IsNullOrWhiteSpace(account.AccountName) ? account.BankName : account.AccountName,
            cycles.Count(cycle => cycle.BankAccountId == account.BankAccountId),
            cycles.Count(cycle => cycle.BankAccountId == account.BankAccountId && !cycle.IsReconciled),
            periodFullyCovered(account.BankAccountId))).ToList();

        // Two extra totals are reported: unreconciled cycles on deleted accounts, and cycles whose
        // account ID is null or not one of the organization's accounts. A null ID becomes an empty
        // string before the lookup.
        return new PeriodStatementReadiness(periodStart.Date, periodEnd.Date, accountsReadiness,
            cycles.Count(cycle => !cycle.IsReconciled && inactiveAccountIds.Contains(cycle.BankAccountId ?? string.Empty)),
            cycles.Count(cycle => !knownAccountIds.Contains(cycle.BankAccountId ?? string.Empty)));
    }

    /// <summary>
    /// Closes a reporting period through the online period service and
    /// returns the resulting close record from the local database.
    /// </summary>
    public async Task<FinancialPeriodCloseEntity> ClosePeriodAsync(
        string organizationId,
        DateTime periodStart,
        DateTime periodEnd,
        string reason,
        string memberId,
        CancellationToken cancellationToken = default)
    {
        if (_periodService is null)
        {
            throw new InvalidOperationException(
                "Online accounting-period closing is unavailable. No books were locked locally.");
        }

        // The online close has to finish first, because the returned GroupId is the key used to
        // find the close record locally.
        var result = await _periodService.ClosePeriodAsync(
            organizationId, periodStart, periodEnd, reason, memberId, cancellationToken).ConfigureAwait(false);

        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // SingleAsync throws if the local database has no matching close record, or more than one.
        return await db.FinancialPeriodCloses.AsNoTracking().SingleAsync(
            item => item.OrganizationId == organizationId && item.FinancialPeriodCloseId == result.GroupId,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reopens a closed period through the online period service.
    /// </summary>
    public async Task ReopenPeriodAsync(
        string organizationId,
        string closeId,
        string reason,
        string memberId,
        CancellationToken cancellationToken = default)
    {
        if (_periodService is null)
        {
            throw new InvalidOperationException(
                "Online accounting-period reopening is unavailable. No books were unlocked locally.");
        }

        // Nothing is read back locally after the reopen; callers can reload with
        // LoadPeriodClosesAsync.
        await _periodService.ReopenPeriodAsync(
            organizationId, closeId, reason, memberId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<FinancialPeriodCloseEntity>> LoadPeriodClosesAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Returns every close record for the organization, latest period end first, without
        // filtering on deletion.
        return await db.FinancialPeriodCloses
            .AsNoTracking()
            .Where(item => item.OrganizationId == organizationId)
            .OrderByDescending(item => item.PeriodEnd)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<ExpenseTransactionEntity> LoadExpenseHeaderAsync(
        CharitySyncDbContext db,
        string organizationId,
        string transactionId,
        CancellationToken cancellationToken)
    {
        // This query is tracked (no AsNoTracking), so a caller holding the same context can change
        // the header and save it. The method throws when no matching payment exists.
        return await db.ExpenseTransactions
            .SingleOrDefaultAsync(item =>
                item.OrganizationId == organizationId && item.ExpenseTransactionId == transactionId,
                cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The selected payment could not be found.");
    }
}
