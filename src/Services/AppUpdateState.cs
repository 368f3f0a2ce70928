/*
 * Outcomes of an update check, from NotChecked through available, unconfigured and failed.
 */
namespace CharitySync.Services;

public enum AppUpdateState
{
    NotChecked = 0,
    UpToDate = 1,
    UpdateAvailable = 2,
    NotConfigured = 3,
    Failed = 4,
}
