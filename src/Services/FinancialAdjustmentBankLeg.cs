/*
 * Holds one bank-account leg of a financial adjustment as an immutable value.
 */
namespace CharitySync.Services;

/// <summary>
/// Record equality compares all eight fields by value.
/// </summary>
public sealed record FinancialAdjustmentBankLeg(
    string FinancialAdjustmentId,
    string Leg,
    string BankAccountId,
    decimal Amount,
    bool Cleared,
    string? ReconciledBankStatementCycleId,
    DateTime EffectiveDate,
    string Description);
