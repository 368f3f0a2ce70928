namespace CharitySync.Services;

/// <summary>
/// The Debug-build choice to test against production Firebase instead of the local emulators,
/// kept on this device and read at the next start.
/// </summary>
public static class FirebaseDebugAccessSettings
{
    private const string LiveProductionTestingKey = "Firebase.Debug.LiveProductionTesting";

#if DEBUG
    public static bool IsDebugBuild => true;
#else
    public static bool IsDebugBuild => false;
#endif

    public static bool IsLiveProductionTestingEnabled =>
        IsDebugBuild && Preferences.Default.Get(LiveProductionTestingKey, false);

    public static void SetLiveProductionTestingEnabled(bool enabled)
        => Preferences.Default.Set(LiveProductionTestingKey, enabled);
}
