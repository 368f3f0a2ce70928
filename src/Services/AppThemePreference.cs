/*
 * Theme choice: follow the system (zero), or force light or dark.
 */
namespace CharitySync.Services;

public enum AppThemePreference
{
    System = 0,
    Light = 1,
    Dark = 2,
}
