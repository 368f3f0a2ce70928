/*
 * Builds a snapshot of the running app and device, and maps the device platform to a short
 * lowercase key. Current reads the version and build from AppInfo, and on WinUI passes them
 * through ApplicationReleaseIdentity.Resolve, which reads the assembly's metadata attributes and
 * keeps each fallback whose metadata value is missing or blank. Each property read queries the
 * platform again, because nothing is cached.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using System.Reflection;

namespace CharitySync.Services;

public sealed class MauiApplicationRuntimeInfo : IApplicationRuntimeInfo
{
    public AppRuntimeDetails Current
    {
        get
        {
            var version = AppInfo.Current.VersionString;
            var build = AppInfo.Current.BuildString;
            // On Windows, report the display version and build number stored
            // in the assembly metadata, falling back to the package values.
            if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
            {
                (version, build) = ApplicationReleaseIdentity.Resolve(
                    typeof(MauiApplicationRuntimeInfo).Assembly, version, build);
            }

            // Device joins manufacturer and model with a space and drops blank parts, so a
            // manufacturer "X" with a blank model gives "X", and two blanks give an empty string.
            return new AppRuntimeDetails(
                AppInfo.Current.Name,
                AppInfo.Current.PackageName,
                version,
                build,
                DeviceInfo.Current.Platform.ToString(),
                DeviceInfo.Current.VersionString,
                string.Join(' ',
                    new[] { DeviceInfo.Current.Manufacturer, DeviceInfo.Current.Model }
                        .Where(value => !string.IsNullOrWhiteSpace(value))));
        }
    }

    public string PlatformKey
    {
        get
        {
            if (DeviceInfo.Current.Platform == DevicePlatform.WinUI) return "windows";
            if (DeviceInfo.Current.Platform == DevicePlatform.Android) return "android";
            if (DeviceInfo.Current.Platform == DevicePlatform.iOS) return "ios";
            // MacCatalyst and macOS share the "mac" key.
            if (DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst ||
                DeviceInfo.Current.Platform == DevicePlatform.macOS) return "mac";
            // Any other platform falls back to its enum name in lowercase.
            return DeviceInfo.Current.Platform.ToString().ToLowerInvariant();
        }
    }
}

internal static class ApplicationReleaseIdentity
{
    internal const string DisplayVersionMetadataKey = "CharitySyncDisplayVersion";
    internal const string BuildNumberMetadataKey = "CharitySyncBuildNumber";

    internal static (string Version, string Build) Resolve(
        Assembly assembly, string fallbackVersion, string fallbackBuild)
        => Resolve(assembly.GetCustomAttributes<AssemblyMetadataAttribute>(), fallbackVersion, fallbackBuild);

    internal static (string Version, string Build) Resolve(
        IEnumerable<AssemblyMetadataAttribute> metadata,
        string fallbackVersion,
        string fallbackBuild)
    {
        // The metadata is copied to an array once, so the sequence is enumerated only once for
        // both lookups.
        var values = metadata.ToArray();
        // Keys match ordinally, so the match is case-sensitive; if a key appears more than once,
        // the first attribute wins.
        var displayVersion = values.FirstOrDefault(attribute =>
                string.Equals(attribute.Key, DisplayVersionMetadataKey, StringComparison.Ordinal))?.Value;
        var buildNumber = values.FirstOrDefault(attribute =>
                string.Equals(attribute.Key, BuildNumberMetadataKey, StringComparison.Ordinal))?.Value;
        // A present key whose value is whitespace still falls back, so a build value of " " yields
        // fallbackBuild.
        return (
            string.IsNullOrWhiteSpace(displayVersion) ? fallbackVersion : displayVersion,
            string.IsNullOrWhiteSpace(buildNumber) ? fallbackBuild : buildNumber);
    }
}
