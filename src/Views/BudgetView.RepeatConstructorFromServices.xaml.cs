/*
 * Builds the budget page from its XAML, then binds it to a view model taken from the app's service
 * container.
 */
using CharitySync.ViewModels;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Spreadsheet;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CharitySync.Views;

public partial class BudgetView : ContentPage
{
    public BudgetView()
    {
        InitializeComponent();
        // GetService gives null if the view model isn't registered, which leaves the page with no
        // binding source.
        BindingContext = ((App)App.Current).Services.GetService<BudgetViewModel>();
    }
}
