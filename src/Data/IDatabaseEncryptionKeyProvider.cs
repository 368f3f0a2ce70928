/*
 * Asynchronously supplies the encryption key string for a given database path.
 */
namespace CharitySync.Data;

public interface IDatabaseEncryptionKeyProvider
{
    Task<string> GetKeyAsync(string dbPath, CancellationToken cancellationToken = default);
}
