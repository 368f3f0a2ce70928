// Stand-in for the Firebase backend (not Firebase): a small local server on 127.0.0.1 that answers
// the calls CharitySync makes (Identity Toolkit, secure token, Realtime Database REST paths and the
// HTTPS functions named in the FirebaseSync settings), keeping its state in a data folder.
// Start: dotnet run --project stubs/FirebaseStandIn -- --port 5099 --data /tmp/standin [--seed file]
using System.Text;
using System.Text.Json.Nodes;
using FirebaseStandIn;

string Arg(string name, string fallback) =>
    args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault() ?? fallback;

var port = int.Parse(Arg("--port", "5099"));
var data = Path.GetFullPath(Arg("--data", Path.Combine(Path.GetTempPath(), "firebase-stand-in")));
var seed = Arg("--seed", Path.Combine(AppContext.BaseDirectory, "seed.json"));
var store = new Store(data, seed);

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapPost("/identitytoolkit/v1/{operation}", async (HttpContext http, string operation) =>
    Identity.Toolkit(store, operation, http.Request.Query["key"].ToString(), await Functions.ReadObjectAsync(http)));
app.MapPost("/securetoken/v1/token", async (HttpRequest request) =>
    Identity.Refresh(store, request.Query["key"].ToString(), await request.ReadFormAsync()));

// Realtime Database REST: {BaseUrl}/{path}.json?auth=ID_TOKEN[&print=silent]
app.MapMethods("/rtdb/{**path}", ["GET", "PUT", "PATCH", "DELETE"], async (HttpContext http, string? path) =>
{
    path ??= "";
    if (!path.EndsWith(".json", StringComparison.Ordinal)) return Results.NotFound();
    path = path[..^5];
    if (Identity.Verify(store, http) is null) return Results.Json(new JsonObject { ["error"] = "Permission denied" }, statusCode: 401);
    var body = http.Request.Method is "PUT" or "PATCH"
        ? JsonNode.Parse(await new StreamReader(http.Request.Body).ReadToEndAsync())
        : null;
    var result = store.Locked(() =>
    {
        switch (http.Request.Method)
        {
            case "PUT": Store.SetPath(store.Tree, path, body?.DeepClone()); break;
            case "PATCH":
                foreach (var (key, value) in body?.AsObject() ?? [])
                    Store.SetPath(store.Tree, path + "/" + key, value?.DeepClone());
                break;
            case "DELETE": Store.SetPath(store.Tree, path, null); break;
        }
        return http.Request.Method == "DELETE" ? null : Store.GetPath(store.Tree, path)?.ToJsonString();
    });
    return http.Request.Query["print"] == "silent"
        ? Results.NoContent()
        : Results.Text(result ?? "null", "application/json", Encoding.UTF8);
});

app.MapMethods("/functions/{name}", ["POST", "PUT"], (HttpContext http, string name) => Functions.DispatchAsync(store, http, name));
app.MapGet("/files/{token}", (string token) => Functions.ServeFile(store, token));

Console.WriteLine($"Firebase stand-in listening on http://127.0.0.1:{port} with data in {data}");
app.Run();
