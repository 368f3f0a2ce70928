using Microsoft.EntityFrameworkCore;
using CharitySync.Data.Entities;

namespace CharitySync.Data
{
    public partial class CharitySyncDbContext
    {
        /// <summary>
        /// True when sync queue rows (outbox messages or financial group commands) are being added,
        /// changed or removed in this save.
        /// </summary>
        private bool HasPendingSyncQueueChanges()
        {
            return ChangeTracker.Entries().Any(entry =>
                (entry.Entity is SyncOutboxMessageEntity || entry.Entity is FinancialGroupCommandEntity)
                && (entry.State == EntityState.Added || entry.State == EntityState.Modified || entry.State == EntityState.Deleted));
        }
    }
}
