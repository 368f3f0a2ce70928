/*
 * Parses currency text typed into the annual or monthly amount entries, stores the value in the
 * view model and rewrites the entry in the current culture's currency format. A monthly edit sets
 * that month on the selected item, recomputes the item's annual total, and copies it into the
 * annual field unless overrides are on. The toolbar methods add or remove the save, delete and
 * clear items according to expansion, edit access and whether the selected item has an id.
 */
using CharitySync.Views.Controls;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BudgetView : ContentPage
{
    void FormatAmount(Entry entry)
    {
        if (entry == null) return;

        if (_viewModel == null) return;

        var culture = System.Globalization.CultureInfo.CurrentCulture;

        // Text that does not parse is left as typed, and the view model is not changed.
        if (!decimal.TryParse(entry.Text ?? string.Empty,
                              System.Globalization.NumberStyles.Currency,
                              culture,
                              out var amount))
            return;

        if (entry == AnnualAmountEntry)
        {
            _viewModel.AnnualAmount = amount;
        }
        else if (_viewModel.SelectedItem != null)
        {
            // The entry's position in MonthEntries is mapped through MonthOrder to a month number.
            // An entry not found there gives -1 and is only reformatted below.
            var monthIndex = Array.IndexOf(MonthEntries, entry);
            if (monthIndex >= 0 && _viewModel.MonthOrder is { Count: >= 12 })
            {
                var monthNumber = _viewModel.MonthOrder[monthIndex];
                SetMonthAmount(_viewModel.SelectedItem, monthNumber, amount);
                _viewModel.SelectedItem.BudgetAnnualAmount = SumMonths(_viewModel.SelectedItem);
                if (!_viewModel.UseOverrides)
                {
                    _viewModel.AnnualAmount = _viewModel.SelectedItem.BudgetAnnualAmount;
                    AnnualAmountEntry.Text = _viewModel.AnnualAmount.ToString("C", culture);
                }
            }
        }

        // Under en-US, "1200" becomes "$1,200.00".
        entry.Text = amount.ToString("C", culture);
    }

    void UpdateSaveToolbarText()
    {
        // A nonblank BudgetItemId means an existing item is being edited, so Save reads "Update"
        // and Add is disabled.
        var isEditing = !string.IsNullOrWhiteSpace(_viewModel.SelectedItem?.BudgetItemId);
        if (_saveToolbarItem != null)
        {
            _saveToolbarItem.Text = isEditing ? "Update" : "Save";

            if (_viewModel.IsExpanded)
            {
                // Contains checks stop an item from being added twice over repeated calls.
                if (!ToolbarItems.Contains(_saveToolbarItem))
                    ToolbarItems.Add(_saveToolbarItem);
            }
            else
            {
                if (ToolbarItems.Contains(_saveToolbarItem))
                    ToolbarItems.Remove(_saveToolbarItem);
            }
        }
        if (_addToolbarItem != null)
        {
            _addToolbarItem.IsEnabled = _viewModel.Access.CanEdit && !isEditing;
        }
    }

    void UpdateDeleteToolbarVisibility()
    {
        var showDelete = _viewModel?.Access.CanEdit == true
            && _viewModel?.IsExpanded == true
            && !string.IsNullOrWhiteSpace(_viewModel?.SelectedItem?.BudgetItemId);
        if (_deleteToolbarItem == null)
            return;

        if (showDelete)
        {
            if (!ToolbarItems.Contains(_deleteToolbarItem))
                ToolbarItems.Add(_deleteToolbarItem);
        }
        else
        {
            if (ToolbarItems.Contains(_deleteToolbarItem))
                ToolbarItems.Remove(_deleteToolbarItem);
        }
    }

    void UpdateClearToolbarVisibility()
    {
        // Unlike delete, clear does not require edit access.
        var showClear = _viewModel?.IsExpanded == true
            && !string.IsNullOrWhiteSpace(_viewModel?.SelectedItem?.BudgetItemId);

        if (showClear)
        {
            if (!ToolbarItems.Contains(ClearEntryToolbarItem))
                ToolbarItems.Add(ClearEntryToolbarItem);
        }
        else
        {
            if (ToolbarItems.Contains(ClearEntryToolbarItem))
                ToolbarItems.Remove(ClearEntryToolbarItem);
        }
    }
}
