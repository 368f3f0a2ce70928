/*
 * Collects the raw values behind the administrator health page and hands them to
 * AdminHealthEvaluator. It first opens a fresh database context to read connectivity, outbox,
 * conflict and migration counts. It then reads the Firebase enabled flag and the usage, monitor,
 * metrics and App Check snapshots from injected services, and evaluates them all with the current
 * UTC time.
 */
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

public sealed class AdminHealthService(
    IDbContextFactory<CharitySyncDbContext> factory,
    IOptions<FirebaseSyncOptions> firebaseOptions,
    IRemoteSyncMonitorService syncMonitor,
    IFirebaseSyncMetricsService syncMetrics,
    IFirebaseDailyUsageGuard dailyUsage,
    IFirebaseAppCheckTokenProvider appCheck) : IAdminHealthService
{
    public async Task<AdminHealthSnapshot> CaptureAsync(CancellationToken cancellationToken = default)
    {
        int pending;
        int deadLetters;
        int conflicts;
        bool databaseAvailable;
        // Initialised here because the catch block does not assign it, whereas the other counts
        // are assigned on both paths.
        int pendingMigrations = 0;

        try
        {
            await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            databaseAvailable = await db.Database.CanConnectAsync(cancellationToken).ConfigureAwait(false);
            // When the connection test fails, every count stays at zero and no query is run.
            pending = databaseAvailable ? await db.SyncOutboxMessages.CountAsync(item => item.ProcessedUtc == null, cancellationToken).ConfigureAwait(false) : 0;
            // Five failed attempts mark an unprocessed item as a dead letter (the limit the outbox
            // service uses). These items are a subset of the pending count above.
            deadLetters = databaseAvailable ? await db.SyncOutboxMessages.CountAsync(item => item.ProcessedUtc == null && item.AttemptCount >= 5, cancellationToken).ConfigureAwait(false) : 0;
            conflicts = databaseAvailable ? await db.SyncConflicts.CountAsync(item => item.ResolvedUtc == null, cancellationToken).ConfigureAwait(false) : 0;
            if (databaseAvailable)
            {
                pendingMigrations = (await db.Database.GetPendingMigrationsAsync(cancellationToken).ConfigureAwait(false)).Count();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a cancelled capture reaches the caller instead of
            // being reported as a database outage.
            throw;
        }
        catch
        {
            // Any other failure, even after some counts were read, resets the counts to zero and
            // marks the database unavailable. The evaluator then reports Critical without
            // consulting the migration count.
            databaseAvailable = false;
            pending = 0;
            deadLetters = 0;
            conflicts = 0;
        }

        var usage = dailyUsage.GetSnapshot();

        var firebase = firebaseOptions.Value;
        string appCheckStatus = appCheck.Status;

        return AdminHealthEvaluator.Evaluate(new AdminHealthInputs(
            databaseAvailable,
            pendingMigrations,
            pending,
            deadLetters,
            conflicts,
            firebase.Enabled,
            usage,
            syncMonitor.GetDiagnosticsSnapshot(),
            syncMetrics.GetSnapshot(),
            appCheckStatus
        ), DateTimeOffset.UtcNow);
    }
}
