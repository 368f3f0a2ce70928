// Stand-in for the Firebase backend (not Firebase): the state it keeps in its data folder.
// state.json holds users, per-organisation tables and function state; rtdb.json holds the
// Realtime Database tree; mail/, notifications/ and files/ hold what was sent or uploaded.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FirebaseStandIn;

/// <summary>
/// Keeps the backend's state as two JSON objects, the user, organisation and function state and a
/// Realtime Database tree, loaded from the data folder or, on first start, built from a seed file
/// with a new random secret. Locked runs work under one lock and then rewrites both files, each
/// through a temporary file moved over the old one. Put gives each write the next sequence number
/// of its organisation, stores the row under "table/id" replacing any earlier one, appends an audit
/// line (keeping the newest 2000) and writes the new cursor into the tree's notification path.
/// GetPath and SetPath walk the tree by slash-separated, URL-unescaped segments.
/// </summary>
sealed class Store
{
    public const string Global = "__global__";
    public static readonly JsonNodeOptions Loose = new() { PropertyNameCaseInsensitive = true };
    readonly object _gate = new();
    public string Dir { get; }
    public JsonObject State { get; }
    public JsonObject Tree { get; }

    public Store(string dir, string seedPath)
    {
        Dir = dir;
        Directory.CreateDirectory(dir);
        Tree = Load("rtdb.json") ?? new JsonObject();
        State = Load("state.json") ?? Seed(seedPath);
        Save();
    }

    public JsonObject Users => Obj(State, "users");
    public JsonObject Orgs => Obj(State, "orgs");
    public string ApiKey => (string?)State["apiKey"] ?? "";
    public byte[] Secret => Convert.FromBase64String((string)State["secret"]!);

    /// <summary>Runs one request's work under the lock and writes the state after it.</summary>
    public T Locked<T>(Func<T> work)
    {
        lock (_gate)
        {
            var result = work();
            Save();
            return result;
        }
    }

    JsonObject? Load(string name)
    {
        var path = Path.Combine(Dir, name);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path), Loose)?.AsObject() : null;
    }

    void Save()
    {
        Write("state.json", State.ToJsonString());
        Write("rtdb.json", Tree.ToJsonString());
    }

    void Write(string name, string text)
    {
        var path = Path.Combine(Dir, name);
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>Writes one JSON record into a folder of the data folder (mail, notifications).</summary>
    public void Record(string folder, string id, JsonNode content)
    {
        var path = Path.Combine(Dir, folder);
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, id + ".json"), content.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    JsonObject Seed(string seedPath)
    {
        var seed = JsonNode.Parse(File.ReadAllText(seedPath), Loose)!.AsObject();
        var state = new JsonObject
        {
            ["apiKey"] = (string?)seed["apiKey"] ?? "stand-in-api-key",
            ["projectId"] = (string?)seed["projectId"] ?? "stand-in-project",
            ["secret"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            ["users"] = new JsonObject(),
            ["orgs"] = new JsonObject(),
        };
        foreach (var user in seed["users"]?.AsArray() ?? [])
            Identity.CreateUser(state["users"]!.AsObject(), (string)user!["email"]!, (string)user["password"]!, (bool?)user["emailVerified"] ?? false);
        var now = Now();
        foreach (var (org, tables) in seed["tables"]?.AsObject() ?? [])
            foreach (var (table, rows) in tables!.AsObject())
                foreach (var (id, row) in rows!.AsObject())
                {
                    var record = row!.DeepClone().AsObject();
                    record["Version"] ??= 1;
                    record["IsDeleted"] ??= false;
                    record["CreatedAtUtc"] ??= now / 1000;
                    record["ServerUpdatedAtUtc"] ??= now / 1000;
                    Put(state, org, table, id, record, "seed", "seed", null, "Seed", Tree);
                }
        return state;
    }

    /// <summary>Sets the fields the server owns on a record it accepts (and, for a new record, its
    /// creation fields).</summary>
    public static JsonObject Stamp(JsonObject record, long version, string? commandId, bool created = false, long? at = null)
    {
        var seconds = (at ?? Now()) / 1000;
        if (created)
        {
            record["Lamport"] = 1; record["CreatedAtUtc"] = seconds; record["UpdatedAtUtc"] = seconds; record["IsDeleted"] = false;
        }
        record["Version"] = version; record["ServerUpdatedAtUtc"] = seconds; record["LastCommandId"] = commandId;
        return record;
    }

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static string Cursor(long seq) => seq.ToString("D12");
    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    public static JsonObject Obj(JsonObject parent, string name) => (parent[name] ??= new JsonObject()).AsObject();
    public static JsonArray Arr(JsonObject parent, string name) => (parent[name] ??= new JsonArray()).AsArray();
    public static string? Str(JsonNode? node, string name) =>
        node is JsonObject o && o[name] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;
    public static long Num(JsonNode? node, string name) => node is JsonObject o && o[name] is JsonValue v && (v.TryGetValue<long>(out var l) || long.TryParse(v.ToString(), out l)) ? l : 0;
    public static bool Flag(JsonNode? node, string name) => node is JsonObject o && o[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>"__global__" for the global plane, else the organisation id.</summary>
    public static string Key(string? organizationId) => string.IsNullOrWhiteSpace(organizationId) ? Global : organizationId;

    public JsonObject Org(string key) => Org(State, key);

    static JsonObject Org(JsonObject state, string key)
    {
        var org = Obj(Obj(state, "orgs"), key);
        org["seq"] ??= 0;
        Obj(org, "rows");
        Arr(org, "audit");
        return org;
    }

    public static IEnumerable<JsonObject> Rows(JsonObject org, string? table = null) =>
        Obj(org, "rows").Select(pair => pair.Value!.AsObject())
            .Where(row => table is null || string.Equals((string?)row["table"], table, StringComparison.OrdinalIgnoreCase));

    public JsonObject? Row(string key, string table, string id) => Obj(Org(key), "rows")[table + "/" + id]?.AsObject();

    /// <summary>Live records of a table across every organisation and the global plane.</summary>
    public IEnumerable<(string Org, JsonObject Record)> Live(string table) =>
        Orgs.SelectMany(org => Rows(org.Value!.AsObject(), table).Select(row => (org.Key, row["record"]!.AsObject())))
            .Where(item => !Flag(item.Item2, "IsDeleted"));

    /// <summary>Stores one record under the next sequence number of its organisation, keeps an audit
    /// line and publishes the new cursor at the change-notification path of the tree.</summary>
    public long Put(string key, string table, string id, JsonObject record, string commandId, string sourceView, string? memberId, string operation) =>
        Put(State, key, table, id, record, commandId, sourceView, memberId, operation, Tree);

    static long Put(JsonObject state, string key, string table, string id, JsonObject record, string commandId,
        string sourceView, string? memberId, string operation, JsonObject? tree = null)
    {
        var org = Org(state, key);
        var seq = Num(org, "seq") + 1;
        var now = Now();
        org["seq"] = seq;
        org["rows"]![table + "/" + id] = new JsonObject
        {
            ["table"] = table, ["id"] = id, ["seq"] = seq, ["at"] = now, ["cmd"] = commandId,
            ["view"] = sourceView, ["record"] = record,
        };
        var audit = Arr(org, "audit");
        audit.Add(new JsonObject
        {
            ["AuditId"] = Cursor(seq), ["OrganizationId"] = key == Global ? null : key, ["TableName"] = table,
            ["RecordId"] = id, ["Operation"] = operation, ["Version"] = Num(record, "Version"),
            ["ChangedAtUtc"] = now, ["ChangedByMemberId"] = memberId, ["SourceView"] = sourceView,
        });
        if (audit.Count > 2000) audit.RemoveAt(0);
        if (tree is not null)
            SetPath(tree, key == Global ? "sync/v3/notifications/global" : $"sync/v3/notifications/organizations/{key}",
                new JsonObject { ["CurrentCursor"] = Cursor(seq), ["UpdatedAtUtc"] = now });
        return seq;
    }

    public static JsonNode? GetPath(JsonObject tree, string path)
    {
        JsonNode? node = tree;
        foreach (var part in Parts(path))
            node = node is JsonObject o ? o[part] : null;
        return node;
    }

    public static void SetPath(JsonObject tree, string path, JsonNode? value)
    {
        var parts = Parts(path);
        if (parts.Length == 0)
        {
            tree.Clear();
            if (value is JsonObject all) foreach (var (k, v) in all.ToList()) tree[k] = v?.DeepClone();
            return;
        }
        var node = tree;
        foreach (var part in parts[..^1])
            node = node[part] as JsonObject ?? (JsonObject)(node[part] = new JsonObject());
        // Null removes the key, as in the Realtime Database; unlike it, an empty object is kept as
        // a stored value and parents emptied by a removal stay in the tree, where the Realtime
        // Database keeps no empty nodes.
        if (value is null) node.Remove(parts[^1]);
        else node[parts[^1]] = value;
    }

    static string[] Parts(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(Uri.UnescapeDataString).ToArray();
}
