/*
 * Gives minimal REST access to named Firebase nodes. It writes a JSON string to a node, with a
 * silent flag, and reads a node's JSON, which may come back null.
 */
namespace CharitySync.Services;

public interface IFirebaseRestClient
{
    Task PutJsonAsync(
        string nodeName,
        string json,
        bool silent,
        CancellationToken cancellationToken = default);

    Task<string?> GetJsonAsync(
        string nodeName,
        CancellationToken cancellationToken = default);
}
