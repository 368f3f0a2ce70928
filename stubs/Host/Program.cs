// Stand-in for the MAUI platform head (what src/WinUI/App.xaml.cs is on Windows), for this machine:
// it starts CharitySync through MauiProgram.CreateMauiApp, shows its pages as text and takes typed
// commands (from the terminal or piped in). Not CharitySync code; see README.
// Start: dotnet run --project stubs/Host -- [--data FOLDER]
using CharitySync;
using CharitySync.Host;

var data = args.SkipWhile(arg => arg != "--data").Skip(1).FirstOrDefault()
    ?? Path.Combine(Path.GetTempPath(), "charitysync-host");
HostPlatform.Install(data);
HostPlatform.Dispatcher.UnhandledException = error => HostConsole.Report("Error", error.ToString());
AppDomain.CurrentDomain.UnhandledException += (_, e) => HostConsole.Report("Error", e.ExceptionObject.ToString() ?? "unknown");

var quiet = TimeSpan.FromMilliseconds(300);
var patience = TimeSpan.FromSeconds(30);
var app = HostPlatform.Dispatcher.Invoke(MauiProgram.CreateMauiApp);
var window = HostPlatform.Open(app);
var screen = new Screen(window);
HostPlatform.Dispatcher.WaitForIdle(quiet, patience);
HostConsole.Report("Host", $"CharitySync started with data in {data}; type show, or help");
var shown = HostPlatform.Dispatcher.Invoke(() => screen.Page);
HostConsole.Report("Page", shown?.Title + " (" + shown?.GetType().Name + ")");

while (true)
{
    var line = Console.ReadLine();
    if (line is not null && HostConsole.OpenQuestions > 0)
    {
        HostConsole.Report(">", line);
        HostConsole.Answer(line);
    }
    else if (line is null || line.Trim() == "quit")
    {
        HostConsole.CloseQuestions();
        HostPlatform.Close(window);
        HostPlatform.Dispatcher.WaitForIdle(quiet, TimeSpan.FromSeconds(5));
        HostConsole.Report("Host", "quit");
        return 0;
    }
    else
    {
        if (Console.IsInputRedirected)
            HostConsole.Report(">", line);
        string? output;
        try { output = HostPlatform.Dispatcher.Invoke(() => screen.Run(line)); }
        catch (Exception error) { output = "[Error] " + error.GetBaseException().Message; }
        if (output is not null)
            lock (HostConsole.Out) HostConsole.Out.WriteLine(output.TrimEnd());
    }

    HostPlatform.Dispatcher.WaitForIdle(quiet, patience);
    var page = HostPlatform.Dispatcher.Invoke(() =>
    {
        HostPlatform.ShowCurrentPage(window);
        return screen.Page;
    });
    if (!ReferenceEquals(page, shown))
        HostConsole.Report("Page", page?.Title + " (" + page?.GetType().Name + ")");
    shown = page;
}
