/*
 * Shows a financial reports page whose income summary table is built in code rather than in
 * markup. The constructor sets the view model as binding context, gives the table a six-column row
 * template, seeds the two date pickers from the view model's date strings and subscribes to its
 * property changes. The table's items are rebuilt each time the page appears and whenever one of
 * the listed report properties changes, with the row set chosen by the selected report type.
 */
using CharitySync.ViewModels;
using CharitySync.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    public FinancialReportsView(FinancialReportsViewModel viewModel)
    {
        BindingContext = viewModel;
        InitializeComponent();
        // IncomeTable only exists after InitializeComponent has run, so the template has to be
        // assigned after that call.
        IncomeTable.ItemTemplate = CreateIncomeRowTemplate();
        
        // Initialize date fields with proper date parsing in the code-behind
        InitializeDateFields(viewModel);
        
        // After this subscription, report changes in the view model refresh the table without the
        // page having to reappear.
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Rebuilding on each appearance makes the table show current data when the user returns to
        // the page.
        IncomeTable.ItemsSource = BuildIncomeRows();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these property names trigger a rebuild; any other change, such as IncomePeriod,
        // leaves the table as it is.
        if (e.PropertyName is nameof(FinancialReportsViewModel.SelectedReportType)
            or nameof(FinancialReportsViewModel.Journals)
            or nameof(FinancialReportsViewModel.Funds)
            or nameof(FinancialReportsViewModel.IncomeEntries)
            or nameof(FinancialReportsViewModel.NetAssetsBalanceDate)
            or nameof(FinancialReportsViewModel.IncomeByMonth)
            or nameof(FinancialReportsViewModel.IncomeByType)
            or nameof(FinancialReportsViewModel.IncomeByFund))
        {
            IncomeTable.ItemsSource = BuildIncomeRows();
        }
    }

    private IEnumerable<IncomeReportSummaryRow> BuildIncomeRows()
    {
        var vm = BindingContext as FinancialReportsViewModel;
        // If the binding context is not this view model type, the table is left empty instead of
        // throwing.
        if (vm is null)
        {
            return Enumerable.Empty<IncomeReportSummaryRow>();
        }

        // Matching ignores case, so "income by type" also selects this branch; any other value,
        // including null, falls through to the monthly rows.
        if (string.Equals(vm.SelectedReportType, "Income by Type", StringComparison.OrdinalIgnoreCase))
        {
            return vm.IncomeByType;
        }

        if (string.Equals(vm.SelectedReportType, "Funds", StringComparison.OrdinalIgnoreCase))
        {
            return vm.IncomeByFund;
        }

        // Monthly items carry only period, total and attendance, so their type and fund columns
        // stay blank and the entry count column shows 0.
        return vm.IncomeByMonth.Select(item => new IncomeReportSummaryRow
        {
            Period = item.Period,
            IncomeType = string.Empty,
            Fund = string.Empty,
            EntryCount = 0,
            Total = item.Total,
            Attendance = item.Attendance,
        });
    }

    /// <summary>
    /// Builds the row layout for the income summary table
    /// </summary>
    private static DataTemplate CreateIncomeRowTemplate()
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid { ColumnSpacing = 8, Padding = new Thickness(4) };
            // The six equal star columns line up with the six labels below: period, total, type,
            // fund, count and attendance.
            for (var column = 0; column < 6; column++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            }

            var periodLabel = new Label();
            periodLabel.SetBinding(Label.TextProperty, static (IncomeReportSummaryRow row) => row.Period);
            grid.Add(periodLabel, 0, 0);

            var totalLabel = new Label();
            totalLabel.SetBinding(Label.TextProperty, static (IncomeReportSummaryRow row) => row.Total);
            grid.Add(totalLabel, 1, 0);

            var incomeTypeLabel = new Label();
            incomeTypeLabel.SetBinding(Label.TextProperty, static (IncomeReportSummaryRow row) => row.IncomeType);
            grid.Add(incomeTypeLabel, 2, 0);

            var fundLabel = new Label();
            fundLabel.SetBinding(Label.TextProperty, static (IncomeReportSummaryRow row) => row.Fund);
            grid.Add(fundLabel, 3, 0);

            var entryCountLabel = new Label();
            entryCountLabel.SetBinding(Label.TextProperty, static (IncomeReportSummaryRow row) => row.EntryCount);
            grid.Add(entryCountLabel, 4, 0);

            var attendanceLabel = new Label();
            attendanceLabel.SetBinding(Label.TextProperty, static (IncomeReportSummaryRow row) => row.Attendance);
            grid.Add(attendanceLabel, 5, 0);

            return grid;
        });
    }

    /// <summary>
    /// Initializes the date fields with proper date parsing from the ViewModel
    /// </summary>
    private void InitializeDateFields(FinancialReportsViewModel viewModel)
    {
        // Parse the balance date from the ViewModel into the date picker
        if (DateTime.TryParse(viewModel.NetAssetsBalanceDate, out var balanceDate))
        {
            // A picker is only set when its string parses under the current culture; otherwise it
            // keeps its default date.
            NetAssetsDatePicker.Date = balanceDate;
        }
        
        // Parse the income period from the ViewModel into the date picker
        if (DateTime.TryParse(viewModel.IncomePeriod, out var incomePeriod))
        {
            IncomePeriodPicker.Date = incomePeriod;
        }
    }
}
