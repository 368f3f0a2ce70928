/*
 * Runs checks and repairs on the local SQLite cache around migration. One method refuses a
 * database that holds application tables but has no recorded migrations. The other adds any
 * missing event recurrence columns with ALTER TABLE and returns the names it added. Both read
 * catalog names through a shared helper, which runs raw SQL on the context's own connection and
 * collects the first column of each row into a case-insensitive set.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

/// <summary>
/// Checks that run around MigrateAsync on the local cache.
/// </summary>
internal static class DatabaseMigrationGuard
{
    /// <summary>
    /// A database that holds application tables but no migration history would be migrated over
    /// its own tables, so it is rejected instead.
    /// </summary>
    public static async Task RejectUntrackedPopulatedDatabaseAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
    {
        // A database with no tables, or with only SQLite internal tables and EF migration tables,
        // passes, because migrating it creates everything fresh.
        var tables = await ReadNamesAsync(db, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' AND name NOT LIKE '__EFMigrations%'", cancellationToken).ConfigureAwait(false);
        if (tables.Count == 0)
        {
            return;
        }
        // When the history table is missing, EF is not asked and the count is zero. A history
        // table with no rows also gives zero. Both cases throw.
        var history = await ReadNamesAsync(db, "SELECT name FROM sqlite_master WHERE type = 'table' AND name = '__EFMigrationsHistory'", cancellationToken).ConfigureAwait(false);
        var applied = history.Count == 0 ? 0 : (await db.Database.GetAppliedMigrationsAsync(cancellationToken).ConfigureAwait(false)).Count();
        if (applied == 0)
        {
            throw new InvalidOperationException("The local database holds tables but no migration history, so it cannot be upgraded in place.");
        }
    }

    /// <summary>
    /// Adds the additive event recurrence columns when a cache lacks them; returns the names added.
    /// </summary>
    public static async Task<IReadOnlyCollection<string>> EnsureEventRecurrenceColumnsAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
    {
        var existing = await ReadNamesAsync(db, "SELECT name FROM pragma_table_info('EventDefinitions')", cancellationToken).ConfigureAwait(false);
        var added = new List<string>();
        if (existing.Count == 0)
        {
            return added;
        }
        // Example: a cache that has only RecurrenceEndDate gets RecurrenceEndMode and then
        // RecurrenceOccurrenceCount added, and those two names are returned. Name matching ignores
        // case, so a stored column named "recurrenceenddate" counts as present. The columns are
        // added as NULL because SQLite will not add a NOT NULL column that lacks a non-null
        // default.
        foreach (var (column, type) in new[] { ("RecurrenceEndDate", "TEXT"), ("RecurrenceEndMode", "TEXT"), ("RecurrenceOccurrenceCount", "INTEGER") })
        {
            if (existing.Contains(column))
            {
                continue;
            }
            await db.Database.ExecuteSqlRawAsync($"ALTER TABLE \"EventDefinitions\" ADD COLUMN \"{column}\" {type} NULL", cancellationToken).ConfigureAwait(false);
            added.Add(column);
        }
        return added;
    }

    private static async Task<HashSet<string>> ReadNamesAsync(CharitySyncDbContext db, string sql, CancellationToken cancellationToken)
    {
        // The connection is opened only when it is not already open, so a connection EF already
        // holds open is used as is.
        var connection = db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            names.Add(reader.GetString(0));
        }
        return names;
    }
}
