/*
 * Repository for budget expense entities keyed by string id, with list, category lookup, upsert
 * and delete; GetByIdAsync may return null.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Data.Repositories;

public interface IExpensesRepository
{
    Task<IReadOnlyList<BudgetExpenseEntity>> GetAllAsync();
    Task<IReadOnlyList<string>> GetCategoriesAsync();
    Task<BudgetExpenseEntity?> GetByIdAsync(string id);
    Task AddOrUpdateAsync(BudgetExpenseEntity expense);
    Task DeleteAsync(string id);
}
