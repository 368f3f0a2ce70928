/*
 * A string key-value credential store where reads may return null and removal is synchronous.
 */
namespace CharitySync.Services;

public interface IFirebaseCredentialStore
{
    Task<string?> GetAsync(string key);

    Task SetAsync(string key, string value);

    void Remove(string key);
}
