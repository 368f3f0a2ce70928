/*
 * Holds a reversed deposit batch id with a deposit date, an optional reference and income ids.
 */
namespace CharitySync.Services;

public sealed record DepositCorrectionDraft(
    string ReversedDepositBatchId,
    DateTime DepositDate,
    string? Reference,
    IReadOnlyList<string> IncomeIds);
