namespace CharitySync.Data;

/// <summary>
/// Tables not listed here are sync-eligible by default, so a new device-local table must be added
/// to the list.
/// </summary>
internal static class SyncSecurityPolicy
{
    private static readonly HashSet<string> ExcludedTables = new(StringComparer.OrdinalIgnoreCase)
    {
        // Cryptographic keys and device-local data must never enter sync.
        "UserKeys",
        "SeedPackImportHistory",
        // ChangeHistory is append-only local import/decrypt evidence, not replicated state.
        "ChangeHistory",

        // Server-owned only; pullable as grants.changes but never merge-eligible.
        "SyncCacheGrants",

        // Cursors, conflicts, outbox, baselines, command inboxes, progress, and cleanup are
        // endpoint/device-local and must not enter replicated sync state.
        "SyncCursors", "SyncConflicts", "SyncOutboxMessages", "SyncServerBaselines",
        "FinancialGroupCommands", "OrganizationLicenseCommands", "CommerceSetupCommands", "PeopleIntakeCommands",
        "SyncTableStates", "LocalCleanupJobs"
    };

    /// <summary>
    /// Name matching ignores case, so "usercache" and "UserCache" are treated alike; empty or
    /// whitespace names are never synchronized.
    /// </summary>
    internal static bool CanSynchronize(string tableName)
    {
        return !string.IsNullOrWhiteSpace(tableName) && !ExcludedTables.Contains(tableName);
    }
}
