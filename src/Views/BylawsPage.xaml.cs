/*
 * Shows a bylaws revision in an HTML editor hosted in a WebView, and reads the edited document
 * back for saving and export. Each time the page appears it subscribes to the view model once,
 * loads data, and reloads the editor template, which is read from the app package only the first
 * time and kept in a field after that. The Navigated handler then marks the editor ready and
 * pushes the selected revision's HTML into it. Content crosses the script bridge as Base64 of
 * UTF-8 text, in chunks. Writes use begin, append and commit script calls, run one at a time with
 * retries; reads ask the page for a length and then fetch the text by offset.
 */
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views;

public partial class BylawsPage : ContentPage
{
    /// <summary>
    /// Measured in Base64 characters: reads fetch up to 16384 per script call and writes send up to
    /// 8192.
    /// </summary>
    private const int EditorReadChunkSize = 16 * 1024;
    private const int EditorWriteChunkSize = 8 * 1024;

    /// <summary>
    /// This flag is false from each template reload until Navigated fires, and reads and writes
    /// refuse to run while it is false.
    /// </summary>
    private bool _editorReady;
    private bool _viewModelSubscribed;
    private string _editorTemplateHtml = string.Empty;
    private string _pendingEditorHtml = string.Empty;
    /// <summary>
    /// Lets only one begin/append/commit transfer run at a time, so two callers cannot interleave
    /// their chunks.
    /// </summary>
    private readonly SemaphoreSlim _editorWriteGate = new(1, 1);
    private readonly ILogger<BylawsPage> _logger;
    private readonly WebView _editorWebView;

    public BylawsPage(BylawsViewModel viewModel, ILogger<BylawsPage> logger)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _logger = logger;
        _editorWebView = this.FindByName<WebView>("EditorWebView");
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is BylawsViewModel vm)
        {
            // Reappearing must not attach the handlers a second time; OnDisappearing clears this
            // flag when it detaches them.
            if (!_viewModelSubscribed)
            {
                vm.PropertyChanged += OnViewModelPropertyChanged;
                vm.ValidationFocusRequested += OnValidationFocusRequested;
                _viewModelSubscribed = true;
            }

            await vm.LoadAsync();
            // The source is about to be replaced, so the old document must not be read or written
            // until Navigated reports the new one.
            _editorReady = false;

            if (string.IsNullOrEmpty(_editorTemplateHtml))
            {
                using var stream = await FileSystem.OpenAppPackageFileAsync("bylaws_editor.html");
                using var reader = new StreamReader(stream);
                _editorTemplateHtml = await reader.ReadToEndAsync();
                // Assigning Source starts a navigation, and the HTML is pushed only once
                // EditorWebView_Navigated runs.
                _editorWebView.Source = new HtmlWebViewSource { Html = _editorTemplateHtml };
            }
            else
            {
                _editorWebView.Source = new HtmlWebViewSource { Html = _editorTemplateHtml };
            }
        }
    }

    protected override void OnDisappearing()
    {
        if (_viewModelSubscribed && BindingContext is BylawsViewModel vm)
        {
            vm.PropertyChanged -= OnViewModelPropertyChanged;
            vm.ValidationFocusRequested -= OnValidationFocusRequested;
            _viewModelSubscribed = false;
        }

        base.OnDisappearing();
    }

    private async void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BylawsViewModel.SelectedRevisionHtml)
            || sender is not BylawsViewModel vm) return;

        var html = vm.SelectedRevisionHtml ?? string.Empty;
        _pendingEditorHtml = html;
        // While the editor is not ready, the HTML only waits here; Navigated loads
        // vm.SelectedRevisionHtml itself once the template is up.
        if (_editorReady)
        {
            // The write is run on the main thread because the property change may be raised from
            // another thread.
            await MainThread.InvokeOnMainThreadAsync(() => SetEditorHtmlAsync(_pendingEditorHtml));
        }
    }

    private async void EditorWebView_Navigated(object? sender, WebNavigatedEventArgs e)
    {
        _editorReady = true;
        if (BindingContext is BylawsViewModel vm)
        {
            var html = vm.SelectedRevisionHtml ?? string.Empty;
            _pendingEditorHtml = html;
            // A warning is shown only when non-blank content failed to load; a failure on a blank
            // revision is not reported.
            if (!await SetEditorHtmlAsync(html) && !string.IsNullOrWhiteSpace(html))
            {
                vm.OperationStatus.ShowWarning("The saved revision was found, but the editor could not display it. Open the revision again.");
            }
        }
    }

    private async void EditorWebView_Navigating(object? sender, WebNavigatingEventArgs e)
    {
        // Passes the readiness flag so the navigation rules can tell whether the editor template
        // has already loaded.
        await EditorWebViewSecurity.RestrictNavigationAsync(e, _editorReady);
    }

    private async Task<(bool Success, string Html)> TryGetEditorHtmlAsync()
    {
        var html = string.Empty;

        // Returning Success false on any failure keeps callers from saving or exporting partial or
        // stale content.
        if (!_editorReady)
        {
            return (false, html);
        }

        try
        {
            var lengthResult = await _editorWebView.EvaluateJavaScriptAsync(
                "typeof prepareContentForNativeRead === 'function' ? prepareContentForNativeRead() : -1");
            // The script result may come back quoted, so quotes are trimmed; a non-number, or -1
            // because the page function is missing, counts as unreadable.
            if (!int.TryParse(lengthResult?.Trim().Trim('"'), out var contentLength) || contentLength < 0)
            {
                return (false, html);
            }

            if (contentLength == 0)
            {
                return (true, string.Empty);
            }

            var encodedHtml = new StringBuilder(contentLength);
            // For a length of 40000 this reads at offsets 0, 16384 and 32768, with lengths 16384,
            // 16384 and 7232.
            for (var offset = 0; offset < contentLength; offset += EditorReadChunkSize)
            {
                var chunkLength = Math.Min(EditorReadChunkSize, contentLength - offset);
                var result = await _editorWebView.EvaluateJavaScriptAsync(
                    $"getPreparedContentChunk({offset}, {chunkLength})");
                if (!TryDecodeJavaScriptString(result, out var chunk))
                {
                    return (false, html);
                }
                encodedHtml.Append(chunk);
            }

            // Catches chunks that came back shorter than requested, which would otherwise corrupt
            // the Base64 text.
            if (encodedHtml.Length != contentLength)
            {
                _logger.LogWarning(
                    "Bylaws editor read returned {ActualLength} of {ExpectedLength} encoded characters.",
                    encodedHtml.Length, contentLength);
                return (false, html);
            }

            // Invalid Base64 throws a FormatException, which the catch below turns into a failed
            // read.
            var encodedBytes = Convert.FromBase64String(encodedHtml.ToString());
            return (true, Encoding.UTF8.GetString(encodedBytes));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bylaws editor read failed before a revision could be saved or exported.");
            return (false, html);
        }
    }

    /// <summary>
    /// The result is first parsed as a JSON string literal, and a JSON null becomes an empty
    /// string. If parsing fails but the text is wrapped in quotes, it is treated as corrupt;
    /// otherwise the raw text is used as it stands. The method returns false only for a null result
    /// or for that quoted case.
    /// </summary>
    private static bool TryDecodeJavaScriptString(string? result, out string value)
    {
        value = string.Empty;
        if (result is null) return false;

        try
        {
            value = JsonSerializer.Deserialize<string>(result) ?? string.Empty;
            return true;
        }
        catch (JsonException)
        {
            if (result.Length >= 2 && result[0] == '"' && result[^1] == '"')
            {
                return false;
            }

            value = result;
            return true;
        }
    }

    private async Task<bool> SetEditorHtmlAsync(string html)
    {
        var targetHtml = html ?? string.Empty;
        var encodedHtml = Convert.ToBase64String(Encoding.UTF8.GetBytes(targetHtml));
        // The requested HTML is recorded even when the editor is not ready, so the latest value is
        // never lost.
        _pendingEditorHtml = targetHtml;

        if (!_editorReady)
        {
            return false;
        }

        await _editorWriteGate.WaitAsync();
        try
        {
            var failureStage = "not-started";
            var failureDetail = "The editor transfer did not begin.";
            Exception? lastException = null;
            // Up to five attempts, waiting 100, 200, 300, 400 and then 500 ms after each failed
            // one. Success returns from inside the loop.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    failureStage = "begin";
                    var beginResult = await _editorWebView.EvaluateJavaScriptAsync(
                        "typeof beginNativeContentWrite === 'function' ? beginNativeContentWrite() : -1");
                    // The begin call must return exactly 0; anything else aborts this attempt.
                    if (!TryParseJavaScriptInteger(beginResult, out var beginStatus) || beginStatus != 0)
                    {
                        failureDetail = $"The editor returned {SafeScriptResult(beginResult)} while beginning the transfer.";
                        throw new InvalidOperationException(failureDetail);
                    }

                    failureStage = "append";
                    for (var offset = 0; offset < encodedHtml.Length; offset += EditorWriteChunkSize)
                    {
                        var chunkLength = Math.Min(EditorWriteChunkSize, encodedHtml.Length - offset);
                        var encodedChunk = JsonSerializer.Serialize(encodedHtml.Substring(offset, chunkLength));
                        var appendResult = await _editorWebView.EvaluateJavaScriptAsync(
                            $"appendNativeContentChunk({encodedChunk})");
                        // Each append returns the running total the page has received. For 20000
                        // encoded characters, the expected values are 8192, 16384 and 20000.
                        var expectedLength = offset + chunkLength;
                        if (!TryParseJavaScriptInteger(appendResult, out var receivedLength) || receivedLength != expectedLength)
                        {
                            failureDetail = $"The editor received {receivedLength} of {expectedLength} encoded characters at offset {offset}.";
                            throw new InvalidOperationException(failureDetail);
                        }
                    }

                    failureStage = "commit";
                    var commitResult = await _editorWebView.EvaluateJavaScriptAsync(
                        "commitNativeContentWrite()");
                    // A non-negative length counts as success. For non-blank input the length must
                    // also be positive, so an empty result for real content counts as a failure
                    // and is retried.
                    if (TryParseJavaScriptInteger(commitResult, out var writtenLength)
                        && writtenLength >= 0
                        && (string.IsNullOrWhiteSpace(targetHtml) || writtenLength > 0))
                    {
                        return true;
                    }

                    // The codes -2 and -3 get specific messages; any other result is described
                    // through SafeScriptResult.
                    failureDetail = commitResult?.Trim().Trim('"') switch
                    {
                        "-2" => "The editor rejected the decoded document because sanitization produced no safe content.",
                        "-3" => "The editor could not decode the Base64 document as UTF-8.",
                        _ => $"The editor returned {SafeScriptResult(commitResult)} while committing the document."
                    };
                }
                catch (Exception ex)
                {
                    // Only the most recent exception is kept. The stage and detail that get logged
                    // describe the last attempt that reached them.
                    lastException = ex;
                }
                await Task.Delay(100 * (attempt + 1));
            }
            if (lastException is null)
            {
                _logger.LogWarning(
                    "Bylaws editor transfer failed at {Stage} after five attempts. Source length: {SourceLength}; encoded length: {EncodedLength}. {Detail}",
                    failureStage, targetHtml.Length, encodedHtml.Length, failureDetail);
            }
            else
            {
                _logger.LogWarning(
                    lastException,
                    "Bylaws editor transfer failed at {Stage} after five attempts. Source length: {SourceLength}; encoded length: {EncodedLength}. {Detail}",
                    failureStage, targetHtml.Length, encodedHtml.Length, failureDetail);
            }

            return false;
        }
        finally
        {
            // Releasing in finally keeps a thrown exception from leaving the gate held and
            // blocking every later write.
            _editorWriteGate.Release();
        }
    }

    /// <summary>
    /// Accepts numbers that the script bridge returns wrapped in quotes.
    /// </summary>
    private static bool TryParseJavaScriptInteger(string? result, out int value)
        => int.TryParse(result?.Trim().Trim('"'), out value);

    /// <summary>
    /// Keeps log text short: a result of up to 32 characters is quoted as it is, while a
    /// 40-character result becomes "a 40-character result".
    /// </summary>
    private static string SafeScriptResult(string? result)
    {
        if (string.IsNullOrWhiteSpace(result)) return "an empty result";
        var trimmed = result.Trim();
        return trimmed.Length <= 32 ? $"'{trimmed}'" : $"a {trimmed.Length}-character result";
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        if (BindingContext is not BylawsViewModel vm)
        {
            return;
        }
        // The editor is read before saving, so nothing is saved when the read fails.
        var (editorReady, html) = await TryGetEditorHtmlAsync();
        if (!editorReady)
        {
            vm.OperationStatus.ShowWarning("The bylaws editor could not be read. No revision was saved. Reopen the page and try again.");
            return;
        }
        await vm.SaveRevisionAsync(html);
    }

    private async void OnExportHtmlClicked(object? sender, EventArgs e)
    {
        if (BindingContext is not BylawsViewModel vm)
        {
            return;
        }
        var (editorReady, html) = await TryGetEditorHtmlAsync();
        if (!editorReady)
        {
            vm.OperationStatus.ShowWarning("The bylaws editor could not be read for export. Reopen the page and try again.");
            return;
        }
        // Exports the text currently in the editor, not the stored revision.
        await vm.ExportHtmlFromEditorCommand.ExecuteAsync(html);
    }

    private async void OnExportRtfClicked(object? sender, EventArgs e)
    {
        if (BindingContext is not BylawsViewModel vm)
        {
            return;
        }
        var (editorReady, html) = await TryGetEditorHtmlAsync();
        if (!editorReady)
        {
            vm.OperationStatus.ShowWarning("The bylaws editor could not be read for export. Reopen the page and try again.");
            return;
        }
        await vm.ExportRtfFromEditorCommand.ExecuteAsync(html);
    }

    private void OnValidationFocusRequested(object? sender, string target)
    {
        // Scrolling is queued on the main thread because the request may come from another thread.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Only the exact, case-sensitive value "group" selects the group panel; every other
            // value scrolls to the revision details panel.
            var panel = string.Equals(target, "group", StringComparison.Ordinal)
                ? GroupPanel
                : RevisionDetailsPanel;
            await PageScrollView.ScrollToAsync(panel, ScrollToPosition.Start, true);
        });
    }

    private async void OnOpenRevisionClicked(object? sender, EventArgs e)
    {
        if (BindingContext is not BylawsViewModel vm) return;
        // The revision comes from the tapped button's BindingContext, that is, the list item it
        // belongs to.
        if (sender is not Button button || button.BindingContext is not MeetingMinutesRevisionEntity revision)
        {
            return;
        }

        // If selecting raises a SelectedRevisionHtml change, the property handler may start a
        // write as well, and the write gate runs the two transfers one after the other.
        vm.SelectRevisionCommand.Execute(revision);
        var html = vm.SelectedRevisionHtml ?? string.Empty;
        if (string.IsNullOrWhiteSpace(html))
        {
            vm.OperationStatus.ShowWarning("This saved revision does not contain document text.");
        }
        else if (!await SetEditorHtmlAsync(html))
        {
            vm.OperationStatus.ShowWarning("The saved revision was found, but the editor could not display it. Try opening it again.");
        }
        // The page scrolls to the editor even when the revision could not be displayed.
        await PageScrollView.ScrollToAsync(EditorPanel, ScrollToPosition.Start, true);
    }
}
