/*
 * Where the app opens at startup: the dashboard or the last used page.
 */
namespace CharitySync.Services;

public enum AppStartupDestination
{
    Dashboard = 0,
    LastUsedPage = 1,
}
