using System.Reflection;
using Microsoft.Maui.Storage;

namespace CharitySync.Tests;

/// <summary>
/// Gives MAUI Essentials a file system and a secure store in a fresh temporary folder, through the
/// same internal hooks a platform uses.
/// </summary>
internal static class TestPlatform
{
    public static string NewDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "charitysync-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Set(typeof(FileSystem), "SetCurrent", new FolderFileSystem(folder));
        Set(typeof(SecureStorage), "SetDefault", new MemorySecureStorage());
        Set(typeof(Preferences), "SetDefault", new MemoryPreferences());
        Set(typeof(Microsoft.Maui.Networking.Connectivity), "SetCurrent", new OnlineConnectivity());
        return folder;
    }

    private static void Set(Type type, string method, object value)
        => type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [value]);

    private sealed class FolderFileSystem(string folder) : IFileSystem
    {
        public string CacheDirectory => folder;
        public string AppDataDirectory => folder;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(filename));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(filename));
    }

    private sealed class MemorySecureStorage : ISecureStorage
    {
        private readonly Dictionary<string, string> _values = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);
        public Task SetAsync(string key, string value) { _values[key] = value; return Task.CompletedTask; }
        public bool Remove(string key) => _values.Remove(key);
        public void RemoveAll() => _values.Clear();
    }

    private sealed class MemoryPreferences : IPreferences
    {
        private readonly Dictionary<string, object?> _values = new();
        public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(sharedName + "|" + key);
        public void Remove(string key, string? sharedName = null) => _values.Remove(sharedName + "|" + key);
        public void Clear(string? sharedName = null) => _values.Clear();
        public void Set<T>(string key, T value, string? sharedName = null) => _values[sharedName + "|" + key] = value;
        public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
            _values.TryGetValue(sharedName + "|" + key, out var value) && value is T typed ? typed : defaultValue;
    }

    private sealed class OnlineConnectivity : Microsoft.Maui.Networking.IConnectivity
    {
        public IEnumerable<Microsoft.Maui.Networking.ConnectionProfile> ConnectionProfiles => [Microsoft.Maui.Networking.ConnectionProfile.Ethernet];
        public Microsoft.Maui.Networking.NetworkAccess NetworkAccess => Microsoft.Maui.Networking.NetworkAccess.Internet;
        public event EventHandler<Microsoft.Maui.Networking.ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }
}
