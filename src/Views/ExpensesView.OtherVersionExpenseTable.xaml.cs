/*
 * Builds the expenses page in code: a table whose rows come from a data template with eight text
 * columns bound to an expense entity, a read-only cleared checkbox, a right-click menu and
 * double-tap editing. The constructor sets the view model as binding context before building the
 * template, and the template closes over that view model. Both editing paths find the target
 * expense, check the edit permission, then show a quick form dialog and save any non-null result
 * through the view model's save command.
 */
using CharitySync.ViewModels;
using CharitySync.Data.Entities;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views;

public partial class ExpensesView : ContentPage
{
    public ExpensesView(ExpensesViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        // The template captures the view model so menu items can bind to its commands and
        // permissions even though each row's binding context is an expense, not the view model.
        Resources["ExpenseRowTemplate"] = CreateExpenseRowTemplate(viewModel);
        ExpensesTable.SizeChanged += OnExpensesTableSizeChanged;
        // Before the first layout pass Width is not positive, so the requested width is used
        // instead; the same choice is repeated on resize and before editing.
        ApplyTableLayout(ExpensesTable.Width > 0 ? ExpensesTable.Width : ExpensesTable.WidthRequest);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loading is awaited first, so the add button's permission state is applied only after
        // data has loaded.
        await ViewModel.LoadCommand.ExecuteAsync(null);
        PageAccessHelper.ApplyToControl(ExpensesAddButton, ViewModel.Access.CanEdit, "You don't have permission to add expenses.");
    }

    private ExpensesViewModel ViewModel => (ExpensesViewModel)BindingContext;

    /// <summary>
    /// Builds a table row for one expense entry, with its columns, context menu and double-tap editing.
    /// </summary>
    private DataTemplate CreateExpenseRowTemplate(ExpensesViewModel viewModel)
    {
        return new DataTemplate(() =>
        {
            // The eight star columns split what the Auto checkbox column leaves, e.g. an 800-wide
            // row with a 40-wide checkbox gives each text column 95.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            AddTextColumn(row, 0, nameof(BudgetExpenseEntity.CategoryName));
            AddTextColumn(row, 1, nameof(BudgetExpenseEntity.FundName));
            AddTextColumn(row, 2, nameof(BudgetExpenseEntity.Vendor));
            AddTextColumn(row, 3, nameof(BudgetExpenseEntity.Amount));
            AddTextColumn(row, 4, nameof(BudgetExpenseEntity.Description));
            AddTextColumn(row, 5, nameof(BudgetExpenseEntity.BankAccountName));
            AddTextColumn(row, 6, nameof(BudgetExpenseEntity.Memo));
            AddTextColumn(row, 7, nameof(BudgetExpenseEntity.DateOccurred));

            // Disabled so the cleared state can only change through the toggle command.
            var clearedBox = new CheckBox { IsEnabled = false };
            clearedBox.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(BudgetExpenseEntity.Cleared), BindingMode.OneWay));
            Grid.SetColumn(clearedBox, 8);
            row.Children.Add(clearedBox);

            var editItem = new MenuFlyoutItem { Text = "Edit" };
            // Binding to "." passes the row's own expense, which ResolveExpenseContextTarget
            // checks before the sender's binding context.
            editItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
            editItem.Clicked += OnEditExpenseMenuClicked;

            var toggleItem = new MenuFlyoutItem { Text = "Toggle Cleared" };
            toggleItem.SetBinding(MenuItem.CommandProperty, new Binding(nameof(ExpensesViewModel.ToggleExpenseClearedCommand), source: viewModel));
            toggleItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
            // The toggle item runs the view model's command directly and is greyed out when
            // editing isn't allowed.
            toggleItem.SetBinding(MenuItem.IsEnabledProperty, new Binding("Access.CanEdit", source: viewModel));

            var menu = new MenuFlyout();
            menu.Add(editItem);
            menu.Add(toggleItem);
            FlyoutBase.SetContextFlyout(row, menu);

            var doubleTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
            doubleTap.Tapped += OnExpenseRowDoubleTapped;
            row.GestureRecognizers.Add(doubleTap);

            return row;
        });
    }

    private static void AddTextColumn(Grid row, int column, string path)
    {
        var label = new Label { VerticalTextAlignment = TextAlignment.Center };
        // One-way with no converter, so Amount and DateOccurred show their default string form.
        label.SetBinding(Label.TextProperty, new Binding(path, BindingMode.OneWay));
        Grid.SetColumn(label, column);
        row.Children.Add(label);
    }

    /// <summary>
    /// Opens the quick add/edit form for the selected expense entry.
    /// </summary>
    private async void OnExpenseRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        var viewModel = ViewModel;
        var target = e.Parameter as BudgetExpenseEntity;
        // A tap parameter wins; with no parameter and no visual sender the table's selected item
        // is used; otherwise the tapped row's own expense is taken and selected.
        if (target is not null || sender is not VisualElement visualSource)
        {
            target ??= ExpensesTable.SelectedItem as BudgetExpenseEntity;
        }
        else
        {
            target = visualSource.BindingContext as BudgetExpenseEntity;
            if (target is not null)
            {
                ExpensesTable.SelectedItem = target;
            }
        }

        // The check comes after selection, so a user without edit rights still selects the row on
        // double-tap.
        if (!viewModel.Access.CanEdit || target is null)
        {
            return;
        }

        await EditExpenseAsync(target);
    }

    /// <summary>
    /// Edits the expense from the row context menu (right-click).
    /// </summary>
    private async void OnEditExpenseMenuClicked(object? sender, EventArgs e)
    {
        var viewModel = ViewModel;
        var target = ResolveExpenseContextTarget(sender);
        if (!viewModel.Access.CanEdit || target is null)
        {
            return;
        }
        await EditExpenseAsync(target);
    }

    private async void OnToggleExpenseClearedMenuClicked(object? sender, EventArgs e)
    {
        var target = ResolveExpenseContextTarget(sender);
        if (target is null || !ViewModel.Access.CanEdit)
        {
            return;
        }
        // Captured before the command runs, so it reflects the flipped value; e.g. a cleared
        // expense gives false and the menu then offers "Mark Cleared".
        var updatedValue = !target.Cleared;
        await ViewModel.ToggleExpenseClearedCommand.ExecuteAsync(target);
        if (sender is MenuItem menuItem)
        {
            menuItem.Text = updatedValue ? "Mark Uncleared" : "Mark Cleared";
        }
    }

    private async Task EditExpenseAsync(BudgetExpenseEntity expense)
    {
        // Layout is reapplied with the current width before the dialog opens.
        ApplyTableLayout(ExpensesTable.Width > 0 ? ExpensesTable.Width : ExpensesTable.WidthRequest);
        var result = await ExpensesQuickFormDialog.ShowAsync(Navigation, expense);
        // A null result means the dialog closed without saving, so nothing is written.
        if (result is not null)
        {
            await ViewModel.SaveExpenseCommand.ExecuteAsync(result);
        }
    }

    /// <summary>
    /// Resolves which expense row triggered a context menu action.
    /// </summary>
    private static BudgetExpenseEntity? ResolveExpenseContextTarget(object? sender)
    {
        // Only MenuItem senders with an expense parameter or visual elements bound to an expense
        // resolve; anything else returns null.
        if (sender is MenuItem menuItem && menuItem.CommandParameter is BudgetExpenseEntity commandExpense)
        {
            return commandExpense;
        }

        return sender is VisualElement visualElement
            ? visualElement.BindingContext as BudgetExpenseEntity
            : null;
    }

    private void OnExpensesTableSizeChanged(object? sender, EventArgs e)
    {
        ApplyTableLayout(ExpensesTable.Width > 0 ? ExpensesTable.Width : ExpensesTable.WidthRequest);
    }

    /// <summary>
    /// Declared as a partial method taking the chosen table width; construction, resizes and
    /// editing all pass it the same width choice.
    /// </summary>
    partial void ApplyTableLayout(double availableWidth);
}
