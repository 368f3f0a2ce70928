// The platform's web view on this machine (part of stubs/Host, not CharitySync code): AngleSharp with
// its JavaScript engine loads the page the app gives a WebView, runs its scripts and the scripts the app
// evaluates, and raises navigation as a platform's web view does. `type` puts text into the page's
// editable area, as a user typing or pasting there.
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Js;
using AngleSharp.Scripting;
using Microsoft.Maui;
using Microsoft.Maui.Handlers;

namespace CharitySync.Host;

internal sealed class HostWebViewHandler() : ViewHandler<IWebView, object>(Mapper, Commands), IWebViewDelegate
{
    private static readonly PropertyMapper<IWebView, HostWebViewHandler> Mapper = new(ViewMapper)
    {
        [nameof(IWebView.Source)] = (handler, view) => view.Source?.Load(handler),
    };

    private static readonly CommandMapper<IWebView, HostWebViewHandler> Commands = new(ViewCommandMapper)
    {
        [nameof(IWebView.EvaluateJavaScriptAsync)] = (handler, _, argument) =>
        {
            var request = (EvaluateJavaScriptAsyncRequest)argument!;
            request.SetResult(handler.Evaluate(request.Script));
        },
    };

    private IBrowsingContext? _browser;
    private IDocument? _document;

    /// <summary>The page's editable area (else its body) as HTML.</summary>
    public string Text => Editable?.InnerHtml.Trim() ?? string.Empty;

    private AngleSharp.Dom.IElement? Editable => _document?.QuerySelector("[contenteditable=true]") ?? _document?.Body;

    public void Type(string html)
    {
        if (Editable is { } editable) editable.InnerHtml = html;
    }

    protected override object CreatePlatformView() => new();

    public void LoadHtml(string? html, string? baseUrl) => Open(baseUrl ?? "about:blank", html ?? string.Empty);

    public void LoadUrl(string? url) => HostConsole.Report("WebView", "load " + url);

    private async void Open(string url, string html)
    {
        if (VirtualView.Navigating(WebNavigationEvent.NewPage, url))
            return;
        _browser?.Dispose();
        _browser = BrowsingContext.New(Configuration.Default.WithJs());
        _document = await _browser.OpenAsync(response => response.Content(html).Address(url));
        VirtualView.Navigated(WebNavigationEvent.NewPage, url, WebNavigationResult.Success);
    }

    // The script's value as a platform web view hands it back: a string, or null for undefined.
    private string? Evaluate(string script) =>
        _document is null ? null : _browser!.GetService<JsScriptingService>()!.EvaluateScript(_document, script, "text/javascript", string.Empty)?.ToString();
}
