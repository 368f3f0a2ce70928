/*
 * Reads, writes and copies yearly budget lines, with each method opening and disposing its own
 * database context from the factory, so no tracked entities carry over between calls. LoadAsync
 * returns untracked lines for one year and fills each line's ExpenseYTD in memory from expenses in
 * a date range. SaveAsync inserts a line or overwrites the stored one with the same id.
 * DeleteAsync removes a line by id, and CarryForwardAsync copies one year's lines into another
 * year.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed class BudgetApplicationService : IBudgetApplicationService
{
    private readonly IDbContextFactory<CharitySyncDbContext> factory;

    public BudgetApplicationService(IDbContextFactory<CharitySyncDbContext> factory)
    {
        this.factory = factory;
    }

    /// <summary>
    /// The year filters the budget lines, while start and end filter the expenses separately, so
    /// the two need not cover the same period.
    /// </summary>
    public async Task<IReadOnlyList<BudgetItemEntity>> LoadAsync(
        int year,
        DateTime start,
        DateTime end,
        string? organizationId,
        CancellationToken cancellationToken = default)
    {
        await using CharitySyncDbContext db = await factory.CreateDbContextAsync(cancellationToken);

        // Items are untracked; the spending set below stays in memory and is never saved by this
        // context.
        List<BudgetItemEntity> items = await db.BudgetItems.AsNoTracking()
            .Where(item => item.Year == year
                && (string.IsNullOrWhiteSpace(organizationId) || item.OrganizationId == organizationId))
            .OrderBy(item => item.Category)
            .ToListAsync(cancellationToken);

        // Only live expenses count, and both ends of the date range are inclusive.
        // A blank organisation id means all organisations.
        var expenseQuery =
            db.BudgetExpenses.AsNoTracking()
                .Where(expense => !expense.IsDeleted
                    && expense.DateOccurred >= start
                    && expense.DateOccurred <= end
                    && (string.IsNullOrWhiteSpace(organizationId) || expense.OrganizationId == organizationId))
                .Select(expense => new
                {
                    CategoryName = db.BudgetCategories.Where(category => category.BudgetCategoryId == expense.BudgetCategoryId)
                        .Select(category => category.Name).FirstOrDefault(),
                    Amount = expense.Amount,
                    BudgetCategoryId = expense.BudgetCategoryId,
                    OrganizationId = expense.OrganizationId,
                })
                .AsQueryable();

        // The expenses are loaded once so that the sums for each line below run in memory instead
        // of as one query per line.
        var expenses =
            await expenseQuery.ToListAsync(cancellationToken);

        foreach (BudgetItemEntity item in items)
        {
            // Category id is matched first; for example, a line with id c1 and expenses of 40 and
            // 60 under c1 gets 100.
            decimal expenseTotal = expenses
                .Where(expense => expense.BudgetCategoryId == item.BudgetCategoryId)
                .Sum(expense => expense.Amount);

            // The lookup falls back to trimmed category names, ignoring case, only when the id sum
            // is exactly zero, so id matches that net to zero, such as 50 and -50, also reach it.
            // A null name on both sides counts as equal.
            if (expenseTotal == 0)
            {
                expenseTotal = expenses
                    .Where(expense => string.Equals(expense.CategoryName?.Trim(), item.Category?.Trim(), StringComparison.OrdinalIgnoreCase))
                    .Sum(expense => expense.Amount);
            }

            // The stored month schedule is kept; spending is the expense total for the whole date range.
            item.ExpenseYTD = expenseTotal;
        }

        return items;
    }

    public async Task SaveAsync(BudgetItemEntity item, CancellationToken cancellationToken = default)
    {
        await using CharitySyncDbContext db = await factory.CreateDbContextAsync(cancellationToken);

        // FindAsync looks the line up by its key and tracks the row it finds.
        BudgetItemEntity? existing = await db.BudgetItems.FindAsync([item.BudgetItemId], cancellationToken);

        if (existing is null)
        {
            // The caller's instance becomes tracked by this context and is inserted with whatever
            // key it carries.
            db.BudgetItems.Add(item);
        }
        else
        {
            // SetValues copies every scalar value of the passed item onto the tracked row, so
            // values left unset on the item overwrite the stored ones. Only values that differ are
            // marked modified.
            db.Entry(existing).CurrentValues.SetValues(item);
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(string itemId, CancellationToken cancellationToken = default)
    {
        await using CharitySyncDbContext db = await factory.CreateDbContextAsync(cancellationToken);

        BudgetItemEntity? item = await db.BudgetItems.FindAsync([itemId], cancellationToken);

        // An unknown id does nothing and saves nothing.
        if (item is not null)
        {
            db.BudgetItems.Remove(item);
            await db.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task CarryForwardAsync(int fromYear, int toYear, string? organizationId, CancellationToken cancellationToken = default)
    {
        await using CharitySyncDbContext db = await factory.CreateDbContextAsync(cancellationToken);

        // The query is untracked because the source lines are only read to copy from; only the new
        // entities added below get saved.
        IQueryable<BudgetItemEntity> query = db.BudgetItems.AsNoTracking();

        // When an organisation is given, it narrows both the check for existing keys and the
        // source lines; otherwise lines from every organisation are copied.
        if (!string.IsNullOrWhiteSpace(organizationId))
        {
            query = query.Where(item => item.OrganizationId == organizationId);
        }

        // Categories already present in the target year for the same organisation are skipped, so
        // running this again adds no duplicates. A null category id counts as empty, so at most one
        // line without a category id is carried forward per organisation.
        List<string> existing = await query.Where(item => item.Year == toYear).Select(item => (item.OrganizationId ?? "") + "|" + (item.BudgetCategoryId ?? "")).ToListAsync(cancellationToken);
        HashSet<string> existingIds = existing.ToHashSet();

        var sourceItems = await query.Where(item => item.Year == fromYear).ToListAsync(cancellationToken);

        foreach (BudgetItemEntity item in sourceItems)
        {
            if (existingIds.Contains((item.OrganizationId ?? "") + "|" + (item.BudgetCategoryId ?? "")))
            {
                continue;
            }

            // BudgetItemId and ExpenseYTD are not copied, so each copy starts with the entity's
            // own defaults for them.
            db.BudgetItems.Add(new BudgetItemEntity
            {
                Category = item.Category,
                Year = toYear,
                BudgetCategoryId = item.BudgetCategoryId,
                FrequencyPaid = item.FrequencyPaid,
                StartMonth = item.StartMonth,
                Jan = item.Jan,
                Feb = item.Feb,
                Mar = item.Mar,
                Apr = item.Apr,
                May = item.May,
                Jun = item.Jun,
                Jul = item.Jul,
                Aug = item.Aug,
                Sep = item.Sep,
                Oct = item.Oct,
                Nov = item.Nov,
                Dec = item.Dec,
                BudgetAnnualAmount = item.BudgetAnnualAmount,
                OrganizationId = string.IsNullOrWhiteSpace(organizationId) ? item.OrganizationId : organizationId,
            });
        }

        // All copies are written in one SaveChanges call, which writes nothing if every line was
        // skipped.
        await db.SaveChangesAsync(cancellationToken);
    }
}
