/*
 * Runs the gift receipt suppression page: it shows the help prompt, builds a QR code that
 * describes the active device, and handles device settings rows and incoming requests. While
 * visible it keeps the screen on, marks itself active with the badge service and acknowledges
 * incoming requests; OnDisappearing undoes the first two. Selecting a request reveals its frame,
 * with only one frame shown at a time on tablet and desktop layouts. Approving or rejecting writes
 * a status through reflection on the button's bound object, and then LoadDeviceSettingsAsync runs.
 * Removing a device deletes its settings rows and device rows from the index database.
 */
using CharitySync.Services;
using Microsoft.Maui.Controls.Shapes;
using System.Linq;

namespace CharitySync.Views;

public partial class SuppressGiftReceiptsView : ContentPage
{
    private readonly IndexDatabase _indexDb;
    private readonly IDialogService _dialogService;
    private readonly BadgeNotificationService _badgeService;
    private bool _isViewActive;
    /// <summary>
    /// Last request frame revealed on a phone; a newer selection replaces this reference without
    /// hiding the older frame.
    /// </summary>
    private Frame? _pendingMobile;
    /// <summary>
    /// Request frame currently shown on tablet or desktop; it is hidden and sent back to ZIndex 0
    /// when another frame is selected.
    /// </summary>
    private Frame? _pendingTablet;
    private bool _pendingMobileState;

    public SuppressGiftReceiptsView(IndexDatabase indexDb, IDialogService dialogService, BadgeNotificationService badgeService)
    {
        InitializeComponent();
        _indexDb = indexDb;
        _dialogService = dialogService;
        _badgeService = badgeService;
        HelpButton.IsVisible = _dialogService.ShouldShowHelpPrompt(HelpContent.GiftReceiptSuppression);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _isViewActive = true;
        _badgeService.SetViewActive(nameof(SuppressGiftReceiptsView), true);
        // Runs on every appearance, so each return to the page acknowledges again.
        _badgeService.AcknowledgeIncomingGiftReceiptSuppressionRequest();

        // Prevent display-off while this page is active
        Microsoft.Maui.DeviceDisplay.Current.KeepScreenOn = true;

        // _isViewActive is already true here, which ShouldShowHelpOnAppear requires.
        if (ShouldShowHelpOnAppear())
        {
            HelpButton_Clicked(HelpButton, EventArgs.Empty);
        }
    }

    protected override void OnDisappearing()
    {
        _isViewActive = false;
        _badgeService.SetViewActive(nameof(SuppressGiftReceiptsView), false);

        // Allow display-off once this page is no longer active
        Microsoft.Maui.DeviceDisplay.Current.KeepScreenOn = false;

        base.OnDisappearing();
    }

    private async void HelpButton_Clicked(object? sender, EventArgs e)
    {
        if (_dialogService.ShouldShowHelpPrompt(HelpContent.GiftReceiptSuppression))
        {
            // The button reads "Got it"; of the two results, only don't-show-again changes state
            // here.
            var (confirmed, dontShowAgain) = await _dialogService.ShowHelpPromptAsync(HelpContent.GiftReceiptSuppression, "Got it");

            if (dontShowAgain)
                await _dialogService.SetHelpPromptSuppressedAsync(HelpContent.GiftReceiptSuppression, true);

            HelpButton.IsVisible = _dialogService.ShouldShowHelpPrompt(HelpContent.GiftReceiptSuppression);
        }
    }

    private async void OnQrCodeTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            var device = await GetActiveDeviceAsync();
            // Without a device record no QR code is produced; the user gets an alert and can tap
            // again.
            if (device == null)
            {
                await DisplayAlert("Error", "Could not retrieve device information. Please try again.", "OK");
                return;
            }

            // The payload is compact JSON with the keys type, deviceId, displayName and publicKey.
            var qrJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                type = "gift_receipt_suppression_request",
                deviceId = device.Id,
                displayName = device.DisplayName,
                publicKey = device.PublicKey
            });
            var generator = new QRCoder.QRCodeGenerator();
            // Error correction level M lets a reader recover roughly 15 percent of damaged
            // codewords.
            var qrCodeData = generator.CreateQrCode(qrJson, QRCoder.QRCodeGenerator.ECCLevel.M);
            var pngBitmapQRCode = new QRCoder.PngByteQRCode(qrCodeData);
            // Each module is drawn 10 pixels square, so a symbol 25 modules wide becomes 250
            // pixels before any quiet-zone border.
            var qrPngBytes = pngBitmapQRCode.GetGraphic(10);

            // The name includes the device id, so repeated taps for the same device overwrite one
            // file in the temp folder.
            var tempFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"gift-receipt-qr-{device.Id}.png");
            await File.WriteAllBytesAsync(tempFilePath, qrPngBytes);

            var tempFileUri = new Uri(tempFilePath).AbsoluteUri;
            await Launcher.OpenAsync(tempFileUri);
        }
        catch
        {
            // Any failure in the lookup, encoding, writing or launching step ends here with one
            // generic alert.
            await DisplayAlert("Error", "Could not generate the QR code. Please try again.", "OK");
        }
    }

    private async void OnAddDeviceClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("AddDevice");
    }

    private async void OnApproveRejectRequest(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not Frame frame)
            return;

        // Desktop and tablet idioms share the single-frame layout; every other idiom takes the
        // branch below.
        var isTablet = DeviceInfo.Idiom == DeviceIdiom.Desktop || DeviceInfo.Idiom == DeviceIdiom.Tablet;

        if (!isTablet)
        {
            var mobileFrame = _pendingMobile = frame;
            // Gives the revealed frame at least 200 units of height before it fades in over 200
            // ms.
            _pendingMobile.MinimumHeightRequest = 200;
            _pendingMobile.IsVisible = true;
            _pendingMobile.IsEnabled = true;
            await _pendingMobile.FadeToAsync(1, 200);
            _pendingMobileState = true;
            return;
        }

        // Fully hides the previously selected frame: it becomes invisible, disabled and
        // transparent, and returns to ZIndex 0.
        if (_pendingTablet != null)
        {
            _pendingTablet.IsVisible = false;
            _pendingTablet.IsEnabled = false;
            _pendingTablet.Opacity = 0;
            _pendingTablet.ZIndex = 0;
        }

        _pendingTablet = frame;
        _pendingTablet.IsVisible = true;
        _pendingTablet.IsEnabled = true;
        await _pendingTablet.FadeToAsync(1, 200);
        _pendingTablet.ZIndex = 100;
    }

    private async void OnApproveRequestClicked(object? sender, EventArgs e)
    {
        var approve = true;
        await ApproveOrRejectAsync(sender, approve);
    }

    private async void OnRejectRequestClicked(object? sender, EventArgs e)
    {
        var approve = false;
        await ApproveOrRejectAsync(sender, approve);
    }

    private async Task ApproveOrRejectAsync(object? sender, bool approve)
    {
        // Needs a Button with a non-null BindingContext; any other sender returns without changes.
        if (sender is not Button { BindingContext: { } ctx })
            return;

        // Found by reflection, so any bound type with this property works; without the property
        // nothing is written, saved or reloaded.
        var updateRequestedProperty = ctx.GetType().GetProperty("GiftReceiptSuppressionRequestStatus");
        if (updateRequestedProperty == null)
            return;

        // The status is stored as the text Approved or Rejected.
        updateRequestedProperty.SetValue(ctx, approve ? "Approved" : "Rejected");

        if (approve && ctx.GetType().GetProperty("FromDisplayName") is { } displayNameProperty)
            displayNameProperty.SetValue(ctx, displayNameProperty.GetValue(ctx));

        if (approve && ctx.GetType().GetProperty("FromDeviceId") is { } deviceIdProperty)
            deviceIdProperty.SetValue(ctx, deviceIdProperty.GetValue(ctx));

        // UpdateAsync(CancellationToken) is called only if the bound type declares it, and it is
        // awaited only when it returns a Task.
        if (ctx.GetType().GetMethod("UpdateAsync", new[] { typeof(CancellationToken) })?.Invoke(ctx, new object[] { CancellationToken.None }) is Task updateTask)
            await updateTask;

        if (ctx is { } device && ctx.GetType().GetProperty("DeviceId") is { } deviceIdValue)
            deviceIdValue.SetValue(device, deviceIdValue.GetValue(device));

        await LoadDeviceSettingsAsync();
    }

    private async void OnRemoveDeviceClicked(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.BindingContext is not DeviceSettingsRow row)
            return;

        // Choosing the cancel button returns before anything is deleted.
        var confirm = await DisplayAlertAsync("Delete Device", "Are you sure you want to delete this device?", "Yes, Delete", "No, Cancel");
        if (!confirm)
            return;

        // Every settings row and every device row that matches the id is marked for removal, and
        // one SaveChangesAsync call then writes both deletions.
        _indexDb.DeviceSettings.RemoveRange(_indexDb.DeviceSettings.Where(ds => ds.DeviceId == row.DeviceId));
        _indexDb.Devices.RemoveRange(_indexDb.Devices.Where(d => d.Id == row.DeviceId));
        await _indexDb.SaveChangesAsync();

        await LoadDeviceSettingsAsync();
    }

    private async void OnEditRequestClicked(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.BindingContext is not DeviceSettingsRow row)
            return;

        await DisplayAlertAsync("Edit", $"Edit action received for {row.DisplayName}. Hook up to detailed view when available.", "OK");
    }

    private async void OnScanQrCodeClicked(object sender, EventArgs e)
    {
        await DisplayAlertAsync("Camera", "QR code scanning requires camera permissions and integration. This is a placeholder.", "OK");
    }

    private async void OnCopyQrCodeClicked(object? sender, EventArgs e)
    {
        await Clipboard.SetTextAsync("placeholder-gift-receipt-suppression-qr-code");
        await DisplayAlertAsync("Copied", "QR code copied to clipboard.", "OK");
    }

    private async void OnShareQrCodeClicked(object? sender, EventArgs e)
    {
        await DisplayAlertAsync("Share", "Sharing for gift receipt suppression QR codes is not implemented yet.", "OK");
    }

    private async void OnCloseQrCodeClicked(object? sender, EventArgs e)
    {
        ScanFrame.IsVisible = false;
    }

    private async void OnSuppressionRequestSwiped(object sender, SwipedEventArgs e)
    {
        if (sender is not Frame { BindingContext: { } ctx } frame)
            return;

        // An upward swipe fades the frame to opacity 0 over 150 ms but leaves it visible; any
        // other direction sets IsVisible to true without changing opacity.
        if (e.Direction == SwipeDirection.Up)
            await frame.FadeToAsync(0, 150);
        else
            frame.IsVisible = true;
    }
}
