/*
 * Imports a seed pack from JSON into the SQLite database inside one transaction. ImportAsync
 * parses the stream, applies migrations and gets per-table metadata from the validator. It then
 * inserts raw table rows with parameterized SQL in dependency order, retrying rows that fail with
 * extended code 787 in later passes. Next it adds groups and yearly recurring events through the
 * EF context, records an import history entry and queues one sync outbox message per table that
 * gained rows. ImportInitialSetupAsync runs the same import, but only while no members and no
 * organizations exist.
 */
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CharitySync.Services;

/// <summary>
/// The parser and validator fall back to the concrete SeedPackParser and SeedPackValidator when
/// none are supplied. currentMember is optional and is read only to fill in the importer on the
/// history row.
/// </summary>
public sealed class SeedPackService(IDbContextFactory<CharitySyncDbContext> factory, ICurrentMemberContext? currentMember = null, ISeedPackParser? parser = null, ISeedPackValidator? validator = null) : ISeedPackService
{
    private readonly ISeedPackParser _parser = parser ?? new SeedPackParser();
    private readonly ISeedPackValidator _validator = validator ?? new SeedPackValidator();

    public async Task<SeedPackImportResult> ImportAsync(Stream json, CancellationToken cancellationToken = default)
    {
        // The parsed result carries both the pack and its SHA-256 checksum; the checksum is stored
        // in the history row at the end.
        var parsed = await _parser.ParseAsync(json, cancellationToken).ConfigureAwait(false);
        var pack = parsed.Pack;

        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Migrations run before Prepare so that the schema, and the model the validator checks
        // against, match the tables the raw SQL below writes to.
        await db.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
        // modelTables maps each pack table name to metadata holding its primary key columns and
        // the tables it depends on; both SortTables and InsertIfMissingAsync look tables up in it.
        var modelTables = _validator.Prepare(pack, db.Model);

        // Every write below runs under this transaction: the raw commands, the SaveChanges calls
        // in the group and event imports, and the final save. If an exception escapes before
        // CommitAsync, disposing the uncommitted transaction rolls all of it back.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        var added = 0;
        var skipped = 0;
        // Rows of ignored legacy tables are never inserted, but they still count as skipped in the
        // result.
        skipped += pack.Tables.Where(table => SeedPackValidator.IsIgnoredLegacyTable(table.Key)).Sum(table => table.Value.Count);
        // Rows are flattened in table dependency order, so parent rows are usually inserted before
        // the rows that reference them.
        var pendingRows = SortTables(pack.Tables.Keys.Where(table => !SeedPackValidator.IsIgnoredLegacyTable(table)), modelTables)
            .SelectMany(table => pack.Tables[table].Select(row => (Table: table, Row: (IReadOnlyDictionary<string, JsonElement>)row)))
            .ToList();
        // The set is case-insensitive, so table names that differ only in case produce a single
        // outbox message.
        var importedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each pass retries only the rows deferred by the previous pass. For example, with 5
        // pending rows, a pass that defers 2 leads to a pass over those 2; if both are deferred
        // again, no progress was made and the import fails.
        while (pendingRows.Count > 0)
        {
            var deferred = new List<(string Table, IReadOnlyDictionary<string, JsonElement> Row, Exception Exception)>();
            foreach (var item in pendingRows)
            {
                try
                {
                    if (await InsertIfMissingAsync(db, item.Table, item.Row, modelTables[item.Table], cancellationToken).ConfigureAwait(false))
                    {
                        added++;
                        importedTables.Add(item.Table);
                    }
                    else
                    {
                        skipped++;
                    }
                }
                catch (SqliteException exception) when (exception.SqliteExtendedErrorCode == 787)
                {
                    deferred.Add((item.Table, item.Row, exception));
                }
                catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
                {
                    throw new InvalidDataException($"Seed pack '{pack.Id}' contains an invalid row for table '{item.Table}': {exception.Message}", exception);
                }
            }

            if (deferred.Count == 0)
                break;
            // A pass that deferred every row it tried cannot make progress, so the loop stops. The
            // blocked tables are reported with their counts, for example "Donations (3), Pledges
            // (1)".
            if (deferred.Count == pendingRows.Count)
            {
                var blocked = string.Join(", ", deferred.GroupBy(item => item.Table).Select(group => $"{group.Key} ({group.Count()})"));
                throw new InvalidDataException($"Seed pack '{pack.Id}' could not satisfy relationships for: {blocked}.", deferred[0].Exception);
            }

            pendingRows = deferred.Select(item => (item.Table, item.Row)).ToList();
        }

        // Groups and events are imported after the raw rows because both look up organizations
        // that those rows may have just inserted.
        var groupsAdded = await ImportGroupsAsync(db, pack.Groups, cancellationToken).ConfigureAwait(false);
        var eventsAdded = await ImportRecurringEventsAsync(db, pack.RecurringEvents, cancellationToken).ConfigureAwait(false);

        var loginsUpdated = 0;

        // ImportedUtc is stored in Unix milliseconds, while the outbox rows below use Unix
        // seconds. Imports with no current member are recorded as "initial-setup".
        db.SeedPackImportHistory.Add(new()
        {
            PackId = pack.Id,
            ChecksumSha256 = parsed.ChecksumSha256,
            ImportedUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ImporterMemberId = currentMember?.MemberId ?? "initial-setup"
        });

        // Only tables that received at least one new row get an outbox message; rows skipped as
        // already present do not trigger sync.
        if (importedTables.Count > 0)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            db.SyncOutboxMessages.AddRange(importedTables.Select(table => new SyncOutboxMessageEntity
            {
                TableName = table,
                OccurredUtc = now
            }));
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new(pack.Id, added, skipped, groupsAdded, eventsAdded, loginsUpdated);
    }

    /// <summary>
    /// Migrating first ensures the Members and Organizations tables exist before they are counted.
    /// Setup is open only when both are empty.
    /// </summary>
    public async Task<bool> IsInitialSetupAllowedAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await db.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
        return !await db.Members.AnyAsync(cancellationToken).ConfigureAwait(false) &&
            !await db.Organizations.AnyAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<SeedPackImportResult> ImportInitialSetupAsync(Stream json, CancellationToken cancellationToken = default)
    {
        // The check and the import use separate contexts, so the emptiness test is not part of the
        // import transaction.
        if (!await IsInitialSetupAllowedAsync(cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("Initial setup is closed because login records already exist.");
        return await ImportAsync(json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Yields the requested tables in dependency order. Each round emits, alphabetically, every
    /// remaining table whose dependencies have all been emitted. Dependencies outside the requested
    /// set are ignored. For example, with A depending on B and C independent, the order is B, C,
    /// then A.
    /// </summary>
    private static IEnumerable<string> SortTables(IEnumerable<string> requested, IReadOnlyDictionary<string, SeedPackTableMetadata> metadata)
    {
        var remaining = new HashSet<string>(requested, StringComparer.OrdinalIgnoreCase);
        var completed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (remaining.Count > 0)
        {
            var ready = remaining
                .Where(t => metadata[t].DependsOn.All(d => !remaining.Contains(d) || completed.Contains(d)))
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // When no table is ready, the dependencies form a cycle. The alphabetically first
            // remaining table is then forced out so the loop always ends; its rows then rely on
            // the deferral passes in ImportAsync.
            if (ready.Count == 0)
                ready.Add(remaining.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).First());
            foreach (var table in ready)
            {
                remaining.Remove(table);
                completed.Add(table);
                yield return table;
            }
        }
    }

    /// <summary>
    /// Returns true when a row was inserted. It returns false when a row with the same primary key
    /// values already exists, which makes repeated imports of the same pack add nothing.
    /// </summary>
    private static async Task<bool> InsertIfMissingAsync(CharitySyncDbContext db, string table, IReadOnlyDictionary<string, JsonElement> row, SeedPackTableMetadata metadata, CancellationToken cancellationToken)
    {
        // The raw commands share EF's own connection, which EF may not have opened yet.
        var connection = db.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        var columns = row.Keys.ToList();

        if (metadata.PrimaryKeyColumns.Count > 0)
        {
            await using var find = connection.CreateCommand();
            // The command is bound to the transaction started in ImportAsync so that it runs
            // inside it on this connection.
            find.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            // Key values are passed as $key0, $key1 and so on, in the order of PrimaryKeyColumns.
            // Only table and column names are spliced into the text, and always through Quote.
            find.CommandText = $"SELECT 1 FROM {Quote(table)} WHERE {string.Join(" AND ", metadata.PrimaryKeyColumns.Select((key, i) => $"{Quote(key)} = $key{i}"))} LIMIT 1;";
            for (var i = 0; i < metadata.PrimaryKeyColumns.Count; i++)
            {
                var parameter = find.CreateParameter();
                parameter.ParameterName = "$key" + i;
                parameter.Value = ToDatabaseValue(row[metadata.PrimaryKeyColumns[i]]);
                find.Parameters.Add(parameter);
            }
            // A returned 1 means the key is already present; no match gives null.
            if (await find.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null)
                return false;
        }

        // Tables without primary key columns skip the existence check, so each import tries to
        // insert their rows again.
        await using var command = connection.CreateCommand();
        command.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
        // The column list comes straight from the JSON row's keys, so a row supplies exactly the
        // columns it names. Columns it omits are left to the table's defaults.
        command.CommandText = $"INSERT INTO {Quote(table)} ({string.Join(", ", columns.Select(Quote))}) VALUES ({string.Join(", ", columns.Select((_, i) => "$p" + i))});";
        for (var i = 0; i < columns.Count; i++)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = "$p" + i;
            parameter.Value = ToDatabaseValue(row[columns[i]]);
            command.Parameters.Add(parameter);
        }

        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) > 0;
    }

    /// <summary>
    /// Organizations are matched by trimmed, case-insensitive name; a missing one aborts the
    /// import. The count returned covers new groups only, not their phone numbers or membership
    /// definitions.
    /// </summary>
    private static async Task<int> ImportGroupsAsync(CharitySyncDbContext db, IEnumerable<GroupSeed> groups, CancellationToken cancellationToken)
    {
        var added = 0;
        foreach (var seed in groups)
        {
            var organizationName = seed.Organization.Trim();
            var organization = await db.Organizations.FirstOrDefaultAsync(o => o.Name.ToLower() == organizationName.ToLower(), cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException($"Group '{seed.Name}' references organization '{seed.Organization}', which does not exist.");

            var groupName = seed.Name.Trim();
            var group = await db.Groups.FirstOrDefaultAsync(g => g.OrganizationId == organization.OrganizationId && g.GroupName.ToLower() == groupName.ToLower(), cancellationToken).ConfigureAwait(false);
            if (group is null)
            {
                group = new GroupEntity
                {
                    OrganizationId = organization.OrganizationId,
                    GroupName = groupName,
                    GroupDescription = seed.Description?.Trim() ?? string.Empty,
                    GroupAddress1 = seed.Address1?.Trim() ?? string.Empty,
                    GroupAddress2 = NullIfBlank(seed.Address2),
                    GroupCity = seed.City?.Trim() ?? string.Empty,
                    GroupState = seed.State?.Trim() ?? string.Empty,
                    GroupZip = seed.Zip?.Trim() ?? string.Empty,
                };
                db.Groups.Add(group);
                added++;
            }

            // Phone numbers are trimmed, blanks dropped and duplicates removed case-insensitively
            // before checking for an exact existing match on the group.
            foreach (var phone in seed.PhoneNumbers.Select(p => p.Trim()).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                if (!await db.GroupPhoneNumbers.AnyAsync(p => p.GroupId == group.GroupId && p.GroupPhoneNumber == phone, cancellationToken).ConfigureAwait(false))
                    db.GroupPhoneNumbers.Add(new GroupPhoneNumberEntity { GroupId = group.GroupId, OrganizationId = organization.OrganizationId, GroupPhoneNumber = phone });

            foreach (var label in seed.MembershipDefinitions.Select(p => p.Trim()).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                if (!await db.MembershipDefinitions.AnyAsync(m => m.OrganizationId == organization.OrganizationId && m.Name.ToLower() == label.ToLower(), cancellationToken).ConfigureAwait(false))
                    db.MembershipDefinitions.Add(new MembershipDefinitionEntity { OrganizationId = organization.OrganizationId, Name = label });

            // Saving after each seed matters because the lookups above query the database rather
            // than pending additions, so a later seed naming the same group or label will find it.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        return added;
    }

    /// <summary>
    /// Creates each yearly event definition if it is missing, then fills in instances across a
    /// range of years around the current local year. The count returned includes both new
    /// definitions and new instances.
    /// </summary>
    private static async Task<int> ImportRecurringEventsAsync(CharitySyncDbContext db, IEnumerable<RecurringEventSeed> events, CancellationToken cancellationToken)
    {
        var added = 0;
        var currentYear = DateTime.Now.Year;
        foreach (var seed in events)
        {
            var organizationName = seed.Organization.Trim();
            var organization = await db.Organizations.FirstOrDefaultAsync(o => o.Name.ToLower() == organizationName.ToLower(), cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException($"Event '{seed.Name}' references organization '{seed.Organization}', which does not exist.");

            var name = seed.Name.Trim();
            var definition = await db.EventDefinitions.FirstOrDefaultAsync(e => e.OrganizationId == organization.OrganizationId && e.Name.ToLower() == name.ToLower(), cancellationToken).ConfigureAwait(false);
            if (definition is null)
            {
                definition = new EventDefinitionEntity
                {
                    OrganizationId = organization.OrganizationId,
                    Name = name,
                    EventDate = CalculateDate(seed.Date, currentYear),
                    IsAllDay = seed.IsAllDay,
                    DefaultDurationMinutes = seed.DurationMinutes,
                    Notes = seed.Notes,
                    RecurrenceType = "Yearly",
                    RecurrenceSummary = seed.Summary ?? seed.Notes,
                };
                db.EventDefinitions.Add(definition);
                // The definition is saved at once, so its stored id is available to the instance
                // query and the new instances below.
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                added++;
            }

            // Negative year offsets are clamped to zero. With YearsBefore 1 and YearsAfter 2, the
            // range runs from the year before the current year to two years after it: four years.
            var firstYear = currentYear - Math.Max(0, seed.YearsBefore);
            var lastYear = currentYear + Math.Max(0, seed.YearsAfter);
            var existing = await db.EventInstances
                .Where(i => i.EventDefinitionId == definition.EventDefinitionId && i.Year >= firstYear && i.Year <= lastYear)
                .Select(i => new { i.Year, i.Start })
                .ToListAsync(cancellationToken).ConfigureAwait(false);

            for (var year = firstYear; year <= lastYear; year++)
            {
                var start = CalculateDate(seed.Date, year);
                // An instance counts as existing when its year matches and its start falls on the
                // same calendar date, whatever its time of day.
                if (existing.Any(i => i.Year == year && i.Start.Date == start.Date))
                    continue;
                db.EventInstances.Add(new EventInstanceEntity
                {
                    OrganizationId = organization.OrganizationId,
                    EventDefinitionId = definition.EventDefinitionId,
                    Year = year,
                    Start = start,
                    End = seed.IsAllDay ? start.AddDays(1) : start.AddMinutes(seed.DurationMinutes),
                    IsAllDay = seed.IsAllDay,
                    Notes = seed.Notes,
                });
                added++;
            }
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        return added;
    }

    /// <summary>
    /// The rule type is trimmed and lowercased, so "nthWeekday" and " NthWeekday " both match. A
    /// type whose required fields are missing or out of range falls through to the exception.
    /// </summary>
    private static DateTime CalculateDate(EventDateRule rule, int year)
    {
        switch (rule.Type.Trim().ToLowerInvariant())
        {
            case "fixed" when rule.Month is >= 1 and <= 12 && rule.Day is >= 1 and <= 31:
                return new(year, rule.Month.Value, rule.Day.Value);
            case "nthweekday" when rule.Month is >= 1 and <= 12 && rule.Nth is >= 1 and <= 5 && TryDayOfWeek(rule.DayOfWeek, out var nth):
                return NthWeekday(year, rule.Month.Value, nth, rule.Nth.Value);
            case "lastweekday" when rule.Month is >= 1 and <= 12 && TryDayOfWeek(rule.DayOfWeek, out var last):
                return LastWeekday(year, rule.Month.Value, last);
            case "easteroffset":
                return Easter(year).AddDays(rule.OffsetDays);
            default:
                throw new InvalidDataException("Event date rules must be fixed, nthWeekday, lastWeekday, or easterOffset and include the required fields.");
        }
    }

    /// <summary>
    /// Enum.TryParse ignores case here and also accepts numeric strings, so "monday" and "1" both
    /// yield Monday.
    /// </summary>
    private static bool TryDayOfWeek(string value, out DayOfWeek day) => Enum.TryParse(value, true, out day);
    private static DateTime NthWeekday(int year, int month, DayOfWeek day, int nth)
    {
        var first = new DateTime(year, month, 1);
        // The offset to the first wanted weekday is (day - firstDay + 7) % 7. If the 1st is a
        // Wednesday (3) and Monday (1) is wanted, that gives 5, so the first Monday is the 6th;
        // nth 3 adds 14 more, giving the 20th.
        return first.AddDays(((int)day - (int)first.DayOfWeek + 7) % 7 + (nth - 1) * 7);
    }
    private static DateTime LastWeekday(int year, int month, DayOfWeek day)
    {
        // This takes the last day of the month and steps back until the weekday matches, which
        // takes at most six steps.
        var date = new DateTime(year, month, 1).AddMonths(1).AddDays(-1);
        while (date.DayOfWeek != day) date = date.AddDays(-1);
        return date;
    }
    /// <summary>
    /// Computes the Gregorian Easter Sunday with integer arithmetic only. The month works out as 3
    /// or 4, and the day comes from the remainder of the same sum plus one.
    /// </summary>
    private static DateTime Easter(int year)
    {
        var a = year % 19;
        var b = year / 100;
        var c = b / 4;
        var d = b % 4;
        var e = (b + 8) / 25;
        var f = (b - e + 1) / 3;
        var g = (19 * a + b - c - f + 15) % 30;
        var h = (year % 100) / 4;
        var i = (year % 100) % 4;
        var j = (32 + 2 * d + 2 * h - g - i) % 7;
        var k = (a + 11 * g + 22 * j) / 451;
        var month = (g + j - 7 * k + 114) / 31;
        var day = ((g + j - 7 * k + 114) % 31) + 1;
        return new DateTime(year, month, day);
    }

    /// <summary>
    /// Booleans become 1 or 0. Numbers that fit in a long stay integral, while others such as 3.5
    /// or 1e20 become double. Arrays and objects are rejected.
    /// </summary>
    private static object ToDatabaseValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null => DBNull.Value,
        JsonValueKind.String => value.GetString()!,
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        JsonValueKind.Number when value.TryGetInt64(out var number) => number,
        JsonValueKind.Number => value.GetDouble(),
        _ => throw new InvalidDataException($"Seed values must be strings, numbers, booleans, or null; found {value.ValueKind}.")
    };

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quote, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string identifier) => '"' + identifier.Replace("\"", "\"\"") + '"';

    /// <summary>
    /// Null, empty and whitespace-only values become null; any other value is returned trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
