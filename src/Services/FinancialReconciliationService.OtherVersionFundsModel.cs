/*
 * Builds a review of one bank statement cycle. It resolves the cycle's date range, loads the
 * account's incomes, expenses and period refunds plus all active adjustments, and turns each item
 * into a StatementReviewRecord with per-fund allocations. Each income and expense allocation
 * carries its full amount and an included amount. The included amount is nonzero only when the
 * item is cleared and reconciled to this cycle or to none. Name lookups for funds and categories
 * are loaded once and shared by all three record groups.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialReconciliationService
{
	public async Task<StatementReview> BuildStatementReviewAsync(
		BankStatementCycleEntity cycle,
		CharitySyncDbContext db,
		CancellationToken cancellationToken = default)
	{
		// The range is half-open: items need a date of at least start and before end. An item
		// dated exactly at end is left out unless it is linked to this cycle.
		var (start, end) = await FinancialBankActivityService.ResolveCycleRangeAsync(cycle, db, cancellationToken).ConfigureAwait(false);
		// Unlike expenses, an income in range is listed even if reconciled to another cycle; its
		// included amount then comes out as zero. A null reference sorts as an empty string.
		var incomes = await db.Incomes
			.AsNoTracking()
			.Where(item =>
				item.BankAccountId == cycle.BankAccountId &&
				(item.DepositDate >= start && item.DepositDate < end ||
				 item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId))
			.OrderBy(item => item.DepositDate)
			.ThenBy(item => item.ExternalSourceReference == null ? string.Empty : item.ExternalSourceReference)
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);
		// Expenses inside the period count unless reconciled to another cycle; like incomes and
		// adjustment legs, they are also pulled in by a link to this cycle alone, so an expense
		// reconciled to this cycle but dated outside the range is still listed.
		var expenses = await db.BudgetExpenses
			.AsNoTracking()
			.Where(item =>
				item.BankAccountId == cycle.BankAccountId &&
				(item.ChargeDate >= start && item.ChargeDate < end &&
				 (!item.Cleared || string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) ||
				  item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId) ||
				 item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId))
			.OrderBy(item => item.ChargeDate)
			.ThenBy(item => item.Vendor == null ? string.Empty : item.Vendor.Trim())
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);
		// Id-to-name maps used by LookupName for every allocation below.
		var funds = await db.FinanceFunds.AsNoTracking().ToDictionaryAsync(item => item.FinanceFundId, item => item.Name, cancellationToken).ConfigureAwait(false);
		var categories = await db.BudgetCategories.AsNoTracking().ToDictionaryAsync(item => item.BudgetCategoryId, item => item.Name, cancellationToken).ConfigureAwait(false);
		var incomeCategories = await db.IncomeCategories.AsNoTracking().ToDictionaryAsync(item => item.IncomeCategoryId, item => item.Name, cancellationToken).ConfigureAwait(false);
		// These are the refunds in the period, keyed by RowGuid; they feed the income fund
		// attribution in the fallback branch.
		var refunds = await db.ExpenseTransactions
			.AsNoTracking()
			.Where(item =>
				item.BankAccountId == cycle.BankAccountId &&
				item.TransactionType == ExpenseTransactionType.Refund &&
				item.TransactionDate >= start && item.TransactionDate < end)
			.ToDictionaryAsync(item => item.RowGuid, cancellationToken)
			.ConfigureAwait(false);
		// Adjustments are not filtered by account or date here; that filtering is done per bank
		// leg in the loop at the end.
		var adjustments = await db.FinancialAdjustments
			.AsNoTracking()
			.Where(item => item.Status == FinancialAdjustmentStatus.Active)
			.OrderBy(item => item.EffectiveDate)
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);
		// FirstAsync throws if the cycle's bank account row is missing, so the whole review fails
		// in that case.
		var linkedBankAccount = await db.BankAccounts.AsNoTracking().FirstAsync(item => item.BankAccountId == cycle.BankAccountId, cancellationToken).ConfigureAwait(false);
		var records = new List<StatementReviewRecord>();
		foreach (var item in incomes)
		{
			// A structured supporting note can split one income across several funds. The split is
			// used only when the income also counts toward this cycle.
			var noteAttribution = IncomeNoteFundPartitionValidator.RequireStructuredAndAllocate(
				item.IncomeLineType,
				item.SupportingNote,
				item.Amount);
			var allocations = new List<StatementReviewAllocation>();
			if (noteAttribution is not null && item.Cleared &&
				(string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId))
			{
				foreach (var portion in noteAttribution.Attributions)
				{
					// Zero or negative portions are dropped, so they add nothing to the allocation
					// count or the included sum.
					if (portion.Amount <= 0m)
					{
						continue;
					}

					// The id is formed as IncomeId plus "|" plus the fund name, so each portion
					// stays distinct within the income as long as fund names differ.
					allocations.Add(new StatementReviewAllocation(
						item.IncomeId + "|" + portion.FundName,
						portion.FundName,
						portion.CategoryName,
						portion.Amount,
						portion.Amount,
						item.ReconciledBankStatementCycleId));
				}
			}
			else
			{
				// This branch handles incomes without a usable split and those not counted here,
				// with a single allocation. For example, a cleared 100 income reconciled to
				// another cycle gets amount DirectAmount but an included amount of 0, and an
				// included count of 0.
				var attribution = FinancialFundAttributionService.ResolveIncome(item, refunds);
				allocations.Add(new StatementReviewAllocation(
					item.IncomeId,
					LookupName(funds, attribution.FundId),
					item.IncomeLineType == IncomeLineType.Contribution
						? InternalContributionService.ContributionCategoryName
						: LookupName(incomeCategories, item.IncomeCategoryId),
					attribution.DirectAmount,
					item.Cleared && (string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) ||
						item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId)
						? attribution.DirectAmount
						: 0m,
					item.ReconciledBankStatementCycleId));
			}
			// The record amount is the raw income amount, while the included total is the sum of
			// its allocations' included amounts.
			records.Add(
				new StatementReviewRecord(
					item.IncomeId,
					item.DepositDate,
					item.IncomeLineType == IncomeLineType.Contribution ? StatementReviewRecordKind.Contribution : StatementReviewRecordKind.Income,
					item.Vendor,
					item.Amount,
					allocations.Sum(a => a.IncludedAmount),
					allocations.Count,
					allocations.Count(a => a.IncludedAmount != 0m),
					DescribeReconciliationLinks(item.ReconciledBankStatementCycleId, cycle.BankStatementCycleId))
				{
					Reference = item.ExternalSourceReference,
					Note = item.SupportingNote,
					Allocations = allocations
				});
		}
		records.AddRange(expenses.Select(item =>
		{
			// Expense amounts are negated so outflows show as negative; a 40 charge appears as
			// -40, or 0 included if it is uncleared or reconciled elsewhere.
			IReadOnlyList<StatementReviewAllocation> allocations =
			[
				new StatementReviewAllocation(
					item.BudgetExpenseId,
					LookupName(funds, item.FundId),
					LookupName(categories, item.BudgetCategoryId),
					-item.Amount,
					item.Cleared && (string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId)
						? -item.Amount
						: 0m,
					item.ReconciledBankStatementCycleId)
			];
			// Notes have the accounting system prefix stripped before display.
			return new StatementReviewRecord(
				item.BudgetExpenseId,
				item.ChargeDate,
				StatementReviewRecordKind.Expense,
				item.Vendor,
				-item.Amount,
				allocations.Sum(a => a.IncludedAmount),
				allocations.Count,
				allocations.Count(a => a.IncludedAmount != 0m),
				DescribeReconciliationLinks(item.ReconciledBankStatementCycleId, cycle.BankStatementCycleId))
			{
				Reference = item.ReceiptNumber,
				Note = item.Note is null ? null : AccountingSystemPrefix.StripSystemPrefix(item.Note),
				Allocations = allocations
			};
		}));
		foreach (var adjustment in adjustments)
		{
			// A leg is kept when it is on this account and either dated in range or linked to this
			// cycle. Its record id is the adjustment id plus "|" plus the leg.
			var legs = FinancialAdjustmentService.GetBankLegs(adjustment)
				.Where(item =>
					item.BankAccountId == cycle.BankAccountId &&
					(item.EffectiveDate >= start && item.EffectiveDate < end ||
					 item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId))
				.Select(item =>
				{
					var legAllocations = BuildAdjustmentReviewAllocations(adjustment, item, cycle.BankStatementCycleId, funds);
					return new StatementReviewRecord(
						item.FinancialAdjustmentId + "|" + item.Leg,
						item.EffectiveDate,
						StatementReviewRecordKind.Adjustment,
						item.Description,
						item.Amount,
						legAllocations.Sum(portion => portion.IncludedAmount),
						legAllocations.Count,
						legAllocations.Count(portion => portion.IncludedAmount != 0m),
						DescribeReconciliationLinks(item.ReconciledBankStatementCycleId, cycle.BankStatementCycleId))
					{
						Reference = adjustment.Reason,
						Allocations = legAllocations
					};
				});
			records.AddRange(legs);
		}
		// Records are not re-sorted, so the review lists incomes, then expenses, then adjustment
		// legs, each group in its own order.
		return new StatementReview(records);
	}
}
