/*
 * Hosts a meeting minutes editor in a WebView and moves HTML between the page's script and
 * MinutesViewModel. On each appearance the view model is loaded, the editor template is read once
 * and cached, and the WebView is reloaded. When navigation finishes, the editor is marked ready,
 * configured and filled with the selected revision's HTML. Later changes to SelectedRevisionHtml
 * push content into the editor, while the save, export and template actions first read the
 * editor's current HTML. Changes to edit access enable or disable the create/save toolbar item.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
using System.ComponentModel;
using System.Text.Json;

namespace CharitySync.Views;

public partial class MinutesPage : ContentPage
{
    /// <summary>
    /// False from each reload until Navigated fires; every script call returns early while it is
    /// false, and it is also passed to the navigation restriction.
    /// </summary>
    private bool _editorReady;
    /// <summary>
    /// Read only while empty, so the template is loaded at most once per page instance unless
    /// loading and the fallback both leave it empty.
    /// </summary>
    private string _editorTemplateHtml = string.Empty;
    private WebView _editorWebView;
    private MinutesViewModel _vm;
    private ToolbarItem _createSaveItem;

    public MinutesPage(MinutesViewModel viewModel)
    {
        InitializeComponent();
        _editorWebView = this.FindByName<WebView>("EditorWebView");
        _createSaveItem = this.FindByName<ToolbarItem>("CreateSaveToolbarItem");
        BindingContext = viewModel;
        // Null when the binding context is not a MinutesViewModel, which is why every handler
        // below checks _vm before use.
        _vm = BindingContext as MinutesViewModel;
        if (_vm != null)
        {
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            _vm.Access.PropertyChanged += OnAccessPropertyChanged;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Each appearance starts on the new-minutes flow.
        MinutesFlowToggle.IsToggled = false;
        _vm = BindingContext as MinutesViewModel;
        if (_vm != null)
        {
            // Removing before adding keeps exactly one subscription, since the constructor already
            // subscribed and OnDisappearing unsubscribes; without it, repeated appearances would
            // stack duplicate handlers.
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            _vm.Access.PropertyChanged -= OnAccessPropertyChanged;
            _vm.Access.PropertyChanged += OnAccessPropertyChanged;
            await _vm.LoadAsync();
            UpdateAccessState();
        }
        if (string.IsNullOrEmpty(_editorTemplateHtml))
        {
            try
            {
                using var stream = await FileSystem.OpenAppPackageFileAsync("bylaws_editor.html");
                using var reader = new StreamReader(stream);
                _editorTemplateHtml = await reader.ReadToEndAsync();
            }
            catch
            {
                // This minimal page defines only setContent and getContent, so the configureEditor
                // call made after navigation fails and is swallowed.
                _editorTemplateHtml = "<html><body><div id='editor'></div><script>function setContent(c){document.getElementById('editor').innerHTML=c;}function getContent(){return document.getElementById('editor').innerHTML;}</script></body></html>";
            }
        }
        // Cleared before the new source is set so that no script runs against a page being
        // replaced; Navigated sets it again and pushes the current revision, so a revision chosen
        // meanwhile still reaches the editor.
        _editorReady = false;
        _editorWebView.Source = new HtmlWebViewSource
        {
            Html = _editorTemplateHtml
        };
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
            _vm.Access.PropertyChanged -= OnAccessPropertyChanged;
        }
    }

    private void OnAccessPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PageAccessState.CanEdit))
        {
            // Dispatch runs the toolbar update on the page's dispatcher, whichever thread raised
            // the change.
            Dispatcher.Dispatch(UpdateAccessState);
        }
    }

    private void UpdateAccessState()
    {
        if (_createSaveItem != null)
        {
            // With no view model the item stays disabled.
            _createSaveItem.IsEnabled = _vm?.Access.CanEdit ?? false;
        }
    }

    private async void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the selected revision's HTML reaches the editor; the export and
        // template handlers below set this property too, which writes the same HTML back into the
        // editor.
        if (e.PropertyName == nameof(MinutesViewModel.SelectedRevisionHtml))
        {
            await RefreshEditorFromViewModelAsync();
        }
    }

    private async void EditorWebView_Navigated(object sender, WebNavigatedEventArgs e)
    {
        // Must be set before the two calls below, because both return immediately while the editor
        // is not ready.
        _editorReady = true;
        await ConfigureEditorAsync();
        if (_vm != null)
        {
            await SetEditorHtmlAsync(_vm.SelectedRevisionHtml ?? string.Empty);
        }
    }

    private async void EditorWebView_Navigating(object sender, WebNavigatingEventArgs e)
    {
        await EditorWebViewSecurity.RestrictNavigationAsync(e, _editorReady);
    }

    private async Task ConfigureEditorAsync()
    {
        if (!_editorReady)
        {
            return;
        }
        // Serializing produces quoted, escaped JavaScript string literals, so the texts can be
        // spliced into the script safely.
        var placeholder = JsonSerializer.Serialize("Meeting minutes document editor");
        var empty = JsonSerializer.Serialize("Start typing or paste the meeting minutes here...");
        var title = JsonSerializer.Serialize("Minutes Editor");
        var js = $"configureEditor({placeholder}, {empty}, {title});";
        try
        {
            await _editorWebView.EvaluateJavaScriptAsync(js);
        }
        catch
        {
        }
    }

    private async Task<string> GetEditorHtmlAsync()
    {
        if (!_editorReady)
        {
            return string.Empty;
        }
        try
        {
            // The script result arrives as a JSON string whose outer quotes the WebView has already
            // removed, so they are put back before it is decoded to a plain string; a null or empty
            // result, an unloaded page or any failure all return an empty string.
            var result = await _editorWebView.EvaluateJavaScriptAsync("getContent()");
            if (string.IsNullOrEmpty(result))
            {
                return string.Empty;
            }
            // For a result of <p>a\nb</p>, where \n is still an escape, the wrapped text
            // "<p>a\nb</p>" decodes to the HTML with a real newline.
            var content = JsonSerializer.Deserialize<string>('"' + result + '"');
            return content ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private async Task SetEditorHtmlAsync(string html)
    {
        if (!_editorReady)
        {
            return;
        }
        var serialized = JsonSerializer.Serialize(html ?? string.Empty);
        var js = $"setContent({serialized});";
        try
        {
            await _editorWebView.EvaluateJavaScriptAsync(js);
        }
        catch
        {
        }
    }

    private async Task RefreshEditorFromViewModelAsync()
    {
        if (_vm != null)
        {
            await SetEditorHtmlAsync(_vm.SelectedRevisionHtml ?? string.Empty);
        }
    }

    private async void OnCreateMeetingClicked(object sender, EventArgs e)
    {
        if (_vm == null)
        {
            return;
        }
        // The view model creates or loads the meeting first, and the editor is then refreshed from
        // whatever revision HTML that leaves selected.
        await _vm.CreateOrLoadMeetingAsync();
        await RefreshEditorFromViewModelAsync();
    }

    private void OnFlowToggled(object sender, ToggledEventArgs e)
    {
        MinutesNewFlow.IsVisible = !e.Value;
        MinutesPreviousFlow.IsVisible = e.Value;
        MinutesFlowTitle.Text = e.Value ? "Open previous meeting minutes" : "Start new meeting minutes";
        MinutesFlowDescription.Text = e.Value
            ? "Choose a group, meeting, and saved revision to review or update."
            : "Choose a group and meeting date to create the minutes record.";
        // Switching flows clears the current entry; the refresh that follows is not awaited, so
        // the toggle handler returns at once.
        _vm?.ClearEntryCommand.Execute(null);
        _ = RefreshEditorFromViewModelAsync();
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (_vm == null)
        {
            return;
        }
        // An unready editor or a failed script call yields an empty string, and that is what is
        // passed on to be saved.
        var html = await GetEditorHtmlAsync();
        await _vm.SaveRevisionAsync(html);
    }

    private async void OnExportHtmlClicked(object sender, EventArgs e)
    {
        if (_vm == null)
        {
            return;
        }
        var html = await GetEditorHtmlAsync();
        // The exported file is shared as the Word and PDF exports are; left in the export cache it is
        // deleted at the next start.
        if (await _vm.ExportHtmlAsync(html) is { } path)
        {
            await MinutesViewModel.ShareExportAsync(path, "Export meeting minutes HTML");
        }
    }

    private async void OnExportRtfClicked(object sender, EventArgs e)
    {
        if (_vm == null)
        {
            return;
        }
        var html = await GetEditorHtmlAsync();
        // Only a non-null path is shared; a null result skips sharing.
        if (await _vm.ExportRtfAsync(html) is { } path)
        {
            await MinutesViewModel.ShareExportAsync(path, "Export meeting minutes RTF");
        }
    }

    private async void OnExportDocxClicked(object sender, EventArgs e)
    {
        if (_vm == null)
        {
            return;
        }
        var html = await GetEditorHtmlAsync();
        // The Word and PDF commands read from the view model rather than taking an argument, so
        // the editor's HTML is copied into SelectedRevisionHtml first.
        _vm.SelectedRevisionHtml = html;
        await _vm.ExportDocxCommand.ExecuteAsync(null);
    }

    private async void OnExportPdfClicked(object sender, EventArgs e)
    {
        if (_vm == null)
        {
            return;
        }
        var html = await GetEditorHtmlAsync();
        _vm.SelectedRevisionHtml = html;
        await _vm.ExportPdfCommand.ExecuteAsync(null);
    }

    private async void OnSaveTemplateClicked(object sender, EventArgs e)
    {
        if (_vm == null)
        {
            return;
        }
        // The template is saved from the view model's current HTML, so the editor content is
        // copied there before the call.
        _vm.SelectedRevisionHtml = await GetEditorHtmlAsync();
        await _vm.SaveCurrentAsTemplateAsync();
    }
}
