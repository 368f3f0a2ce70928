/*
 * Code-behind for an expenses page that shows expenses as tiles in a grid and sizes that grid to
 * fit them. Each change to the view model's expense collection resizes the grid on the main
 * thread. The resize picks the most columns whose tiles stay at least a target width, then sets
 * the grid's height from the resulting row count. Tile buttons and check boxes send their bound
 * expense to view-model commands.
 */
using System.Collections.Specialized;
using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class ExpensesView : ContentPage
{
    private readonly ExpensesViewModel _viewModel;
    /// <summary>
    /// Tracks whether the context menu is open so each click toggles it. Every change also sets the
    /// menu's visibility to match.
    /// </summary>
    private bool _isExpenseContextMenuOpen;

    public ExpensesView(ExpensesViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
        // Resizes the grid whenever the collection changes.
        _viewModel.Expenses.CollectionChanged += Expenses_CollectionChanged;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Started without awaiting, so the page shows at once, and run again each time the page
        // appears.
        _ = _viewModel.InitializeAsync();
    }

    private void OnExpenseContextMenuClicked(object sender, EventArgs e)
    {
        _isExpenseContextMenuOpen = !_isExpenseContextMenuOpen;
        ExpenseContextMenu.IsVisible = _isExpenseContextMenuOpen;
    }

    private void CloseExpenseContextMenu()
    {
        _isExpenseContextMenuOpen = false;
        ExpenseContextMenu.IsVisible = false;
    }

    private void OnAddExpenseClicked(object? sender, EventArgs e)
    {
        CloseExpenseContextMenu();
        ExpenseForm.IsVisible = true;
    }

    private void OnHideExpenseFormClicked(object? sender, EventArgs e)
    {
        ExpenseForm.IsVisible = false;
    }

    private void OnResetExpenseFormClicked(object? sender, EventArgs e)
    {
        CloseExpenseContextMenu();
        _viewModel.NewExpense();
    }

    private async void OnExpenseSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection lets the same tile be tapped again. No expense is opened from
        // here.
        ExpensesListView.SelectedItem = null;
        await Task.Yield();
    }

    private void OnExpenseListCreating(object? sender, EventArgs e)
    {
        ResizeExpenseList();
    }

    private void Expenses_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The resize touches UI elements, so it is posted to the main thread.
        MainThread.BeginInvokeOnMainThread(ResizeExpenseList);
    }

    private void ResizeExpenseList()
    {
        if (ExpensesListView.ItemsLayout is GridItemsLayout grid)
        {
            grid.VerticalItemSpacing = 8;
            grid.HorizontalItemSpacing = 8;
        }

        var columns = GetRequiredColumns();
        // For example, 5 expenses in 2 columns give ceil(2.5) = 3 rows.
        var rows = (int)Math.Ceiling(_viewModel.Expenses.Count / (double)columns);
        // An empty list keeps a fixed height of 140. Otherwise, 3 rows take 3 tile heights plus 2
        // gaps.
        var contentHeight = rows == 0
            ? 140
            : Math.Ceiling((rows * TileMinHeight) + Math.Max(0, rows - 1) * ExpenseGridVerticalSpacing);
        ExpensesListView.HeightRequest = contentHeight;
        ExpensesListView.MinimumHeightRequest = contentHeight;
    }

    private int GetRequiredColumns()
    {
        // Tries every count from one column per expense down to 1 and keeps the first that fits.
        // If none fits, one column is used.
        var maximumColumns = Math.Max(1, _viewModel.Expenses.Count);
        for (var columns = maximumColumns; columns >= 1; columns--)
        {
            var tileWidth = GetTileWidth(columns);
            if (tileWidth >= TileMinimumTargetWidth)
            {
                return columns;
            }
        }

        return 1;
    }

    private double GetTileWidth(int columnCount)
    {
        // Subtracts the gaps between columns from the grid width, then splits the rest evenly. For
        // example, width 1000 with gaps of 8 and 5 columns gives floor(968 / 5) = 193.
        return Math.Floor((ExpensesListView.Width - ((columnCount - 1) * ExpenseGridHorizontalSpacing)) / columnCount);
    }

    private async void OnToggleExpenseClearedClicked(object? sender, EventArgs e)
    {
        // Ignores any sender whose bound item is not an expense.
        if (sender is CheckBox { BindingContext: BudgetExpenseEntity expense })
        {
            await _viewModel.ToggleExpenseClearedCommand.ExecuteAsync(expense);
        }
    }

    private async void OnEditExpenseClicked(object? sender, EventArgs e)
    {
        if (sender is Button { BindingContext: BudgetExpenseEntity expense })
        {
            await _viewModel.EditExpenseCommand.ExecuteAsync(expense);
        }
    }

    private async void OnDeleteExpenseClicked(object? sender, EventArgs e)
    {
        if (sender is Button { BindingContext: BudgetExpenseEntity expense })
        {
            await _viewModel.DeleteExpenseCommand.ExecuteAsync(expense);
        }
    }
}
