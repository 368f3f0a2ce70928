/*
 * Admin backup catalog: load a snapshot of backups, create a manual backup with a reason, prepare
 * a restore from a backup path, and cancel a pending restore, which returns a bool.
 */
namespace CharitySync.Services;

public interface IAdminBackupCatalogService
{
    Task<AdminBackupCatalogSnapshot> LoadAsync(CancellationToken cancellationToken = default);
    Task<AdminBackupCatalogItem> CreateManualAsync(string reason, CancellationToken cancellationToken = default);
    Task PrepareRestoreAsync(string backupPath, CancellationToken cancellationToken = default);
    Task<bool> CancelPendingRestoreAsync(CancellationToken cancellationToken = default);
}
