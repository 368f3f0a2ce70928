// Stand-in for the Firebase backend (not Firebase): the sync functions. Every organisation (and the
// global plane, "__global__") keeps its rows with a version and a sequence number; commands check
// the expected version, changes are the rows past a client's cursor, snapshots page the live rows.
using System.Text.Json.Nodes;
using static FirebaseStandIn.Store;

namespace FirebaseStandIn;

/// <summary>
/// Handles the sync and financial-group requests over a Store, keyed by organisation or the global
/// plane. The plain writes of Command and GroupCommand are accepted only when the expected versions
/// sent match the stored ones; each record is stamped with the next version and stored through Put,
/// and the reply is saved under the command id so that a repeated id gets the saved reply back.
/// Changes returns, per view, the rows whose sequence number is past the client's cursor, 500 at a
/// time with the next cursor, while Snapshot pages the live rows of a table in ordinal id order.
/// Group and the group operations of GroupCommand gather a receipt's, payment's or other group's
/// records and fingerprint them as a SHA-256 hash of Canonical.Write's text. Protected restorations
/// go ahead only while the proof built from an accepted Finalize Statement result is unchanged, and
/// decisions on a reviewed group only while its fingerprint is.
/// </summary>
static class Sync
{
    const string OrganizationView = "MemberView";
    const int ChangesPerPage = 500;

    static JsonObject Contract(JsonObject reply)
    {
        reply["schemaVersion"] = 3;
        reply["minimumClientVersion"] = "1.0.0";
        reply["recommendedClientVersion"] = "1.0.0";
        return reply;
    }

    /// <summary>SyncCommandEndpoint: one UpsertTable or Delete with its expected version.</summary>
    public static IResult Command(Call call)
    {
        var (store, body) = (call.Store, call.Body);
        var key = Key(Str(body, "OrganizationId"));
        var (table, id, operation, commandId) = (Str(body, "Table"), Str(body, "RecordId"), Str(body, "Operation"), Str(body, "CommandId"));
        if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(commandId) ||
            operation is not ("UpsertTable" or "Upsert" or "Delete"))
            return Functions.Err(400, "invalid_sync_command");
        if (key != Global && !Access.Allowed(store, call.Caller!, key)) return Functions.Err(403, "table_not_authorized");
        var commands = Obj(store.Org(key), "commands");
        if (commands[commandId] is JsonObject done) return Results.Json(done);
        var existing = store.Row(key, table, id)?["record"]?.AsObject();
        var current = Num(existing, "Version");
        if (body["ExpectedVersion"] is JsonValue && Num(body, "ExpectedVersion") != current)
            return Results.Json(Contract(new JsonObject
            {
                ["error"] = "version_conflict", ["current"] = existing?.DeepClone() ?? new JsonObject { ["Version"] = 0 },
            }), statusCode: 409);
        if (operation != "Delete" && body["Record"] is not JsonObject) return Functions.Err(400, "invalid_sync_command");
        var record = (operation == "Delete" ? existing ?? body["Record"] as JsonObject ?? new JsonObject() : body["Record"]!).DeepClone().AsObject();
        var now = Now();
        if (operation == "Delete")
        {
            record["IsDeleted"] = true;
            record["DeletedAtUtc"] = now / 1000;
        }
        var seq = store.Put(key, table, id, Stamp(record, current + 1, commandId), commandId, Str(body, "SourceView") ?? "", call.Caller!.MemberId, operation);
        return Results.Json(commands[commandId] = Contract(new JsonObject
        {
            ["accepted"] = true, ["commandId"] = commandId, ["table"] = table, ["recordId"] = id, ["version"] = current + 1, ["cursor"] = Cursor(seq),
        }));
    }

    /// <summary>SyncChangesEndpoint: per view, the table manifest, the changes past the client's
    /// cursor, the view's current signal and its live record counts.</summary>
    public static IResult Changes(Call call)
    {
        var (store, body) = (call.Store, call.Body);
        var organizationId = Str(body, "organizationId");
        var views = new List<(string View, string Key)>();
        if (Flag(body, "includeGlobal")) views.Add(("Global", Global));
        if (Flag(body, "includeOrganization") && !string.IsNullOrWhiteSpace(organizationId))
        {
            if (!Access.Allowed(store, call.Caller!, organizationId)) return Functions.Err(403, "organization_not_authorized");
            views.Add((OrganizationView, organizationId));
        }
        if (Usage.Denied(store, call.Caller!)) return Functions.Err(429, "daily_sync_limit_exceeded");
        var reply = Contract(new JsonObject { ["organizationId"] = organizationId, ["licenseRevision"] = 0, ["licenseRestricted"] = false });
        var (tablesByView, changesByView, nextCursors, hasMoreByView, signals, counts) =
            (new JsonObject(), new JsonObject(), new JsonObject(), new JsonObject(), new JsonObject(), new JsonObject());
        foreach (var (view, key) in views)
        {
            var org = store.Org(key);
            var rows = Rows(org).ToList();
            var latest = Num(org, "seq");
            tablesByView[view] = new JsonArray(rows.Select(row => (string)row["table"]!).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).Select(t => (JsonNode)t).ToArray());
            counts[view] = new JsonObject(rows.Where(row => !Flag(row["record"], "IsDeleted")).GroupBy(row => (string)row["table"]!)
                .Select(group => KeyValuePair.Create(group.Key, (JsonNode?)group.Count())));
            var requested = Str(body["cursors"], view);
            var changes = long.TryParse(requested, out var after)
                ? rows.Where(row => Num(row, "seq") > after).OrderBy(row => Num(row, "seq")).Take(ChangesPerPage + 1).ToList()
                : [];
            var more = changes.Count > ChangesPerPage;
            if (more) changes.RemoveAt(ChangesPerPage);
            changesByView[view] = new JsonArray(changes.Select(row => (JsonNode)new JsonObject
            {
                ["cursor"] = Cursor(Num(row, "seq")), ["sourceCommandId"] = (string?)row["cmd"], ["tableName"] = (string?)row["table"],
                ["recordId"] = (string?)row["id"], ["changedAtUtc"] = Num(row, "at"), ["record"] = row["record"]!.DeepClone(),
            }).ToArray());
            nextCursors[view] = Cursor(more ? Num(changes[^1], "seq") : latest);
            hasMoreByView[view] = more;
            signals[view] = new JsonObject
            {
                ["currentCursor"] = Cursor(latest), ["updatedAtUtc"] = rows.Select(row => Num(row, "at")).DefaultIfEmpty(0).Max(),
                ["requiresSnapshot"] = false, ["snapshotTables"] = null,
            };
        }
        reply["tablesByView"] = tablesByView;
        reply["changesByView"] = changesByView;
        reply["nextCursors"] = nextCursors;
        reply["hasMoreByView"] = hasMoreByView;
        reply["signals"] = signals;
        reply["tableRecordCountsByView"] = counts;
        reply["capabilities"] = new JsonObject { ["batchedSnapshots"] = true, ["maxSnapshotTablesPerRequest"] = 20 };
        return Usage.Reply(call, "changes", reply, views.Select(v => v.View), []);
    }

    /// <summary>SyncSnapshotEndpoint: one table page, or a batch of first pages ("tables").</summary>
    public static IResult Snapshot(Call call)
    {
        var (store, body) = (call.Store, call.Body);
        var organizationId = Str(body, "organizationId");
        var key = Key(organizationId);
        if (key != Global && !Access.Allowed(store, call.Caller!, key)) return Functions.Err(403, "organization_not_authorized");
        if (Usage.Denied(store, call.Caller!)) return Functions.Err(429, "daily_sync_limit_exceeded");
        JsonObject Page(JsonObject request)
        {
            var after = Str(request, "afterRecordId");
            var size = (int)Math.Clamp(Num(request, "batchSize"), 1, 500);
            var rows = Rows(store.Org(key), Str(request, "tableName") ?? "")
                .Where(row => !Flag(row["record"], "IsDeleted") && (after is null || string.CompareOrdinal((string)row["id"]!, after) > 0))
                .OrderBy(row => (string)row["id"]!, StringComparer.Ordinal).Take(size + 1).ToList();
            var more = rows.Count > size;
            if (more) rows.RemoveAt(size);
            return new JsonObject
            {
                ["tableName"] = Str(request, "tableName"), ["viewName"] = Str(request, "viewName"),
                ["rows"] = new JsonArray(rows.Select(row => (JsonNode)new JsonObject { ["recordId"] = (string?)row["id"], ["record"] = row["record"]!.DeepClone() }).ToArray()),
                ["nextRecordId"] = rows.Count > 0 ? (string?)rows[^1]["id"] : null, ["hasMore"] = more,
            };
        }
        if (body["tables"] is JsonArray tables)
        {
            var pages = tables.OfType<JsonObject>().Select(Page).ToList();
            return Usage.Reply(call, "snapshot", Contract(new JsonObject { ["tables"] = new JsonArray(pages.ToArray<JsonNode>()) }),
                pages.Select(p => (string)p["viewName"]!), pages);
        }
        var page = Page(body);
        return Usage.Reply(call, "snapshot", Contract(page), [Str(body, "viewName") ?? ""], [page]);
    }

    /// <summary>GenerationPublishEndpoint: writes a new generation of whole tables into the tree and
    /// points activeGeneration at it, for the global plane and each organisation sent; its rows become
    /// the stored records that changes and snapshots serve.</summary>
    public static IResult Publish(Call call)
    {
        var (store, body) = (call.Store, call.Body);
        var organizations = body["organizations"] as JsonObject ?? new JsonObject();
        foreach (var (organizationId, _) in organizations)
            if (!Access.Allowed(store, call.Caller!, organizationId)) return Functions.Err(403, "organization_not_authorized");
        var generation = NewId();
        void Write(string root, string key, JsonNode? tables)
        {
            foreach (var (table, rows) in tables?.AsObject() ?? [])
                foreach (var (id, record) in rows?.AsObject() ?? [])
                    if (record is JsonObject)
                        store.Put(key, table, id, Stamp(record.DeepClone().AsObject(), Num(store.Row(key, table, id)?["record"], "Version") + 1, generation),
                            generation, "", call.Caller!.MemberId, "Publish");
            SetPath(store.Tree, $"{root}/generations/{generation}/Tables", tables?.DeepClone() ?? new JsonObject());
            SetPath(store.Tree, $"{root}/activeGeneration", new JsonObject
            {
                ["GenerationId"] = generation, ["SchemaVersion"] = 3, ["MinimumClientVersion"] = Str(body, "minimumClientVersion") ?? "1.0.0",
                ["PublishedAtUtc"] = Now(), ["PublishedByUid"] = call.Caller!.Uid,
            });
        }
        Write("sync/v2/global", Global, body["globalTables"]);
        foreach (var (organizationId, publish) in organizations)
            Write($"sync/v2/organizations/{organizationId}", organizationId, publish?["tables"]);
        return Results.Json(new JsonObject { ["published"] = true, ["generationId"] = generation });
    }

    /// <summary>FinancialConflictGroupEndpoint: the group of the seed record, with a fingerprint
    /// over its records.</summary>
    public static IResult Group(Call call)
    {
        var (store, body) = (call.Store, call.Body);
        var organizationId = Str(body, "organizationId") ?? "";
        if (!Access.Allowed(store, call.Caller!, organizationId)) return Functions.Err(403, "organization_not_authorized");
        var (table, id) = (Str(body, "tableName") ?? "", Str(body, "recordId") ?? "");
        // The seed is the named record or, for a group id no record carries as its own, a record of
        // that group.
        if ((store.Row(organizationId, table, id) ?? Rows(store.Org(organizationId), table).FirstOrDefault(row => MoneyGroup(table, row["record"]) == id)) is not { } seed)
            return Functions.Err(404, "financial_group_not_found");
        // A receipt or payment is named by its group (a receipt's group id, a line's payment).
        var namedGroup = Str(body, "groupId") ?? MoneyGroup(table, seed["record"]) ?? id;
        // A repair review: the group's records with any other proposed record the organisation
        // holds, and the proposed records it lacks.
        if (Str(body, "action") == "historicalRepair")
        {
            var (kind, groupId) = (Str(body, "kind") ?? GroupKind(table), namedGroup);
            var present = GroupSnapshot(store, organizationId, kind, groupId, table)["records"]!.AsArray().Select(row => row!.DeepClone()).ToList();
            var missing = new JsonArray();
            foreach (var key in body["proposedKeys"]?.AsArray() ?? [])
            {
                var (keyTable, keyId) = (Str(key, "tableName") ?? "", Str(key, "recordId") ?? "");
                if (present.Any(row => Str(row, "tableName") == keyTable && Str(row, "recordId") == keyId)) continue;
                if (store.Row(organizationId, keyTable, keyId)?["record"] is JsonObject record)
                    present.Add(new JsonObject { ["tableName"] = keyTable, ["recordId"] = keyId, ["record"] = record.DeepClone() });
                else
                    missing.Add(new JsonObject { ["tableName"] = keyTable, ["recordId"] = keyId });
            }
            var records = new JsonArray([.. present.OrderBy(row => Str(row, "tableName") + "/" + Str(row, "recordId"), StringComparer.Ordinal)]);
            return Results.Json(new JsonObject
            {
                ["schemaVersion"] = 3, ["organizationId"] = organizationId, ["kind"] = kind, ["groupId"] = groupId,
                ["fingerprint"] = Hash(Canonical.Write(records)), ["complete"] = missing.Count == 0, ["repairReview"] = true,
                ["records"] = records, ["missingRecords"] = missing,
            });
        }
        // Proof of a group's protected originals from an accepted statement result.
        if (Str(body, "action") == "protectedHistoricalRepair")
        {
            var (proof, error) = ProtectedProof(store, organizationId, body);
            return proof is null ? Functions.Err(404, error!) : Results.Json(proof);
        }
        // An archived-reference review: the surviving source group, and which named reference
        // records the organisation holds (in any state) or lacks.
        if (Str(body, "action") == "historicalReferences")
        {
            var source = GroupSnapshot(store, organizationId, Str(body, "kind") ?? GroupKind(table), namedGroup, table);
            var (held, lacking) = (new JsonArray(), new JsonArray());
            foreach (var key in body["referenceKeys"]?.AsArray() ?? [])
            {
                var (keyTable, keyId) = (Str(key, "tableName") ?? "", Str(key, "recordId") ?? "");
                if (store.Row(organizationId, keyTable, keyId)?["record"] is JsonObject record)
                    held.Add(new JsonObject { ["tableName"] = keyTable, ["recordId"] = keyId, ["record"] = record.DeepClone() });
                else
                    lacking.Add(new JsonObject { ["tableName"] = keyTable, ["recordId"] = keyId });
            }
            source["repairReview"] = false;
            source["missingRecords"] = new JsonArray();
            source["referenceReview"] = true;
            source["referenceRecords"] = held;
            source["missingReferences"] = lacking;
            return Results.Json(source);
        }
        return Results.Json(GroupSnapshot(store, organizationId, Str(body, "kind") ?? GroupKind(table), namedGroup, table));
    }

    /// <summary>Receipts and payments are the financial groups; any other table names its own kind.</summary>
    static string GroupKind(string table) => table switch
    {
        "Income" or "IncomeSplitFundAllocation" => "Receipt",
        "ExpenseTransactions" or "BudgetExpenses" => "Payment",
        _ => table,
    };

    /// <summary>A group's records: the row named by the group id and the rows that refer to it (a
    /// receipt's or payment's only from its own tables), with a fingerprint over them.</summary>
    static JsonObject GroupSnapshot(Store store, string organizationId, string kind, string groupId, string table)
    {
        var rows = Rows(store.Org(organizationId))
            .Where(row => kind is not ("Receipt" or "Payment") || GroupKind((string)row["table"]!) == kind)
            .Where(row => ((string)row["table"]! == table && (string)row["id"]! == groupId) ||
                row["record"]!.AsObject().Any(field => field.Key != "OrganizationId" && Str(row["record"], field.Key) == groupId))
            .OrderBy(row => (string)row["table"]!, StringComparer.Ordinal).ThenBy(row => (string)row["id"]!, StringComparer.Ordinal)
            .Select(row => (JsonNode)new JsonObject { ["tableName"] = (string?)row["table"], ["recordId"] = (string?)row["id"], ["record"] = row["record"]!.DeepClone() })
            .ToArray();
        var records = new JsonArray(rows);
        return new JsonObject
        {
            ["schemaVersion"] = 3, ["organizationId"] = organizationId, ["kind"] = kind, ["groupId"] = groupId,
            ["fingerprint"] = Hash(Canonical.Write(records)), ["complete"] = true, ["records"] = records,
        };
    }

    /// <summary>The group a receipt or payment record belongs to: its header's id, or its own.</summary>
    static string? MoneyGroup(string? table, JsonNode? record) => table switch
    {
        "Income" => Str(record, "IncomeGroupId") is { Length: > 0 } group ? group : Str(record, "IncomeId"),
        "BudgetExpenses" => Str(record, "ExpenseTransactionId") is { Length: > 0 } group ? group : Str(record, "BudgetExpenseId"),
        "ExpenseTransactions" => Str(record, "ExpenseTransactionId"),
        _ => null,
    };

    /// <summary>Proof of a group's protected originals from the accepted Finalize Statement results
    /// this organisation retains (the primary source and, for a multi-statement scope, the others):
    /// each group's live records, the originals it no longer holds (absent or deleted) and those
    /// originals as the statement accepted them. A single-group scope covers the named group's
    /// monetary rows; a statement batch every group of the sources with an absent original.</summary>
    static (JsonObject? Proof, string? Error) ProtectedProof(Store store, string organizationId, JsonObject body)
    {
        var (table, id) = (Str(body, "tableName") ?? "", Str(body, "recordId") ?? "");
        var (kind, groupId) = (Str(body, "kind") ?? Str(body, "expectedGroupKind") ?? GroupKind(table), Str(body, "groupId") ?? Str(body, "expectedGroupId") ?? id);
        var scope = Str(body, "recoveryScope");
        var done = Obj(store.Org(organizationId), "groupCommands");
        var sourceIds = new[] { Str(body, "sourceCommandId") ?? "" }
            .Concat(scope == "MultiStatementBatch" ? (body["additionalSourceCommandIds"] as JsonArray ?? []).Select(item => (string?)item ?? "") : []).ToList();
        var sources = new List<(string CommandId, JsonObject Result, JsonNode Statement)>();
        foreach (var sourceId in sourceIds)
        {
            var result = done[sourceId] as JsonObject;
            var statement = (result?["snapshot"]?["records"] as JsonArray ?? []).FirstOrDefault(item => Str(item, "tableName") == "BankStatementCycles" && Flag(item!["record"], "IsReconciled"))?["record"];
            if (!Flag(result, "accepted") || statement is null) return (null, "protected_source_not_found");
            sources.Add((sourceId, result!, statement));
        }
        var originals = sources.SelectMany(source => source.Result["snapshot"]!["records"]!.AsArray())
            .Where(item => MoneyGroup(Str(item, "tableName"), item!["record"]) is not null && (scope is not null || Str(item, "tableName") is "Income" or "BudgetExpenses"))
            .DistinctBy(item => Str(item, "tableName") + "/" + Str(item, "recordId")).ToList();
        bool Absent(JsonNode? item) => store.Row(organizationId, Str(item, "tableName")!, Str(item, "recordId")!)?["record"] is not JsonObject current || Flag(current, "IsDeleted");
        var groupKeys = originals.Where(Absent).Select(item => (Kind: GroupKind(Str(item, "tableName")!), Group: MoneyGroup(Str(item, "tableName"), item!["record"])!))
            .Where(key => scope is not null || key == (kind, groupId)).Prepend((Kind: kind, Group: groupId)).Distinct().ToList();
        var groups = groupKeys.Select(key =>
        {
            var live = Rows(store.Org(organizationId)).Where(row => GroupKind((string)row["table"]!) == key.Kind && MoneyGroup((string?)row["table"], row["record"]) == key.Group && !Flag(row["record"], "IsDeleted"))
                .Select(row => (JsonNode)new JsonObject { ["tableName"] = (string?)row["table"], ["recordId"] = (string?)row["id"], ["record"] = row["record"]!.DeepClone() })
                .OrderBy(row => Str(row, "tableName") + "/" + Str(row, "recordId"), StringComparer.Ordinal).ToArray();
            var missing = originals.Where(item => GroupKind(Str(item, "tableName")!) == key.Kind && MoneyGroup(Str(item, "tableName"), item!["record"]) == key.Group && Absent(item))
                .Select(item => item!.DeepClone()).ToArray();
            var records = new JsonArray(live);
            return new JsonObject
            {
                ["kind"] = key.Kind, ["groupId"] = key.Group, ["records"] = records, ["missingRecords"] = new JsonArray(missing),
                ["restoreRecords"] = new JsonArray([.. missing.Select(item => item.DeepClone())]), ["fingerprint"] = Hash(Canonical.Write(records)),
            };
        }).ToList();
        var (start, end) = (sources.Min(source => Str(source.Statement, "StatementStartDate") ?? Str(source.Statement, "CycleDate")), sources.Max(source => Str(source.Statement, "CycleDate")));
        var periods = Rows(store.Org(organizationId), "FinancialPeriodCloses").Select(row => row["record"]!)
            .Where(close => !Flag(close, "IsDeleted") && !Flag(close, "IsReopened") && string.CompareOrdinal(Str(close, "PeriodStart"), end) <= 0 && string.CompareOrdinal(Str(close, "PeriodEnd"), start) >= 0)
            .Select(close => (JsonNode)new JsonObject { ["tableName"] = "FinancialPeriodCloses", ["recordId"] = Str(close, "FinancialPeriodCloseId"), ["record"] = close.DeepClone() }).ToArray();
        var primary = groups[0];
        var multi = scope == "MultiStatementBatch";
        return (new JsonObject
        {
            ["schemaVersion"] = 3, ["organizationId"] = organizationId, ["kind"] = kind, ["groupId"] = groupId, ["fingerprint"] = Str(primary, "fingerprint"),
            ["records"] = primary["records"]!.DeepClone(), ["missingRecords"] = primary["missingRecords"]!.DeepClone(), ["restoreRecords"] = primary["restoreRecords"]!.DeepClone(),
            ["recoveryScope"] = scope, ["recoveryGroups"] = scope is null ? null : new JsonArray([.. groups]),
            ["protectedPeriods"] = new JsonArray(periods), ["sourceCommandId"] = sourceIds[0],
            ["additionalSourceCommandIds"] = multi ? new JsonArray([.. sourceIds.Skip(1).Select(sourceId => (JsonNode)sourceId)]) : null,
            ["sourceStatementId"] = Str(sources[0].Statement, "BankStatementCycleId"),
            ["sourceStatements"] = new JsonArray([.. (multi ? sources : []).Select(source => (JsonNode)new JsonObject
            {
                ["sourceCommandId"] = source.CommandId, ["sourceStatementId"] = Str(source.Statement, "BankStatementCycleId"), ["sourceRequestHash"] = Str(source.Result, "requestHash"),
                ["sourceFingerprint"] = Str(source.Result["snapshot"], "fingerprint"), ["bankAccountId"] = Str(source.Statement, "BankAccountId"),
                ["statementStartDate"] = Str(source.Statement, "StatementStartDate"), ["statementEndDate"] = Str(source.Statement, "CycleDate"),
            })]),
            ["sourceFingerprint"] = Str(sources[0].Result["snapshot"], "fingerprint"),
            ["sourceProofHash"] = Hash(Canonical.Write(new JsonArray([.. sources.Select(source => source.Result.DeepClone())]))),
            ["sourceRequestHash"] = Str(sources[0].Result, "requestHash"),
        }, null);
    }

    static readonly Dictionary<(string Operation, string Table), string> ServerStamps = new()
    {
        [("CreateDeposit", "DepositBatches")] = "Posted", [("ReverseDeposit", "DepositBatches")] = "Reversed",
        [("SubmitExpense", "ExpenseTransactions")] = "Submitted", [("ApproveExpense", "ExpenseTransactions")] = "Approved",
        [("RejectExpense", "ExpenseTransactions")] = "Approved", [("FinalizeStatement", "BankStatementCycles")] = "Reconciled",
        [("ReopenStatement", "BankStatementCycles")] = "Reopened", [("ClosePeriod", "FinancialPeriodCloses")] = "Closed",
        [("ReopenPeriod", "FinancialPeriodCloses")] = "Reopened", [("MatchStatement", "BankStatementImportSessions")] = "Imported",
        [("PostAdjustment", "FinancialAdjustments")] = "Posted", [("ReverseAdjustment", "FinancialAdjustments")] = "Posted",
    };

    /// <summary>FinancialGroupCommandEndpoint: every record of one posting applied together, or none
    /// when any expected version differs from the stored one.</summary>
    public static IResult GroupCommand(Call call)
    {
        var (store, body) = (call.Store, call.Body);
        var organizationId = Str(body, "organizationId") ?? "";
        var commandId = Str(body, "commandId");
        if (string.IsNullOrWhiteSpace(commandId)) return Functions.Err(400, "invalid_financial_group_command");
        if (!Access.Allowed(store, call.Caller!, organizationId)) return Functions.Err(403, "table_not_authorized");
        var done = Obj(store.Org(organizationId), "groupCommands");
        // A read-only check of a saved request: accepted when this exact request was committed,
        // otherwise unproven; it never commits anything.
        if (Str(body, "action") == "inspect")
        {
            var kept = done[commandId] as JsonObject;
            var accepted = kept is not null && Str(kept, "requestHash") == Str(body, "requestHash");
            return Results.Json(new JsonObject
            {
                ["commandId"] = commandId, ["organizationId"] = organizationId, ["outcome"] = accepted ? "Accepted" : "Unproven",
                ["requestHash"] = Str(body, "requestHash"), ["committedAtUtc"] = accepted ? Num(kept, "committedAtUtc") : null,
            });
        }
        if (done[commandId] is JsonObject earlier) return Results.Json(earlier);
        // A protected-history restoration: the absent originals the proof names are written back
        // exactly as the source statement accepted them, only while the proof is unchanged.
        if (Str(body, "operation") == "RestoreProtectedHistoricalRecords")
        {
            var (proof, error) = ProtectedProof(store, organizationId, body);
            var groups = proof is null ? [] : (proof["recoveryGroups"] as JsonArray ?? [proof]).OfType<JsonObject>().ToList();
            static string Keys(IEnumerable<JsonNode?> rows) => string.Join("|", rows.Select(row => Str(row, "tableName") + "/" + Str(row, "recordId")).Order(StringComparer.Ordinal));
            if (proof is null || Str(proof, "sourceProofHash") != Str(body, "sourceProofHash") || Str(proof, "fingerprint") != Str(body, "expectedFingerprint")
                || Keys(groups.SelectMany(group => group["missingRecords"]!.AsArray())) != Keys(body["recordKeys"]?.AsArray() ?? []))
                return Results.Json(new JsonObject
                {
                    ["accepted"] = false, ["notCommitted"] = true, ["error"] = error ?? "protected_source_changed", ["commandId"] = commandId, ["requestHash"] = Hash(call.RawText),
                }, statusCode: 409);
            var restoredGroups = new JsonArray();
            foreach (var group in groups)
            {
                foreach (var item in group["restoreRecords"]!.AsArray())
                    store.Put(organizationId, Str(item, "tableName")!, Str(item, "recordId")!, item!["record"]!.DeepClone().AsObject(), commandId,
                        Str(body, "clientSurface") ?? "", call.Caller!.MemberId, "RestoreProtectedHistoricalRecords");
                var rows = new JsonArray([.. group["records"]!.AsArray().Concat(group["restoreRecords"]!.AsArray()).Select(row => row!.DeepClone())
                    .OrderBy(row => Str(row, "tableName") + "/" + Str(row, "recordId"), StringComparer.Ordinal)]);
                restoredGroups.Add(new JsonObject
                {
                    ["schemaVersion"] = 3, ["organizationId"] = organizationId, ["kind"] = Str(group, "kind"), ["groupId"] = Str(group, "groupId"),
                    ["fingerprint"] = Hash(Canonical.Write(rows)), ["complete"] = true, ["records"] = rows,
                });
            }
            var batch = proof!["recoveryGroups"] is JsonArray;
            var multi = Str(proof, "recoveryScope") == "MultiStatementBatch";
            return Results.Json(done[commandId] = new JsonObject
            {
                ["accepted"] = true, ["protectedRestoration"] = true, ["commandId"] = commandId, ["requestHash"] = Hash(call.RawText), ["committedAtUtc"] = Now(),
                ["snapshot"] = restoredGroups[0]!.DeepClone(), ["restoredGroups"] = batch ? restoredGroups : null,
                ["restoredRecordKeys"] = new JsonArray([.. groups.SelectMany(group => group["missingRecords"]!.AsArray())
                    .Select(row => (JsonNode)new JsonObject { ["tableName"] = Str(row, "tableName"), ["recordId"] = Str(row, "recordId") })]),
                ["sourceCommandId"] = Str(proof, "sourceCommandId"), ["additionalSourceCommandIds"] = multi ? proof["additionalSourceCommandIds"]!.DeepClone() : null,
                ["sourceStatements"] = multi ? proof["sourceStatements"]!.DeepClone() : null, ["sourceProofHash"] = Str(proof, "sourceProofHash"),
                ["recoveryScope"] = Str(proof, "recoveryScope"),
            });
        }
        // A decision on a reviewed group (keep the server's, or replace it with the device's): taken
        // only while the group is still the reviewed version.
        if (Str(body, "operation") == "accept-synced-group" || body["expectedFingerprint"] is not null)
        {
            var (anchorTable, anchorId) = (Str(body, "tableName") ?? "", Str(body, "recordId") ?? "");
            var current = store.Row(organizationId, anchorTable, anchorId) is null ? null
                : GroupSnapshot(store, organizationId, Str(body, "groupKind") ?? GroupKind(anchorTable), Str(body, "groupId") ?? anchorId, anchorTable);
            if (current is null || Str(current, "fingerprint") != Str(body, "expectedFingerprint"))
                return Results.Json(new JsonObject
                {
                    ["accepted"] = false, ["notCommitted"] = true, ["error"] = "financial_group_changed", ["commandId"] = commandId, ["requestHash"] = Hash(call.RawText),
                }, statusCode: 409);
            // Keeping the server's group writes nothing.
            if (Str(body, "operation") == "accept-synced-group")
                return Results.Json(done[commandId] = new JsonObject
                {
                    ["accepted"] = true, ["commandId"] = commandId, ["requestHash"] = Hash(call.RawText), ["committedAtUtc"] = Now(), ["snapshot"] = current,
                });
        }
        // An archived-reference restoration: each named label the organisation lacks is written back
        // under its original ID as a deleted, reference-only record; none may exist already.
        if (Str(body, "operation") == "RestoreHistoricalReferences")
        {
            var labels = body["referenceRecords"]?.AsArray() ?? [];
            if (labels.Count == 0 || labels.Any(item => item?["record"] is not JsonObject || Str(item, "tableName") is null || Str(item, "recordId") is null))
                return Functions.Err(400, "invalid_financial_group_command");
            if (labels.Any(item => store.Row(organizationId, Str(item, "tableName")!, Str(item, "recordId")!) is not null))
                return Results.Json(new JsonObject
                {
                    ["accepted"] = false, ["notCommitted"] = true, ["error"] = "historical_reference_exists", ["commandId"] = commandId, ["requestHash"] = Hash(call.RawText),
                }, statusCode: 409);
            var restored = new JsonArray();
            foreach (var item in labels)
            {
                var record = Stamp(item!["record"]!.DeepClone().AsObject(), 1, commandId, created: true);
                (record["IsDeleted"], record["HistoricalReferenceOnly"]) = (true, true);
                store.Put(organizationId, Str(item, "tableName")!, Str(item, "recordId")!, record, commandId, Str(body, "sourceView") ?? "", call.Caller!.MemberId, "RestoreHistoricalReferences");
                restored.Add(new JsonObject { ["tableName"] = Str(item, "tableName"), ["recordId"] = Str(item, "recordId"), ["record"] = record.DeepClone() });
            }
            var (anchorTable, anchorId) = (Str(body, "tableName") ?? "", Str(body, "recordId") ?? "");
            var source = GroupSnapshot(store, organizationId, Str(body, "groupKind") ?? GroupKind(anchorTable), Str(body, "groupId") ?? anchorId, anchorTable);
            source["repairReview"] = false;
            source["missingRecords"] = new JsonArray();
            source["referenceReview"] = true;
            source["referenceRecords"] = restored.DeepClone();
            source["missingReferences"] = new JsonArray();
            source["referenceRestoration"] = true;
            source["restoredReferences"] = restored;
            return Results.Json(done[commandId] = new JsonObject
            {
                ["accepted"] = true, ["commandId"] = commandId, ["requestHash"] = Hash(call.RawText), ["committedAtUtc"] = Now(), ["snapshot"] = source,
            });
        }
        static (string? Table, string? Id) Target(JsonNode? item) =>
            (Str(item, "table") ?? Str(item, "tableName"), Str(item, "id") ?? Str(item, "recordId"));
        var expected = (body["expectedVersions"] ?? body["clientVersions"])?.AsArray() ?? [];
        foreach (var item in expected)
        {
            var (table, id) = Target(item);
            var current = Num(store.Row(organizationId, table ?? "", id ?? "")?["record"], "Version");
            if (Num(item, "version") != current)
                return Results.Json(new JsonObject
                {
                    ["accepted"] = false, ["error"] = "version_conflict", ["commandId"] = commandId, ["table"] = table, ["recordId"] = id,
                    ["current"] = store.Row(organizationId, table ?? "", id ?? "")?["record"]?.DeepClone(),
                }, statusCode: 409);
        }
        var now = Now();
        var records = body["records"]?.AsArray() ?? [];
        foreach (var item in records)
        {
            var (table, id) = Target(item);
            if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(id) || item!["record"] is not JsonObject)
                return Functions.Err(400, "invalid_financial_group_command");
        }
        var written = new JsonArray();
        foreach (var item in records)
        {
            var (table, id) = Target(item);
            var record = Stamp(item!["record"]!.DeepClone().AsObject(), Num(store.Row(organizationId, table!, id!)?["record"], "Version") + 1, commandId);
            // The server's own time and the caller stand in the fields the operation leaves to it.
            if (ServerStamps.TryGetValue((Str(body, "operation") ?? "", table!), out var prefix) && Num(record, prefix + "AtUtc") == 0)
                (record[prefix + "AtUtc"], record[prefix + "ByMemberId"]) = (now / 1000, call.Caller!.MemberId);
            // Finalising a statement also dates every record it reconciles.
            if (Str(body, "operation") == "FinalizeStatement")
                foreach (var side in new[] { "", "Source", "Destination" })
                    if (Str(record, side + "ReconciledBankStatementCycleId") is { } cycle && cycle == Str(body, "groupId") && Num(record, side + "ReconciledAtUtc") == 0)
                        record[side + "ReconciledAtUtc"] = now / 1000;
            store.Put(organizationId, table!, id!, record, commandId, Str(body, "sourceView") ?? "", call.Caller!.MemberId, Str(body, "operation") ?? "GroupCommand");
            written.Add(new JsonObject { ["tableName"] = table, ["recordId"] = id, ["record"] = record.DeepClone() });
        }
        var (seedTable, seedId) = (Str(body, "tableName") ?? "", Str(body, "recordId") ?? "");
        return Results.Json(done[commandId] = new JsonObject
        {
            ["accepted"] = true, ["commandId"] = commandId, ["requestHash"] = Hash(call.RawText), ["committedAtUtc"] = now,
            // The accepted group is exactly the records this command wrote.
            ["snapshot"] = new JsonObject
            {
                ["schemaVersion"] = 3, ["organizationId"] = organizationId, ["kind"] = Str(body, "groupKind") ?? Str(body, "kind") ?? seedTable,
                ["groupId"] = Str(body, "groupId") ?? seedId, ["fingerprint"] = Hash(Canonical.Write(written)), ["complete"] = true, ["records"] = written,
            },
        });
    }
}
