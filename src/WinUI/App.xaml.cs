using Microsoft.UI.Xaml;

namespace CharitySync.WinUI;

using AppServices = Services;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
	/// <summary>
	/// Initializes the singleton application object.  This is the first line of authored code
	/// executed, and as such is the logical equivalent of main() or WinMain().
	/// </summary>
	public App()
	{
		InitializeComponent();
		UnhandledException += (_, args) =>
		{
			// Known harmless exceptions are marked handled before logging so they neither crash
			// the app nor fill the log.
			if (AppServices.ExpectedCancellationExceptionPolicy.ShouldHandle(args.Exception))
			{
				args.Handled = true;
				return;
			}
			if (AppServices.WindowsMenuItemExceptionPolicy.ShouldHandle(args.Exception))
			{
				args.Handled = true;
				return;
			}
			try
			{
				// Appends to a fixed temp-folder file with a UTC round-trip timestamp, so repeated
				// failures accumulate rather than overwrite.
				var path = Path.Combine(Path.GetTempPath(), "charitysync-startup-error.log");
				File.AppendAllText(
					path,
					$"{DateTimeOffset.UtcNow:O}{Environment.NewLine}{args.Exception}{Environment.NewLine}{Environment.NewLine}");
			}
			catch
			{
				// Startup diagnostics are best-effort and must not mask the original error.
			}
		};
	}

	protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
	{
		return MauiProgram.CreateMauiApp();
	}
}
