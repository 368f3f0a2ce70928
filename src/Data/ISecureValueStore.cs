/*
 * Internal async string store that reads a value by key or writes one.
 */
namespace CharitySync.Data;

internal interface ISecureValueStore
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
}
