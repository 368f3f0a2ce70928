/*
 * Hands credential reads, writes and removals by key straight to the platform's default secure
 * storage.
 */
namespace CharitySync.Services;

public sealed class SecureFirebaseCredentialStore : IFirebaseCredentialStore
{
    public Task<string?> GetAsync(string key) => SecureStorage.Default.GetAsync(key);

    public Task SetAsync(string key, string value) => SecureStorage.Default.SetAsync(key, value);

    public void Remove(string key) => SecureStorage.Default.Remove(key);
}
