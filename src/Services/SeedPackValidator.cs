/*
 * Matches each table of a pack to a non-owned EF entity type by table name, ignoring case. For
 * each match it records the primary-key column names and the distinct principal tables of its
 * foreign keys. Before any row is written it throws InvalidDataException, naming the pack id, for
 * an unknown table, a row setting an unknown column, or a row lacking a key column. Legacy tables
 * are skipped and left out of the returned map.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CharitySync.Services;

/// <summary>
/// Key columns used to find an existing row, and the tables whose rows must exist first.
/// </summary>
public sealed record SeedPackTableMetadata(IReadOnlyList<string> PrimaryKeyColumns, IReadOnlyCollection<string> DependsOn);

/// <summary>
/// Checks every table and column of a pack against the EF model before anything is written.
/// </summary>
public sealed class SeedPackValidator : ISeedPackValidator
{
    /// <summary>
    /// Tables of earlier schemas that packs may still carry; their rows are skipped.
    /// </summary>
    private static readonly HashSet<string> IgnoredLegacyTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "MemberEntityRoleEntity",
        "UserKeys"
    };

    /// <summary>
    /// The check ignores case, so "userkeys" is skipped as well as "UserKeys".
    /// </summary>
    public static bool IsIgnoredLegacyTable(string table) => IgnoredLegacyTables.Contains(table);

    public IReadOnlyDictionary<string, SeedPackTableMetadata> Prepare(SeedPack pack, IModel model)
    {
        // The result is keyed without regard to case, like the pack's Tables, so callers can look
        // up a table by any casing.
        var result = new Dictionary<string, SeedPackTableMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var (table, rows) in pack.Tables)
        {
            if (IsIgnoredLegacyTable(table))
                continue;

            // Owned types are excluded because they are mapped to their owner's table and would
            // otherwise match its name.
            var entityType = model.GetEntityTypes()
                .FirstOrDefault(type => !type.IsOwned() && string.Equals(type.GetTableName(), table, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException($"Seed pack '{pack.Id}' names table '{table}', which this version does not have.");

            // Column names depend on the store object, so they are resolved against this table and
            // schema. Properties not mapped to it yield null, which OfType<string> drops.
            var tableId = StoreObjectIdentifier.Table(entityType.GetTableName()!, entityType.GetSchema());
            var columns = new HashSet<string>(
                entityType.GetProperties().Select(property => property.GetColumnName(tableId)).OfType<string>(),
                StringComparer.OrdinalIgnoreCase);
            // A keyless entity gives an empty list, so its rows get no key check. A composite key
            // yields one column per key property, in key order.
            var keys = entityType.FindPrimaryKey()?.Properties
                .Select(property => property.GetColumnName(tableId)!)
                .ToList() ?? [];

            foreach (var row in rows)
            {
                // Only the first unknown column of the first offending row is reported.
                var unknown = row.Keys.FirstOrDefault(column => !columns.Contains(column));
                if (unknown is not null)
                    throw new InvalidDataException($"Seed pack '{pack.Id}' sets column '{unknown}', which table '{table}' does not have.");
                // Only the presence of the key column is checked here; its value, even null, is
                // not inspected.
                var missingKey = keys.FirstOrDefault(key => !row.ContainsKey(key));
                if (missingKey is not null)
                    throw new InvalidDataException($"Seed pack '{pack.Id}' has a '{table}' row without its key column '{missingKey}'.");
            }

            // Self-references, such as a parent row in the same table, are dropped so a table
            // never depends on itself. Distinct keeps one entry when several foreign keys point at
            // the same principal.
            var dependsOn = entityType.GetForeignKeys()
                .Select(foreignKey => foreignKey.PrincipalEntityType.GetTableName())
                .OfType<string>()
                .Where(principal => !string.Equals(principal, table, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            result[table] = new SeedPackTableMetadata(keys, dependsOn);
        }

        return result;
    }
}
