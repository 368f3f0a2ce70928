/*
 * Read-only access to the current runtime details and the platform key.
 */
namespace CharitySync.Services;

public interface IApplicationRuntimeInfo
{
    AppRuntimeDetails Current { get; }
    string PlatformKey { get; }
}
