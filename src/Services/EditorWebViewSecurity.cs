using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

/// <summary>
/// Allows only the bundled editor page inside the embedded WebView and routes
/// web and mail links out through the system launcher, so document markup
/// cannot navigate inside the editor.
/// </summary>
public static class EditorWebViewSecurity
{
    /// <summary>
    /// Scheme match ignores case, so "HTTPS" or "MailTo" links still reach the system launcher.
    /// </summary>
    private static readonly HashSet<string> ExternalSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        Uri.UriSchemeHttps,
        Uri.UriSchemeHttp,
        "mailto"
    };

    public static async Task RestrictNavigationAsync(WebNavigatingEventArgs navigation, bool editorReady)
    {
        ArgumentNullException.ThrowIfNull(navigation);

        // Before the bundled editor has signalled ready there is nothing to protect
        // yet, and cancelling the initial local navigation would break editor startup.
        if (!editorReady)
        {
            return;
        }

        // Once ready, every navigation is cancelled, including unparseable URLs and other schemes,
        // so the editor page can never be replaced.
        navigation.Cancel = true;

        if (!Uri.TryCreate(navigation.Url, UriKind.Absolute, out var uri)
            || !ExternalSchemes.Contains(uri.Scheme))
        {
            return;
        }

        // Only absolute http, https and mailto URLs get here; any launcher failure surfaces to the
        // awaiting caller.
        await Launcher.Default.OpenAsync(uri);
    }
}
