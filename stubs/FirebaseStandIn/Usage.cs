// Stand-in for the Firebase backend (not Firebase): per-user daily sync usage (requests and bytes of
// changes and snapshot replies), its limits, and the SyncUsageAdministrationEndpoint over them.
using System.Text.Json.Nodes;
using static FirebaseStandIn.Store;

namespace FirebaseStandIn;

static class Usage
{
    const int DefaultRequests = 5000;
    const long DefaultBytes = 512L * 1024 * 1024;

    static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd");
    static JsonObject Of(Store store, string uid) => Obj(Obj(store.State, "usage"), uid);
    static JsonObject Day(JsonObject usage, string day) => Obj(Obj(usage, "days"), day);
    static (int Requests, long Bytes) Limits(JsonObject usage) =>
        usage["limits"] is JsonObject limits ? ((int)Num(limits, "requests"), Num(limits, "bytes")) : (DefaultRequests, DefaultBytes);

    /// <summary>True, and counted as a denied request, once today's limit is used up.</summary>
    public static bool Denied(Store store, Caller caller)
    {
        var usage = Of(store, caller.Uid);
        var today = Day(usage, Today);
        var (requests, bytes) = Limits(usage);
        if (Num(today, "requests") < requests && Num(today, "bytes") < bytes) return false;
        today["denied"] = Num(today, "denied") + 1;
        return true;
    }

    /// <summary>Counts one changes/snapshot reply against the caller and keeps its details.</summary>
    public static IResult Reply(Call call, string endpoint, JsonObject reply, IEnumerable<string> views, IReadOnlyList<JsonObject> pages)
    {
        var text = reply.ToJsonString();
        var usage = Of(call.Store, call.Caller!.Uid);
        var today = Day(usage, Today);
        today["requests"] = Num(today, "requests") + 1;
        today["bytes"] = Num(today, "bytes") + text.Length;
        today[endpoint] = Num(today, endpoint) + 1;
        today["tablePages"] = Num(today, "tablePages") + pages.Count;
        if (Str(call.Body, "clientMode") == "debug") today["debug"] = Num(today, "debug") + 1;
        usage["lastRequestAtUtc"] = Now();
        usage["lastClientMode"] = Str(call.Body, "clientMode") ?? "";
        var recent = Arr(usage, "requests");
        recent.Add(new JsonObject
        {
            ["requestId"] = NewId(), ["requestedAtUtc"] = Now(), ["endpoint"] = endpoint, ["responseBytes"] = text.Length,
            ["clientMode"] = Str(call.Body, "clientMode") ?? "", ["organizationId"] = Str(call.Body, "organizationId") ?? "",
            ["syncSessionId"] = Str(call.Body, "syncSessionId") ?? "", ["reason"] = Str(call.Body, "reason") ?? "",
            ["viewNames"] = new JsonArray(views.Select(view => (JsonNode)view).ToArray()),
            ["tables"] = new JsonArray(pages.Select(page => (JsonNode)new JsonObject
            {
                ["tableName"] = (string?)page["tableName"], ["viewName"] = (string?)page["viewName"], ["rowCount"] = page["rows"]!.AsArray().Count,
                ["pageNumber"] = Math.Max(1, Num(call.Body, "pageNumber")), ["hasMore"] = Flag(page, "hasMore"), ["responseBytes"] = text.Length,
                ["reason"] = Str(call.Body, "reason") ?? "", ["triggeringViews"] = new JsonArray(),
            }).ToArray()),
        });
        while (recent.Count > 50) recent.RemoveAt(0);
        return Results.Text(text, "application/json");
    }

    /// <summary>SyncUsageAdministrationEndpoint: report, details and set_limit, for Application Admins.</summary>
    public static IResult Administer(Call call)
    {
        var (store, body) = (call.Store, call.Body);
        if (!Access.IsApplicationAdmin(store, call.Caller!.MemberId)) return Functions.Err(403, "application_administrator_required");
        var uid = Str(body, "uid");
        switch (Str(body, "action"))
        {
            case "report":
                var users = store.Users.Select(pair => (JsonNode)User(store, pair.Value!.AsObject())).ToArray();
                return Results.Json(new JsonObject
                {
                    ["generatedAtUtc"] = Now(), ["utcDay"] = Today, ["defaultDailyRequestLimit"] = DefaultRequests,
                    ["defaultDailyResponseByteLimit"] = DefaultBytes, ["debugDailyRequestLimit"] = DefaultRequests,
                    ["debugDailyResponseByteLimit"] = DefaultBytes, ["users"] = new JsonArray(users),
                });
            case "details" when uid is not null && store.Users[uid] is not null:
                return Results.Json(new JsonObject { ["uid"] = uid, ["requests"] = Arr(Of(store, uid), "requests").DeepClone() });
            case "set_limit" when uid is not null && store.Users[uid] is not null:
                var (requests, bytes) = (Num(body, "dailyRequestLimit"), Num(body, "dailyResponseByteLimit"));
                if (Flag(body, "useDefault")) Of(store, uid).Remove("limits");
                else if (requests is < 1 or > 1_000_000 || bytes is < 1 or > 100L * 1024 * 1024 * 1024)
                    return Functions.Err(400, "invalid_sync_usage_limit");
                else Of(store, uid)["limits"] = new JsonObject { ["requests"] = requests, ["bytes"] = bytes };
                return Results.Json(new JsonObject { ["saved"] = true });
            default:
                return Functions.Err(400, "invalid_sync_usage_request");
        }
    }

    static JsonObject User(Store store, JsonObject user)
    {
        var usage = Of(store, (string)user["uid"]!);
        var today = Day(usage, Today);
        var month = Obj(usage, "days").Where(day => string.CompareOrdinal(day.Key, DateTime.UtcNow.AddDays(-30).ToString("yyyy-MM-dd")) > 0)
            .Select(day => day.Value!).ToList();
        var (requests, bytes) = Limits(usage);
        var memberId = (string?)user["memberId"];
        var member = store.Live("Members").Select(item => item.Record).FirstOrDefault(row => Str(row, "MemberId") == memberId);
        return new JsonObject
        {
            ["uid"] = (string)user["uid"]!, ["memberId"] = memberId ?? "", ["email"] = (string?)user["email"] ?? "",
            ["displayName"] = member is null ? "" : $"{Str(member, "FirstName")} {Str(member, "LastName")}".Trim(),
            ["disabled"] = Flag(user, "disabled"), ["todayRequestCount"] = Num(today, "requests"), ["todayResponseBytes"] = Num(today, "bytes"),
            ["todayDeltaRequestCount"] = Num(today, "changes"), ["todaySnapshotRequestCount"] = Num(today, "snapshot"),
            ["todaySnapshotTablePageCount"] = Num(today, "tablePages"), ["todayDebugRequestCount"] = Num(today, "debug"),
            ["todayDebugResponseBytes"] = 0, ["todayDeniedRequestCount"] = Num(today, "denied"),
            ["last30RequestCount"] = month.Sum(day => Num(day, "requests")), ["last30ResponseBytes"] = month.Sum(day => Num(day, "bytes")),
            ["last30SnapshotRequestCount"] = month.Sum(day => Num(day, "snapshot")), ["last30SnapshotTablePageCount"] = month.Sum(day => Num(day, "tablePages")),
            ["last30DeniedRequestCount"] = month.Sum(day => Num(day, "denied")), ["lastRequestAtUtc"] = usage["lastRequestAtUtc"]?.DeepClone(),
            ["dailyRequestLimit"] = requests, ["dailyResponseByteLimit"] = bytes, ["usesCustomLimits"] = usage["limits"] is not null,
            ["lastClientMode"] = (string?)usage["lastClientMode"] ?? "",
        };
    }
}
