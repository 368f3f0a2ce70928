/*
 * Bank statement deletion and bank interest upkeep for the posting service. DeleteStatementAsync
 * loads the statement's record cohort, checks it, builds the proposed record changes and saves
 * them as a "DeleteStatement" submission. PrepareStatementInterestAsync changes a proposed list in
 * place so that the statement's interest receipt and its link match the cycle's InterestEarned. It
 * creates, updates or soft-deletes that receipt as needed. EnsureStatementOperationOpenAsync is a
 * guard that rejects an operation when balances, reconciliation state, later finalized statements
 * or closed accounting periods forbid it.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Helpers;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService :
    IFinancialPostingService,
    IFinancialApprovalService,
    IFinancialStatementService,
    IFinancialPeriodService,
    IFinancialAdjustmentPostingService
{
    /// <summary>
    /// The whole deletion runs inside syncCoordinator.ExecuteAsync, using a fresh DbContext per
    /// call. The order is fixed: read the cohort, take its cycle, resolve the cycle's range,
    /// require a clean cohort, prepare the deletion, then save with the trimmed reason.
    /// </summary>
    public Task<FinancialPostingResult> DeleteStatementAsync(string organizationId, string bankStatementCycleId, string reason, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            // The reason is checked after trimming, so whitespace-only input is rejected. The
            // trimmed text is also what gets recorded.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > MaximumStatementRecords) throw new InvalidOperationException("Enter a statement deletion reason of at most 1,000 characters.");
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var group = await ReadStatementCohortAsync(db, organizationId, bankStatementCycleId, cancellationToken).ConfigureAwait(false);
            var cycle = StatementCycle(group);
            await ResolveStatementRangeAsync(db, cycle, cancellationToken).ConfigureAwait(false);
            await RequireCleanAsync(db, organizationId, group, cancellationToken).ConfigureAwait(false);
            var proposed = await PrepareStatementDeletionAsync(db, organizationId, group, cycle, cancellationToken).ConfigureAwait(false);
            return await SaveAndSubmitAsync(db, organizationId, group, proposed, "DeleteStatement", reason.Trim(), cancellationToken, "BankAccountView").ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>
    /// Replaces entries of proposed in place through Set rather than saving anything. Callers must
    /// pass the cohort's proposed records, with the cycle's InterestEarned already set.
    /// </summary>
    private static async Task PrepareStatementInterestAsync(CharitySyncDbContext db, string org, BankStatementCycleEntity cycle, List<FinancialConflictGroupRecord> proposed, CancellationToken ct)
    {
        // Interest must be nonnegative with at most two decimals; for example 12.345 rounds to
        // 12.34, fails the equality and is rejected.
        if (cycle.InterestEarned < 0m || decimal.Round(cycle.InterestEarned, 2) != cycle.InterestEarned) throw new InvalidOperationException("Enter the actual nonnegative statement interest amount in cents.");
        var links = proposed.Where(row => row.TableName == "BankStatementIncomeXrefs").ToArray();
        // At most one link row per statement is handled. With two or more, there is no single
        // receipt to adjust.
        if (links.Length > 1) throw new InvalidOperationException("This statement has multiple retained interest links. Review the original receipts before changing its interest.");
        var link = links.SingleOrDefault();
        var income = link == null ? null : proposed.SingleOrDefault(row => row.TableName == "Income" && row.RecordId == Text(link.Record, "IncomeId"));
        if (link != null && income == null) throw new InvalidOperationException("The original statement interest receipt is missing.");
        // A receipt already in a deposit batch or in a split allocation (as either IncomeId1 or
        // IncomeId2) is refused, because changing its amount here would skip those records.
        if (income != null && (!string.IsNullOrEmpty(Text(income.Record, "DepositBatchId")) || proposed.Any(row => row.TableName == "IncomeSplitFundAllocation" && (Text(row.Record, "IncomeId1") == income.RecordId || Text(row.Record, "IncomeId2") == income.RecordId)))) throw new InvalidOperationException("A grouped or deposited interest receipt needs explicit accounting repair before the statement can change it.");
        if (income != null)
        {
            var reconciledStatement = Text(income.Record, "ReconciledBankStatementCycleId");
            var matchedAt = Property(income.Record, "ReconciledAtUtc");
            // By precedence this rejects two cases: a receipt reconciled to a different statement,
            // or any receipt with a positive numeric ReconciledAtUtc.
            if (!string.IsNullOrWhiteSpace(reconciledStatement) && reconciledStatement != cycle.BankStatementCycleId || matchedAt.ValueKind == JsonValueKind.Number && matchedAt.TryGetInt64(out var moment) && moment > 0) throw new InvalidOperationException("The interest receipt is finalized or belongs to another statement. Reopen and review its authorized statement before changing it.");
            // This fires when the receipt no longer matches the cycle: wrong deleted state, zero
            // interest, a different amount, donation or deposit date, or account, or a DepositDate
            // that is not a JSON string. Zero interest always fires it.
            if (Deleted(income.Record) != (cycle.InterestEarned == 0m) || cycle.InterestEarned == 0m || Money(income.Record, "Amount") != cycle.InterestEarned || Date(income.Record, "DonationDate").Date != cycle.CycleDate.Date || Property(income.Record, "DepositDate").ValueKind != JsonValueKind.String || Date(income.Record, "DepositDate").Date != cycle.CycleDate.Date || Text(income.Record, "BankAccountId") != cycle.BankAccountId)
            {
                // Only a reconciliation to this statement is cleared, so the receipt is treated as
                // unmatched again before it is rewritten below.
                if (reconciledStatement == cycle.BankStatementCycleId) proposed[proposed.IndexOf(income)] = income = Set(income, ("ReconciledBankStatementCycleId", null), ("ReconciledAtUtc", null));
            }
        }
        if (cycle.InterestEarned == 0m)
        {
            if (link != null)
            {
                proposed[proposed.IndexOf(link)] = Set(link, ("IsDeleted", true));
                proposed[proposed.IndexOf(income!)] = Set(income!, ("IsDeleted", true), ("Cleared", false), ("ReconciledBankStatementCycleId", null), ("ReconciledAtUtc", null));
            }
            return;
        }
        // No existing receipt, so a new receipt and link are built from the organization's
        // financial defaults.
        if (income == null)
        {
            var defaults = await db.OrganizationFinancialDefaults.AsNoTracking().SingleOrDefaultAsync(row => row.OrganizationId == org, ct).ConfigureAwait(false) ?? throw new InvalidOperationException("Configure this organization's default fund and payment method before posting bank interest.");
            var fund = await db.Funds.AsNoTracking().SingleOrDefaultAsync(row => row.OrganizationId == org && row.FundId == defaults.DefaultFundId, ct).ConfigureAwait(false);
            // A payment method may belong to the organization or be shared: a null, empty or
            // "__global__" OrganizationId counts as shared.
            var method = await db.PaymentMethods.AsNoTracking().SingleOrDefaultAsync(row => row.PaymentMethodId == defaults.DefaultPaymentMethodId && (row.OrganizationId == org || row.OrganizationId == null || row.OrganizationId == "" || row.OrganizationId == "__global__"), ct).ConfigureAwait(false);
            var candidates = await db.IncomeTypes.AsNoTracking().Where(row => row.OrganizationId == org || row.OrganizationId == null || row.OrganizationId == "" || row.OrganizationId == "__global__").ToListAsync(ct).ConfigureAwait(false);
            var interestTypes = candidates.Where(row => IsInterestName(row.Name)).ToArray();
            var type = interestTypes.SingleOrDefault(row => row.IncomeTypeId == defaults.DefaultIncomeTypeId) ?? (interestTypes.Length == 1 ? interestTypes[0] : null);
            // A default fund that has any FundAllocationPercentages row counts as split and is
            // refused, like a missing fund, method or type.
            if (fund == null || method == null || type == null || await db.FundAllocationPercentages.AnyAsync(row => row.OrganizationId == org && row.SelectedFundId == fund.FundId, ct).ConfigureAwait(false)) throw new InvalidOperationException("Before posting bank interest, choose an active default fund without a split, set a default payment method, and confirm the Account Interest income type in organization settings.");
            // TransactionId ties the receipt to the statement id. The receipt starts a new
            // one-member income group whose total is the interest.
            var incomeEntity = new IncomeEntity { OrganizationId = org, BankAccountId = cycle.BankAccountId, PaymentMethodId = method.PaymentMethodId, IncomeTypeId = type.IncomeTypeId, FundId = fund.FundId, EnteredFundId = fund.FundId, TransactionId = "interest:" + cycle.BankStatementCycleId, Notes = "Bank statement interest", IncomeGroupId = UlidGenerator.NewUlid(), IncomeGroupAllocationCount = 1, IncomeGroupTotal = cycle.InterestEarned };
            income = Record(db, "Income", incomeEntity.IncomeId, incomeEntity);
            var linkEntity = new BankStatementIncomeXrefEntity { OrganizationId = org, BankStatementCycleId = cycle.BankStatementCycleId, IncomeId = incomeEntity.IncomeId };
            link = Record(db, "BankStatementIncomeXrefs", linkEntity.BankStatementIncomeXrefId, linkEntity);
            proposed.Add(income);
            proposed.Add(link);
        }
        // The receipt, new or old, is finally forced to match the cycle: amount and group total,
        // both dates set to the cycle date, the account, cleared, and not deleted.
        proposed[proposed.IndexOf(income)] = Set(income, ("Amount", cycle.InterestEarned), ("IncomeGroupTotal", cycle.InterestEarned), ("DonationDate", cycle.CycleDate.Date), ("DepositDate", cycle.CycleDate.Date), ("BankAccountId", cycle.BankAccountId), ("Cleared", true), ("IsDeleted", false));
        proposed[proposed.IndexOf(link)] = Set(link, ("IsDeleted", false));
    }

    private static async Task EnsureStatementOperationOpenAsync(CharitySyncDbContext db, string org, Cohort group, IReadOnlyList<FinancialConflictGroupRecord> proposed, string operation, CancellationToken ct)
    {
        // Single requires exactly one proposed BankStatementCycles row. The proposed row is
        // checked against the cohort's original row, if there is one.
        var cycle = JsonSerializer.Deserialize<BankStatementCycleEntity>(proposed.Single(row => row.TableName == "BankStatementCycles").Record.GetRawText(), JsonOptions)!;
        var original = group.Records.SingleOrDefault(row => row.TableName == "BankStatementCycles");
        var oldCycle = original == null ? null : JsonSerializer.Deserialize<BankStatementCycleEntity>(original.Record.GetRawText(), JsonOptions);
        await ResolveStatementRangeAsync(db, cycle, ct).ConfigureAwait(false);
        if (oldCycle != null) await ResolveStatementRangeAsync(db, oldCycle, ct).ConfigureAwait(false);
        // The proposed deleted flag must match the operation, the original must not be deleted
        // already, the start must not fall after the cycle date, and both balances must be exact
        // cents.
        if (cycle.IsDeleted != (operation == "DeleteStatement")
            || oldCycle?.IsDeleted == true
            || cycle.StatementStartDate is { } statementStart && statementStart.Date > cycle.CycleDate.Date
            || decimal.Round(cycle.OpeningBalance, 2) != cycle.OpeningBalance || decimal.Round(cycle.StatementTotal, 2) != cycle.StatementTotal) throw new InvalidOperationException("The statement requires a valid date range and exact-cent balances.");
        // Reopen needs an original that is finalized, so a new statement cannot be reopened. Every
        // other operation needs an original that is not finalized.
        if (operation == "ReopenStatement" && oldCycle?.IsReconciled != true || operation != "ReopenStatement" && oldCycle?.IsReconciled == true) throw new InvalidOperationException(operation == "ReopenStatement" ? "Only a finalized statement can be reopened." : "Reopen the selected finalized statement before changing it.");
        // Saving with a changed account, start or end date is blocked while non-deleted ordinary
        // matches point at this statement. Linked interest receipts are left out because they are
        // corrected together with the statement.
        if (operation == "SaveStatement" && oldCycle != null && (oldCycle.BankAccountId != cycle.BankAccountId || StatementStart(oldCycle) != StatementStart(cycle) || oldCycle.CycleDate.Date != cycle.CycleDate.Date))
        {
            var interestIds = group.Records.Where(row => row.TableName == "BankStatementIncomeXrefs").Select(row => Text(row.Record, "IncomeId")).ToHashSet(StringComparer.Ordinal);
            if (group.Records.Any(row => !Deleted(row.Record) && ((row.TableName is "Income" or "BudgetExpenses" or "ExpenseTransactions") && Text(row.Record, "ReconciledBankStatementCycleId") == cycle.BankStatementCycleId && (row.TableName != "Income" || !interestIds.Contains(row.RecordId)) || row.TableName == "FinancialAdjustments" && (Text(row.Record, "SourceReconciledBankStatementCycleId") == cycle.BankStatementCycleId || Text(row.Record, "DestinationReconciledBankStatementCycleId") == cycle.BankStatementCycleId))))
                throw new InvalidOperationException("Remove this open statement's ordinary transaction matches before changing its account or date range. Interest is corrected together with the statement; import receipts remain retained.");
        }
        // Both the old and the new range must lie in open periods, so a statement cannot be moved
        // out of or into a closed period.
        foreach (var value in new[] { oldCycle, cycle }.Where(value => value != null)) await FinancialReconciliationService.EnsureStatementPeriodOpenAsync(db, org, StatementStart(value!), value!.CycleDate, ct).ConfigureAwait(false);
        // Any other finalized statement on the same account whose cycle date is on or after the
        // new start blocks the operation.
        if (await db.BankStatementCycles.AnyAsync(row => row.OrganizationId == org && row.BankAccountId == cycle.BankAccountId && row.BankStatementCycleId != cycle.BankStatementCycleId && row.IsReconciled && row.CycleDate >= StatementStart(cycle), ct).ConfigureAwait(false)) throw new InvalidOperationException("A later finalized statement protects these bank records. Reopen later statements first.");
        await FinancialReconciliationService.ValidateStatementRangeAsync(db, org, cycle.BankAccountId, cycle.BankStatementCycleId, StatementStart(cycle), cycle.CycleDate, ct).ConfigureAwait(false);
        // ToDictionary throws if two cohort records share a Key, so duplicates fail here.
        var originals = group.Records.ToDictionary(Key, StringComparer.Ordinal);
        var closes = await db.FinancialPeriodCloses.AsNoTracking().Where(row => row.OrganizationId == org && !row.IsReopened).ToListAsync(ct).ConfigureAwait(false);
        // Only new rows, or rows whose BusinessJson differs from the original, are checked; the
        // cycle row itself is skipped.
        foreach (var change in proposed.Where(row => row.TableName != "BankStatementCycles" && (!originals.TryGetValue(Key(row), out var old) || BusinessJson(db, row) != BusinessJson(db, old))))
        {
            // Each known date property that parses and falls inside an unreopened close, bounds
            // inclusive, rejects the change. Missing or unparseable dates are skipped.
            foreach (var property in new[] { "DonationDate", "DepositDate", "DateOccurred", "TransactionDate", "EffectiveDate" })
                if (DateTime.TryParse(Text(change.Record, property), out var date) && closes.Any(close => date.Date >= close.PeriodStart.Date && date.Date <= close.PeriodEnd.Date))
                    throw new InvalidOperationException("A statement dependency belongs to a closed accounting period. Reopen that period before changing its bank links.");
        }
    }
}
