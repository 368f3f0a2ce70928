/*
 * Loads the leasing page layout and installs a PdfSharp font resolver that reads fonts from
 * embedded resources.
 */
using CharitySync.Helpers;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Fonts;

namespace CharitySync.Views;

public partial class LeasingView : ContentPage
{
    private LeasingViewModel ViewModel => BindingContext as LeasingViewModel ?? new LeasingViewModel();
    public LeasingView()
    {
        InitializeComponent();

        // Global, so each new LeasingView replaces the resolver for all PdfSharp rendering.
        GlobalFontSettings.FontResolver = new PdfFontResolver();
    }


}

internal class PdfFontResolver : IFontResolver
{
    public byte[] GetFont(string faceName)
    {
        const string pathFormat = "CharitySync.Resources.Fonts.{0}.ttf";
        var path = string.Format(pathFormat, faceName);
        var resourceStream = CharitySync.Resources.ResourcesHelper.OpenStream(path);
        using var ms = new System.IO.MemoryStream();
        resourceStream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Bold and italic are ignored; the family name becomes the face name, so "Arial" maps to
    /// CharitySync.Resources.Fonts.Arial.ttf in GetFont.
    /// </summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        return new FontResolverInfo(familyName);
    }
}
