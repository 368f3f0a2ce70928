using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;

#if !ANDROID
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;
using PdfSharpPage = PdfSharp.Pdf.PdfPage;
using PdfSharpXGraphics = PdfSharp.Drawing.XGraphics;
using PdfSharpXFont = PdfSharp.Drawing.XFont;
using PdfSharpXPageOrientation = PdfSharp.PageOrientation;
#endif

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    public FinancialReportsView()
    {
        InitializeComponent();
    }
}
