/*
 * Refuses history-changing edits while an uncertain financial command for the organization is
 * uncompleted. RequireNoPendingAsync reads up to 101 uncompleted posting or repair commands and
 * parses each payload. It throws if a payload cannot be read strictly or names one of the caller's
 * table/record pairs. The Period and Organization checks refuse on any matching uncompleted
 * command without reading payloads. Every refusal throws InvalidOperationException with the same
 * Guidance text.
 */
using System.Text;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Prevents unrelated correction surfaces from rewriting history while an
/// uncertain financial posting is awaiting explicit confirmation.
/// </summary>
internal static class FinancialPendingPostingGuard
{
    /// <summary>
    /// This message is shared by every refusal. JSON parse failures keep the parser exception as
    /// the inner exception.
    /// </summary>
    internal const string Guidance = "A saved financial posting or historical repair is awaiting confirmation. Review saved approvals on Expenses, bank postings in Account information, or saved historical repairs in Data Administration before editing, deleting or resolving these records. Keep its exact original request; an uncertain outcome is not proof of failure.";

    internal static async Task RequireNoPendingAsync(
        CharitySyncDbContext db,
        string organizationId,
        IEnumerable<(string TableName, string RecordId)> records,
        CancellationToken ct = default)
    {
        // The caller's records become TableName/RecordId keys, compared ordinally. Entries with a
        // blank RecordId are dropped and never match.
        var records0 = records.Where(row => !string.IsNullOrWhiteSpace(row.RecordId))
            .Select(row => row.TableName + "/" + row.RecordId)
            .ToHashSet(StringComparer.Ordinal);
        // Commands are ordered oldest first, with CommandId breaking ties, so the same set is
        // picked each time. The 101st row exists only to detect overflow.
        var pending = await db.FinancialGroupCommands.AsNoTracking()
            .Where(command => command.OrganizationId == organizationId &&
                              command.CompletedUtc == null &&
                              (command.ConflictId.StartsWith("posting:") ||
                               command.ConflictId.StartsWith("repair:")))
            .OrderBy(command => command.CreatedUtc)
            .ThenBy(command => command.CommandId)
            .Take(101)
            .Select(command => new { command.Kind, command.PayloadJson })
            .ToListAsync(ct).ConfigureAwait(false);
        // More than 100 pending commands are refused outright rather than partly inspected.
        if (pending.Count > 100)
            throw new InvalidOperationException(Guidance);
        foreach (var command in pending)
        {
            // A period command rewrites every factual row in its payload.
            if (command.Kind == "Period") throw new InvalidOperationException(Guidance);
            var payload = command.PayloadJson;
            // Oversized payloads are refused before parsing, using the per-kind limit from
            // FinancialGroupCommandStore.JsonLimit.
            if (Encoding.UTF8.GetByteCount(payload) > FinancialGroupCommandStore.JsonLimit(command.Kind))
                throw new InvalidOperationException(Guidance);
            try
            {
                using var document = JsonDocument.Parse(payload);
                var root = document.RootElement;
                // A protected historical repair payload is refused whatever records it names. It
                // is first passed to ReadProtectedRepairPayload, and any JsonException raised
                // there is converted by the catch below.
                if (root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty("operation", out var operation) &&
                    operation.ValueKind == JsonValueKind.String &&
                    operation.GetString() == "RestoreProtectedHistoricalRecords")
                {
                    using var repair = FinancialConflictGroupGateway.ReadProtectedRepairPayload(payload);
                    throw new InvalidOperationException(Guidance);
                }
                // The payload must be an object with no property names that differ only by case.
                // It must carry this organization's id as a string. It must hold 1 to 1000 records
                // for a Statement command, or 1 to 100 for any other kind.
                if (root.ValueKind != JsonValueKind.Object ||
                    HasAliases(root) ||
                    !root.TryGetProperty("organizationId", out var organizationValue) ||
                    organizationValue.ValueKind != JsonValueKind.String ||
                    organizationValue.GetString() != organizationId ||
                    !root.TryGetProperty("records", out var recordValue) ||
                    recordValue.ValueKind != JsonValueKind.Array ||
                    recordValue.GetArrayLength() < 1 ||
                    recordValue.GetArrayLength() > (command.Kind == "Statement" ? 1000 : 100))
                    throw new InvalidOperationException(Guidance);
                foreach (var row in recordValue.EnumerateArray())
                {
                    // Each record must be an object with string tableName and recordId values. One
                    // malformed row refuses the whole check.
                    if (row.ValueKind != JsonValueKind.Object ||
                        !row.TryGetProperty("tableName", out var tableValue) ||
                        tableValue.ValueKind != JsonValueKind.String ||
                        !row.TryGetProperty("recordId", out var recordValue2) ||
                        recordValue2.ValueKind != JsonValueKind.String)
                        throw new InvalidOperationException(Guidance);
                    // This uses the same slash key as records0 and is case-sensitive. For example,
                    // table Income with record A matches only "Income/A".
                    if (records0.Contains(tableValue.GetString() + "/" + recordValue2.GetString()))
                        throw new InvalidOperationException(Guidance);
                }
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException(Guidance, ex);
            }
        }
    }

    /// <summary>
    /// Only Kind "Period" commands are checked, whatever their ConflictId prefix, and no payload is
    /// read.
    /// </summary>
    internal static async Task RequireNoPendingPeriodAsync(
        CharitySyncDbContext db,
        string organizationId,
        CancellationToken ct = default)
    {
        if (await db.FinancialGroupCommands.AsNoTracking().AnyAsync(
                command => command.OrganizationId == organizationId &&
                           command.Kind == "Period" &&
                           command.CompletedUtc == null, ct).ConfigureAwait(false))
            throw new InvalidOperationException(Guidance);
    }

    /// <summary>
    /// Returns true when any object, at any depth, has two property names that are equal ignoring
    /// case. For example, {"records":[],"Records":[]} has 2 names but 1 distinct, so the payload is
    /// refused.
    /// </summary>
    private static bool HasAliases(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object =>
            value.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != value.EnumerateObject().Count() ||
            value.EnumerateObject().Any(property => HasAliases(property.Value)),
        JsonValueKind.Array => value.EnumerateArray().Any(HasAliases),
        _ => false
    };

    /// <summary>
    /// Organization configuration must not replace roles, export scopes, or
    /// corporate records used to attribute an uncertain financial command.
    /// </summary>
    internal static async Task RequireNoPendingOrganizationAsync(
        CharitySyncDbContext db,
        string organizationId,
        CancellationToken ct = default)
    {
        // Any uncompleted posting or repair command blocks, whichever records it touches.
        if (await db.FinancialGroupCommands.AsNoTracking().AnyAsync(
                command => command.OrganizationId == organizationId &&
                           command.CompletedUtc == null &&
                           (command.ConflictId.StartsWith("posting:") ||
                            command.ConflictId.StartsWith("repair:")),
                ct).ConfigureAwait(false))
            throw new InvalidOperationException(Guidance);
    }
}
