/*
 * Reads one table as a read-only map of string keys to JSON elements, restricted to the approved
 * organization ids passed in.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace CharitySync.Services;

public interface IFirebaseScopedGenerationReader
{
    Task<IReadOnlyDictionary<string, JsonElement>> ReadTableAsync(
        string tableName,
        IReadOnlyCollection<string> approvedOrganizationIds,
        CancellationToken cancellationToken = default);
}
