// Another version of FinancialGroupOutboxProcessor members, out of the build (see README): members
// written on another data model (db.InboxState conflicts, device and user ids on outbox messages and
// conflicts, FinancialGroupCommandStore.Reopen), uncalled, moved here from FinancialGroupOutboxProcessor.cs;
// the built file holds the current-model members.
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialGroupOutboxProcessor
{
    /// <summary>Reopens this command's saved group after a child's edit makes queue validation impossible.</summary>
    internal static async Task<bool> ReopenRejectedNewReceiptAfterEditAsync(CharitySyncDbContext db, string organizationId, string incomeId, CancellationToken cancellationToken = default)
    {
        // Loads the edited income while ignoring query filters and without tracking, so a
        // filtered-out row is still found; no match gives null, and more than one match throws.
        IncomeEntity? changedIncome = await db.Incomes.IgnoreQueryFilters().AsNoTracking().SingleOrDefaultAsync(row => row.OrganizationId == organizationId && row.IncomeId == incomeId, cancellationToken).ConfigureAwait(false);
        // Only incomes grouped under the "outbox:" prefix qualify; a null income also fails here.
        // The prefix is seven characters, so [7..] yields the bare group id, e.g. "outbox:R1"
        // gives "R1".
        if (changedIncome?.IncomeGroupId.StartsWith("outbox:", StringComparison.Ordinal) is not true) return false;
        // Builds the expected start of the request payload. Since commandRoot[..^1] drops the
        // closing brace, a payload with further properties after sourceView still matches, but
        // property order and spelling must agree exactly.
        string commandRoot = JsonSerializer.Serialize(new { organizationId, groupKind = "Receipt", groupId = changedIncome.IncomeGroupId[7..], operation = "Save", sourceView = "IncomeView" });
        // Database filters narrow the candidates first; the rejection test and the payload prefix
        // run in memory on the loaded rows, and the first match wins.
        FinancialGroupCommandEntity? command = (await db.FinancialGroupCommands.Where(row => row.OrganizationId == organizationId && row.Kind == "Receipt" && row.GroupId == changedIncome.IncomeGroupId.Substring(7) && row.CompletedUtc != null && row.ConflictId.StartsWith("outbox:")).ToListAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(row => IsRejectedNewReceipt(row) && row.PayloadJson.StartsWith(commandRoot[..^1], StringComparison.Ordinal));
        if (command is null) return false;
        // The command's inbox conflict must still be unresolved; otherwise nothing is recovered.
        InboxStateEntity? conflict = await db.InboxState.SingleOrDefaultAsync(row => row.OrganizationId == organizationId && row.ConflictId == command.ConflictId && row.ResolvedUtc == null, cancellationToken).ConfigureAwait(false);
        if (conflict is null) return false;
        string? headerId = null;
        // When the edited income is the header, its id equals the group id. Otherwise the header
        // comes from the split allocation that references it, taken from the first income's group,
        // with the "Income/" prefix added and then sliced off again.
        if (changedIncome.IncomeId == changedIncome.IncomeGroupId[7..]) headerId = changedIncome.IncomeId;
        else headerId = (await db.IncomeSplitFundAllocations.IgnoreQueryFilters().Where(row => row.OrganizationId == organizationId && (row.IncomeId1Entity.IncomeId == incomeId || row.IncomeId2Entity.IncomeId == incomeId)).Select(row => "Income/" + row.IncomeId1Entity.IncomeGroupId.Substring(7)).SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false))?["Income/".Length..];
        IReadOnlyList<FinancialConflictGroupRecord> records = RequestRecords(command);
        // Recovery applies only when the header belongs to this command and the request names
        // exactly three records, all at version zero, meaning none was ever posted.
        if (headerId != command.GroupId || records.Count != 3 || records.Any(value => Version(value.Record) != 0)) return false;
        // Keeps only the unprocessed outbox messages whose table and record id appear among the
        // request's records.
        var queued = (await db.SyncOutboxMessages.Where(row => row.OrganizationId == organizationId && row.ProcessedUtc == null).ToListAsync(cancellationToken).ConfigureAwait(false)).Where(row => records.Any(value => value.TableName == row.TableName && value.RecordId == row.RecordId)).ToList();
        // The queued "table/id" keys must equal the request keys exactly; a missing or extra
        // message returns false before any row is changed.
        if (queued.Select(row => row.TableName + "/" + row.RecordId).ToHashSet(StringComparer.Ordinal).SetEquals(records.Select(Key)) is not true) return false;
        // One Unix-seconds timestamp is shared by every row stamped below.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (SyncOutboxMessageEntity value in queued)
        {
            // Marks the message as processed and clears its retry state so it is not sent again.
            value.ProcessedUtc = now; value.AttemptCount = 0; value.LastError = null;
            SyncConflictEntity? conflictRow = await db.SyncConflicts.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.OrganizationId == organizationId && row.TableName == value.TableName && row.RecordId == value.RecordId && row.ResolvedUtc == null, cancellationToken).ConfigureAwait(false);
            // An open sync conflict on the same record is resolved and credited to that message's
            // device and user.
            if (conflictRow is not null) { conflictRow.ResolvedUtc = now; conflictRow.ResolvedByDeviceId = value.DeviceId; conflictRow.ResolvedByUserId = value.UserId; }
        }
        // queued is non-empty here because its keys matched the three request keys, so its first
        // message supplies the resolver.
        conflict.ResolvedUtc = now; conflict.ResolvedByDeviceId = queued[0].DeviceId; conflict.ResolvedByUserId = queued[0].UserId;
        db.ChangeHistory.Add(new ChangeHistoryEntity { OrganizationId = organizationId, EntityType = "FinancialGroupOutbox", EntityId = command.GroupId, Action = "FinancialGroupSaveRecoveredAfterChildEdit", Summary = "Restored the one immutable receipt request after its unposted child was edited locally.", BeforeJson = command.PayloadJson, AfterJson = command.ServerResponseJson, ChangedAtUtc = now, ChangedByMemberId = command.MemberId, IsRestorable = false });
        FinancialGroupCommandStore.Reopen(command);
        // Resets the attempt count so the reopened command starts its retries afresh.
        command.AttemptCount = 0;
        // One save commits the message, conflict, history and command changes together.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }
    
    private static bool IsRejectedNewReceipt(FinancialGroupCommandEntity command)
    {
        // The command must be completed, its conflict id must be "outbox:" plus its own command
        // id, it must have a response, and that response must not be denied as a confirmed
        // rejection.
        if (command.CompletedUtc is null || command.ConflictId != "outbox:" + command.CommandId || command.ServerResponseJson is null || ConfirmedRejection(command, command.ServerResponseJson) is false) return false;
        using JsonDocument response = JsonDocument.Parse(command.ServerResponseJson);
        // Only the financial_reference_unavailable error qualifies.
        if (HasAliases(response.RootElement) || Text(response.RootElement, "error") != "financial_reference_unavailable") return false;
        using JsonDocument request = JsonDocument.Parse(command.PayloadJson); JsonElement root = request.RootElement;
        JsonElement versions = Property(root, "expectedVersions");
        // Each request field must match the command's own columns, and expectedVersions must be a
        // three-element array.
        if (HasAliases(root) || Text(root, "organizationId") != command.OrganizationId || Text(root, "commandId") != command.CommandId || Text(root, "groupKind") != "Receipt" || Text(root, "groupId") != command.GroupId || Text(root, "operation") != "Save" || Text(root, "sourceView") != "IncomeView" || versions.ValueKind != JsonValueKind.Array || versions.GetArrayLength() != 3) return false;
        IReadOnlyList<FinancialConflictGroupRecord> records = RequestRecords(command);
        // Every version must be the integer zero. Sorted "table/id" keys from the records and from
        // expectedVersions must match, so order is ignored but duplicates still count.
        return records.Count == 3 && versions.EnumerateArray().All(row => Property(row, "version") is { ValueKind: JsonValueKind.Number } element && element.TryGetInt32(out int value) && value == 0) && records.Select(Key).Order(StringComparer.Ordinal).SequenceEqual(versions.EnumerateArray().Select(row => Text(row, "tableName") + "/" + Text(row, "recordId")).Order(StringComparer.Ordinal), StringComparer.Ordinal);
    }
}
