using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CharitySync.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace CharitySync.Tests;

/// <summary>
/// Starts stubs/FirebaseStandIn once per test run on a free 127.0.0.1 port with a fresh data
/// folder, and gives the app's FirebaseSync settings pointing at it.
/// </summary>
internal sealed class StandIn
{
    public const string AdminEmail = "admin@charitysync.test";
    public const string AdminPassword = "StandIn-Admin-1";
    /// <summary>
    /// The lazy task starts the process on first access only; later and concurrent callers await
    /// that same task.
    /// </summary>
    private static readonly Lazy<Task<StandIn>> Shared = new(StartAsync);
    public static readonly HttpClient Http = new();

    private StandIn(string root) => Root = root;

    public string Root { get; }

    public static Task<StandIn> GetAsync() => Shared.Value;

    /// <summary>Every *Endpoint setting names the function of the same name; root overrides the address.</summary>
    public IOptions<FirebaseSyncOptions> Options(string? root = null)
    {
        root ??= Root;
        var options = new FirebaseSyncOptions
        {
            Enabled = true, FirebaseAuthoritativeAuthentication = true, ApiKey = "stand-in-api-key", FirebaseProjectId = "charitysync-stand-in", BaseUrl = root + "/rtdb",
            IdentityToolkitBaseUrl = root + "/identitytoolkit/v1", SecureTokenBaseUrl = root + "/securetoken/v1"
        };
        // Each writable property ending in Endpoint gets a function path built from its name, with
        // the first letter lower-cased and the suffix cut. For example, ExampleEndpoint becomes
        // root + "/functions/example".
        foreach (var property in typeof(FirebaseSyncOptions).GetProperties().Where(property => property.Name.EndsWith("Endpoint") && property.CanWrite))
            property.SetValue(options, root + "/functions/" + char.ToLowerInvariant(property.Name[0]) + property.Name[1..^"Endpoint".Length]);
        return Microsoft.Extensions.Options.Options.Create(options);
    }

    public async Task<FirebaseUserSession> SignInAsync(string email = AdminEmail, string password = AdminPassword)
    {
        var session = new FirebaseUserSession(Http, Options(), new SecureFirebaseCredentialStore(), NullLogger<FirebaseUserSession>.Instance);
        await session.SignInAsync(email, password);
        return session;
    }

    private static async Task<StandIn> StartAsync()
    {
        // Walks up from the test output folder until one holds stubs/FirebaseStandIn.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "FirebaseStandIn"))) directory = directory.Parent!;
        var port = FreePort();
        var data = Path.Combine(Path.GetTempPath(), "charitysync-tests", "stand-in-" + Guid.NewGuid().ToString("N"));
        var process = Process.Start(new ProcessStartInfo("dotnet",
            ["run", "--project", Path.Combine(directory.FullName, "stubs", "FirebaseStandIn"), "--", "--port", port.ToString(), "--data", data]))!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (!process.HasExited) process.Kill(true); };
        var root = $"http://127.0.0.1:{port}";
        for (var attempt = 0; attempt < 240 && !process.HasExited; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                return new StandIn(root);
            }
            catch (SocketException) { await Task.Delay(500); }
        }
        throw new InvalidOperationException("The Firebase stand-in did not start.");
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the system pick an unused port; the listener is disposed on
        // return, freeing the port for the caller.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
