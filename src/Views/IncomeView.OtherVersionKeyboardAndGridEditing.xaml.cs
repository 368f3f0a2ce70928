using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;
using System;
using System.Linq;
#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Runtime.InteropServices;
using Windows.UI.Core;
using WinRT.Interop;
#endif

namespace CharitySync.Views;

/// <summary>
/// View for the Income page, displaying a list of incomes and handling UI interactions.
/// </summary>
public partial class IncomeView : ContentPage
{
    /// <summary>
    /// Initializes a new instance of the IncomeView class.
    /// </summary>
    /// <param name="viewModel">The ViewModel to bind to this view.</param>
    /// <exception cref="ArgumentNullException">Thrown if viewModel is null.</exception>
    public IncomeView(IncomeViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

        // Boost column widths on iPad/Mac Catalyst without hurting other platforms
        if (OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst())
        {
            DateColumn.Width = 120;
            FundColumn.Width = 300;
            AmountColumn.Width = 140;
            PaymentTypeColumn.Width = 150;
            FlagsColumn.Width = 120;
        }

        // Subscribe to events from the ViewModel
        viewModel.ShowSuccess += OnShowSuccess;
        viewModel.ShowError += OnShowError;
    }

    /// <summary>
    /// Item template for a fund choice: a check box bound to the selection, the fund name, and a tap that toggles the selection.
    /// </summary>
    private static readonly Microsoft.Maui.Controls.DataTemplate FundChoiceTemplate = new(() =>
    {
        var checkBox = new CheckBox { VerticalOptions = LayoutOptions.Center };
        checkBox.SetBinding(CheckBox.IsCheckedProperty, static (IncomeFundChoice choice) => choice.IsSelected, BindingMode.TwoWay);

        var nameLabel = new Label { VerticalOptions = LayoutOptions.Center };
        nameLabel.SetBinding(Label.TextProperty, static (IncomeFundChoice choice) => choice.Fund?.Name);

        var row = new HorizontalStackLayout { Spacing = 6 };
        row.Children.Add(checkBox);
        row.Children.Add(nameLabel);
        row.SetBinding(SemanticProperties.DescriptionProperty, static (IncomeFundChoice choice) => choice.Fund?.Name);

        var tap = new TapGestureRecognizer();
        tap.SetBinding(TapGestureRecognizer.CommandProperty, static (IncomeFundChoice choice) => choice.ToggleSelectionCommand);
        row.GestureRecognizers.Add(tap);

        return row;
    });

    /// <summary>
    /// Handles the success event from the ViewModel, displaying a success alert to the user.
    /// </summary>
    /// <param name="sender">The ViewModel that triggered the event.</param>
    /// <param name="message">The success message to display.</param>
    private async void OnShowSuccess(object? sender, string message)
    {
        await Shell.Current.DisplayAlertAsync("Success", message, "OK");
    }

    /// <summary>
    /// Handles the error event from the ViewModel, displaying an error alert to the user.
    /// </summary>
    /// <param name="sender">The ViewModel that triggered the event.</param>
    /// <param name="message">The error message to display.</param>
    private async void OnShowError(object? sender, string message)
    {
        await Shell.Current.DisplayAlertAsync("Error", message, "OK");
    }

    private bool _isShortcutsShowing = false;

#if WINDOWS
    private bool _ctrlDown = false;
    private KeyEventHandler? _onKeyDown;
    private KeyEventHandler? _onKeyUp;
#endif

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Focus();

#if WINDOWS
        // Ensure we receive key events even if focus briefly changes
        if (IncomesGrid?.Handler?.PlatformView is UIElement element)
        {
            IncomesGrid.IsTabStop = true;
            element.IsTabStop = true;
            element.Focus(FocusState.Programmatic);

            element.KeyDown -= _onKeyDown;
            element.KeyUp -= _onKeyUp;

            _onKeyDown = (_, args) => HandlePlatformKeyDown(args);
            _onKeyUp = (_, args) => HandlePlatformKeyUp(args);

            // Add handlers; they are removed again when the page disappears.
            element.KeyDown += _onKeyDown;
            element.KeyUp += _onKeyUp;
        }
#endif
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

#if WINDOWS
        // Unsubscribe from platform key events
        if (IncomesGrid?.Handler?.PlatformView is UIElement element)
        {
            element.KeyDown -= _onKeyDown;
            element.KeyUp -= _onKeyUp;
        }
#endif
    }

#if WINDOWS
    private void HandlePlatformKeyDown(KeyRoutedEventArgs args)
    {
        if (BindingContext is IncomeViewModel vm)
        {
            // Check for Control + N (New Income)
            if (args.Key == Windows.System.VirtualKey.N && IsControlDown())
            {
                vm.UndoAmountEdit();
                if (vm.AddIncomeCommand.CanExecute(null))
                {
                    vm.AddIncomeCommand.Execute(null);
                }
                args.Handled = true;
                return;
            }

            // Check for Control + S (Save)
            if (args.Key == Windows.System.VirtualKey.S && IsControlDown() && !IsShiftDown())
            {
                if (vm.SaveCommand.CanExecute(null))
                {
                    vm.SaveCommand.Execute(null);
                }
                args.Handled = true;
                return;
            }

            // Check for Control + Shift + S (Save As)
            if (args.Key == Windows.System.VirtualKey.S && IsControlDown() && IsShiftDown())
            {
                if (vm.SaveAsCommand.CanExecute(null))
                {
                    vm.SaveAsCommand.Execute(null);
                }
                args.Handled = true;
                return;
            }

            // Check for Control + I (Import)
            if (args.Key == Windows.System.VirtualKey.I && IsControlDown())
            {
                if (vm.ImportCommand.CanExecute(null))
                {
                    vm.ImportCommand.Execute(null);
                }
                args.Handled = true;
                return;
            }

            // Check for Control + E (Export)
            if (args.Key == Windows.System.VirtualKey.E && IsControlDown())
            {
                if (vm.ExportCommand.CanExecute(null))
                {
                    vm.ExportCommand.Execute(null);
                }
                args.Handled = true;
                return;
            }
        }

        // Check for Escape
        if (args.Key == Windows.System.VirtualKey.Escape)
        {
            if (_isShortcutsShowing)
            {
                OnHideShortcuts(this, new EventArgs());
                args.Handled = true;
            }
            else if (BindingContext is IncomeViewModel viewModel && viewModel.SaveCommand.CanExecute(null))
            {
                _ = HandleEscapeKeyAsync();
                args.Handled = true;
            }
        }
    }
#endif
    private void OnShowShortcuts(object? sender, EventArgs e)
    {
        ShortcutsOverlay.IsVisible = true;
        _isShortcutsShowing = true;
    }

    private void OnHideShortcuts(object? sender, EventArgs e)
    {
        ShortcutsOverlay.IsVisible = false;
        _isShortcutsShowing = false;
    }

#if WINDOWS
    private void HandlePlatformKeyUp(KeyRoutedEventArgs args)
    {
        if (args.Key is Windows.System.VirtualKey.Control or Windows.System.VirtualKey.LeftControl or Windows.System.VirtualKey.RightControl)
        {
            _ctrlDown = false;
        }
    }

    private bool IsControlDown()
    {
        // Check both our tracked state and the actual system state
        try
        {
            var state = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control);
            return _ctrlDown || state.HasFlag(CoreVirtualKeyStates.Down);
        }
        catch
        {
            return _ctrlDown;
        }
    }

    private bool IsShiftDown()
    {
        try
        {
            var state = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift);
            return state.HasFlag(CoreVirtualKeyStates.Down);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Handles the Escape key: clears the search text, or asks about unsaved changes and navigates back.
    /// </summary>
    private async Task HandleEscapeKeyAsync()
    {
        if (BindingContext is IncomeViewModel vm)
        {
            // Check if SearchText is not empty and clear it
            if (!string.IsNullOrEmpty(vm.SearchText))
            {
                vm.SearchText = string.Empty;
                return;
            }

            // Check if there are unsaved changes
            var isDirty = vm.SaveCommand.CanExecute(null);
            if (isDirty)
            {
                var result = await Shell.Current.DisplayAlertAsync(
                    "Unsaved Changes",
                    "You have unsaved changes. Do you want to save before continuing?",
                    "Save",
                    "Discard");

                if (result)
                {
                    vm.SaveCommand.Execute(null);
                }
            }

            // Navigate back to the previous page
            await Shell.Current.GoToAsync("..");
        }
    }

#endif

    private void OnLockColumnsClicked(object? sender, EventArgs e)
    {
    }

#if WINDOWS
    /// <summary>
    /// Handles the SelectionChanged event for the grid. Allows multi-selection for non-current entries.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The event data containing the previous and current selection.</param>
    /// <remarks>Prevents selection of the row with Id == 1.</remarks>
    private void OnDataGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (BindingContext is not IncomeViewModel vm)
        {
            return;
        }

        // Handle added items
        foreach (var addedItem in e.CurrentSelection.Except(e.PreviousSelection))
        {
            if (addedItem is IncomeEntity incomeEntity)
            {
                if (incomeEntity.Id != 1 && !vm.SelectedIncomes.Contains(incomeEntity))
                {
                    vm.SelectedIncomes.Add(incomeEntity);
                }
            }
        }

        // Handle removed items
        foreach (var removedItem in e.PreviousSelection.Except(e.CurrentSelection))
        {
            if (removedItem is IncomeEntity incomeEntity)
            {
                vm.SelectedIncomes.Remove(incomeEntity);
            }
        }
    }
#endif

#if WINDOWS
    private void OnIncomeDateTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            if (sender is Grid grid)
            {
                if (grid.BindingContext is IncomeEntity income && BindingContext is IncomeViewModel vm)
                {
                    var pointerPoint = e.GetPosition(null) ?? Point.Zero;

                    vm.ShowDatePicker(income, pointerPoint.X, pointerPoint.Y);
                }
            }
        }
        catch
        {
            // Ignore errors in tap handling
        }
    }

    private void OnIncomeDatePickerOldfocus(object sender, EventArgs e)
    {
        if (sender is DatePicker picker)
        {
            if (picker.BindingContext is IncomeEntity income && BindingContext is IncomeViewModel vm)
            {
                vm.HideDatePicker(income);
            }
        }
    }

    private void OnIncomeDateSelected(object sender, DateChangedEventArgs e)
    {
        if (sender is DatePicker picker)
        {
            if (picker.BindingContext is IncomeEntity income && BindingContext is IncomeViewModel vm)
            {
                vm.HideDatePicker(income);
            }
        }
    }

    private void OnIncomePaymentStatusTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            if (sender is View view && view.BindingContext is IncomeEntity income && BindingContext is IncomeViewModel vm)
            {
                vm.ShowPaymentStatusPicker(income, 0, 0);
            }
        }
        catch { }
    }

    private void OnCancelPaymentStatusClicked(object? sender, EventArgs e)
    {
        if (sender is Button button && button.BindingContext is IncomeEntity income && BindingContext is IncomeViewModel vm)
        {
            vm.HidePaymentStatusPicker(income);
        }
    }

    private void OnPaymentTypeTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            if (sender is Grid grid)
            {
                if (grid.BindingContext is IncomeEntity income && BindingContext is IncomeViewModel vm)
                {
                    var pointerPoint = e.GetPosition(null) ?? Point.Zero;
                    vm.ShowPaymentTypePicker(income, pointerPoint.X, pointerPoint.Y);
                }
            }
        }
        catch { }
    }

    private void OnPaymentTypeUnfocused(object? sender, EventArgs e)
    {
        if (sender is Picker picker)
        {
            if (picker.BindingContext is IncomeEntity income && BindingContext is IncomeViewModel vm)
            {
                vm.HidePaymentTypePicker(income);
            }
        }
    }

    private void OnPaymentTypeSelected(object? sender, EventArgs e)
    {
        if (sender is Picker picker)
        {
            if (picker.BindingContext is IncomeEntity income && BindingContext is IncomeViewModel vm)
            {
                vm.HidePaymentTypePicker(income);
            }
        }
    }

    private void OnIncomeDeductibleTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            if (sender is Grid grid)
            {
                if (grid.BindingContext is IncomeEntity income && BindingContext is IncomeViewModel vm)
                {
                    var pointerPoint = e.GetPosition(null) ?? Point.Zero;
                    vm.ShowDeductibleAmountEntry(income, pointerPoint.X, pointerPoint.Y);
                }
            }
        }
        catch { }
    }

    private void OnDeductibleToggleClicked(object? sender, EventArgs e)
    {
        if (sender is Button button && button.BindingContext is IncomeEntity income && BindingContext is IncomeViewModel vm)
        {
            vm.ToggleDeductible(income);
        }
    }

    private void OnDeductibleAmountUnfocused(object? sender, FocusEventArgs e)
    {
        if (sender is Entry entry)
        {
            if (entry.BindingContext is IncomeEntity income && BindingContext is IncomeViewModel vm)
            {
                vm.HideDeductibleAmountEntry(income);
            }
        }
    }

    private void OnIncomeSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (BindingContext is IncomeViewModel vm)
        {
            vm.SearchText = e.NewTextValue ?? string.Empty;
        }
    }

    private void OnClearIncomeSearchClicked(object? sender, EventArgs e)
    {
        if (BindingContext is IncomeViewModel vm)
        {
            vm.SearchText = string.Empty;
        }
    }

    private void OnToggleIsFilterClicked(object? sender, EventArgs e)
    {
        if (BindingContext is IncomeViewModel vm)
        {
            vm.IsFilter = !vm.IsFilter;
        }
    }

    private void OnFilterByFundCheckBoxCheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (sender is CheckBox checkBox && checkBox.BindingContext is FundEntity fund && BindingContext is IncomeViewModel vm)
        {
            if (e.Value)
            {
                fund.IsFilterSelected = true;
                vm.SelectedFilterFundCount++;
            }
            else
            {
                fund.IsFilterSelected = false;
                vm.SelectedFilterFundCount--;
            }
            vm.ApplyFilters();
        }
    }

    private void OnClearFundFilterClicked(object? sender, EventArgs e)
    {
        if (BindingContext is IncomeViewModel vm)
        {
            vm.ClearFilterFundCommand.Execute(null);
        }
    }

    private void OnFilterGlyphClicked(object? sender, EventArgs e)
    {
        if (sender is Button button && BindingContext is IncomeViewModel vm)
        {
            if (button.BindingContext is IncomeFundChoice choice)
            {
                // Inline editor filter within the dropdown
                vm.FundPickerFilterText = choice.Fund.Name ?? "";
                // Ensure suggestions are visible regardless of number of matches
                if (vm.FilteredFundChoices.Count == 0)
                {
                    // If no matches due to stale selection, default to showing all
                    vm.FundPickerFilterText = "";
                }
                return;
            }
        }
    }

    private void OnFundEditorTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is Entry entry && entry.BindingContext is IncomeFundChoice choice && BindingContext is IncomeViewModel vm)
        {
            vm.FundPickerFilterText = e.NewTextValue ?? "";
        }
    }

    private void OnFundEditorTextChanged(object? sender, EventArgs e)
    {
        if (sender is Entry entry && entry.BindingContext is IncomeFundChoice choice && BindingContext is IncomeViewModel vm)
        {
            vm.FundPickerFilterText = entry.Text;
        }
    }

    // Clear shared filter when editor completes; the grid will show the actual selected value in view mode
    private void OnFundEditorCompleted(object? sender, EventArgs e)
    {
        if (BindingContext is IncomeViewModel vm)
        {
            vm.FundPickerFilterText = "";
            if (sender is Entry entry)
            {
                entry.ClearValue(Entry.TextProperty);
            }
        }
    }

    private void OnFundEditorUnfocused(object? sender, EventArgs e)
    {
        if (BindingContext is IncomeViewModel vm)
        {
            vm.FundPickerFilterText = "";
            if (sender is Entry entry)
            {
                entry.ClearValue(Entry.TextProperty);
            }
        }
    }

    private void OnFundEditorUnfocused(object? sender, FocusEventArgs e)
    {
        if (BindingContext is IncomeViewModel vm)
        {
            vm.FundPickerFilterText = "";
            if (sender is Entry entry)
            {
                entry.ClearValue(Entry.TextProperty);
            }
        }
    }

#endif

    private void OnEditorFocused(object? sender, FocusEventArgs e)
    {
        if (sender is View view && view.BindingContext is IncomeEntity income && BindingContext is IncomeViewModel vm)
        {
            // Switch the row into edit mode for the focused entry
            vm.EndEdit();
            vm.BeginEdit(income);
        }
    }
}
