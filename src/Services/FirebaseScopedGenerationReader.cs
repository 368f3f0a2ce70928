/*
 * Reads one synchronized table from Firebase by first resolving an active generation pointer and
 * then loading that generation's copy of the table. ReadTableAsync checks the sync policy and the
 * table's scope kind. A global table is read once; other tables are read once per distinct
 * approved organization and merged into one case-insensitive dictionary keyed by record name.
 * ReadGenerationIdAsync validates the pointer's schema and client-version fields before returning
 * its GenerationId, and MergeTableAsync rejects records that appear with differing content.
 */
using System.Text.Json;
using CharitySync.Data;

namespace CharitySync.Services;

public sealed class FirebaseScopedGenerationReader : IFirebaseScopedGenerationReader
{
    private readonly IFirebaseRestClient _restClient;
    private readonly SyncTableDomainRegistry _domainRegistry;

    public FirebaseScopedGenerationReader(
        IFirebaseRestClient restClient,
        SyncTableDomainRegistry domainRegistry)
    {
        _restClient = restClient;
        _domainRegistry = domainRegistry;
    }

    public async Task<IReadOnlyDictionary<string, JsonElement>> ReadTableAsync(
        string tableName,
        IReadOnlyCollection<string> approvedOrganizationIds,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before any network call, so a disallowed or unscoped table fails without
        // contacting Firebase.
        if (!SyncSecurityPolicy.CanSynchronize(tableName))
        {
            throw new InvalidOperationException(
                $"Firebase table '{tableName}' is not permitted by sync security policy.");
        }

        var domain = _domainRegistry.Resolve(tableName);
        if (!domain.HasValue)
        {
            throw new InvalidOperationException(
                $"Firebase table '{tableName}' has no explicit synchronization scope.");
        }

        // Record keys compare ignoring case, so "A1" from one organization and "a1" from another
        // count as the same record.
        var merged = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        if (domain.Value == SyncScopeKind.Global)
        {
            var generationId = await ReadGenerationIdAsync(
                    FirebaseSyncPaths.GlobalActiveGeneration,
                    cancellationToken)
                .ConfigureAwait(false);
            await MergeTableAsync(
                    merged,
                    FirebaseSyncPaths.GlobalTable(generationId, tableName),
                    cancellationToken)
                .ConfigureAwait(false);
            return merged;
        }

        // For non-global tables, a null or empty set of approved organizations yields an empty
        // result rather than an error.
        if (approvedOrganizationIds is null || approvedOrganizationIds.Count == 0)
            return merged;

        // IDs that differ only in case are read once. Organizations are processed one at a time,
        // and a missing pointer for any of them aborts the whole read with an exception.
        foreach (var organizationId in approvedOrganizationIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var generationId = await ReadGenerationIdAsync(
                    FirebaseSyncPaths.OrganizationActiveGeneration(organizationId),
                    cancellationToken)
                .ConfigureAwait(false);
            await MergeTableAsync(
                    merged,
                    FirebaseSyncPaths.OrganizationTable(organizationId, generationId, tableName),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return merged;
    }

    private async Task<string> ReadGenerationIdAsync(string pointerPath, CancellationToken cancellationToken)
    {
        var json = await _restClient.GetJsonAsync(pointerPath, cancellationToken).ConfigureAwait(false);
        // An empty body or the JSON literal null means no pointer exists at this path. That is an
        // error here, unlike a missing table in MergeTableAsync.
        if (string.IsNullOrWhiteSpace(json) ||
            string.Equals(json.Trim(), "null", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Firebase active generation pointer is missing at '{pointerPath}'.");
        }

        using var pointer = JsonDocument.Parse(json);
        // A missing or non-integer SchemaVersion defaults to 2; MinimumClientVersion is passed on
        // only when it is a JSON string, otherwise null.
        var schemaVersion = pointer.RootElement.TryGetProperty("SchemaVersion", out var schemaElement) &&
                            schemaElement.TryGetInt32(out var parsedSchemaVersion)
            ? parsedSchemaVersion
            : 2;
        var minimumClientVersion = pointer.RootElement.TryGetProperty("MinimumClientVersion", out var versionElement) &&
                                   versionElement.ValueKind == JsonValueKind.String
            ? versionElement.GetString()
            : null;
        // Compatibility is checked before GenerationId is read, so a pointer rejected here throws
        // even when its GenerationId is valid.
        FirebaseSyncContract.EnsureReadable(schemaVersion, minimumClientVersion);

        const string generationPropertyName = "GenerationId";
        if (!pointer.RootElement.TryGetProperty(
                generationPropertyName,
                out var generationElement) ||
            generationElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(generationElement.GetString()))
        {
            throw new InvalidOperationException(
                $"Firebase active generation pointer at '{pointerPath}' is invalid.");
        }

        return generationElement.GetString()!;
    }

    private async Task MergeTableAsync(
        IDictionary<string, JsonElement> destination,
        string tablePath,
        CancellationToken cancellationToken)
    {
        var json = await _restClient.GetJsonAsync(tablePath, cancellationToken).ConfigureAwait(false);
        // A missing table in an existing generation contributes no records instead of failing.
        if (string.IsNullOrWhiteSpace(json) ||
            string.Equals(json.Trim(), "null", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        using var table = JsonDocument.Parse(json);
        // A present table must be a JSON object whose property names are record keys; an array or
        // scalar is rejected.
        if (table.RootElement.ValueKind is not JsonValueKind.Object)
        {
            throw new InvalidOperationException(
                $"Firebase generation table at '{tablePath}' is not an object.");
        }

        foreach (var record in table.RootElement.EnumerateObject())
        {
            // Cloned because the JsonDocument is disposed when this method returns; the clone
            // stays valid without it.
            var clone = record.Value.Clone();
            // A record seen again must be structurally equal to the stored copy: equal copies are
            // simply overwritten, and differing ones throw.
            if (destination.TryGetValue(record.Name, out var existing) && !JsonElement.DeepEquals(existing, clone))
            {
                throw new InvalidOperationException(
                    $"Firebase generation data contains conflicting copies of record '{record.Name}' in table '{tablePath}'.");
            }

            destination[record.Name] = clone;
        }
    }
}
