namespace CharitySync.Services;

/// <summary>
/// Financial amounts, funds, accounts, clearing and allocations are coupled across these tables,
/// so a conflict on any of them goes to whole-record review instead of an automatic rebase.
/// </summary>
public static class FinancialSyncConflictPolicy
{
    private static readonly HashSet<string> Tables = new(StringComparer.OrdinalIgnoreCase)
    {
        "Income", "IncomeSplitFundAllocation", "ExpenseTransactions", "BudgetExpenses",
        "DepositBatches", "DepositBatchAllocations", "BankStatementCycles",
        "BankStatementIncomeXrefs", "BankStatementImportSessions",
        "FinancialAdjustments", "FinancialPeriodCloses"
    };

    public static bool RequiresReview(string tableName) => Tables.Contains(tableName);
}
