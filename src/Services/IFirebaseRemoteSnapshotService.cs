using System.Text.Json;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CharitySync.Services;

/// <summary>
/// Protects local rows during verified global synchronisation and raises local
/// DateModifiedUTC revisions above sparse remote snapshots during pulls.
/// </summary>
public interface IFirebaseRemoteSnapshotService
{
    /// <summary>
    /// Returns the remote snapshot reduced to the rows the scope allows for this table.
    /// </summary>
    Dictionary<string, JsonElement> Filter(
        string tableName,
        Dictionary<string, JsonElement> snapshot,
        FirebaseSyncScope scope,
        IEntityType entityType);

    /// <summary>
    /// Applies a filtered remote snapshot against the local payload, keyed by the entity's primary
    /// key. The returned count comes from the applied rows.
    /// </summary>
    Task<int> ApplyAsync(
        CharitySyncDbContext db,
        IEntityType entityType,
        IKey primaryKey,
        Dictionary<string, object?> localPayload,
        Dictionary<string, JsonElement> remoteSnapshot,
        CancellationToken cancellationToken = default);
}
