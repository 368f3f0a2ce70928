using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;

namespace CharitySync.Data.Repositories;

public class ExpensesRepository : IExpensesRepository
{
    private readonly IDbContextFactory<CharitySyncDbContext> _factory;

    public ExpensesRepository(IDbContextFactory<CharitySyncDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<IReadOnlyList<BudgetExpenseEntity>> GetAllAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Newest expenses first, by the date they occurred rather than when they were saved.
        return await db.BudgetExpenses
            .OrderByDescending(e => e.DateOccurred)
            .ToListAsync();
    }

    public async Task<IReadOnlyList<string>> GetCategoriesAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Distinct is needed because category names may repeat across rows; the result is sorted
        // alphabetically.
        return await db.BudgetCategories
            .Select(b => b.Name)
            .Distinct()
            .OrderBy(c => c)
            .ToListAsync();
    }

    public async Task<BudgetExpenseEntity?> GetByIdAsync(string id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.BudgetExpenses
            .FirstOrDefaultAsync(e => e.BudgetExpenseId == id);
    }

    public async Task AddOrUpdateAsync(BudgetExpenseEntity expense)
    {
        // Each call uses a fresh context, so no tracked state survives between saves.
        await using var db = await _factory.CreateDbContextAsync();
        // Copy only the fields we intend to persist.
        // The UI's expense instance may contain partial or detached navigation properties
        // (e.g. BudgetCategory) which can cause constraint violations if attached directly.
        var entity = new BudgetExpenseEntity
        {
            BudgetExpenseId = expense.BudgetExpenseId,
            OrganizationId     = expense.OrganizationId,
            BudgetCategoryId = expense.BudgetCategoryId,
            BudgetItemId     = expense.BudgetItemId,
            FundId           = expense.FundId,
            Vendor = expense.Vendor,
            Amount = expense.Amount,
            Description = expense.Description,
            Memo = expense.Memo,
            DateOccurred = expense.DateOccurred,
            IsDesignated = expense.IsDesignated,
            BankAccountId = expense.BankAccountId,
            Cleared = expense.Cleared
        };

        // A blank id means a new row; any non-blank id is treated as existing and sent as an
        // update of every copied column, so an unknown id makes SaveChanges fail rather than
        // insert.
        if (string.IsNullOrWhiteSpace(expense.BudgetExpenseId))
        {
            // New expense
            db.BudgetExpenses.Add(entity);
        }
        else
        {
            // Attach as updated without marking nav props
            db.BudgetExpenses.Attach(entity);
            // Marking the whole entity Modified writes every scalar column, so the caller must
            // supply all fields, not only changed ones.
            db.Entry(entity).State = EntityState.Modified;
        }

        await db.SaveChangesAsync();
        // For inserts the id may be generated during save, so it is copied back to the caller's
        // instance.
        expense.BudgetExpenseId = entity.BudgetExpenseId; // keep caller in sync
    }

    public async Task DeleteAsync(string id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var entity = await db.BudgetExpenses.FindAsync(id);
        // Deleting a missing id is silently ignored.
        if (entity is null) return;
        db.BudgetExpenses.Remove(entity);
        await db.SaveChangesAsync();
    }
}
