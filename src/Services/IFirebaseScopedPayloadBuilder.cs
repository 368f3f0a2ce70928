/*
 * Builds a payload dictionary for one entity type from the local database context, restricted to
 * the given sync scope. Values in the dictionary may be null.
 */
using CharitySync.Data;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CharitySync.Services;

public interface IFirebaseScopedPayloadBuilder
{
    Task<Dictionary<string, object?>> BuildAsync(
        CharitySyncDbContext db,
        IEntityType entityType,
        FirebaseSyncScope scope,
        CancellationToken cancellationToken = default);
}
