/*
 * Supports conflict-group review by building canonical JSON, looking up properties by
 * case-insensitive name, reading money amounts with at most two decimal places, and summing
 * allocations. Key pairs local and remote rows by table and record id. BusinessJson maps a row's
 * JSON onto its EF entity type so that both sides can be compared as business values. Describe
 * uses these helpers to list each remote row beside its local match, then the rows that exist only
 * locally. ValidateHistoricalSnapshot adds a byte-size cap to ValidateSnapshot.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    /// <summary>
    /// Object properties are sorted by ordinal name and arrays keep their order, so {"b":1,"a":[2]}
    /// becomes {"a":[2],"b":1}. Scalars keep their raw text, so 1.0 and 1 stay different.
    /// </summary>
    private static string CanonicalJson(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => "{" + string.Join(",", value.EnumerateObject().OrderBy(property => property.Name, StringComparer.Ordinal).Select(property =>
            JsonSerializer.Serialize(property.Name) + ":" + CanonicalJson(property.Value))) + "}",
        JsonValueKind.Array => "[" + string.Join(",", value.EnumerateArray().Select(CanonicalJson)) + "]",
        _ => value.GetRawText()
    };

    private static string Key(FinancialConflictGroupRecord row) => $"{row.TableName}/{row.RecordId}";
    /// <summary>
    /// Names are compared ignoring case, which matches how Property looks them up. That means
    /// "Amount" and "amount" in one object count as duplicates. The check recurses into nested
    /// objects and arrays.
    /// </summary>
    private static bool HasDuplicatePropertyNames(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != value.EnumerateObject().Count() ||
            value.EnumerateObject().Any(property => HasDuplicatePropertyNames(property.Value)),
        JsonValueKind.Array => value.EnumerateArray().Any(HasDuplicatePropertyNames),
        _ => false
    };
    /// <summary>
    /// A non-object row or a missing name yields an Undefined element, so callers see neither a
    /// string nor a number.
    /// </summary>
    private static JsonElement Property(JsonElement row, string name) => row.ValueKind != JsonValueKind.Object ? default :
        row.EnumerateObject().FirstOrDefault(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    private static string? Text(JsonElement row, string name)
    {
        var value = Property(row, name);
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
    /// <summary>
    /// Only a JSON literal true marks a row deleted. A string "true" or a missing field does not.
    /// </summary>
    private static bool Deleted(FinancialConflictGroupRecord row) =>
        Property(row.Record, "IsDeleted").ValueKind == JsonValueKind.True;
    private static bool IsAllocation(FinancialConflictGroupRecord row) =>
        row.TableName is "Income" or "BudgetExpenses";

    /// <summary>
    /// The value must be a JSON number that fits a decimal and is unchanged by rounding to two
    /// places. So 12.50 passes, and 12.345 fails because it rounds to 12.35.
    /// </summary>
    private static bool TryMoney(JsonElement json, string field, out decimal amount)
    {
        var value = Property(json, field);
        amount = 0m;
        return value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out amount) && decimal.Round(amount, 2) == amount;
    }
    /// <summary>
    /// Invalid amounts add 0 instead of failing. For example, live allocations of 10.00, 5.5 and
    /// 1.234 total 15.5.
    /// </summary>
    internal static decimal Total(IEnumerable<FinancialConflictGroupRecord> rows) =>
        rows.Where(IsAllocation).Where(row => !Deleted(row)).Sum(row => TryMoney(row.Record, "Amount", out var amount) ? amount : 0m);
    internal static int AllocationCount(IEnumerable<FinancialConflictGroupRecord> rows) =>
        rows.Count(row => IsAllocation(row) && !Deleted(row));
    private static string BusinessJson(CharitySyncDbContext db, FinancialConflictGroupRecord row)
    {
        // Single throws if no mapped entity type, or more than one, uses this table name.
        var type = db.Model.GetEntityTypes().Single(t => t.GetTableName() == row.TableName);
        var entity = JsonSerializer.Deserialize(row.Record.GetRawText(), type.ClrType, JsonOptions)!;
        // Properties are ordered by name so that the serialized output is stable across both
        // sides.
        return JsonSerializer.Serialize(type.GetProperties().Where(property => property.PropertyInfo is not null && !Metadata.Contains(property.Name)).OrderBy(property => property.Name)
            .ToDictionary(property => property.Name, property => NormalizeBusinessValue(property.PropertyInfo!.GetValue(entity))));
    }
    private static object? NormalizeBusinessValue(object? value) => value switch
    {
        decimal amount => decimal.Parse(amount.ToString("G29", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture),
        DateTime date => DateTime.SpecifyKind(date, DateTimeKind.Unspecified),
        _ => value
    };
    private static string Describe(CharitySyncDbContext db, IReadOnlyList<FinancialConflictGroupRecord> local, IReadOnlyList<FinancialConflictGroupRecord> remote, IReadOnlyList<FinancialConflictGroupComparison> comparisons)
    {
        var lines = new List<string>();
        foreach (var row in remote)
        {
            // SingleOrDefault throws if two local rows share a key.
            var localRow = local.SingleOrDefault(item => Key(item) == Key(row));
            lines.Add($"{row.TableName} / {row.RecordId}{(Deleted(row) ? " (deleted on Firebase)" : "")}");
            lines.Add($"Firebase: {BusinessJson(db, row)}");
            if (localRow is null)
            {
                lines.Add("This device: allocation not yet present; an original is not inferred from its absence.");
            }
            else
            {
                lines.Add($"This device: {BusinessJson(db, localRow)}{(Deleted(localRow) ? " | EXPLICIT LOCAL DELETION" : string.Empty)}");
            }
            // Each remote row needs exactly one matching comparison, or Single throws.
            lines.Add(comparisons.Single(item => item.TableName == row.TableName && item.RecordId == row.RecordId).Comparison.DisplayText);
        }
        // This lists the local rows whose key is absent from the remote group.
        foreach (var row in local.Where(row => !remote.Any(remoteRow => Key(remoteRow) == Key(row))))
        {
            lines.Add($"{row.TableName} / {row.RecordId} — LOCAL ONLY{(Deleted(row) ? " (explicit local deletion)" : " (unsent allocation)")}");
            lines.Add($"This device: {BusinessJson(db, row)}");
            lines.Add("Firebase: absent from this complete group. Absence is not proof of deletion or an original-server value.");
        }
        return string.Join(Environment.NewLine, lines);
    }

    private static void ValidateHistoricalSnapshot(FinancialConflictGroupSnapshot snapshot, SyncConflictEntity conflict)
    {
        ValidateSnapshot(snapshot, conflict, allowReviewedLocalOnlySeed: true);
        // The limit is 512 × 1024 = 524,288 UTF-8 bytes of the serialized snapshot, checked after
        // the structural validation passes.
        if (Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(snapshot)) > 512 * 1024)
        {
            throw new InvalidOperationException("The complete historical transaction exceeds the safe review size limit.");
        }
    }
}
