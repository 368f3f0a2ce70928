using Microsoft.Maui.Storage;

namespace CharitySync.Data;

/// <summary>
/// The one place that names the local database file; backups go to the Backups folder beside it.
/// </summary>
public static class DatabasePathResolver
{
    public static string Resolve() => Path.Combine(FileSystem.AppDataDirectory, "CharitySync.db3");
}
