/*
 * Builds Firebase Realtime Database paths for per-organization and global sync data, each under a
 * generation id, plus paths naming the active generation. Every supplied segment passes through
 * RequireSegment first, so a bad id throws instead of producing a malformed path.
 */
namespace CharitySync.Services;

/// <summary>
/// Builds collision-resistant Firebase RTDB paths for organization and global sync planes.
/// </summary>
internal static class FirebaseSyncPaths
{
    internal const int SchemaVersion = 3;
    private const string Root = "sync/v2";

    internal static string OrganizationGeneration(string organizationId, string generationId) =>
        $"{Root}/organizations/{RequireSegment(organizationId)}/generations/{RequireSegment(generationId)}";

    internal static string OrganizationActiveGeneration(string organizationId) =>
        $"{Root}/organizations/{RequireSegment(organizationId)}/activeGeneration";

    /// <summary>
    /// The organization and generation ids are validated inside OrganizationGeneration;
    /// ("org1","g7","Donors") yields sync/v2/organizations/org1/generations/g7/Tables/Donors.
    /// </summary>
    internal static string OrganizationTable(string organizationId, string generationId, string tableName) =>
        $"{OrganizationGeneration(organizationId, generationId)}/Tables/{RequireSegment(tableName)}";

    internal static string GlobalGeneration(string generationId) =>
        $"{Root}/global/generations/{RequireSegment(generationId)}";

    internal static string GlobalTable(string generationId, string tableName) =>
        $"{GlobalGeneration(generationId)}/Tables/{RequireSegment(tableName)}";

    internal static string GlobalActiveGeneration => $"{Root}/global/activeGeneration";

    private static string RequireSegment(string value)
    {
        // Null, empty and whitespace-only values are rejected, as is any character Firebase keys
        // cannot contain.
        if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(['.', '#', '$', '[', ']', '/']) >= 0)
        {
            throw new ArgumentException(
                "Firebase path segment is empty or contains a forbidden character.", nameof(value));
        }
        return value;
    }
}
