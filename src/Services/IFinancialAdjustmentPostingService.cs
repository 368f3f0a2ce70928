/*
 * Financial adjustments: load the fund legs of a source record for a given adjustment type, post a
 * draft, and reverse a posted adjustment on a date with a reason and actor; posting and reversing
 * return a FinancialAdjustmentEntity.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public interface IFinancialAdjustmentPostingService
{
    Task<IReadOnlyList<FinancialAdjustmentFundLeg>> LoadAdjustmentSourceFundsAsync(string organizationId, FinancialAdjustmentType type, string sourceRecordId, CancellationToken cancellationToken = default);
    Task<FinancialAdjustmentEntity> PostAdjustmentAsync(FinancialAdjustmentDraft draft, CancellationToken cancellationToken = default);
    Task<FinancialAdjustmentEntity> ReverseAdjustmentAsync(string organizationId, string financialAdjustmentId, DateTime reversalDate, string reason, string actor, CancellationToken cancellationToken = default);
}
