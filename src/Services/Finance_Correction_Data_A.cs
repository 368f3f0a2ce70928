/*
 * Immutable records holding financial correction source entries and a list of them with a notice.
 */
namespace CharitySync.Services;

internal sealed record FinancialCorrectionSource(
    string RecordId,
    string RecordType,
    DateTime Date,
    string Description,
    decimal Amount,
    int AllocationCount);

/// <summary>
/// Record equality compares Records by list reference, not by the entries it holds.
/// </summary>
internal sealed record FinancialCorrectionSourceList(
    IReadOnlyList<FinancialCorrectionSource> Records,
    string Notice);
