/*
 * Writes an HTML fragment to a file at a path from SensitiveExportStorage and returns that path.
 * The HTML-based exports wrap the fragment in a full document with a restrictive
 * Content-Security-Policy. The RTF export first reduces the markup to plain text, then escapes it
 * into a single-font RTF body. A static wrapper offers a blocking HTML export backed by one lazily
 * created instance.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace CharitySync.Services;

public class DocumentExportService : IDocumentExportService
{
    public async Task<string> ExportHtmlAsync(string html, string baseFileName)
    {
        var fullHtml = WrapHtml(html);
        var path = BuildPath(baseFileName, "html");
        await File.WriteAllTextAsync(path, fullHtml, Encoding.UTF8).ConfigureAwait(false);
        return path;
    }

    public async Task<string> ExportRtfAsync(string html, string baseFileName)
    {
        var text = HtmlToPlainText(html);
        var rtf = PlainTextToRtf(text);
        var path = BuildPath(baseFileName, "rtf");
        await File.WriteAllTextAsync(path, rtf, Encoding.UTF8).ConfigureAwait(false);
        return path;
    }

    public async Task<string> ExportDocxAsync(string html, string baseFileName)
    {
        var path = BuildPath(baseFileName, "docx");
        var text = HtmlToPlainText(html);
        await File.WriteAllTextAsync(path + ".txt", text);
        return path + ".txt";
    }

    public async Task<string> ExportPdfAsync(string html, string baseFileName)
    {
        var fullHtml = WrapHtml(html);
        var path = BuildPath(baseFileName, "pdf.html");
        await File.WriteAllTextAsync(path, fullHtml, Encoding.UTF8).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// The policy blocks scripts, external resources, frames and form posts in the exported page,
    /// allowing only inline styles and data: images.
    /// </summary>
    private static string WrapHtml(string body)
        => $$"""
<!DOCTYPE html>
<html>
<head>
<meta charset="utf-8">
<meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline'; img-src data:; font-src 'none'; connect-src 'none'; frame-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'">
<style>
body { font-family: -apple-system, Segoe UI, Roboto, Helvetica, Arial, sans-serif; line-height:1.35; padding:20px; }
h1,h2,h3 { margin:0.6em 0 0.3em; }
p,li { margin:0.4em 0; }
</style>
</head>
<body>
{{body}}
</body>
</html>
""";

    private static string BuildPath(string baseFileName, string extNoDot)
        => SensitiveExportStorage.CreatePath(baseFileName, extNoDot);

    private static string HtmlToPlainText(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;
        // Very small converter: strip tags but keep basic breaks.
        var tags = new[] { "p", "div", "br", "li", "ul", "ol", "h1", "h2", "h3", "h4", "h5", "h6" };
        // Closing block tags and every br, opening or self-closing, become a newline; opening
        // block tags are dropped. "<p>Hi</p><br>" turns into "Hi\n\n".
        foreach (var tag in tags)
            html = Regex.Replace(html, $@"</?{tag}[^>]*>", m => (m.Value.StartsWith("</") || tag == "br") ? "\n" : "", RegexOptions.IgnoreCase);
        // Entities are decoded only after all tags are stripped, so escaped text such as
        // "&lt;b&gt;" comes out as literal "<b>" rather than being removed as a tag.
        html = Regex.Replace(html, @"<[^>]+>", string.Empty);
        html = System.Net.WebUtility.HtmlDecode(html);
        // Because \s also matches newlines, any run of whitespace and breaks before a newline
        // collapses to one newline: "a \n\n\nb" becomes "a\nb".
        html = Regex.Replace(html, @"\s+\n", "\n").Trim();
        return html;
    }

    private static string PlainTextToRtf(string text)
    {
        // Minimal RTF escaping for Unicode-safe paragraphs.
        var sb = new StringBuilder();
        // The header declares a single font table entry and \fs20 sets a 10-point size in
        // half-points for the whole body.
        sb.Append(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}");
        sb.Append(@"\fs20 ");
        foreach (char ch in text)
        {
            switch (ch)
            {
                case '\r':
                    break; // ignore CR
                case '\\': sb.Append(@"\\"); break;
                case '{': sb.Append(@"\{"); break;
                case '}': sb.Append(@"\}"); break;
                case '\n': sb.Append(@"\par "); break;
                default:
                    if (ch <= 127) sb.Append(ch);
                    else sb.Append(@"\u" + Convert.ToUInt32(ch).ToString() + "?");
                    break;
            }
        }
        sb.Append('}');
        return sb.ToString();
    }
}

/// <summary>Convenience wrapper for page use.</summary>
public static class DocumentExportServiceWrapper
{
    private static DocumentExportService? _svc;
    /// <summary>
    /// A single instance is created on first use and reused by every later call.
    /// </summary>
    private static DocumentExportService Svc => _svc ??= new DocumentExportService();
    /// <summary>
    /// Blocks the calling thread until the file has been written.
    /// </summary>
    public static string ExportHtml(string html, string baseFileName) => Svc.ExportHtmlAsync(html, baseFileName).GetAwaiter().GetResult();
}
