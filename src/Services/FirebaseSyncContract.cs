/*
 * Decides whether this client may read the sync backend's data. EnsureReadable accepts a schema
 * version only inside the inclusive MinimumReadableSchemaVersion to CurrentSchemaVersion range,
 * and it rejects the client when the client's version is below the backend's stated minimum,
 * throwing FirebaseCompatibilityException in either case. Version strings are compared numerically
 * after any '-' or '+' suffix is dropped.
 */
using System.Reflection;

namespace CharitySync.Services;

/// <summary>Checks the schema version and minimum client version reported by the sync backend.</summary>
public static class FirebaseSyncContract
{
    public const int CurrentSchemaVersion = 3;
    public const int MinimumReadableSchemaVersion = 2;
    public const string MinimumSupportedClientVersion = "1.0.0";
    public const string SourceViewRequiredClientVersion = "1.2.0";
    /// <summary>
    /// Resolved once when the type initializes, so the value stays fixed for the life of the
    /// process.
    /// </summary>
    public static string CurrentClientVersion { get; } = ResolveCurrentClientVersion();
    public static string ClientMode => "release";

    public static void EnsureReadable(int schemaVersion, string minimumClientVersion)
    {
        // With the constants as set, only schema versions 2 and 3 pass, and 1 or 4 throws.
        if (schemaVersion < MinimumReadableSchemaVersion || schemaVersion > CurrentSchemaVersion)
        {
            throw new FirebaseCompatibilityException(
                $"Firebase schema version {schemaVersion} is not supported by this CharitySync client " +
                $"(supported versions {MinimumReadableSchemaVersion}-{CurrentSchemaVersion}). Update CharitySync before synchronizing.");
        }

        // A null, empty or whitespace minimum skips the client check entirely.
        if (!string.IsNullOrWhiteSpace(minimumClientVersion) &&
            CompareVersions(CurrentClientVersion, minimumClientVersion) < 0)
        {
            throw new FirebaseCompatibilityException(
                $"Firebase requires CharitySync {minimumClientVersion} or newer. This client is {CurrentClientVersion}. Update CharitySync before synchronizing.");
        }
    }

    internal static int CompareVersions(string left, string right)
    {
        static Version Parse(string value)
            => Version.TryParse(value.Split('-', '+')[0], out var parsed) ? parsed : new Version(0, 0);

        return Parse(left).CompareTo(Parse(right));
    }

    private static string ResolveCurrentClientVersion()
    {
        var informational = typeof(FirebaseSyncContract).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?.Split('-', '+')[0];
        // Prefers the informational version with its suffix stripped. Otherwise it falls back to
        // the assembly version, clamping an undefined Build (-1) to 0, or to "0.0.0" when the
        // assembly has no version.
        if (!string.IsNullOrWhiteSpace(informational) && Version.TryParse(informational, out _))
            return informational;

        var assemblyVersion = typeof(FirebaseSyncContract).Assembly.GetName().Version;
        return assemblyVersion is null
            ? "0.0.0"
            : $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{Math.Max(0, assemblyVersion.Build)}";
    }
}

public sealed class FirebaseCompatibilityException : InvalidOperationException
{
    public FirebaseCompatibilityException(string message) : base(message)
    {
    }
}
