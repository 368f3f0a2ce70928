// The platform's part of starting the app (part of stubs/Host, not CharitySync code), as the MAUI
// platform heads do it: UI thread, Essentials implementations, the window and its lifecycle events,
// alerts. Tests reuse Install and Open to build the real app.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace CharitySync.Host;

public static class HostPlatform
{
    private static readonly object Gate = new();
    private static Page? _shownPage;
    private static IMauiContext? _context;

    public static UiDispatcher Dispatcher { get; private set; } = null!;

    /// <summary>
    /// Sets the UI thread and the Essentials implementations (data in <paramref name="dataFolder"/>,
    /// app package files from <paramref name="packageFolder"/>, by default the Resources/Raw folder
    /// copied next to the program).
    /// </summary>
    public static void Install(string dataFolder, string? packageFolder = null)
    {
        dataFolder = Directory.CreateDirectory(dataFolder).FullName;
        packageFolder ??= Path.Combine(AppContext.BaseDirectory, "Resources", "Raw");
        lock (Gate)
        {
            if (Dispatcher is null)
            {
                Dispatcher = new UiDispatcher();
                HttpActivity.Start();
                DispatcherProvider.SetCurrent(Dispatcher);
                Hook(typeof(MainThread), "SetCustomImplementation",
                    (Func<bool>)(() => Dispatcher.IsUiThread),
                    (Action<Action>)(action => Dispatcher.Dispatch(action)));
            }
            else
                Dispatcher.MeasureIdlePoolThreads();
        }

        var launcher = new HostLauncher(dataFolder);
        Hook(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", new FilePreferences(dataFolder));
        Hook(typeof(Microsoft.Maui.Storage.SecureStorage), "SetDefault", new FileSecureStorage(dataFolder));
        Hook(typeof(Microsoft.Maui.Storage.FileSystem), "SetCurrent", new HostFileSystem(dataFolder, packageFolder));
        Hook(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        Hook(typeof(Microsoft.Maui.Devices.DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Hook(typeof(Microsoft.Maui.Networking.Connectivity), "SetCurrent", new HostConnectivity());
        Hook(typeof(Launcher), "SetDefault", launcher);
        Hook(typeof(Browser), "SetDefault", launcher);
        Hook(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Share), "SetDefault", launcher);
        Hook(typeof(Microsoft.Maui.ApplicationModel.Communication.Email), "SetDefault", launcher);
        Hook(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard), "SetDefault", new HostClipboard());
        Hook(typeof(Microsoft.Maui.Storage.FilePicker), "SetDefault", new HostFilePicker());
        HostFileResult.Install();
    }

    /// <summary>
    /// Asks the app for its window and raises what a platform raises when it shows it: created,
    /// activated, and Loaded/Appearing of the shell and its page. Runs on the UI thread.
    /// </summary>
    public static Window Open(MauiApp app) => Dispatcher.Invoke(() =>
    {
        var context = new MauiContext(new HostServices(app.Services));
        var application = (Application)app.Services.GetRequiredService<IApplication>();
        var window = (Window)((IApplication)application).CreateWindow(new ActivationState(context));
        _context = context;
        var handler = new HostWindowHandler();
        handler.SetMauiContext(context);
        window.Handler = handler;
        // The platform subscribes the window's alert presenter once the window has its handler.
        var alerts = typeof(Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;
        alerts.GetType().GetMethod("Subscribe")!.Invoke(alerts, null);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        // The platform's shell renderer makes the page of the shown shell content as navigation
        // ends, so code after GoToAsync finds it as Shell.CurrentPage; it appears afterwards.
        if (window.Page is Shell shell)
        {
            shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Shell.CurrentState)) VisiblePage(window); };
            shell.Navigated += (_, _) => Dispatcher.Dispatch(() => ShowCurrentPage(window));
        }
        Enable(window.Page!);
        Call(window.Page!, "SendLoaded");
        ShowCurrentPage(window);
        return window;
    });

    /// <summary>The page the user sees: the top modal page, else the shell's current page.</summary>
    public static Page? VisiblePage(Window window)
    {
        var root = window.Page;
        var modal = root?.Navigation.ModalStack.LastOrDefault();
        if (modal is not null)
            return modal is Shell modalShell ? ShellPage(modalShell) : modal;
        return root is Shell shell ? ShellPage(shell) : root;
    }

    /// <summary>
    /// The shell's current page; the page of a shell content is made when it is first shown, as
    /// the platform's shell renderer does.
    /// </summary>
    private static Page? ShellPage(Shell shell)
    {
        var section = shell.CurrentItem?.CurrentItem;
        if (section?.Stack.LastOrDefault() is { } pushed)
            return pushed;
        return section?.CurrentItem is IShellContentController content ? content.GetOrCreateContent() : null;
    }

    /// <summary>Raises Disappearing on the page that was shown and Loaded/Appearing on the one shown now.</summary>
    public static void ShowCurrentPage(Window window)
    {
        var page = VisiblePage(window);
        if (ReferenceEquals(page, _shownPage))
            return;
        if (_shownPage is not null)
            Call(_shownPage, "SendDisappearing");
        _shownPage = page;
        if (page is null)
            return;
        Enable(page);
        Call(page, "SendLoaded");
        Call(page, "SendAppearing");
    }

    /// <summary>
    /// Marks the page as shown on the platform, which lets its alerts through, and gives it a handler
    /// carrying the window's context, as the platform does for a page it shows; its web views get the host's.
    /// </summary>
    private static void Enable(Page page)
    {
        typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.SetValue(page, true);
        if (page.Handler is null && _context is not null && page is not Shell)
        {
            var handler = new HostPageHandler();
            handler.SetMauiContext(_context);
            page.Handler = handler;
        }

        foreach (var web in page.GetVisualTreeDescendants().OfType<WebView>().Where(web => web.Handler is null))
        {
            var handler = new HostWebViewHandler();
            handler.SetMauiContext(_context!);
            web.Handler = handler;
        }
    }

    /// <summary>Quits as a platform does: the window is deactivated, stopped and destroyed.</summary>
    public static void Close(Window window) => Dispatcher.Invoke(() =>
    {
        ((IWindow)window).Deactivated();
        ((IWindow)window).Stopped();
        ((IWindow)window).Destroying();
    });

    private static void Hook(Type type, string method, params object[] arguments) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, arguments);

    internal static void Call(object target, string method)
    {
        var found = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, Type.EmptyTypes);
        found?.Invoke(target, null);
    }

    /// <summary>The window's handler: the platform window is this process's terminal.</summary>
    private sealed class HostWindowHandler : WindowHandler
    {
        protected override object CreatePlatformElement() => new object();
    }

    /// <summary>A shown page's handler: the platform view is this process's terminal.</summary>
    private sealed class HostPageHandler() : ViewHandler<IView, object>(ViewMapper)
    {
        protected override object CreatePlatformView() => new object();
    }

    /// <summary>The app's services plus the platform's alert, action sheet and prompt presenters.</summary>
    private sealed class HostServices(IServiceProvider services) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) =>
            serviceType == typeof(IKeyedServiceProvider) || serviceType == typeof(IServiceProvider) ? this : services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey)
        {
            if (serviceType == typeof(Func<Page, AlertArguments, Task<bool>>))
                return (Func<Page, AlertArguments, Task<bool>>)Alerts.AlertAsync;
            if (serviceType == typeof(Func<Page, ActionSheetArguments, Task<string?>>))
                return (Func<Page, ActionSheetArguments, Task<string?>>)Alerts.ActionSheetAsync;
            if (serviceType == typeof(Func<Page, PromptArguments, Task<string?>>))
                return (Func<Page, PromptArguments, Task<string?>>)Alerts.PromptAsync;
            return (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
        }

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey)
            ?? throw new InvalidOperationException($"No service for {serviceType} keyed {serviceKey}.");
    }
}
