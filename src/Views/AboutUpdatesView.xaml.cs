/*
 * Drives an about-and-updates page: it fills labels from the update service's current application
 * details, runs one update check the first time the page appears and another on each button press,
 * and stores the latest result so the install button can hand it back to the service. The
 * service's PlatformKey picks the texts, whether the prompt-on-login switch shows, and whether
 * install asks for confirmation and shows download progress. SetChecking wraps each check, and
 * ShowResult rebuilds the status area from the returned result.
 */
using CharitySync.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using ClipboardSdk = Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard;

namespace CharitySync.Views;

/// <summary>
/// Shows application details and provides automatic software update actions,
/// using the operating system's native update experience where available.
/// </summary>
public partial class AboutUpdatesView : ContentPage
{
    private const string SupportUrl = "https://helpdesk.example/support.html";

    private readonly IAppUpdateService _updates;
    private readonly IAppUpdatePreferences _updatePreferences;
    /// <summary>
    /// Result of the most recent check, null until a check completes; InstallUpdate_Clicked passes
    /// it to StartUpdateAsync, so install acts on the last stored result rather than running a new
    /// check.
    /// </summary>
    private AppUpdateResult? _lastResult;
    /// <summary>
    /// Stops a later OnAppearing, such as navigating back to the page, from starting another
    /// automatic check; manual checks ignore it.
    /// </summary>
    private bool _hasChecked;

    public AboutUpdatesView(IAppUpdateService updates, IAppUpdatePreferences updatePreferences)
    {
        InitializeComponent();

        _updates = updates;
        _updatePreferences = updatePreferences;
        // Only a "windows" PlatformKey, matched case-insensitively, shows the prompt-on-login
        // switch; elsewhere the switch is hidden and set off regardless of the stored preference.
        var supportsPrompt = string.Equals(
            _updates.PlatformKey,
            "windows",
            StringComparison.OrdinalIgnoreCase);

        AutomaticUpdatePromptPanel.IsVisible = supportsPrompt;
        AutomaticUpdatePromptSwitch.IsToggled = supportsPrompt && _updatePreferences.PromptOnLogin;

        PopulateApplicationDetails();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_hasChecked)
        {
            return;
        }

        // Set before awaiting, so an OnAppearing that fires while this check is still running also
        // returns early.
        _hasChecked = true;
        await CheckForUpdatesAsync();
    }

    private void PopulateApplicationDetails()
    {
        var details = _updates.Current;
        ApplicationNameLabel.Text = details.ApplicationName;
        VersionLabel.Text = details.Version;
        BuildLabel.Text = details.Build;
        PackageLabel.Text = details.PackageName;
        PlatformLabel.Text = details.Platform;
        OperatingSystemLabel.Text = details.OperatingSystem;
        // Only Device falls back to placeholder text; the other fields are shown as the service
        // returns them.
        DeviceLabel.Text = string.IsNullOrWhiteSpace(details.Device) ? "Not reported" : details.Device;
        UpdateMethodLabel.Text = _updates.PlatformKey switch
        {
            "windows" => "Checks CharitySync's release feed. Windows updates download securely, are verified, and then start quietly.",
            "android" => "Checks CharitySync's release feed. Available updates open in Google Play.",
            "ios" => "Checks CharitySync's release feed. Available updates open in the App Store.",
            "mac" => "Checks CharitySync's release feed. Available updates open in the Mac App Store.",
            _ => "Checks CharitySync's release feed for a newer compatible version."
        };
    }

    /// <summary>
    /// SetChecking disables this button while a check runs, which keeps manual presses from
    /// overlapping a check in progress.
    /// </summary>
    private async void CheckForUpdates_Clicked(object? sender, EventArgs e)
    {
        await CheckForUpdatesAsync();
    }

    private void AutomaticUpdatePromptSwitch_Toggled(object? sender, ToggledEventArgs e)
    {
        // Uses the same platform test as the constructor, so toggles on other platforms never
        // change the stored preference.
        if (string.Equals(
            _updates.PlatformKey,
            "windows",
            StringComparison.OrdinalIgnoreCase))
        {
            _updatePreferences.PromptOnLogin = e.Value;
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        // The finally block restores the button and spinner even if CheckAsync throws; the
        // exception still propagates, _lastResult keeps its earlier value and the status labels
        // keep the checking text.
        SetChecking(true);
        try
        {
            _lastResult = await _updates.CheckAsync();
            ShowResult(_lastResult);
        }
        finally
        {
            SetChecking(false);
        }
    }

    private void ShowResult(AppUpdateResult result)
    {
        UpdateStatusTitleLabel.Text = result.State switch
        {
            AppUpdateState.UpdateAvailable => "Update available",
            AppUpdateState.UpToDate => "You're up to date",
            AppUpdateState.NotConfigured => "Update check not configured",
            AppUpdateState.Failed => "Couldn't check for updates",
            _ => "Not checked"
        };

        UpdateStatusDetailLabel.Text = result.Message;

        // The version line shows only when LatestVersion has text; for example, version 2.1.0 with
        // build 45 shows "Latest version: 2.1.0 (build 45)".
        var hasVersion = !string.IsNullOrWhiteSpace(result.LatestVersion);
        LatestVersionLabel.IsVisible = hasVersion;
        LatestVersionLabel.Text = hasVersion
            ? $"Latest version: {result.LatestVersion} (build {result.LatestBuild})"
            : string.Empty;

        var hasNotes = !string.IsNullOrWhiteSpace(result.ReleaseNotes);
        ReleaseNotesLabel.IsVisible = hasNotes;
        ReleaseNotesLabel.Text = result.ReleaseNotes;

        // Install needs both an available update and a non-blank UpdateUrl; an available update
        // without a URL leaves only the status text.
        InstallUpdateButton.IsVisible =
            result.State == AppUpdateState.UpdateAvailable &&
            !string.IsNullOrWhiteSpace(result.UpdateUrl);
        InstallUpdateButton.Text = _updates.PlatformKey switch
        {
            "windows" => "Download and install",
            "android" => "Open Google Play",
            "ios" or "mac" => "Open App Store",
            _ => "Update now"
        };
    }

    private async void InstallUpdate_Clicked(object? sender, EventArgs e)
    {
        // Without a stored result there is nothing to pass to StartUpdateAsync, so the status area
        // reports the problem instead.
        if (_lastResult is null)
        {
            UpdateStatusTitleLabel.Text = "Update link unavailable";
            UpdateStatusDetailLabel.Text = "The update could not be opened. Please try again later or contact support.";
            return;
        }

        // On Windows the install closes the app, so the user must confirm first; choosing "Not
        // now" returns before any control changes.
        if (string.Equals(_updates.PlatformKey, "windows", StringComparison.OrdinalIgnoreCase) &&
            !await DisplayAlertAsync(
                "Update and restart CharitySync?",
                "CharitySync will close during installation and reopen automatically when the update is complete. Save any work before continuing.",
                "Update and restart",
                "Not now"))
        {
            return;
        }

        InstallUpdateButton.IsEnabled = false;
        UpdateDownloadProgress.Progress = 0;
        // The progress bar and label appear only for "windows", where download progress is
        // reported; other platforms get the button disabled and nothing more until the call
        // returns.
        UpdateDownloadProgress.IsVisible = _updates.PlatformKey == "windows";
        UpdateDownloadLabel.IsVisible = _updates.PlatformKey == "windows";
        UpdateDownloadLabel.Text = "Preparing the update...";

        // Progress<T> captures the current synchronization context when it is created, so the
        // callback can update controls. The percentage appears only when TotalBytes is positive; a
        // Fraction of 0.456 formats with P0 as about 46 percent.
        var progress = new Progress<AppUpdateProgress>(value =>
        {
            UpdateDownloadProgress.Progress = value.Fraction;
            UpdateDownloadLabel.Text = value.TotalBytes is > 0
                ? $"Downloading update... {value.Fraction:P0}"
                : "Downloading update...";
        });

        try
        {
            // The success message goes to both status and download labels, so it stays visible
            // wherever the user is looking.
            var result = await _updates.StartUpdateAsync(_lastResult, progress);
            UpdateStatusTitleLabel.Text = result.Success ? "Update ready" : "Update couldn't start";
            UpdateStatusDetailLabel.Text = result.Message;
            UpdateDownloadLabel.Text = result.Message;
        }
        finally
        {
            // Re-enabled even if StartUpdateAsync throws; the progress bar and label are left as
            // they were.
            InstallUpdateButton.IsEnabled = true;
        }
    }

    private async void CopyDetails_Clicked(object? sender, EventArgs e)
    {
        // Unlike the on-screen label, a blank Device is copied as is, without the placeholder
        // text.
        var details = _updates.Current;
        var text =
            $"{details.ApplicationName}\n" +
            $"Version: {details.Version}\n" +
            $"Build: {details.Build}\n" +
            $"Package: {details.PackageName}\n" +
            $"Platform: {details.Platform}\n" +
            $"Operating system: {details.OperatingSystem}\n" +
            $"Device: {details.Device}";

        await ClipboardSdk.Default.SetTextAsync(text);
        UpdateStatusTitleLabel.Text = "Application details copied";
        UpdateStatusDetailLabel.Text = "You can paste these details into a support message.";
    }

    private async void OpenSupport_Clicked(object? sender, EventArgs e)
    {
        await Launcher.Default.OpenAsync(new Uri(SupportUrl));
    }

    /// <summary>
    /// Called with true before each check and false after; only true resets the status area, so the
    /// text ShowResult sets survives the false call.
    /// </summary>
    private void SetChecking(bool checking)
    {
        CheckUpdateButton.IsEnabled = !checking;
        UpdateActivity.IsVisible = checking;
        UpdateActivity.IsRunning = checking;

        if (checking)
        {
            UpdateDownloadProgress.IsVisible = false;
            UpdateDownloadLabel.IsVisible = false;
            UpdateStatusTitleLabel.Text = "Checking for updates";
            UpdateStatusDetailLabel.Text = "Comparing this installation with the latest CharitySync release...";
            InstallUpdateButton.IsVisible = false;
        }
    }
}
