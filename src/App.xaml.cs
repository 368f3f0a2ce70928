using CharitySync.Converters;
using CharitySync.Services;
using Microsoft.Extensions.Logging;

namespace CharitySync;

/// <summary>
/// Top-level MAUI <see cref="Application"/>. Resource-dictionary merging
/// (styles, converters) happens in App.xaml so views can reference the shared
/// keys defined in <c>Resources/Styles/*.xaml</c> without re-defining them.
///
/// The window shell is injected rather than resolved from a static mutable
/// singleton; the two sanctioned static call sites (Shell.Current and
/// Application.Current) are navigation and app-chrome, not service access.
/// </summary>
public partial class App : Application
{
    private readonly AppShell _shell;
    private readonly IRemoteSyncMonitorService _syncMonitor;
    private readonly ILogger<App> _logger;

    public App(
        AppShell shell,
        IRemoteSyncMonitorService syncMonitor,
        IAppInitializationService initialization,
        IAppearanceService appearance,
        ILogger<App> logger)
    {
        InitializeComponent();

        SensitiveExportStorage.CleanupOnStartup();
        appearance.Initialize();

        _shell = shell;
        _syncMonitor = syncMonitor;
        _logger = logger;
        _syncMonitor.Start();

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogAndReport(e.ExceptionObject as Exception, "AppDomain");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Marking the exception observed before logging it keeps the runtime from escalating
            // it under a throw-on-unobserved policy.
            e.SetObserved();
            LogAndReport(e.Exception, "TaskScheduler");
        };

        // Database preparation is not awaited, so construction continues. Any failure is logged
        // here rather than left as an unobserved task.
        _ = ObserveStartupInitializationAsync(initialization);
    }

    private async Task ObserveStartupInitializationAsync(IAppInitializationService initialization)
    {
        try { await initialization.EnsureDatabaseReadyAsync(); }
        catch (Exception ex)
        {
            _logger.LogError("Startup database preparation failed. Diagnostic: {Diagnostic}", DiagnosticPrivacy.Sanitize(ex.ToString()));
        }
    }

    private void LogAndReport(Exception? ex, string source)
    {
        if (ex is null) return;

        // Cancellation expected during lifecycle or scope changes is logged at debug level only,
        // so the user sees no error alert for it.
        if (ExpectedCancellationExceptionPolicy.ShouldHandle(ex))
        {
            _logger.LogDebug("An asynchronous operation from {Source} was canceled during an application lifecycle or scope change.", source);
            return;
        }

        // Eight uppercase hex characters from a new GUID give a short support reference that the
        // user can read aloud and match to this log entry.
        var reference = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        _logger.LogCritical("Unhandled application exception from {Source}. Reference {Reference}. Diagnostic: {Diagnostic}", source, reference, DiagnosticPrivacy.Sanitize(ex.ToString()));
        try
        {
            // Unhandled exceptions can arrive on any thread, so the alert is posted to the main
            // thread. Both catches stop a failure while reporting from raising a new unhandled
            // exception.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try { if (Shell.Current is not null) await Shell.Current.DisplayAlertAsync("Unexpected error", $"CharitySync encountered an unexpected problem. Try the action again. If it continues, provide support reference {reference}.", "OK"); }
                catch { }
            });
        }
        catch { }
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(_shell);
        // Every activation and lifecycle event forwards to the monitor. This keeps sync watching
        // tied to whether the window is active, even if events come in an unexpected order.
        window.Activated += (_, _) => _syncMonitor.SetAppActive(true);
        window.Deactivated += (_, _) => _syncMonitor.SetAppActive(false);
        window.Stopped += (_, _) => _syncMonitor.SetAppActive(false);
        window.Resumed += (_, _) => _syncMonitor.SetAppActive(true);
        window.Destroying += (_, _) => _syncMonitor.SetAppActive(false);

#if WINDOWS
        // Maximize on the Windows app window once the native handle exists.
        // Keep the MAUI-platform handle and the WinUI window distinct; the
        // former is not the native Microsoft.UI.Xaml.Window.
        window.Created += (_, _) =>
        {
            try
            {
                // The MAUI handler's platform view must be the WinUI window before AppWindow can
                // be looked up. Until then, maximizing is skipped.
                if (window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window platformWindow)
                {
                    return;
                }

                var presenter = Microsoft.Maui.Platform.WindowExtensions.GetAppWindow(platformWindow)
                    ?.Presenter;
                // Only an overlapped presenter supports Maximize. Other presenter kinds leave the
                // window at its default size.
                if (presenter is Microsoft.UI.Windowing.OverlappedPresenter overlapped)
                {
                    overlapped.Maximize();
                }
            }
            catch (Exception)
            {
                // Swallow expected platform-specific failures.
            }
        };
#endif

        return window;
    }

    /// <inheritdoc/>
    protected override void OnResume()
    {
        base.OnResume();
        _syncMonitor.SetAppActive(true);
    }

    /// <inheritdoc/>
    protected override void OnSleep()
    {
        // Sync watching is paused before the base sleep handling runs. On resume it is restarted
        // only after the base handling.
        _syncMonitor.SetAppActive(false);
        base.OnSleep();
    }

    /// <summary>
    /// Handles logical self check-in links of the form
    /// <c>charitysync://check-in?organizationId=...&amp;code=...</c>. The value
    /// is only an organization identifier, never an authorization credential.
    /// </summary>
    protected override void OnAppLinkRequestReceived(Uri uri)
    {
        base.OnAppLinkRequestReceived(uri);
        if (!string.Equals(uri.Scheme, "charitysync", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, "check-in", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Parts without "=" are dropped, and only the first "=" splits a pair, so values may
        // contain "=". Repeated keys, including ones that differ only in case, keep the first
        // value.
        var values = uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .Where(pair => pair.Length == 2)
            .GroupBy(pair => pair[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => Uri.UnescapeDataString(group.First()[1]), StringComparer.OrdinalIgnoreCase);
        values.TryGetValue("organizationId", out var organizationId);
        values.TryGetValue("code", out var code);

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (Shell.Current is null)
            {
                return;
            }

            // Missing values become empty strings, and both values are escaped again because they
            // were unescaped when parsed. This stops them from adding extra parameters to the
            // route.
            var escapedOrganizationId = Uri.EscapeDataString(organizationId ?? string.Empty);
            var sessionCode = Uri.EscapeDataString(code ?? string.Empty);
            await Shell.Current.GoToAsync($"///SelfCheckInView?organizationId={escapedOrganizationId}&code={sessionCode}");
        });
    }
}

/// <summary>
/// Static helper exposing the current top-level page of the main window
/// for navigation calls (<c>AppPage.Current.Navigation.PushAsync(...)</c>).
/// The <c>Shell.Current</c> + <c>Application.Current</c> pair is the
/// sanctioned non-DI access path because this is UI app-chrome, not services.
/// </summary>
public static class AppPage
{
    /// <summary>
    /// Only the first window is considered. The result is null when no application or window exists
    /// yet.
    /// </summary>
    public static Page? Current =>
        Application.Current?.Windows.FirstOrDefault()?.Page;
}
