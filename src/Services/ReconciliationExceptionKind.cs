/*
 * Names eight reconciliation exception kinds; explicit values keep each number fixed even if
 * members are reordered.
 */
namespace CharitySync.Services;

public enum ReconciliationExceptionKind
{
    StaleUndepositedIncome = 0,
    UnreconciledDeposit = 1,
    ClearedUnreconciledIncome = 2,
    ClearedUnreconciledExpense = 3,
    ClearedUnreconciledAdjustment = 4,
    UndepositedIncome = 5,
    StaleDepositBatch = 6,
    StaleFinancialAdjustment = 7
}
