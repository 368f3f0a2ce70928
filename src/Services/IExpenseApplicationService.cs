/*
 * Expense workflow for an organization: load reference data and the expense list, save a single
 * expense or a transaction draft (the draft save returns a string), delete an expense by id, and
 * set its cleared flag.
 */
using CharitySync.Data.Entities;

using CharitySync.ViewModels;

namespace CharitySync.Services;

public interface IExpenseApplicationService
{
    Task<ExpenseReferenceData> LoadReferenceDataAsync(string organizationId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BudgetExpenseEntity>> LoadExpensesAsync(string organizationId, CancellationToken cancellationToken = default);
    Task SaveAsync(BudgetExpenseEntity expense, CancellationToken cancellationToken = default);
    Task<string> SaveTransactionAsync(ExpenseTransactionDraft transaction, CancellationToken cancellationToken = default);
    Task DeleteAsync(string expenseId, CancellationToken cancellationToken = default);
    Task SetClearedAsync(string expenseId, bool cleared, CancellationToken cancellationToken = default);
}
