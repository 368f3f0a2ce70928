/*
 * Code-behind for the income page, with no state of its own: each handler reads the sender's
 * BindingContext and, when it is an IncomeViewModel, either runs one of its commands or sets or
 * flips one of its properties. Otherwise the handler returns without doing anything.
 */
using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.Views;

public partial class IncomeView : ContentPage
{
    public IncomeView()
    {
        InitializeComponent();
    }

    private void OnClearEntryClicked(object sender, EventArgs e)
    {
        // The property pattern also requires ClearEntryCommand to be non-null, so a missing
        // command is skipped silently.
        if (((Button)sender).BindingContext is not IncomeViewModel { ClearEntryCommand: { } clear } vm) return;
        clear.Execute(null);
    }

    private void OnClearIncomeClicked(object sender, EventArgs e)
    {
        if (((Button)sender).BindingContext is not IncomeViewModel { ClearIncomeCommand: { } clear } vm) return;
        clear.Execute(null);
    }

    private void OnSearchQueryTextChanged(object sender, TextChangedEventArgs e)
    {
        if (((Entry)sender).BindingContext is not IncomeViewModel vm) return;
        // A null NewTextValue becomes an empty string, so this handler never sets SearchQuery to
        // null.
        vm.SearchQuery = e.NewTextValue ?? string.Empty;
    }
    private void OnDetailsClicked(object? sender, EventArgs e)
    {
        if (((View)sender!).BindingContext is not IncomeViewModel vm) return;
        vm.IsTransactionView = !vm.IsTransactionView;   // flipped behavior from here since we are swapping buttons
    }

    private void OnSplitsClicked(object? sender, EventArgs e)
    {
        if (((View)sender!).BindingContext is not IncomeViewModel vm) return;
        vm.ShowFundAllocations = !vm.ShowFundAllocations;
    }
    private void OnExpandClicked(object? sender, EventArgs e)
    {
        if (((View)sender!).BindingContext is not IncomeViewModel vm) return;

        vm.IsExpanded = !vm.IsExpanded;
    }

    private void OnToggleVisibilityClicked(object sender, EventArgs e)
    {
        if (((View)sender).BindingContext is not IncomeViewModel { ToggleVisibilityCommand: { } toggle } vm) return;
        toggle.Execute(null);
    }

    private void OnSortClicked(object? sender, EventArgs e)
    {
        if (((View)sender!).BindingContext is not IncomeViewModel vm) return;
        // If the sender is not a Button, the parameter is null and SortCommand runs with null.
        vm.SortCommand.Execute((sender as Button)?.CommandParameter);    // the column, as the page's sort buttons pass it
    }

    private void OnRowTapped(object sender, TappedEventArgs e)
    {
        if (((View)sender!).BindingContext is not IncomeViewModel vm) return;
        // A parameter that is not an IncomeModelViewEntity sets the selection to null, clearing
        // it.
        vm.SelectedIncomeRow = e.Parameter as IncomeModelViewEntity;                    // store tapped item
    }
}
