using System.Net;

namespace CharitySync.Services;

/// <summary>
/// Older revisions were stored with their markup HTML-encoded (&amp;lt;p&amp;gt;...). The editor needs
/// the markup itself, so such text is decoded once; ordinary HTML is returned unchanged.
/// </summary>
public static class RichDocumentContentNormalizer
{
    public static string NormalizeLegacyEncodedHtml(string? html)
    {
        if (string.IsNullOrEmpty(html))
            return string.Empty;
        return !html.Contains('<') && html.Contains("&lt;", StringComparison.OrdinalIgnoreCase)
            ? WebUtility.HtmlDecode(html)
            : html;
    }
}
