/*
 * Kinds a statement entry can match; None is zero, the default value.
 */
namespace CharitySync.Services;

public enum StatementMatchKind
{
    None = 0,
    DepositBatch = 1,
    IncomeTransaction = 2,
    Expense = 3,
    FinancialAdjustment = 4,
    Income = 5,
    ExpenseGroup = 6,
    ExpenseTransaction = 7
}
