/*
 * Page whose bindings resolve against a report view model, either passed in or built here.
 */
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    public FinancialReportsView(FinancialReportsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    /// <summary>
    /// Creates new database, report and folder-picker service instances for every page made this
    /// way.
    /// </summary>
    public FinancialReportsView()
        : this(new FinancialReportsViewModel(new DatabaseService(), new ReportService(), new FolderPickerService()))
    {
    }
}
