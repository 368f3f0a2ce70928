/*
 * Decides which financial outbox messages must wait because a related record is in trouble.
 * Records are linked into groups with a union-find over "table/id" keys: each income joins its
 * receipt group, and each outbox row joins every record its payload or last synced JSON refers to.
 * A group is blocked when it holds an active conflict or an outbox row with five or more attempts.
 * The result holds the message ids of every outbox row whose group is blocked.
 */
using System.Text.Json;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

internal static class FinancialOutboxConflictGuard
{
    internal const string PausedMessage =
        "Paused for complete-transaction review: a related financial record " +
        "has a conflict or failed synchronization. All unsent allocations " +
        "remain saved on this device.";

    /// <summary>
    /// This format must match the one built in Keys so that both land on the same union-find node,
    /// e.g. Key("Income", "42") gives "Income/42".
    /// </summary>
    internal static string Key(string table, string id) => $"{table}/{id}";

    private static IEnumerable<string> Keys(
        string table, string id, string? json)
    {
        // The record's own key is always first, so a null, blank or unreadable payload still
        // yields one key.
        var keys = new List<string> { $"{table}/{id}" };
        if (string.IsNullOrWhiteSpace(json))
        {
            return keys;
        }

        try
        {
            using var document = JsonDocument.Parse(json!);
            var root = document.RootElement;
            // A payload wrapped in a "current" property is read from that property; otherwise the
            // root itself is treated as the record.
            var current = root.TryGetProperty("current", out var value)
                ? value
                : root;
            if (current.ValueKind != JsonValueKind.Object)
            {
                return keys;
            }

            foreach (var property in current.EnumerateObject())
            {
                // Only non-blank string values count, so numeric or null ids add no link.
                if (property.Value.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(property.Value.GetString()))
                {
                    continue;
                }

                // Names are matched in lowercase and mapped to table names, e.g.
                // {"IncomeGroupId":"g1"} adds "ReceiptGroup/g1"; unknown properties are ignored.
                var child = property.Name.ToLowerInvariant() switch
                {
                    "incomegroupid" => "ReceiptGroup",
                    "incomeid" or "incomeid1" or "incomeid2" => "Income",
                    "expensetransactionid" => "ExpenseTransactions",
                    "depositbatchid" => "DepositBatches",
                    "reconciledbankstatementcycleid" or
                    "sourcereconciledbankstatementcycleid" or
                    "destinationreconciledbankstatementcycleid" =>
                        "BankStatementCycles",
                    _ => null
                };
                if (child != null)
                {
                    keys.Add($"{child}/{property.Value.GetString()}");
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // The mandatory root key still bounds any unreadable payload.
        }

        return keys;
    }

    /// <summary>
    /// Returns financial outbox rows whose own record or related local/
    /// confirmed-server payload relationship is blocked by a financial conflict
    /// or a permanently failed financial synchronization. This intentionally
    /// stays in the common sync services so it cannot depend on a page's in
    /// memory list.
    /// </summary>
    internal static async Task<HashSet<string>> FindBlockedAsync(
        CharitySyncDbContext db,
        string organizationId,
        CancellationToken cancellationToken)
    {
        var financialTables = new[]
        {
            "Income",
            "ReceiptGroup",
            "ExpenseTransactions",
            "DepositBatches",
            "BankStatementCycles"
        };
        // Conflicts in these statuses on the financial tables are the seeds that can block a
        // group.
        var conflicts = await db.SyncConflicts.AsNoTracking()
            .Where(c => c.OrganizationId == organizationId &&
                       (c.Status == "Open" || c.Status == "Conflict" ||
                        c.Status == "TargetDecision" ||
                        c.Status == "ManualReview" ||
                        c.Status == "ImportReview" ||
                        c.Status == "ReviewedForTransactionWindow") &&
                       financialTables.Contains(c.TableName))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var outbox = await db.SyncOutbox.AsNoTracking()
            .Where(m => m.OrganizationId == organizationId &&
                        financialTables.Contains(m.TableName))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Maps each key to its parent in the union-find; Find adds a key as its own root the first
        // time it is seen.
        var parents = new Dictionary<string, string>(StringComparer.Ordinal);

        // Ids come from both outbox rows and conflicts, so an income under conflict is still
        // linked to its receipt group.
        var incomeIds = outbox
            .Where(m => m.TableName == "Income")
            .Select(m => m.RecordId)
            .Concat(conflicts
                .Where(c => c.TableName == "Income")
                .Select(c => c.RecordId))
            .Where(id => id != null)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The database query is skipped when there are no income ids.
        var incomeReceiptGroups = incomeIds.Length == 0 ? new() :
            await db.Income.AsNoTracking()
                .Where(i => incomeIds.Contains(i.IncomeId))
                .Select(i => new { i.IncomeId, i.IncomeGroupId })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

        // Path compression: the first loop finds the root, the second repoints each visited key to
        // it, e.g. a→b→c makes Find(a) return c and set a→c.
        string Find(string key)
        {
            if (!parents.ContainsKey(key))
            {
                parents[key] = key;
            }
            var root = key;
            while (parents[root] != root)
            {
                root = parents[root];
            }
            while (parents[key] != key)
            {
                var next = parents[key];
                parents[key] = root;
                key = next;
            }
            return root;
        }

        // Puts every key's root under the first key's root, merging them all into one set; empty
        // input does nothing.
        void Union(IEnumerable<string> keys)
        {
            var distinct = keys.Distinct(StringComparer.Ordinal).ToArray();
            if (distinct.Length == 0)
            {
                return;
            }
            foreach (var key in distinct)
            {
                parents[Find(key)] = Find(distinct[0]);
            }
        }

        foreach (var income in incomeReceiptGroups)
        {
            // An income with no group gets a placeholder group of its own, so group-less incomes
            // are not merged with each other.
            Union(new[]
            {
                Key("Income", income.IncomeId),
                Key("ReceiptGroup",
                    income.IncomeGroupId ??
                        $"__missing-income:{income.IncomeId}")
            });
        }
        foreach (var message in outbox)
        {
            Union(Keys(message.TableName, message.RecordId,
                message.SerializedPayload));
            // The last synced JSON is linked as well, so ties from the confirmed server copy still
            // hold after the local payload changes.
            if (!string.IsNullOrEmpty(message.LastSyncedRecordJson))
            {
                Union(Keys(message.TableName, message.RecordId,
                    message.LastSyncedRecordJson));
            }
        }
        foreach (var conflict in conflicts)
        {
            // Conflicts are added on their own so their keys exist even with no outbox row.
            Union(new[] { Key(conflict.TableName, conflict.RecordId) });
        }

        // An outbox row with AttemptCount of 5 or more blocks its whole group just like a conflict
        // does.
        var blockedRoots = conflicts
            .Select(c => Find(Key(c.TableName, c.RecordId)))
            .Concat(outbox
                .Where(m => m.AttemptCount >= 5)
                .Select(m => Find(Key(m.TableName, m.RecordId))))
            .ToHashSet(StringComparer.Ordinal);
        // For example, an Income row whose payload names group g1 is returned when ReceiptGroup/g1
        // has an open conflict.
        return outbox
            .Where(m => blockedRoots.Contains(
                Find(Key(m.TableName, m.RecordId))))
            .Select(m => m.SyncOutboxMessageId)
            .ToHashSet(StringComparer.Ordinal);
    }
}
