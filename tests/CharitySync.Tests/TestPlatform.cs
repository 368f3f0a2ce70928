using CharitySync.Host;

namespace CharitySync.Tests;

/// <summary>
/// A fresh temporary data folder with the host's platform setup (file system, preferences, secure
/// storage, connectivity) pointed at it.
/// </summary>
internal static class TestPlatform
{
    public static string NewDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "charitysync-tests", Guid.NewGuid().ToString("N"));
        HostPlatform.Install(folder);
        return folder;
    }
}
