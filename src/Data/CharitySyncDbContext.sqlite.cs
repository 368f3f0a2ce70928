/*
 * Builds CharitySyncDbContext instances for two settings and clears a leftover migration lock. The
 * design-time factory points EF Core tooling at a fixed local SQLite file with no key. The runtime
 * factory resolves the database path once and fetches the encryption key for each context it
 * creates, passing both to DatabaseSecurityOptions. SqliteMigrationLockRecovery works on an
 * existing context's connection and removes only the EF Core migrations lock table, and only when
 * that table is present.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Data.Sqlite;

namespace CharitySync.Data;

public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<CharitySyncDbContext>
{
    public CharitySyncDbContext CreateDbContext(string[] args)
    {
        // The design database has no password, so this factory needs no key provider.
        var options = new DbContextOptionsBuilder<CharitySyncDbContext>()
            .UseSqlite("Data Source=CharitySync.design.db3")
            .Options;
        return new CharitySyncDbContext(options);
    }
}

internal sealed class SecureCharitySyncDbContextFactory : IDbContextFactory<CharitySyncDbContext>
{
    private readonly IDatabaseEncryptionKeyProvider _keyProvider;
    private readonly string _dbPath;

    public SecureCharitySyncDbContextFactory(IDatabaseEncryptionKeyProvider keyProvider)
    {
        _keyProvider = keyProvider;
        // Resolved once here, so every context from this factory uses the same file and the key is
        // always requested for that path.
        _dbPath = DatabasePathResolver.Resolve();
    }

    public CharitySyncDbContext CreateDbContext()
        => CreateDbContextAsync().GetAwaiter().GetResult();

    public async Task<CharitySyncDbContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
    {
        // The key is requested for each new context and is not cached by this factory.
        var key = await _keyProvider.GetKeyAsync(_dbPath, cancellationToken).ConfigureAwait(false);
        var options = new DbContextOptionsBuilder<CharitySyncDbContext>()
            .UseSqlite(DatabaseSecurityOptions.BuildConnectionString(_dbPath, key))
            .Options;
        return new CharitySyncDbContext(options);
    }
}

public static class SqliteMigrationLockRecovery
{
    public static async Task<bool> ClearAbandonedLockAsync(
        CharitySyncDbContext db,
        CancellationToken cancellationToken = default)
    {
        var connection = db.Database.GetDbConnection();
        // Opened only when closed, and not closed again here, so the connection stays open for the
        // context after this returns.
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        // The migrations lock is an exclusive helper table. In a single-user
        // desktop database, its presence outside of an active Update-Database
        // or app migration startup means the previous process exited while
        // holding the lock. Only this table is touched; application data is never
        // part of this targeted cleanup.
        await using var existsCommand = connection.CreateCommand();
        existsCommand.CommandText =
            "SELECT COUNT(*) FROM sqlite_master " +
            "WHERE type = 'table' AND name = '__EFMigrationsLock';";

        // COUNT(*) here is 0 or 1, so any positive count means the lock table exists; when it is
        // absent nothing is changed and false is returned.
        var exists = Convert.ToInt64(await existsCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) > 0;
        if (!exists)
        {
            return false;
        }

        await using var clearCommand = connection.CreateCommand();
        // Dropping the whole table removes the lock, and true is returned only after the drop has
        // run.
        clearCommand.CommandText = "DROP TABLE \"__EFMigrationsLock\";";
        await clearCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }
}
