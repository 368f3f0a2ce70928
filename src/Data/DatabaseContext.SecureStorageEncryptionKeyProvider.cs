/*
 * Supplies the database encryption key: a random 32-byte value, base64-encoded, kept in secure
 * storage through ISecureValueStore, created on first use and then cached in memory. GetKeyAsync
 * makes first-time loading one caller at a time with a one-slot semaphore and a second cache
 * check, so concurrent callers get the same key. Before caching, it moves an existing database
 * still encrypted with the legacy key onto the new key, after taking a verified backup that is
 * rekeyed as well.
 */
using System.Security.Cryptography;

namespace CharitySync.Data;

internal sealed class MauiSecureValueStore : ISecureValueStore
{
	public Task<string?> GetAsync(string key)
		=> SecureStorage.Default.GetAsync(key);

	public Task SetAsync(string key, string value)
		=> SecureStorage.Default.SetAsync(key, value);
}

internal sealed class SecureStorageDatabaseEncryptionKeyProvider : IDatabaseEncryptionKeyProvider
{
	private const string SecureStorageKey = "CharitySync.DatabaseEncryptionKey.v2";
	internal const string LegacyEncryptionKey = "<legacy-database-encryption-key>";

	private readonly ISecureValueStore _secureValueStore;
	private readonly SemaphoreSlim _gate = new(1, 1);
	private string? _cachedKey;

	public SecureStorageDatabaseEncryptionKeyProvider(ISecureValueStore secureValueStore)
	{
		_secureValueStore = secureValueStore;
	}

	public async Task<string> GetKeyAsync(string dbPath, CancellationToken cancellationToken = default)
	{
		// Lock-free fast path. The key is cached only after rotation succeeds, so a rotation that
		// throws is tried again on the next call.
		if (_cachedKey is not null)
			return _cachedKey;

		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

		try
		{
			if (_cachedKey is not null)
				return _cachedKey;

			var key = await _secureValueStore.GetAsync(SecureStorageKey).ConfigureAwait(false);
			// A missing, empty or whitespace stored value is replaced. 32 random bytes encode to a
			// 44-character base64 string.
			if (string.IsNullOrWhiteSpace(key))
			{
				key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
				await _secureValueStore.SetAsync(SecureStorageKey, key).ConfigureAwait(false);
			}

			RotateLegacyDatabaseIfNeeded(dbPath, key);

			_cachedKey = key;
			return key;
		}
		finally
		{
			_gate.Release();
		}
	}

	private static void RotateLegacyDatabaseIfNeeded(string dbPath, string newKey)
	{
		// Rotation runs only for a non-empty existing file that fails to open with the new key and
		// opens with the legacy key.
		if (!File.Exists(dbPath)
			|| new FileInfo(dbPath).Length == 0
			|| DatabaseSecurityOptions.CanOpenDatabase(dbPath, newKey)
			|| !DatabaseSecurityOptions.CanOpenDatabase(dbPath, LegacyEncryptionKey))
		{
			return;
		}

		var backupPath = DatabaseBackupService.CreateVerifiedBackup(dbPath, LegacyEncryptionKey);

		if (!DatabaseSecurityOptions.TryRekeyDatabase(dbPath, LegacyEncryptionKey, newKey))
		{
			throw new InvalidOperationException(
				$"The database encryption key could not be rotated. The original backup is available at {backupPath}.");
		}

		// The backup is rekeyed too, so it opens with the same key as the live file.
		if (!DatabaseSecurityOptions.TryRekeyDatabase(backupPath, LegacyEncryptionKey, newKey))
		{
			throw new InvalidOperationException(
				$"The database was rotated, but its backup could not be secured with the new key: {backupPath}.");
		}
	}
}
