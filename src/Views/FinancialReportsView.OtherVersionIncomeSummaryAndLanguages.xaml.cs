/*
 * Displays a financial report page whose income and expense grids are filled from a view model,
 * with income language names relabelled for the current culture. On appearing, the income filter
 * bar's fund and language lookups are made ready, the view model loads, and ApplyReport copies
 * each view-model row collection into a page-owned list. ApplyReport then binds the grids to those
 * lists, relabels languages, and resets every grid selection before applying visibility. The view
 * model's SelectedView changes re-run visibility alone, without reloading data.
 */
using System.ComponentModel;
using System.Globalization;
using CharitySync.Services;
using CharitySync.ViewModels;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    private readonly FinancialReportsViewModel _viewModel;
    private readonly IAppLocalizer _localizer;
    /// <summary>
    /// The four row lists are page-owned copies; ApplyReport clears and refills them and rebinds
    /// the grids to these same list instances.
    /// </summary>
    private readonly List<IncomeReportSummaryRow> _incomeSummaryRows = new();
    private readonly List<IncomeReportDetailRow> _incomeDetailRows = new();
    private readonly List<ExpenseReportSummaryRow> _expenseSummaryRows = new();
    private readonly List<ExpenseReportDetailRow> _expenseDetailRows = new();
    private readonly List<SummaryCard> _summaryCards = new();
    /// <summary>
    /// Normalized name of the culture the language labels were last rendered in, used to skip
    /// relabelling when nothing changed.
    /// </summary>
    private string _incomeLanguageCultureName;

    public FinancialReportsView(FinancialReportsViewModel viewModel, IAppLocalizer localizer)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _viewModel = viewModel;
        _localizer = localizer;
        // Seeding this with the current culture means the first ApplyReport under an unchanged
        // culture leaves the language labels as loaded.
        _incomeLanguageCultureName = NormalizeCultureName(localizer.CurrentCulture.Name);
        incomeFilterBar.SetLocalizer?.Invoke(_localizer);
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
    }

    /// <summary>
    /// Filters are made ready before LoadAsync so that ApplyReport sees populated lookups.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await EnsureIncomeFiltersReadyAsync();
        await _viewModel.LoadAsync();
        ApplyReport();
    }

    /// <summary>
    /// Six equal star columns, one bound label per summary property in row 0; grid.Add takes the
    /// column before the row.
    /// </summary>
    private static DataTemplate CreateIncomeSummaryRowTemplate()
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                }
            };

            var periodLabel = new Label();
            periodLabel.SetBinding(Label.TextProperty, nameof(IncomeReportSummaryRow.Period));
            grid.Add(periodLabel, 0, 0);

            var incomeTypeLabel = new Label();
            incomeTypeLabel.SetBinding(Label.TextProperty, nameof(IncomeReportSummaryRow.IncomeType));
            grid.Add(incomeTypeLabel, 1, 0);

            var fundLabel = new Label();
            fundLabel.SetBinding(Label.TextProperty, nameof(IncomeReportSummaryRow.Fund));
            grid.Add(fundLabel, 2, 0);

            var attendanceLabel = new Label();
            attendanceLabel.SetBinding(Label.TextProperty, nameof(IncomeReportSummaryRow.Attendance));
            grid.Add(attendanceLabel, 3, 0);

            var entryCountLabel = new Label();
            entryCountLabel.SetBinding(Label.TextProperty, nameof(IncomeReportSummaryRow.EntryCount));
            grid.Add(entryCountLabel, 4, 0);

            var totalLabel = new Label();
            totalLabel.SetBinding(Label.TextProperty, nameof(IncomeReportSummaryRow.Total));
            grid.Add(totalLabel, 5, 0);

            return grid;
        });
    }

    private async Task EnsureIncomeFiltersReadyAsync()
    {
        incomeFilterBar.LanguageSource?.Invoke();

        // If FundSource is null the comparison is false and no load is attempted; otherwise
        // loading repeats while the list is empty and stops when the loader returns false.
        while (incomeFilterBar.FundSource?.Invoke()?.Count == 0)
        {
            if (!await incomeFilterBar.EnsureFundRowsLoadedAsync())
            {
                break;
            }
        }

        // The negated nullable result loads languages only when the source exists and no item has
        // a null Value; an empty list also triggers a load, while a null source does not.
        if (!incomeFilterBar.LanguageSource?.Invoke()?.Any(item => item.Value == null) == true)
        {
            await incomeFilterBar.EnsureLanguageRowsLoadedAsync();
        }

        ApplyIncomeFilterLookups();
    }

    private void EnsureIncomeLanguageRowsLocalized(CultureInfo? cultureInfo = null)
    {
        var targetCulture = cultureInfo ?? _localizer.CurrentCulture;
        var normalizedCulture = NormalizeCultureName(targetCulture.Name);
        // Example: stored "en-ZA" and target "en-ZA" return at once; switching to "af-ZA" relabels
        // both the options and the detail rows.
        if (_incomeLanguageCultureName == normalizedCulture)
            return;

        // ToDictionary throws if two language rows share an Id; the map is taken before
        // SetLanguageRows replaces the rows.
        var languageMap = _viewModel.Languages.ToDictionary(item => item.Id, item => item.Value);
        _viewModel.SetLanguageRows(_viewModel.Languages.Select(item => new SearchFilterBarViewModel.SelectOption
        {
            Id = item.Id,
            Value = item.Value,
            Display = GetLanguageDisplayName(item.Id, item.Value, targetCulture)
        }));

        foreach (var row in _incomeDetailRows)
        {
            // Detail rows without a LanguageId, or with an Id absent from the map, keep their
            // existing LanguageName.
            if (row.LanguageId.HasValue && languageMap.TryGetValue(row.LanguageId.Value, out var languageValue))
            {
                row.LanguageName = GetLanguageDisplayName(row.LanguageId.Value, languageValue, targetCulture);
            }
        }

        // Recorded only after relabelling, so a repeat call for the same culture is a no-op.
        _incomeLanguageCultureName = normalizedCulture;
    }

    private static string NormalizeCultureName(string? cultureName)
    {
        // Null or blank names fall back to "en-ZA"; others are trimmed, so " af-ZA " becomes
        // "af-ZA".
        return string.IsNullOrWhiteSpace(cultureName) ? "en-ZA" : cultureName.Trim();
    }

    private string GetLanguageDisplayName(int languageId, string fallbackValue, CultureInfo cultureInfo)
    {
        // Ids 1 to 5 look up a resource key with the stored Value as fallback; any other Id
        // returns that Value directly.
        return languageId switch
        {
            1 => _localizer.GetString(cultureInfo, "Languages.English", fallbackValue),
            2 => _localizer.GetString(cultureInfo, "Languages.Afrikaans", fallbackValue),
            3 => _localizer.GetString(cultureInfo, "Languages.Zulu", fallbackValue),
            4 => _localizer.GetString(cultureInfo, "Languages.BilingualEnglishAfrikaans", fallbackValue),
            5 => _localizer.GetString(cultureInfo, "Languages.NA", fallbackValue),
            _ => fallbackValue
        };
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FinancialReportsViewModel.SelectedView))
            ApplyVisibility();
    }

    private void ApplyReport()
    {
        _incomeSummaryRows.Clear();
        // Lookups are applied between the summary and detail copies, so they run against the fresh
        // summary rows but the previous detail rows.
        _incomeSummaryRows.AddRange(_viewModel.IncomeSummaryRows);
        ApplyIncomeFilterLookups();
        _incomeDetailRows.Clear();
        _incomeDetailRows.AddRange(_viewModel.IncomeDetailRows);
        _expenseSummaryRows.Clear();
        _expenseSummaryRows.AddRange(_viewModel.ExpenseSummaryRows);
        _expenseDetailRows.Clear();
        _expenseDetailRows.AddRange(_viewModel.ExpenseDetailRows);
        incomeSummaryGrid.ItemsSource = _incomeSummaryRows;
        incomeDetailGrid.ItemsSource = _incomeDetailRows;
        // Runs after the detail rows are copied, so a culture change relabels the rows now bound
        // to the grid.
        EnsureIncomeLanguageRowsLocalized();
        if (sankeyView != null)
        {
            sankeyView.SourceFilter = _viewModel.SankeyIncomeType;
            sankeyView.SetLocalizer?.Invoke(_localizer);
        }
        incomeFilterBar.ApplyFilter?.Invoke();
        expenseSummaryGrid.ItemsSource = _expenseSummaryRows;
        expenseDetailGrid.ItemsSource = _expenseDetailRows;
        ApplySummary();
        // Selections are cleared after all four grids are rebound, so none points at a row from
        // the previous load.
        ClearIncomeDetailSelection();
        ClearIncomeSummarySelection();
        ClearExpenseSummarySelection();
        ClearExpenseDetailSelection();
        ApplyVisibility();
    }
}
