/*
 * Builds the history range bar, history filter bar, operation status host and unsaved-changes bar
 * for the bank account page as MAUI views created in code. Each factory is static and creates new
 * controls on every call. The controls are wired with typed lambda bindings to
 * BankAccountViewModel and no binding context is set, so the bindings resolve only under an
 * element whose BindingContext is that view model. Two-way bindings push picker choices and search
 * text back into the view model.
 */
using CharitySync.Services;
using System.Windows.Input;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    /// <summary>
    /// Builds the same bar as CreateHistoryRangeBar, also hidden while IsHistoryWorkspace is false.
    /// </summary>
    private static View CreateHistoryWorkspaceRangeBar()
    {
        var rangeBar = CreateHistoryRangeBar();
        rangeBar.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.IsHistoryWorkspace);
        return rangeBar;
    }

    private static View CreateHistoryRangeBar()
    {
        var rangePicker = new Picker();
        rangePicker.SetBinding(Picker.ItemsSourceProperty, static (BankAccountViewModel vm) => vm.HistoryRangeOptions);
        // Two-way, so choosing in the picker writes SelectedHistoryRange back, and a change made
        // in the view model moves the selection.
        rangePicker.SetBinding(Picker.SelectedItemProperty, static (BankAccountViewModel vm) => vm.SelectedHistoryRange, BindingMode.TwoWay);

        var summaryLabel = new Label { VerticalOptions = LayoutOptions.Center };
        summaryLabel.SetBinding(Label.TextProperty, static (BankAccountViewModel vm) => vm.HistoryDisplaySummary);

        var showMoreButton = new Button { Text = "Show more" };
        showMoreButton.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.HasMoreHistory);
        // The cast makes the lambda's result an ICommand, which is the type Button.CommandProperty
        // holds.
        showMoreButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.ShowMoreHistoryCommand);

        return new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { rangePicker, summaryLabel, showMoreButton }
        };
    }

    private static View CreateHistoryFilterBar()
    {
        var searchBar = new SearchBar();
        searchBar.SetBinding(SearchBar.TextProperty, static (BankAccountViewModel vm) => vm.HistorySearchText, BindingMode.TwoWay);

        var exportFormatPicker = new Picker();
        exportFormatPicker.SetBinding(Picker.ItemsSourceProperty, static (BankAccountViewModel vm) => vm.HistoryExportFormats);
        exportFormatPicker.SetBinding(Picker.SelectedItemProperty, static (BankAccountViewModel vm) => vm.SelectedHistoryExportFormat, BindingMode.TwoWay);

        var exportButton = new Button { Text = "Export" };
        // Export is hidden when HasHistoryResults is false, and reset is hidden when no filter is
        // active, so neither button shows when it has nothing to act on.
        exportButton.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.HasHistoryResults);
        exportButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.ExportFilteredHistoryCommand);

        var resetButton = new Button { Text = "Reset filters" };
        resetButton.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.HasActiveHistoryFilter);
        resetButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.ResetHistoryFiltersCommand);

        return new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { searchBar, exportFormatPicker, exportButton, resetButton }
        };
    }

    private static View CreateOperationStatusHost()
    {
        var statusHost = new ContentView();
        // Rebinds the host's own BindingContext to OperationStatus, so whatever Content the host
        // holds binds against that status object instead of the view model.
        statusHost.SetBinding(BindableObject.BindingContextProperty, static (BankAccountViewModel vm) => vm.OperationStatus);
        return statusHost;
    }

    private static View CreateUnsavedChangesBar()
    {
        var messageLabel = new Label { VerticalOptions = LayoutOptions.Center };
        messageLabel.SetBinding(Label.TextProperty, static (BankAccountViewModel vm) => vm.UnsavedChangesMessage);

        var saveAccountsButton = new Button { Text = "Save accounts" };
        saveAccountsButton.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.HasUnsavedAccountChanges);
        // Each save button shows only when its own kind of change is pending and is enabled only
        // when Access.CanEdit is true, so a user without edit rights sees pending changes but
        // cannot save them.
        saveAccountsButton.SetBinding(VisualElement.IsEnabledProperty, static (BankAccountViewModel vm) => vm.Access.CanEdit);
        saveAccountsButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.SaveAccountsCommand);

        var saveStatementsButton = new Button { Text = "Save statements" };
        saveStatementsButton.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.HasUnsavedStatementChanges);
        saveStatementsButton.SetBinding(VisualElement.IsEnabledProperty, static (BankAccountViewModel vm) => vm.Access.CanEdit);
        saveStatementsButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.SaveStatementsCommand);

        var updateDepositButton = new Button { Text = "Update deposit" };
        updateDepositButton.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.HasUnsavedDepositChanges);
        updateDepositButton.SetBinding(VisualElement.IsEnabledProperty, static (BankAccountViewModel vm) => vm.Access.CanEdit);
        updateDepositButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.UpdateDepositBatchCommand);

        var clearDraftsButton = new Button { Text = "Clear drafts" };
        clearDraftsButton.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.HasUnsavedDraftChanges);
        // Clear drafts has no IsEnabled binding, so it stays enabled whatever Access.CanEdit says.
        clearDraftsButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.ClearFinancialDraftsCommand);

        var unsavedBar = new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { messageLabel, saveAccountsButton, saveStatementsButton, updateDepositButton, clearDraftsButton }
        };
        // While HasUnsavedChanges is false, this outer binding hides the whole bar, including
        // every button whose own visibility flag is true.
        unsavedBar.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.HasUnsavedChanges);
        return unsavedBar;
    }
}
