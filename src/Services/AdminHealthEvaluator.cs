/*
 * Turns a set of already collected health inputs into a fixed list of seven administrator health
 * checks: database, sync queue, conflicts, Firebase budget, background sync, App Check and client
 * compatibility. Evaluate calls one private builder per area in a fixed order. Each builder walks
 * its conditions from most to least severe and returns the first match as a single check with a
 * state, summary, detail and recommended action. The builders share no state and read only the
 * inputs record. Small helpers handle pluralization, usage ratios, byte sizes and timestamps.
 */
using System.Globalization;

namespace CharitySync.Services;

public static class AdminHealthEvaluator
{
    public static AdminHealthSnapshot Evaluate(AdminHealthInputs input, DateTimeOffset capturedAtUtc)
    {
        // This list sets the order the checks appear in the snapshot, and each builder contributes
        // exactly one entry, so the snapshot always holds seven checks.
        var checks = new List<AdminHealthCheck>
        {
            Database(input),
            SyncQueue(input),
            Conflicts(input),
            FirebaseBudget(input),
            SyncMonitor(input),
            AppCheck(input),
            Compatibility(input)
        };

        return new AdminHealthSnapshot(
            capturedAtUtc,
            checks
        );
    }

    private static AdminHealthCheck Database(AdminHealthInputs input)
    {
        // An unopened database outranks pending migrations, so the migration count is not
        // consulted at all when the database is unavailable.
        if (!input.DatabaseAvailable)
        {
            return new AdminHealthCheck(
                "database",
                "Local database",
                AdminHealthState.Critical,
                "The application database could not be opened.",
                "Local data, queued changes, and administrative tools may be unavailable.",
                "Open Diagnostics and copy the support summary before attempting a repair."
            );
        }

        // Pending migrations only raise Attention; a count of 2 reads "2 database updates
        // pending." and a count of 1 reads "1 database update pending."
        if (input.PendingMigrationCount > 0)
        {
            return new AdminHealthCheck(
                "database",
                "Local database",
                AdminHealthState.Attention,
                $"{input.PendingMigrationCount} database update{Plural(input.PendingMigrationCount)} pending.",
                "The app normally applies database updates during startup.",
                "Restart the app, then refresh administrator health."
            );
        }

        return new AdminHealthCheck(
            "database",
            "Local database",
            AdminHealthState.Healthy,
            "The local database is available and current.",
            "No pending schema updates were detected.",
            "No action is required."
        );
    }

    private static AdminHealthCheck SyncQueue(AdminHealthInputs input)
    {
        // Dead letters are checked before the plain pending count, so repeated failures raise
        // Critical even when the other queued items would only warrant Attention. The detail line
        // still reports the total pending count, which as counted by AdminHealthService already
        // includes the dead letters.
        if (input.DeadLetterCount > 0)
        {
            return new AdminHealthCheck(
                "queue",
                "Synchronization queue",
                AdminHealthState.Critical,
                $"{input.DeadLetterCount} change{Plural(input.DeadLetterCount)} failed repeatedly.",
                $"{input.PendingOutboxCount} total local change{Plural(input.PendingOutboxCount)} remain queued.",
                "Open Operations, review the failed queue items, and retry only the affected records."
            );
        }

        if (input.PendingOutboxCount > 0)
        {
            return new AdminHealthCheck(
                "queue",
                "Synchronization queue",
                AdminHealthState.Attention,
                $"{input.PendingOutboxCount} local change{Plural(input.PendingOutboxCount)} waiting to synchronize.",
                "Queued changes remain safely stored on this device until synchronization succeeds.",
                "Confirm connectivity and session status; avoid full-data replacement."
            );
        }

        return new AdminHealthCheck(
            "queue",
            "Synchronization queue",
            AdminHealthState.Healthy,
            "No local changes are waiting to synchronize.",
            "The device outbox is clear.",
            "No action is required."
        );
    }

    private static AdminHealthCheck Conflicts(AdminHealthInputs input)
    {
        // Uses <= 0 rather than == 0, so a zero or negative count is treated as Healthy.
        if (input.UnresolvedConflictCount <= 0)
        {
            return new AdminHealthCheck(
                "conflicts",
                "Record conflicts",
                AdminHealthState.Healthy,
                "No unresolved record conflicts were found.",
                "Incremental synchronization has no outstanding version decisions.",
                "No action is required."
            );
        }

        return new AdminHealthCheck(
            "conflicts",
            "Record conflicts",
            AdminHealthState.Attention,
            $"{input.UnresolvedConflictCount} record conflict{Plural(input.UnresolvedConflictCount)} need review.",
            "The app preserved both versions instead of silently overwriting data.",
            "Open Operations and resolve each conflict after comparing the local and server versions."
        );
    }

    private static AdminHealthCheck FirebaseBudget(AdminHealthInputs input)
    {
        // With Firebase disabled no usage figures are read, and the check reports Unavailable
        // rather than Healthy.
        if (!input.FirebaseEnabled)
        {
            return new AdminHealthCheck(
                "cost",
                "Firebase cost safety",
                AdminHealthState.Unavailable,
                "Firebase synchronization is disabled.",
                "No Firebase usage is generated while synchronization remains disabled.",
                "Enable Firebase only when the configured backend is ready."
            );
        }

        // Budget usage is the larger of the request ratio and the byte ratio, so whichever limit
        // is closer to exhaustion decides the state. For example, 600 of 1,000 requests gives 0.6
        // and 40 MiB of 50 MiB gives 0.8, so the ratio is 0.8 and the check falls into Attention
        // at about 80%.
        double requestRatio = Ratio(
            input.DailyUsage.RequestCount,
            input.DailyUsage.MaximumRequests
        );
        double byteRatio = Ratio(
            input.DailyUsage.ResponseBytes,
            input.DailyUsage.MaximumResponseBytes
        );
        double ratio = Math.Max(requestRatio, byteRatio);
        // All three enabled outcomes share this usage line; counts use N0 group separators and
        // sizes go through FormatBytes, giving text such as "1,234/5,000 reads", with
        // culture-dependent separators.
        string usage = $"Today on this device: {input.DailyUsage.RequestCount:N0}/{input.DailyUsage.MaximumRequests:N0} reads and {FormatBytes(input.DailyUsage.ResponseBytes)}/{FormatBytes(input.DailyUsage.MaximumResponseBytes)} downloaded.";

        // A ratio of 1.0 or above is Critical, 0.75 up to 1.0 is Attention, and below 0.75 is
        // Healthy. A limit of zero or less makes its ratio 0, so that limit alone can never move
        // the state.
        if (ratio >= 1.0)
        {
            return new AdminHealthCheck(
                "cost",
                "Firebase cost safety",
                AdminHealthState.Critical,
                "The device emergency Firebase safety guard has been reached.",
                usage,
                "Review the central per-user Sync usage report, investigate repeated snapshots, and let the UTC-day device guard reset."
            );
        }

        if (ratio >= 0.75)
        {
            return new AdminHealthCheck(
                "cost",
                "Firebase cost safety",
                AdminHealthState.Attention,
                $"The device has used {ratio:P0} of its daily Firebase safety budget.",
                usage,
                "Avoid manual refreshes and full snapshots; review Diagnostics for the last sync response size."
            );
        }

        return new AdminHealthCheck(
            "cost",
            "Firebase cost safety",
            AdminHealthState.Healthy,
            $"The device has used {ratio:P0} of its daily Firebase safety budget.",
            usage,
            "No action is required."
        );
    }

    private static AdminHealthCheck SyncMonitor(AdminHealthInputs input)
    {
        // Uses the same disabled short-circuit as the budget check, so a local-only configuration
        // reports Unavailable without reading the monitor snapshot.
        if (!input.FirebaseEnabled)
        {
            return new AdminHealthCheck(
                "monitor",
                "Background synchronization",
                AdminHealthState.Unavailable,
                "Background synchronization is not running because Firebase is disabled.",
                "This is expected for a local-only configuration.",
                "No action is required unless cloud synchronization is intended."
            );
        }

        // Failure counts are checked before session readiness, so a failing monitor with an
        // unready session reports the failure. Three or more consecutive failures are Critical,
        // and one or two are Attention.
        if (input.Monitor.ConsecutiveFailures >= 3)
        {
            return new AdminHealthCheck(
                "monitor",
                "Background synchronization",
                AdminHealthState.Critical,
                $"Synchronization has failed {input.Monitor.ConsecutiveFailures} consecutive times.",
                "Last successful sync: " + FormatTime(input.Monitor.LastSuccessUtc) + ".",
                "Open Diagnostics and look up the incident reference or latest synchronization error."
            );
        }

        if (input.Monitor.ConsecutiveFailures > 0)
        {
            return new AdminHealthCheck(
                "monitor",
                "Background synchronization",
                AdminHealthState.Attention,
                "The most recent synchronization attempt failed.",
                "Last successful sync: " + FormatTime(input.Monitor.LastSuccessUtc) + ".",
                "Confirm connectivity and allow the built-in backoff to retry; do not repeatedly refresh."
            );
        }

        // Reached only with zero consecutive failures; an unready session still yields Attention
        // rather than Healthy.
        if (!input.Monitor.IsSessionReady)
        {
            return new AdminHealthCheck(
                "monitor",
                "Background synchronization",
                AdminHealthState.Attention,
                "The Firebase session is not ready.",
                "Background checks remain paused until a verified user session is available.",
                "Sign in again if this persists after login."
            );
        }

        return new AdminHealthCheck(
            "monitor",
            "Background synchronization",
            AdminHealthState.Healthy,
            "The synchronization monitor has no recorded failures.",
            $"Last successful sync: {FormatTime(input.Monitor.LastSuccessUtc)}. Trigger: {input.Monitor.LastTrigger}.",
            "No action is required."
        );
    }

    private static AdminHealthCheck AppCheck(AdminHealthInputs input)
    {
        if (!input.FirebaseEnabled)
        {
            return new AdminHealthCheck(
                "appcheck",
                "Firebase App Check",
                AdminHealthState.Unavailable,
                "App Check is not applicable while Firebase is disabled.",
                input.AppCheckStatus,
                "No action is required."
            );
        }

        // Enforcement is inferred by case-insensitive substring matching on the free-text status.
        // Any status containing "not configured", "unavailable" or "observe" (for example "Observe
        // only") counts as not enforced, and every other status is reported as Healthy.
        bool notEnforced = input.AppCheckStatus.Contains("not configured", StringComparison.OrdinalIgnoreCase)
            || input.AppCheckStatus.Contains("unavailable", StringComparison.OrdinalIgnoreCase)
            || input.AppCheckStatus.Contains("observe", StringComparison.OrdinalIgnoreCase);
        if (notEnforced)
        {
            return new AdminHealthCheck(
                "appcheck",
                "Firebase App Check",
                AdminHealthState.Attention,
                "Client attestation is not enforced on this device.",
                input.AppCheckStatus,
                "Complete platform attestation rollout before enabling server enforcement."
            );
        }

        return new AdminHealthCheck(
            "appcheck",
            "Firebase App Check",
            AdminHealthState.Healthy,
            "Client attestation is configured.",
            input.AppCheckStatus,
            "No action is required."
        );
    }

    private static AdminHealthCheck Compatibility(AdminHealthInputs input)
    {
        var serverMinimum = input.Metrics.ServerMinimumClientVersion;
        // A blank or missing server minimum skips the version comparison entirely. Otherwise, a
        // negative CompareVersions result between the current client version and the server
        // minimum makes the check Critical, ahead of any recommendation.
        if (!string.IsNullOrWhiteSpace(serverMinimum)
            && FirebaseSyncContract.CompareVersions(
                FirebaseSyncContract.CurrentClientVersion,
                serverMinimum) < 0)
        {
            return new AdminHealthCheck(
                "compatibility",
                "Client and sync contract",
                AdminHealthState.Critical,
                "This CharitySync version is older than the server minimum.",
                $"Server minimum: {serverMinimum ?? "not observed"}; current client: {FirebaseSyncContract.CurrentClientVersion}.",
                "Install the latest CharitySync update before synchronizing again."
            );
        }

        // A recommendation without a blocking minimum is Attention; a missing recommended version
        // is shown as "unknown".
        if (input.Metrics.UpdateRecommended)
        {
            return new AdminHealthCheck(
                "compatibility",
                "Client and sync contract",
                AdminHealthState.Attention,
                "The server recommends a newer CharitySync client.",
                "Recommended version: " + (input.Metrics.ServerRecommendedClientVersion ?? "unknown") + ".",
                "Install the recommended application update from About and updates."
            );
        }

        // A failed last sync still leaves this check Healthy. The detail text points to the
        // Background synchronization check, where the failure is already counted, so one failure
        // does not produce two warnings.
        if (string.Equals(input.Metrics.Result, "Failed", StringComparison.OrdinalIgnoreCase))
        {
            return new AdminHealthCheck(
                "compatibility",
                "Client and sync contract",
                AdminHealthState.Healthy,
                "The client version is compatible with the observed server contract.",
                "The last synchronization failure is reported once under Background synchronization.",
                "Follow the Background synchronization recommendation; no application update is required."
            );
        }

        return new AdminHealthCheck(
            "compatibility",
            "Client and sync contract",
            AdminHealthState.Healthy,
            "No client compatibility problem has been observed.",
            "Last scoped sync result: " + input.Metrics.Result + ".",
            "No action is required."
        );
    }

    /// <summary>
    /// Returns the plural suffix for every count except exactly 1, so 0 yields "0 changes".
    /// </summary>
    private static string Plural(int count) => count == 1 ? "" : "s";

    /// <summary>
    /// Returns 0 when the maximum is zero or negative, avoiding division by zero, and clamps
    /// negative values to 0. The result is not capped at 1, so overuse can show above 100%.
    /// </summary>
    private static double Ratio(long value, long maximum) =>
        maximum <= 0 ? 0 : Math.Max(0, (double)value / maximum);

    /// <summary>
    /// Uses binary units with at most one decimal. 1,572,864 bytes prints "1.5 MiB" and 512 bytes
    /// prints "0.5 KiB", while 1,048,575 bytes stays in KiB and rounds to "1024 KiB".
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes >= 1024L * 1024L ? $"{bytes / 1048576.0:0.#} MiB" : $"{bytes / 1024.0:0.#} KiB";

    /// <summary>
    /// A null value prints "not recorded"; otherwise the timestamp is converted to the machine's
    /// local time zone and printed in the current culture's short date and time pattern.
    /// </summary>
    private static string FormatTime(DateTimeOffset? value) =>
        value?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "not recorded";
}
