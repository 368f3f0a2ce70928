namespace CharitySync.Services;

/// <summary>
/// Entry points for Firebase sync, from an organisations-and-members bootstrap up to a full
/// database sync.
/// </summary>
public interface IFirebaseSyncService
{
    /// <summary>
    /// Bootstraps organisations and their current members only. Other tables stay direct-remote.
    /// </summary>
    Task SyncOrganizationsAndMembersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronises an authorised subset using the scope of the current signed-in member.
    /// </summary>
    Task SyncTablesAsync(IEnumerable<string> tableNames, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sync limited to tables detected as changed.
    /// </summary>
    Task SyncChangedTablesAsync(CancellationToken cancellationToken = default);

    Task SyncFullDatabaseAsync(CancellationToken cancellationToken = default);
}
