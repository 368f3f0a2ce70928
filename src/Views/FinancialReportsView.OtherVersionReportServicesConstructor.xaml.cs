/*
 * Builds the financial reports page, passing the injected report, export and print services
 * straight to its view model.
 */
using CharitySync.Views.Controls;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    public FinancialReportsView(IReportService reports, IReportExportService exporter, ILabelPrintService printService)
    {
        this.InitializeComponent();
        this.RequireAdmin();
        // Set after InitializeComponent, so the elements loaded from markup inherit this view
        // model.
        this.BindingContext = new CharitySync.ViewModels.FinancialReportsViewModel(reports, exporter, printService);
    }
}
