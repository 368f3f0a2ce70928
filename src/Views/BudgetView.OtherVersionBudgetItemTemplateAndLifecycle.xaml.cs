using System.ComponentModel;
using System.Linq;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class BudgetView : ContentPage
{
    /// <summary>Number of month cells per budget item row.</summary>
    private const int MonthColumnCount = 12;

    public BudgetView(BudgetViewModel viewModel, SearchFilterBarViewModel searchFilterBar, ColumnPickerViewModel columnPicker)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _searchFilterBar = searchFilterBar;
        _columnPicker = columnPicker;

        BudgetItemsCollectionView.ItemTemplate = CreateBudgetItemTemplate();

        // These lambdas are async void, so an exception thrown in either handler is not returned
        // to the view model.
        viewModel.OnAppearingCalled += async () => await OnBudgetViewModelAppearing();
        viewModel.OnDisappearingCalled += async () => await OnBudgetViewModelDisappearing();

        // Subscribe to resize so the overlay layout updates when the window changes size
        this.SizeChanged += OnPageSizeChanged;
    }

    /// <summary>
    /// True while the page is shown; rebuild paths check this flag and skip when false.
    /// </summary>
    private volatile bool _isAppearing;

    /// <summary>Column signature of the current budget layout (month labels / order).</summary>
    private string? _lmmColumnSignature;

    /// <summary>Column signature of the current EFT layout.</summary>
    private string? _eftColumnSignature;

    /// <summary>
    /// Row template for a budget item: category, frequency, annual budget,
    /// expense YTD, under/over and one cell per month. Month captions and
    /// month order are read from the page's <see cref="BudgetViewModel"/>.
    /// </summary>
    private DataTemplate CreateBudgetItemTemplate()
    {
        // Looked up once, before the template exists; if the resource is missing or is not an
        // IMultiValueConverter, the month amount bindings run with no converter.
        var monthAmountConverter = Resources.TryGetValue("MonthAmountConverter", out var converter)
            ? converter as IMultiValueConverter
            : null;

        return new DataTemplate(() =>
        {
            var row = new HorizontalStackLayout();

            var category = new Entry();
            category.SetBinding(Entry.TextProperty, new Binding(nameof(BudgetItemEntity.Category), BindingMode.TwoWay));
            row.Children.Add(category);

            var frequencyPaid = new Entry();
            frequencyPaid.SetBinding(Entry.TextProperty, new Binding(nameof(BudgetItemEntity.FrequencyPaid), BindingMode.TwoWay));
            row.Children.Add(frequencyPaid);

            var budgetAnnualAmount = new Entry();
            budgetAnnualAmount.SetBinding(Entry.TextProperty, new Binding(nameof(BudgetItemEntity.BudgetAnnualAmount), BindingMode.TwoWay));
            row.Children.Add(budgetAnnualAmount);

            var expenseYtd = new Entry();
            expenseYtd.SetBinding(Entry.TextProperty, new Binding(nameof(BudgetItemEntity.ExpenseYTD), BindingMode.TwoWay));
            row.Children.Add(expenseYtd);

            var underOver = new Label();
            underOver.SetBinding(Label.TextProperty, new Binding(nameof(BudgetItemEntity.UnderOver)));
            row.Children.Add(underOver);

            // The month captions and order come from the ancestor BudgetViewModel, not from the
            // row's budget item, so every row shares one caption set and one month order.
            var vmSource = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(BudgetViewModel));
            for (int i = 0; i < MonthColumnCount; i++)
            {
                var cell = new VerticalStackLayout();

                var caption = new Label();
                // The index is baked into each binding path when the template is created, so every
                // row shows exactly MonthColumnCount captions; a MonthLabels list shorter than
                // that leaves the extra captions unresolved rather than failing.
                caption.SetBinding(Label.TextProperty, new Binding($"{nameof(BudgetViewModel.MonthLabels)}[{i}]", source: vmSource));
                cell.Children.Add(caption);

                var amount = new Label();
                // Binding "." passes the whole budget item plus the month number at this slot in
                // MonthOrder, so reordering months moves amounts without rebuilding the template.
                amount.SetBinding(Label.TextProperty, new MultiBinding
                {
                    Bindings =
                    {
                        new Binding("."),
                        new Binding($"{nameof(BudgetViewModel.MonthOrder)}[{i}]", source: vmSource),
                    },
                    Converter = monthAmountConverter,
                });
                cell.Children.Add(amount);

                row.Children.Add(cell);
            }

            return row;
        });
    }

    /// <summary>
    /// The checks run in a fixed order (visible, month totals laid out, view model bound), and the
    /// debug line names the first one that fails. vm is only meaningful when this returns true.
    /// </summary>
    bool TryGetBudgetVM(out BudgetViewModel vm)
    {
        // Skip if the page isn't visible
        bool isVisible = IsVisible;
        var title = this.Title ?? "(unknown)";
        var n = this.GetType().Name;
        if (!isVisible)
        {
            System.Diagnostics.Debug.WriteLine($"[Budget.TryGuard] {n}.OnBudgetLoaded IGNORED — page IsVisible={isVisible} (Reason: NOT_VISIBLE)");
            vm = default!;
            return false;
        }

        // Skip if scroll content hasn't been built yet
        if (MonthTotalsHszGrid.Children.Count == 0)
        {
            System.Diagnostics.Debug.WriteLine($"[Budget.TryGuard] {n}.OnBudgetLoaded IGNORED — page IsVisible={isVisible}, ScrollContentVStack.Children={MonthTotalsHszGrid.Children.Count}, month totals not laid (Reason: SCROLL_NOT_BUILT)");
            vm = default!;
            return false;
        }

        // Skip if view model is null
        var bindingCtx = BindingContext;
        if (bindingCtx is not BudgetViewModel budgetVM)
        {
            System.Diagnostics.Debug.WriteLine($"[Budget.TryGuard] {n}.OnBudgetLoaded IGNORED — page IsVisible={isVisible}, ScrollContentVStack.Children={MonthTotalsHszGrid.Children.Count} (BindingContext is not BudgetViewModel; got {bindingCtx?.GetType().FullName ?? "(null)"}, Reason: NO_BINDINGCONTEXT)");
            vm = default!;
            return false;
        }

        System.Diagnostics.Debug.WriteLine($"[Budget.TryGuard] {n}.OnBudgetLoaded PASSED — page IsVisible={isVisible}, ScrollContentVStack.Children={MonthTotalsHszGrid.Children.Count}");
        vm = budgetVM;
        return true;
    }

    /// <summary>
    /// Compute a signature of the columns that shape the layout.
    /// </summary>
    private static string BuildColumnSignature(BudgetViewModel vm)
    {
        // A null list gives an empty part rather than throwing. Labels "Jan,Feb" with order "1,2"
        // give "Jan,Feb|1,2"; the bar keeps label and order changes apart.
        var labelsSig = vm.MonthLabels is { } l ? string.Join(",", l) : "";
        var orderSig = vm.MonthOrder is { } o ? string.Join(",", o) : "";
        return $"{labelsSig}|{orderSig}";
    }

    // --- Lifecycle ---

    protected override void OnAppearing()
    {
        // Set here and by the view model event, and cleared by both disappear paths. Rebuild paths
        // skip their work while it is false.
        _isAppearing = true;
    }

    protected override void OnDisappearing()
    {
        _isAppearing = false;
        // Clearing the in-flight flag on leave keeps a scroll that was still pending from blocking
        // the next visit.
        _budgetGridScrollInFlight = false;
    }

    // --- Budget/EFT/Summary rebuild on VM load ---

    public Task OnBudgetViewModelAppearing()
    {
        // The flag is only set when every guard passes; otherwise _isAppearing keeps whatever
        // OnAppearing left.
        if (!TryGetBudgetVM(out _)) { return Task.CompletedTask; }

        _isAppearing = true;
        return Task.CompletedTask;
    }

    public Task OnBudgetViewModelDisappearing()
    {
        _isAppearing = false;
        return Task.CompletedTask;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the chart properties trigger ApplyChartVisibilityChange; other property changes are
        // ignored.
        if (e.PropertyName == nameof(BudgetViewModel.ActivePieChart)
            || e.PropertyName == nameof(BudgetViewModel.BarChartVertical)
            || e.PropertyName == nameof(BudgetViewModel.LineChartHorizontal)
            || e.PropertyName == nameof(BudgetViewModel.CurrentChartView))
        {
            _viewModel.ApplyChartVisibilityChange();
        }
    }

    /// <summary>
    /// Handles SizeChanged - rebuilds the overlay layout when the window changes width.
    /// </summary>
    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        // Size changes can come in quick bursts; each one queues its own rebuild on the main
        // thread.
        MainThread.BeginInvokeOnMainThread(RebuildScrollContent);
    }
}
