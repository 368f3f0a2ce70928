/*
 * Immutable records for deposit batches: a creation result, a summary with reversal state, and a
 * slip pairing that summary with its per-income lines.
 */
namespace CharitySync.Services;

public sealed record DepositBatchResult(string DepositBatchId, decimal TotalAmount, int AllocationCount);
public sealed record DepositBatchSummary(string DepositBatchId, DateTime DepositDate, string Reference, decimal TotalAmount, int AllocationCount, bool IsReversed, string? ReversalReason);
public sealed record DepositSlipLine(string IncomeId, DateTime DonationDate, string Description, decimal Amount);
public sealed record DepositSlip(DepositBatchSummary Batch, string BankAccountName, IReadOnlyList<DepositSlipLine> Lines);
