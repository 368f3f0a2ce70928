/*
 * Budget operations for an organization: carry items forward from one year to another, load a
 * year's items within a date range, and save an item or delete one by id.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public interface IBudgetApplicationService
{
    Task CarryForwardAsync(int fromYear, int toYear, string organizationId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BudgetItemEntity>> LoadAsync(int year, DateTime rangeStart, DateTime rangeEnd, string organizationId, CancellationToken cancellationToken = default);
    Task SaveAsync(BudgetItemEntity item, CancellationToken cancellationToken = default);
    Task DeleteAsync(string itemId, CancellationToken cancellationToken = default);
}
