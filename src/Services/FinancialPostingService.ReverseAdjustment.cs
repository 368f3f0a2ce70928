/*
 * Reverses a financial adjustment by posting a new adjustment that copies the original's type,
 * amount, accounts, source, funds and allocations, dated on the reversal date and linked back
 * through ReversesFinancialAdjustmentId. The original is checked to be undeleted, not itself a
 * reversal, and not dated after the reversal. The new row is checked against its adjustment cohort
 * for an earlier reversal, prepared, timeline-validated, saved with the cohort and returned as
 * posted.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using CharitySync.Data;
using CharitySync.Data.Entities;

namespace CharitySync.Services;
public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
	public async Task<FinancialAdjustmentEntity> ReverseAdjustmentAsync(string organizationId, string financialAdjustmentId, DateTime reversalDate, string reason, string memberId, CancellationToken cancellationToken = default)
	{
		string actor = RequireActor(memberId);
		RequireAdjustmentReason(reason);
		await using CharitySyncDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		// Query filters are bypassed, so rows they would otherwise hide still reach the IsDeleted
		// check below.
		FinancialAdjustmentEntity original = await db.FinancialAdjustments.IgnoreQueryFilters().AsNoTracking().SingleOrDefaultAsync(row => row.OrganizationId == organizationId && row.FinancialAdjustmentId == financialAdjustmentId, cancellationToken).ConfigureAwait(false)
			?? throw new InvalidOperationException("Synchronize the original adjustment before reversing it.");
		// Only the date parts are compared, so a reversal dated on the original's effective day
		// passes even if its time of day is earlier.
		if(original.IsDeleted || !string.IsNullOrWhiteSpace(original.ReversesFinancialAdjustmentId) || reversalDate.Date < original.EffectiveDate.Date){ throw new InvalidOperationException("Only a retained original adjustment can be reversed, on or after its original effective date. A reversal cannot itself be reversed."); }
		FinancialAdjustmentEntity reversal = new()
		{
			OrganizationId = organizationId,
			AdjustmentType = original.AdjustmentType,
			EffectiveDate = reversalDate.Date,
			Amount = original.Amount,
			SourceBankAccountId = original.SourceBankAccountId,
			DestinationBankAccountId = original.DestinationBankAccountId,
			SourceRecordType = original.SourceRecordType,
			SourceRecordId = original.SourceRecordId,
			FundId = original.FundId,
			DestinationFundId = original.DestinationFundId,
			Description = $"Reversal: {original.Description}",
			FundAllocationsJson = original.FundAllocationsJson,
			Reason = reason.Trim(),
			ReversesFinancialAdjustmentId = original.FinancialAdjustmentId,
			PostedByMemberId = actor
		};
		Cohort cohort = await ReadAdjustmentCohortAsync(db, organizationId, reversal.FinancialAdjustmentId, cancellationToken, reversal).ConfigureAwait(false);
		// Any cohort adjustment record that already points at this original counts as an earlier
		// reversal, so a second reversal is refused.
		if(cohort.Records.Any(row => row.TableName == "FinancialAdjustments" && Text(row.Record, "ReversesFinancialAdjustmentId") == financialAdjustmentId))
		{ throw new InvalidOperationException("This adjustment already has retained reversal evidence. Review it instead of creating another reversal."); }
		PrepareAdjustmentSource(cohort, reversal);
		ValidateAdjustmentTimeline(cohort, reversal);
		await RequireCleanAsync(db, organizationId, cohort, cancellationToken).ConfigureAwait(false);
		// The reversal's record is appended to the cohort records before ordering, so it is saved
		// and submitted in the same call as the cohort.
		await SaveAndSubmitAsync(db, organizationId, cohort, Ordered(cohort.Records.Append(Record(db, "FinancialAdjustments", reversal.FinancialAdjustmentId, reversal))), "ReverseAdjustment", reason.Trim(), cancellationToken, "BankAccountView").ConfigureAwait(false);
		// The caller gets a fresh read of the posted reversal rather than the in-memory object
		// built above.
		return await ReadPostedAdjustmentAsync(organizationId, reversal.FinancialAdjustmentId, cancellationToken).ConfigureAwait(false);
	}
}
