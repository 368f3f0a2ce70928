/*
 * Builds file paths for export files in a folder under the app cache directory, and prunes that
 * folder's files older than 24 hours each time a path is created. At startup the whole folder is
 * removed. Single files are deleted only when they resolve inside the folder. All cleanup swallows
 * its errors, so a failed delete never stops an export.
 */
namespace CharitySync.Services;

/// <summary>Ephemeral private storage for generated accounting exports and email attachments.</summary>
static class SensitiveExportStorage
{
    const string DirectoryName = "SensitiveExports";

    internal static string RootDirectory =>
        Path.Combine(FileSystem.CacheDirectory, DirectoryName);

    /// <summary>
    /// Example: baseFileName "Report.CSV" with extension ".csv" gives extension "csv", strips the
    /// matching suffix case-insensitively, and returns "Report_&lt;UTC time to
    /// milliseconds&gt;.csv".
    /// </summary>
    internal static string CreatePath(string baseFileName, string extension)
    {
        Directory.CreateDirectory(RootDirectory);
        DeleteExpiredFiles(TimeSpan.FromHours(24));

        string safeBaseName = SanitizeFileName(baseFileName);
        string safeExtension = extension.Trim().TrimStart('.');
        // The extension may contain only letters, digits and dots: " .tar.gz " becomes "tar.gz"
        // and is accepted, while "c sv" or "c/v" throws.
        if (string.IsNullOrWhiteSpace(safeExtension) ||
            safeExtension.Split('.', StringSplitOptions.RemoveEmptyEntries).Length == 0 ||
            safeExtension.Any(character => character != '.' && !char.IsLetterOrDigit(character)))
            throw new ArgumentException("A safe export extension is required.", nameof(extension));

        var expectedExtension = "." + safeExtension;
        // This stops a name that already ends in the extension from getting it twice, as in
        // "Report.csv_….csv".
        if (safeBaseName.EndsWith(expectedExtension, StringComparison.OrdinalIgnoreCase))
            safeBaseName = safeBaseName[..^expectedExtension.Length];

        return Path.Combine(
            RootDirectory,
            $"{safeBaseName}_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}.{safeExtension}");
    }

    /// <summary>
    /// Invalid characters become '_', then spaces and dots are trimmed from both ends, and the
    /// result is capped at 100 characters. For example, " ..a/b.. " becomes "a_b". If nothing is
    /// left, the default name is used.
    /// </summary>
    internal static string SanitizeFileName(string? value)
    {
        string cleaned = string.IsNullOrWhiteSpace(value) ? "CharitySync-Export" : value.Trim();
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var characters = cleaned.Select(character => invalid.Contains(character) ? '_' : character).ToArray();
        string result = new(characters);
        result = result.Trim(' ', '.');
        return string.IsNullOrWhiteSpace(result)
            ? "CharitySync-Export"
            : result[..Math.Min(result.Length, 100)];
    }

    internal static void CleanupOnStartup()
    {
        try {
            if (Directory.Exists(RootDirectory))
                Directory.Delete(RootDirectory, recursive: true);
        }
        catch {
            // Remaining files are cache and are cleaned on later launch/export.
        }
    }

    internal static void TryDelete(string? path)
    {
        try {
            if (string.IsNullOrWhiteSpace(path))
                return;
            // The appended separator keeps a sibling such as "SensitiveExports2" from passing the
            // prefix test; the match ignores case.
            string root = Path.GetFullPath(RootDirectory) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            if (fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(fullPath))
                File.Delete(fullPath);
        }
        catch {
            // Best-effort cleanup only.
        }
    }

    private static void DeleteExpiredFiles(TimeSpan maximumAge)
    {
        try {
            if (!Directory.Exists(RootDirectory))
                return;
            DateTime cutoff = DateTime.UtcNow - maximumAge;
            foreach (string file in Directory.EnumerateFiles(RootDirectory, "*", SearchOption.TopDirectoryOnly)) {
                // Age is judged by last write time in UTC, and removal goes through TryDelete so
                // the same inside-the-folder check applies.
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                    TryDelete(file);
            }
        }
        catch {
            // Generation must not fail because expired cache cleanup failed.
        }
    }
}
