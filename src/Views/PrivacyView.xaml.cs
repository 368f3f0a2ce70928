/*
 * A page that opens fixed privacy, support and deletion-info web pages, and lets a signed-in user
 * export personal data or request account deletion. The export is written as JSON to a path from
 * SensitiveExportStorage and handed to the share sheet. Its path is remembered so the next export
 * deletes it. Deletion needs typed confirmation and the current password, then submits the
 * request, logs out and returns to the login route. Both operations go through SetBusy and send
 * failures through the error reporter to the status label.
 */
using CharitySync.Services;
using System.Diagnostics.CodeAnalysis;

namespace CharitySync.Views;

public partial class PrivacyView : ContentPage
{
    private const string PrivacyUrl = "https://records-portal.example/privacy.html";
    private const string SupportUrl = "https://records-portal.example/support.html";
    private const string DeletionUrl = "https://records-portal.example/delete-account.html";

    private readonly IAccountDataService _accountData;
    private readonly AuthService _auth;
    private readonly IAdminActionConfirmationService _confirmation;
    private readonly IOperationErrorReporter _errors;
    /// <summary>
    /// Path of the last successfully shared export file. It is set only after the share request
    /// returns, and cleared by DeleteSharedExport.
    /// </summary>
    private string? _sharedExportPath;

    public PrivacyView(
        IAccountDataService accountData,
        AuthService auth,
        IAdminActionConfirmationService confirmation,
        IOperationErrorReporter errors)
    {
        InitializeComponent();
        _accountData = accountData;
        _auth = auth;
        _confirmation = confirmation;
        _errors = errors;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Re-evaluated every time the page appears, so the export and deletion controls stay
        // hidden unless the user is authenticated.
        AccountDataPanel.IsVisible = await _auth.IsAuthenticatedAsync();
    }

    private void DeleteSharedExport()
    {
        if (_sharedExportPath == null)
            return;
        SensitiveExportStorage.TryDelete(_sharedExportPath);
        _sharedExportPath = null;
    }

    private static Task OpenUrlAsync(string url) => Launcher.Default.OpenAsync(new Uri(url));
    private async void OpenPrivacyPolicy_Clicked(object sender, EventArgs e) => await OpenUrlAsync(PrivacyUrl);
    private async void OpenSupport_Clicked(object sender, EventArgs e) => await OpenUrlAsync(SupportUrl);
    private async void OpenDeletionInfo_Clicked(object sender, EventArgs e) => await OpenUrlAsync(DeletionUrl);

    private async void ExportData_Clicked(object sender, EventArgs e)
    {
        // Removes the previous shared export first, so this page leaves at most one export file on
        // disk.
        DeleteSharedExport();
        SetBusy(true, "Preparing your export…");
        try
        {
            var json = await _accountData.ExportAsync();
            var path = SensitiveExportStorage.CreatePath("CharitySync-personal-data", "json");
            try
            {
                await File.WriteAllTextAsync(path, json);
                SetStatus("Your export is ready. Choose where to save or share it.");
                await Share.Default.RequestAsync(new ShareFileRequest
                {
                    Title = "CharitySync personal data export",
                    File = new ShareFile(path)
                });
                // The path is recorded only after sharing returns. If writing or sharing throws,
                // _sharedExportPath is still null (cleared above), so it differs from path and the
                // finally block deletes the file.
                _sharedExportPath = path;
            }
            finally
            {
                // The plaintext export is removed at once if sharing fails. After a share it is kept
                // until the next export starts or the app restarts, as the receiving app may still read it.
                if (_sharedExportPath != path)
                    SensitiveExportStorage.TryDelete(path);
            }
        }
        catch (Exception ex)
        {
            // The string returned by the reporter becomes the status text shown to the user.
            SetStatus(_errors.Report(ex, "exporting personal data", "Your data could not be exported."));
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void DeleteAccount_Clicked(object sender, EventArgs e)
    {
        var confirmation = await _confirmation.RequestAsync(
            "Delete my CharitySync account",
            "This disables your login immediately. Deletable personal data is removed after retention review. This action cannot be undone in the app.",
            "DELETE MY ACCOUNT",
            "Confirm destructive action");
        // A null result means the confirmation was not completed, so nothing is sent and the busy
        // state is never entered.
        if (confirmation == null)
            return;

        SetBusy(true, "Verifying your account…");
        try
        {
            // The password is checked before any deletion request. A failed check is thrown so it
            // takes the same reporting path as service errors.
            if (!await _auth.ReauthenticateCurrentUserAsync(confirmation.Password))
                throw new InvalidOperationException("Your current password could not be verified.");

            var result = await _accountData.RequestDeletionAsync();
            if (!result.Accepted)
                throw new InvalidOperationException("The deletion request was not accepted.");

            // The session ends before the result message is shown and before navigation.
            _auth.Logout();
            await DisplayAlertAsync("Deletion requested", result.Message, "OK");
            // The absolute "///" route replaces the Shell navigation stack, so going back cannot
            // return to this page.
            await Shell.Current.GoToAsync("///LoginView", false);
        }
        catch (Exception ex)
        {
            SetStatus(_errors.Report(ex, "requesting account deletion", "The deletion request could not be submitted."));
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy, string? status = null)
    {
        BusyIndicator.IsVisible = busy;
        BusyIndicator.IsRunning = busy;
        ExportButton.IsEnabled = !busy;
        DeleteAccountButton.IsEnabled = !busy;
        // A null or blank status leaves the current label text as it is, which is what the finally
        // blocks rely on when they call SetBusy(false).
        if (!string.IsNullOrWhiteSpace(status)) SetStatus(status);
    }

    private void SetStatus(string message)
    {
        AccountStatusLabel.Text = message;
        AccountStatusLabel.IsVisible = true;
    }
}
