/*
 * Finds the file path of the live database by opening a data session and reading its connection's
 * DataSource, then closes that session. It then fetches the encryption key for that path and hands
 * the path and key to DatabaseBackupService.CreateVerifiedBackup, returning that call's string
 * result.
 */
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Creates a verified backup of the active encrypted database without exposing encryption keys.
/// </summary>
public sealed class VerifiedDatabaseBackupService : IVerifiedDatabaseBackupService
{
    private readonly IApplicationDataSessionFactory _sessions;
    private readonly Data.IDatabaseEncryptionKeyProvider _encryptionKeys;

    public VerifiedDatabaseBackupService(
        IApplicationDataSessionFactory sessions,
        Data.IDatabaseEncryptionKeyProvider encryptionKeys)
    {
        _sessions = sessions;
        _encryptionKeys = encryptionKeys;
    }

    public async Task<string> CreateAsync(CancellationToken cancellationToken = default)
    {
        string databasePath;
        await using (var context = await _sessions.OpenAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            databasePath = context.Database.GetDbConnection().DataSource;
        }

        // The session is already disposed here, so the backup works from the path alone; a blank
        // DataSource stops the backup before any key is requested.
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new InvalidOperationException(
                "The active database path could not be determined.");
        }

        var encryptionKey = await _encryptionKeys
            .GetKeyAsync(databasePath, cancellationToken)
            .ConfigureAwait(false);
        return Data.DatabaseBackupService.CreateVerifiedBackup(databasePath, encryptionKey);
    }
}
