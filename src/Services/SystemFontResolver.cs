using PdfSharp.Fonts;

namespace CharitySync.Services;

/// <summary>
/// Off Windows PDFsharp finds no fonts of its own: the faces the exports name ("Arial") are set in a
/// sans-serif font file of the system (Liberation Sans or DejaVu Sans).
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    private static readonly string[] FontFolders = ["/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", "/System/Library/Fonts"];

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => new(isBold ? "Bold" : "Regular");

    public byte[]? GetFont(string faceName)
    {
        var names = faceName == "Bold"
            ? new[] { "LiberationSans-Bold.ttf", "DejaVuSans-Bold.ttf", "Arial Bold.ttf" }
            : new[] { "LiberationSans-Regular.ttf", "DejaVuSans.ttf", "Arial.ttf" };
        foreach (var name in names)
            foreach (var folder in FontFolders.Where(Directory.Exists))
                if (Directory.EnumerateFiles(folder, name, SearchOption.AllDirectories).FirstOrDefault() is { } path)
                    return File.ReadAllBytes(path);
        return null;
    }
}
