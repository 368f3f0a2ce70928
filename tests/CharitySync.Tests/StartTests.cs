/*
 * Starts the full app on a new host data folder and checks that it opens signed out on the sign-in
 * page, with the landing route locked.
 */
using CharitySync.Host;
using CharitySync.Views;

namespace CharitySync.Tests;

public class StartTests
{
    [Fact]
    public void ProgramOpensOnTheSignInPage()
    {
        HostPlatform.Install(Path.Combine(Path.GetTempPath(), "charitysync-tests", Guid.NewGuid().ToString("N")));
        var app = HostPlatform.Dispatcher.Invoke(MauiProgram.CreateMauiApp);
        var window = HostPlatform.Open(app);
        // Gives the dispatcher time to finish startup navigation before the visible page is read.
        HostPlatform.Dispatcher.WaitForIdle(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(30));

        // The page and shell are read on the dispatcher thread that owns them.
        var (page, shell) = HostPlatform.Dispatcher.Invoke(() => (HostPlatform.VisiblePage(window), (AppShell)window.Page!));
        Assert.IsType<LoginView>(page);
        Assert.False(shell.IsLogged);
        Assert.False(shell.CanAccessRoute("LandingPage"));
        HostPlatform.Close(window);
    }
}
