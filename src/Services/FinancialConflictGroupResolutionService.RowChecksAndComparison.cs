/*
 * Holds the row-level checks and comparisons used when resolving a financial conflict group. Rows
 * are matched by the key from Key, and by "Table/Id" strings elsewhere. CaptureRow turns tracked
 * entities into name-sorted JSON records. CompareWithLocal and DiffersFromLocal weigh a remote
 * record against the LocalState records, outbox messages, conflicts and baselines. The remaining
 * predicates decide whether a queued message is an unsent creation, and whether a row's dates fall
 * in a closed period or a reconciled bank cycle. DescribeRow builds the short label shown for a
 * row.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    private static bool HasSameKey(FinancialConflictGroupRecord row, FinancialConflictGroupRecord other) => Key(row) == Key(other);

    /// <summary>
    /// Returns true when records is empty, because Any finds no match.
    /// </summary>
    private static bool IsMissingFrom(IEnumerable<FinancialConflictGroupRecord> records, FinancialConflictGroupRecord row) => !records.Any(item => Key(item) == Key(row));

    private static bool IsTable(IEntityType type, string table) => type.GetTableName() == table;

    /// <summary>
    /// A blank id never counts as another income, so only a non-blank id that differs from this
    /// income's IncomeId returns true.
    /// </summary>
    private static bool IsOtherIncomeId(IncomeEntity income, string id) => !string.IsNullOrWhiteSpace(id) && id != income.IncomeId;

    private static bool IsUntouchedQueuedCreation(CharitySyncDbContext db, LocalState state, SyncOutboxMessageEntity message, FinancialConflictGroupRecord current)
    {
        var payload = message.PayloadJson;
        // Every condition must hold: version and attempt count still zero, an Upsert with no
        // error, no captured server original, a non-blank payload, and provenance showing no
        // attempt. A null QueueProvenance is treated as an empty history.
        if (!(message.ExpectedVersion == 0 && message.AttemptCount == 0 && message.Operation == "Upsert" && string.IsNullOrWhiteSpace(message.LastError)
            && !message.OriginalServerVersion.HasValue && string.IsNullOrWhiteSpace(message.OriginalServerRecordJson) && !string.IsNullOrWhiteSpace(payload)
            && FinancialQueueProvenance.HasNeverAttemptedCreation(message, state.QueueProvenance ?? Array.Empty<ChangeHistoryEntity>())))
            return false;
        try
        {
            using var document = JsonDocument.Parse(payload!);
            // The payload must be a JSON object without duplicate property names. Its business
            // JSON must also equal the current record's. The with expression replaces only Record,
            // so the same table and id drive both BusinessJson calls.
            return document.RootElement.ValueKind == JsonValueKind.Object && !HasDuplicatePropertyNames(document.RootElement) && BusinessJson(db, current with { Record = document.RootElement }) == BusinessJson(db, current);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Any failed check in IsUntouchedQueuedCreation, including a parse failure, makes the message
    /// count as changed.
    /// </summary>
    private static bool IsChangedQueuedMessage(CharitySyncDbContext db, LocalState state, SyncOutboxMessageEntity message, FinancialConflictGroupRecord row) => !IsUntouchedQueuedCreation(db, state, message, row);

    /// <summary>
    /// The dictionary key uses the same "Table/Id" form that CaptureRow writes.
    /// </summary>
    private static bool IsSnapshotIncome(Dictionary<string, FinancialConflictGroupRecord> rows, FinancialConflictGroupSnapshot snapshot, string id) =>
        rows.ContainsKey("Income/" + id) || snapshot.Records.Any(row => row.TableName == "Income" && row.RecordId == id);

    /// <summary>
    /// When allowChangedState is true, this always returns false.
    /// </summary>
    private static bool IsLiveIncomeRow(bool allowChangedState, FinancialConflictGroupRecord row) => !allowChangedState && row.TableName == "Income" && !Deleted(row);

    private static bool IsServerKey(HashSet<string> serverKeys, string tableName, string recordId) => serverKeys.Contains(tableName + "/" + recordId);

    private static bool ReferencesSnapshot(SyncOutboxMessageEntity row, FinancialConflictGroupSnapshot snapshot) => ReferencesGroup(row.PayloadJson, snapshot);

    private static bool IsSameConflict(SyncConflictEntity row, SyncConflictEntity conflict) => row.SyncConflictId == conflict.SyncConflictId;

    private static void CaptureRow(CharitySyncDbContext db, FinancialConflictGroupSnapshot snapshot, Dictionary<string, FinancialConflictGroupRecord> rows, string table, string id, object entity)
    {
        // Single throws unless exactly one model entity type maps to the table. Properties without
        // a CLR PropertyInfo are skipped. Sorting by name keeps the JSON property order the same
        // on every capture.
        var record = JsonSerializer.SerializeToElement(db.Model.GetEntityTypes().Single(type => type.GetTableName() == table).GetProperties()
            .Where(property => property.PropertyInfo != null).OrderBy(property => property.Name)
            .ToDictionary(property => property.Name, property => property.PropertyInfo!.GetValue(entity)));
        // The organization check runs before rows is written, so a mismatch leaves the dictionary
        // unchanged.
        if (Text(record, "OrganizationId") != snapshot.OrganizationId) throw new InvalidOperationException("A transaction identity belongs to another organization. Nothing was changed.");
        // The indexer replaces any earlier capture with the same key.
        rows[table + "/" + id] = new FinancialConflictGroupRecord(table, id, record);
    }

    private static FinancialConflictGroupComparison CompareWithLocal(LocalState state, FinancialConflictGroupSnapshot snapshot, FinancialConflictGroupRecord remote)
    {
        // SingleOrDefault throws if two local records share the remote key.
        var local = state.Records.SingleOrDefault(row => Key(row) == Key(remote));
        // The earliest message wins, and ties are broken by ordinal id so the choice is
        // deterministic.
        var message = state.Messages.Where(row => row.TableName == remote.TableName && row.RecordId == remote.RecordId).OrderBy(row => row.OccurredUtc).ThenBy(row => row.SyncOutboxMessageId, StringComparer.Ordinal).FirstOrDefault();
        var conflict = state.Conflicts.Where(row => row.TableName == remote.TableName && row.RecordId == remote.RecordId).OrderBy(row => row.DetectedUtc).ThenBy(row => row.SyncConflictId, StringComparer.Ordinal).FirstOrDefault();
        var baseline = state.Baselines.SingleOrDefault(row => row.TableName == remote.TableName && row.RecordId == remote.RecordId);
        // Source precedence is message, then conflict, then baseline. A chosen message supplies
        // its value even when that value is null, with no fallback.
        var serverJson = message != null ? message.OriginalServerRecordJson : conflict != null ? conflict.OriginalServerRecordJson : baseline?.ServerRecordJson;
        var serverVersion = message != null ? message.OriginalServerVersion : conflict != null ? conflict.OriginalServerVersion : baseline?.Version;
        // A missing local record is passed to the comparison as "{}".
        return new FinancialConflictGroupComparison(remote.TableName, remote.RecordId, SyncThreeWayComparison.Compare(remote.TableName, remote.RecordId, snapshot.OrganizationId, serverJson, serverVersion, local?.Record.GetRawText() ?? "{}", remote.Record.GetRawText()));
    }

    /// <summary>
    /// Returns true when no local record has the same key, or when the matching one has different
    /// business JSON.
    /// </summary>
    private static bool DiffersFromLocal(CharitySyncDbContext db, LocalState state, FinancialConflictGroupRecord remote) =>
        !state.Records.Any(local => Key(remote) == Key(local) && BusinessJson(db, remote) == BusinessJson(db, local));

    /// <summary>
    /// Any of the four date fields can trigger a match. Dates are compared by day, inclusive at
    /// both ends of a close.
    /// </summary>
    private static bool InClosedPeriod(List<FinancialPeriodCloseEntity> closes, FinancialConflictGroupRecord row) =>
        new[] { "DonationDate", "DepositDate", "DateOccurred", "TransactionDate" }.Any(name =>
            DateTime.TryParse(Text(row.Record, name), out var date) && closes.Any(close => date.Date >= close.PeriodStart.Date && date.Date <= close.PeriodEnd.Date));

    /// <summary>
    /// Only cycles for the row's BankAccountId count. Any date on or before the cycle date matches,
    /// with no lower bound.
    /// </summary>
    private static bool InReconciledCycle(List<BankStatementCycleEntity> cycles, FinancialConflictGroupRecord row) =>
        new[] { "DonationDate", "DepositDate", "DateOccurred", "TransactionDate" }.Any(name =>
            DateTime.TryParse(Text(row.Record, name), out var date) && cycles.Any(cycle => cycle.BankAccountId == Text(row.Record, "BankAccountId") && date.Date <= cycle.CycleDate.Date));

    private static string DescribeRow(CharitySyncDbContext db, FinancialConflictGroupRecord row)
    {
        var amountField = row.TableName == "ExpenseTransactions" ? "TotalAmount" : "Amount";
        // If the amount cannot be read, the label "Split mapping" is used instead. C2 formats with
        // the current culture.
        var amount = TryMoney(row.Record, amountField, out var value) ? value.ToString("C2") : "Split mapping";
        var fundId = Text(row.Record, "FundId");
        var incomeTypeId = Text(row.Record, "IncomeTypeId");
        var organizationId = Text(row.Record, "OrganizationId");
        // Query filters are bypassed, but the lookup stays within the row's organization. When no
        // name is found, the raw fund id is shown.
        var fund = fundId != null
            ? db.Funds.IgnoreQueryFilters().AsNoTracking().Where(item => item.FundId == fundId && item.OrganizationId == organizationId).Select(item => item.Name).FirstOrDefault() ?? fundId
            : null;
        // Income types with a null OrganizationId are shared, so they match any organization.
        var incomeType = incomeTypeId != null
            ? db.IncomeTypes.IgnoreQueryFilters().AsNoTracking().Where(item => item.IncomeTypeId == incomeTypeId && (item.OrganizationId == organizationId || item.OrganizationId == null)).Select(item => item.Name).FirstOrDefault() ?? incomeTypeId
            : null;
        // Parts appear in the order amount, fund, income type, TransactionId, Vendor. Null or
        // empty parts are dropped before joining with " | ".
        return string.Join(" | ", new[] { amount, fund, incomeType, Text(row.Record, "TransactionId"), Text(row.Record, "Vendor") }.Where(text => !string.IsNullOrEmpty(text)));
    }
}
