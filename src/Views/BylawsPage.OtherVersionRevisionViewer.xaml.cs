/*
 * Code-behind for a bylaws page that previews, edits and versions a bylaws document, and lists its
 * saved versions. Opening a document stores it as the view model's ActiveDocument, and the other
 * handlers return early until one is set. Document HTML comes from KreuzungWorkspaceService when
 * the document has a KreuzungDocumentId, otherwise from repository paragraphs rendered by
 * BylawsDocxExportService. A segment control switches between preview (0), editor (1), web viewer
 * (2) and history (3). When a load throws, the exception is caught and the content already shown
 * stays in place.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.Controls;
using CharitySync.Data.Repositories;
using CharitySync.ViewModels;
using Microsoft.Maui.Dispatching;

namespace CharitySync.Views;

public partial class BylawsPage : ContentPage
{
    /// <summary>
    /// Supplies the page title, the ActiveDocument and the SelectedRevision that the handlers
    /// share.
    /// </summary>
    private readonly BylawsViewModel _viewModel;
    /// <summary>
    /// Source of paragraphs, properties and version rows for documents without a
    /// KreuzungDocumentId.
    /// </summary>
    private readonly IBylawsRepository _repo;

    /// <summary>Parameter-less constructor required for XAML designer/source parsing.</summary>
    public BylawsPage() : this(App.Services.GetRequiredService<BylawsViewModel>(), App.Services.GetRequiredService<IBylawsRepository>()) { }

    /// <summary>
    /// Binds the page to the view model and builds the history list's item template in code, so
    /// each history row comes from CreateRevisionItemTemplate.
    /// </summary>
    public BylawsPage(BylawsViewModel viewModel, IBylawsRepository repo)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _repo = repo;
        BindingContext = _viewModel;
        Title = _viewModel.PageTitle;
        BylawsHistoryList.ItemTemplate = CreateRevisionItemTemplate();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs each time the page appears, so the view model reloads after returning from other
        // pages.
        await _viewModel.LoadAsync();
    }

    private async void OnOpenClicked(object? sender, EventArgs e)
    {
        // Only a Button whose CommandParameter is a BylawsDocumentEntity opens a document;
        // anything else is ignored.
        if ((sender as Button)?.CommandParameter is not BylawsDocumentEntity d) return;
        _viewModel.ActiveDocument = d;
        SaveBanner.IsVisible = false;
        // Starts the web viewer early; LoadViewer sets its source only on the first call.
        LoadViewer();
        // If the HTML load fails, the preview keeps its previous HTML, but the preview segment is
        // still selected and shown.
        try { BylawsDocumentPreview.Html = await LoadDocumentHtml(d); } catch { }
        BylawsViewSegment.SelectedIndex = 0;
        BylawsContentStack.IsVisible = true;
    }

    private async void OnEditClicked(object sender, EventArgs e)
    {
        if (_viewModel.ActiveDocument == null) return;
        // Focus is queued on the main thread, so it runs after this handler yields rather than
        // before the HTML load.
        MainThread.BeginInvokeOnMainThread(() => RichEditor.Focus());
        try
        {
            // Load HTML from Kreuzung document API or legacy paragraph-based doc
            var html = await Task.Run(() => LoadDocumentHtml(_viewModel.ActiveDocument));
            RichEditor.Html = html;
        }
        catch { }
        // Index 1 selects the editor segment, the same index that makes BylawsViewRouteView
        // visible.
        BylawsViewSegment.SelectedIndex = 1;
    }

    // ---- Document viewer ----

    private bool _viewerLoaded;
    private void LoadViewer()
    {
        // The WebView source is set once; the flag is only set after the assignment succeeds, so a
        // failure lets a later call try again.
        if (_viewerLoaded) return;
        try
        {
            // The viewer page is served by the local web server at its base URL plus /viewer.html.
            BylawsDocWebView.Source = new UrlWebViewSource
            {
                Url = WebServerService.Instance.BaseUrl + "/viewer.html",
            };
            _viewerLoaded = true;
        }
        catch { }
    }

    private void OnViewerSegmentChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A selection that is not an int falls back to 0, the preview segment.
        var idx = e.CurrentSelection.FirstOrDefault() is int i ? i : 0;
        BylawsViewScroll.IsVisible = idx == 0;
        BylawsViewRouteView.IsVisible = idx == 1;
        BylawsViewWebView.IsVisible = idx == 2;
        BylawsViewHistoryView.IsVisible = idx == 3;
        // The web viewer and history are loaded lazily, only when their segment is chosen; the
        // history load is not awaited.
        if (idx == 2) LoadViewer();
        if (idx == 3) _ = LoadHistoryAsync();
    }

    private async void OnDocumentRevisionPicked(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not string label || _viewModel.ActiveDocument == null) return;
        // The "(current)" label maps to null, which means the live document rather than a named
        // revision.
        _viewModel.SelectedRevision = label == "(current)" ? null : label;
        try
        {
            var doc = _viewModel.ActiveDocument;
            // With no revision selected, this goes through the same path as opening the document;
            // otherwise it fetches the named revision.
            var html = _viewModel.SelectedRevision == null
                ? await LoadDocumentHtml(doc)
                : await LoadRevisionHtml(doc, _viewModel.SelectedRevision);
            BylawsDocumentPreview.Html = html;
        }
        catch { }
    }

    /// <summary>Loads document HTML from Kreuzung API or legacy paragraph source.</summary>
    private async Task<string> LoadDocumentHtml(BylawsDocumentEntity doc)
    {
        // Documents with a KreuzungDocumentId are read through the workspace service; all others
        // are rendered from their stored paragraphs.
        if (doc.KreuzungDocumentId is { } docId)
        {
            var ws = App.Services.GetRequiredService<KreuzungWorkspaceService>();
            return await ws.GetDocumentHtmlAsync(docId);
        }
        var paras = await _repo.GetParagraphsAsync(doc.Id);
        return BylawsDocxExportService.ToDocumentHtml(doc, paras);
    }

    private async Task<string> LoadRevisionHtml(BylawsDocumentEntity doc, string revLabel)
    {
        if (doc.KreuzungDocumentId is { } docId)
        {
            var ws = App.Services.GetRequiredService<KreuzungWorkspaceService>();
            return await ws.GetRevisionHtmlAsync(docId, revLabel);
        }
        // Documents without a KreuzungDocumentId have no revision source, so a fixed notice is
        // shown instead.
        return "<p>Revision history not available for this document.</p>";
    }

    // ---- History view ----

    private async Task LoadHistoryAsync()
    {
        // With no active document, the list is cleared so rows from a previous document are not
        // left showing.
        if (_viewModel.ActiveDocument is not { } doc) { BylawsHistoryList.ItemsSource = null; return; }
        try
        {
            List<CharitySync.Data.Entities.BylawsVersionEntity> versions;
            if (doc.KreuzungDocumentId is { } docId)
            {
                versions = await _repo.GetVersionsByKreuzungDocIdAsync(docId);
            }
            else
            {
                versions = await _repo.GetVersionsAsync(doc.Id);
            }
            // Each row is numbered from the list's size downward, so three versions get labels 3,
            // 2 and 1 in list order; a missing author shows as "(unknown)" and a missing summary
            // as an empty string.
            var labels = versions
                .Select((v, i) => new { Label = versions.Count - i, CreatedUtc = v.SavedOn, AuthorDisplayName = v.SavedBy ?? "(unknown)", DiffSummary = v.DiffSummary ?? "" })
                .ToList();
            // ItemsSource is assigned on the main thread because the list is bound to the UI.
            MainThread.BeginInvokeOnMainThread(() => BylawsHistoryList.ItemsSource = labels);
        }
        catch { }
    }

    private object? FindResource(string key)
    {
        // Looks in page resources first, then in application resources, and returns null if
        // neither has the key.
        if (Resources.TryGetValue(key, out var value)) return value;
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }

    private DataTemplate CreateRevisionItemTemplate() => new DataTemplate(() =>
    {
        var createdLabel = new Label { FontAttributes = FontAttributes.Bold };
        createdLabel.SetBinding(Label.TextProperty,
            new Binding("CreatedUtc", converter: FindResource("UtcToLocalDateTimeConverter") as IValueConverter));

        var authorLabel = new Label { Style = FindResource("AppSecondaryTextStyle") as Style };
        authorLabel.SetBinding(Label.TextProperty, new Binding("AuthorDisplayName", stringFormat: "Saved by {0}"));

        var diffLabel = new Label
        {
            Style = FindResource("AppSecondaryTextStyle") as Style,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        diffLabel.SetBinding(Label.TextProperty, new Binding("DiffSummary"));

        var emptyLabel = new Label
        {
            Text = "Empty revision — no document text was saved",
            FontAttributes = FontAttributes.Bold,
            IsVisible = false,
        };
        emptyLabel.SetDynamicResource(Label.TextColorProperty, "ThemeDanger");
        // The warning stays hidden unless the row's bound HtmlContent equals the empty string, and
        // the trigger then makes it visible.
        var emptyTrigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding("HtmlContent"),
            Value = "",
        };
        emptyTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = true });
        emptyLabel.Triggers.Add(emptyTrigger);

        var details = new VerticalStackLayout { Spacing = 3 };
        details.Add(createdLabel);
        details.Add(authorLabel);
        details.Add(diffLabel);
        details.Add(emptyLabel);

        var openButton = new Button
        {
            Text = "Open",
            Style = FindResource("AppCompactActionButtonStyle") as Style,
        };
        // Every row built from this template wires its Open button to OnOpenRevisionClicked.
        openButton.Clicked += OnOpenRevisionClicked;

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
        };
        // The details take the star column and fill the remaining width, while the button keeps
        // its natural size in the auto column.
        grid.Add(details, 0);
        grid.Add(openButton, 1);

        var border = new Border
        {
            StrokeShape = new RoundRectangle(),
            Padding = 12,
            Content = grid,
        };
        border.SetDynamicResource(Border.StrokeProperty, "ThemeBorderBrush");
        border.SetDynamicResource(VisualElement.BackgroundProperty, "ThemeSurfaceSubtleBrush");
        return border;
    });

    private async void OnCreateVersionClicked(object sender, EventArgs e)
    {
        if (_viewModel.ActiveDocument == null) return;

        var name = await DisplayPromptAsync("Create Version", "Version label:");
        // Null means the prompt was cancelled; an empty label is still accepted.
        if (name is null) return;

        var doc = _viewModel.ActiveDocument;
        try
        {
            if (doc.KreuzungDocumentId is { } docId)
            {
                // Kreuzung-backed: the current collab doc is only shown in the preview. No named
                // revision is saved for it, so no "Version Created" banner is shown.
                var ws = App.Services.GetRequiredService<KreuzungWorkspaceService>();
                var html = await ws.GetDocumentHtmlAsync(docId);
                if (!string.IsNullOrEmpty(html))
                {
                    BylawsDocumentPreview.Html = html;
                }
                return;
            }
            else
            {
                // Legacy paragraph-based save (creates a named version snapshot)
                var paras = await _repo.GetParagraphsAsync(doc.Id);
                var props = await _repo.GetPropertiesAsync(doc.Id);
                await _repo.SaveVersionAsync(doc.Id, paras, props, "",
                    name, "");
                // The history list and then the view model are reloaded, so the new snapshot
                // appears in both.
                await LoadHistoryAsync();
                await _viewModel.LoadAsync();
            }

            // Only the paragraph-based branch reaches this point, because the Kreuzung branch
            // returns early.
            SaveBanner.Title = "Version Created";
            SaveBanner.Message = $"Label: {name}";
            SaveBanner.IsVisible = true;
        }
        catch { }
    }

    private async void OnOpenRevisionClicked(object? sender, EventArgs e)
    {
        // The row's BindingContext must be a MeetingMinutesRevisionEntity, otherwise the click
        // does nothing.
        if ((sender as Button)?.BindingContext is not MeetingMinutesRevisionEntity v) return;
        try
        {
            // A null or empty HtmlContent fails the length test, so it shows the placeholder; any
            // other value is decompressed before being shown.
            BylawsDocumentPreview.Html = v.HtmlContent?.Length > 0
                ? CharitySync.Data.HtmlCompression.Decompress(v.HtmlContent)
                : "<p>Empty revision — no document text was saved</p>";
            BylawsViewSegment.SelectedIndex = 0;
        }
        catch { }
    }
}
