// Stand-ins for the MAUI Essentials platform parts on this machine (part of stubs/Host, not
// CharitySync code): preferences and secure storage in files of the data folder, the file system,
// app and device information, and launchers that print what they were asked.
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace CharitySync.Host;

/// <summary>A JSON file of string values, keyed by name; the store behind preferences and secure storage.</summary>
internal sealed class JsonFileStore(string path)
{
    private readonly object _gate = new();

    public Dictionary<string, string> Read()
    {
        lock (_gate)
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
                : [];
    }

    public void Change(Action<Dictionary<string, string>> change)
    {
        lock (_gate)
        {
            var values = Read();
            change(values);
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }
    }
}

internal sealed class FilePreferences(string dataFolder) : IPreferences
{
    private readonly JsonFileStore _store = new(Path.Combine(dataFolder, "preferences.json"));

    private static string Key(string key, string? sharedName) => (sharedName ?? string.Empty) + "|" + key;

    public bool ContainsKey(string key, string? sharedName = null) => _store.Read().ContainsKey(Key(key, sharedName));

    public void Remove(string key, string? sharedName = null) => _store.Change(values => values.Remove(Key(key, sharedName)));

    public void Clear(string? sharedName = null) =>
        _store.Change(values =>
        {
            foreach (var key in values.Keys.Where(key => key.StartsWith((sharedName ?? string.Empty) + "|", StringComparison.Ordinal)).ToList())
                values.Remove(key);
        });

    /// <summary>
    /// Any serializable T is stored as JSON here, while MAUI's Preferences accept only a fixed set
    /// of simple types and throw NotSupportedException for others.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null) =>
        _store.Change(values =>
        {
            if (value is null) values.Remove(Key(key, sharedName));
            else values[Key(key, sharedName)] = JsonSerializer.Serialize(value);
        });

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        if (!_store.Read().TryGetValue(Key(key, sharedName), out var json))
            return defaultValue;
        try { return JsonSerializer.Deserialize<T>(json) ?? defaultValue; }
        catch (JsonException) { return defaultValue; }
    }
}

/// <summary>Secure storage kept in a file of the data folder (this machine has no key store for it).</summary>
internal sealed class FileSecureStorage(string dataFolder) : ISecureStorage
{
    private readonly JsonFileStore _store = new(Path.Combine(dataFolder, "secure-storage.json"));

    public Task<string?> GetAsync(string key) => Task.FromResult(_store.Read().TryGetValue(key, out var value) ? value : null);

    public Task SetAsync(string key, string value)
    {
        _store.Change(values => values[key] = value);
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var removed = false;
        _store.Change(values => removed = values.Remove(key));
        return removed;
    }

    public void RemoveAll() => _store.Change(values => values.Clear());
}

internal sealed class HostFileSystem(string dataFolder, string packageFolder) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataFolder, "Cache")).FullName;

    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataFolder, "AppData")).FullName;

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(packageFolder, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(packageFolder, filename)));
}

internal sealed class HostAppInfo : IAppInfo
{
    public string PackageName => "com.charitysync.app";
    public string Name => "CharitySync";
    public string VersionString => Version.ToString(3);
    public Version Version => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == "CharitySync")?.GetName().Version ?? new Version(1, 0, 0);
    public string BuildString => Version.Revision.ToString();
    public void ShowSettingsUI() => HostConsole.Report("Settings", "the system settings of the app were asked for");
    /// <summary>
    /// Always Light here, while MAUI's RequestedTheme reports the theme the system currently asks
    /// for, Light or Dark.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

internal sealed class HostDeviceInfo : IDeviceInfo
{
    public string Model => "Host";
    public string Manufacturer => "Host";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.VersionString;
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.Create("Host");
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

internal sealed class HostConnectivity : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
    public NetworkAccess NetworkAccess => NetworkAccess.Internet;
    /// <summary>
    /// Handlers are dropped, so ConnectivityChanged never fires here, unlike MAUI, which raises it
    /// when network access or connection profiles change; NetworkAccess is likewise fixed at
    /// Internet.
    /// </summary>
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

/// <summary>
/// Prints what it is asked; a shared file is kept as a copy in the data folder's Shared folder,
/// as the place a person saves it to.
/// </summary>
internal sealed class HostLauncher(string dataFolder) : ILauncher, IBrowser, IShare, IEmail
{
    /// <summary>
    /// Every URI counts as openable, and every open reports success after printing, whereas MAUI's
    /// launcher answers by whether something on the device can handle it.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Report("Launcher", uri.ToString());
    public Task<bool> OpenAsync(OpenFileRequest request) => Report("Launcher", "open file " + request.File?.FullPath);
    public Task<bool> TryOpenAsync(Uri uri) => Report("Launcher", uri.ToString());
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Report("Browser", uri.ToString());
    public Task RequestAsync(ShareTextRequest request) => Report("Share", $"{request.Title}: {request.Text} {request.Uri}");
    public Task RequestAsync(ShareFileRequest request) => Report("Share", $"{request.Title}: {request.File?.FullPath}{Keep(request.File?.FullPath)}");
    public Task RequestAsync(ShareMultipleFilesRequest request) =>
        Report("Share", $"{request.Title}: {string.Join(", ", request.Files?.Select(file => file.FullPath) ?? [])}");
    public bool IsComposeSupported => true;
    public Task ComposeAsync(EmailMessage? message) =>
        Report("Email", $"to {string.Join(", ", message?.To ?? [])}: {message?.Subject}\n{message?.Body}"
            + string.Concat((message?.Attachments ?? []).Select(file => "\n  attachment " + file.FullPath)));

    private string Keep(string? path)
    {
        if (path is null || !File.Exists(path)) return string.Empty;
        var copy = Path.Combine(Directory.CreateDirectory(Path.Combine(dataFolder, "Shared")).FullName, Path.GetFileName(path));
        File.Copy(path, copy, overwrite: true);
        return " (kept as " + copy + ")";
    }

    private static Task<bool> Report(string what, string text)
    {
        HostConsole.Report(what, text);
        return Task.FromResult(true);
    }
}

internal sealed class HostClipboard : IClipboard
{
    /// <summary>
    /// The text lives only in this object, so nothing is read from or written to the system
    /// clipboard as MAUI does.
    /// </summary>
    private string? _text;
    public bool HasText => !string.IsNullOrEmpty(_text);
    public Task SetTextAsync(string? text)
    {
        _text = text;
        HostConsole.Report("Clipboard", text ?? string.Empty);
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    public Task<string?> GetTextAsync() => Task.FromResult(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
}

/// <summary>File picker: asks for a path at the prompt; an empty answer cancels.</summary>
internal sealed class HostFilePicker : IFilePicker
{
    /// <summary>
    /// The FileTypes in options are not applied, so any path is taken, while MAUI's picker lets a
    /// person pick only files of those types.
    /// </summary>
    public async Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        var path = await HostConsole.AskAsync($"File picker{(options?.PickerTitle is { } title ? " (" + title + ")" : string.Empty)}: type a file path, or nothing to cancel");
        // This machine keeps no registry of content types: a picked file gets the generic one, as a
        // platform gives for an extension it does not know.
        return string.IsNullOrWhiteSpace(path) ? null : new FileResult(Path.GetFullPath(path.Trim())) { ContentType = "application/octet-stream" };
    }

    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null)
    {
        var file = await PickAsync(options);
        return file is null ? [] : [file];
    }
}

/// <summary>
/// A picked file's contents: plain net10.0 MAUI has no platform part behind
/// FileBase.OpenReadAsync (it throws), so the host reads the file at its full path, as a desktop
/// platform does.
/// </summary>
internal static class HostFileResult
{
    private static int _installed;

    public static void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1)
            return;
        var open = typeof(FileBase).GetMethod("PlatformOpenReadAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        new HarmonyLib.Harmony("CharitySync.Host").Patch(open, prefix: new HarmonyLib.HarmonyMethod(typeof(HostFileResult), nameof(OpenRead)));
    }

    private static bool OpenRead(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }
}
