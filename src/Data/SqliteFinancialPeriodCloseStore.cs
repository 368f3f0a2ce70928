/*
 * Loads the organizations' unreopened period closes, then checks each pending added, modified or
 * deleted entity that has an OrganizationId, throwing when any listed date, old or new, falls
 * inside a close of its old or new organization. It reads the change tracker, so it is useful only
 * while changes are unsaved.
 */
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

/// <summary>
/// Refuses a save that adds, changes or deletes a financial row dated inside a closed (not
/// reopened) accounting period of its organization.
/// </summary>
internal sealed class SqliteFinancialPeriodCloseStore(CharitySyncDbContext db)
{
    /// <summary>
    /// Only properties with exactly these names are checked; other date columns are not.
    /// </summary>
    private static readonly string[] DateProperties = ["DonationDate", "DepositDate", "DateOccurred", "TransactionDate", "EffectiveDate", "CycleDate", "StatementStartDate"];

    /// <summary>
    /// An empty scope (a global income type) checks the closes of every organization.
    /// </summary>
    public void GuardMutation(IReadOnlyCollection<string> organizationIds)
    {
        var closes = db.FinancialPeriodCloses.AsNoTracking()
            .Where(close => !close.IsReopened && (organizationIds.Count == 0 || organizationIds.Contains(close.OrganizationId)))
            .ToList();
        if (closes.Count == 0)
        {
            return;
        }
        foreach (var entry in db.ChangeTracker.Entries().Where(entry => entry.State is EntityState.Added or EntityState.Modified or EntityState.Deleted))
        {
            // Entities without an OrganizationId property cannot be matched to a close, so they
            // are skipped.
            if (entry.Metadata.FindProperty("OrganizationId") is null)
            {
                continue;
            }
            foreach (var property in entry.Properties.Where(property => DateProperties.Contains(property.Metadata.Name)))
            {
                // Modified and deleted rows also test the original date, so moving a row out of a
                // closed period is refused too.
                var values = entry.State == EntityState.Added ? [property.CurrentValue] : new[] { property.CurrentValue, property.OriginalValue };
                var organizations = new[] { entry.CurrentValues["OrganizationId"] as string, entry.State == EntityState.Added ? null : entry.OriginalValues["OrganizationId"] as string };
                // Dates compare by calendar day, inclusive: for a close from 1 Jan to 31 Mar, 31
                // Mar 15:00 falls inside.
                var close = closes.FirstOrDefault(close => organizations.Contains(close.OrganizationId)
                    && values.OfType<DateTime>().Any(date => date.Date >= close.PeriodStart.Date && date.Date <= close.PeriodEnd.Date));
                if (close is not null)
                {
                    throw new InvalidOperationException($"This change falls in the closed accounting period ending {close.PeriodEnd:d}. Reopen that period before changing it.");
                }
            }
        }
    }
}
