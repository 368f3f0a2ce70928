/*
 * Builds the accounts-and-periods part of the bank account page in code. Every control binds to a
 * BankAccountViewModel through typed lambda bindings with no explicit source, so they all resolve
 * against the page's inherited BindingContext. A header row sits on top, then a settings section
 * for account editing and locking, then an accounting section for period dates, ledger exports,
 * readiness and period-close history. Each section shows or hides through its own workspace flag
 * on the view model.
 */
using System.Windows.Input;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    private View BuildAccountsAndPeriodsSection()
    {
        var advancedActionsSwitch = new Switch();
        // TwoWay writes the switch state back into ShowAdvancedActions, and a change made in the
        // view model moves the switch.
        advancedActionsSwitch.SetBinding(Switch.IsToggledProperty, static (BankAccountViewModel vm) => vm.ShowAdvancedActions, BindingMode.TwoWay);

        var reverseAdjustmentButton = new Button { Text = "Reverse adjustment" };
        // The nested path Access.CanEdit hides this button for users without edit rights, and the
        // same path gates the other edit buttons in this method.
        reverseAdjustmentButton.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.Access.CanEdit);
        // The cast types the binding's value as ICommand, which is the type Button.CommandProperty
        // holds.
        reverseAdjustmentButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.ReverseFinancialAdjustmentCommand);

        var toggleLockButton = new Button();
        // The caption is not fixed text. It comes from AccountEditorAction, so the same button can
        // show different labels as the view model's state changes. Unlike the add and save
        // buttons, it has no visibility binding.
        toggleLockButton.SetBinding(Button.TextProperty, static (BankAccountViewModel vm) => vm.AccountEditorAction);
        toggleLockButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.ToggleLockCommand);

        var addAccountButton = new Button { Text = "Add account" };
        addAccountButton.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.Access.CanEdit);
        addAccountButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.AddAccountCommand);

        var saveAccountsButton = new Button { Text = "Save accounts" };
        saveAccountsButton.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.Access.CanEdit);
        saveAccountsButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.SaveAccountsCommand);

        var accountsLockedSwitch = new Switch();
        // CanEditAccounts decides whether the lock switch can be used at all, while the next
        // binding carries its on/off value.
        accountsLockedSwitch.SetBinding(VisualElement.IsEnabledProperty, static (BankAccountViewModel vm) => vm.CanEditAccounts);
        accountsLockedSwitch.SetBinding(Switch.IsToggledProperty, static (BankAccountViewModel vm) => vm.AccountsLocked, BindingMode.TwoWay);

        var accountsList = new CollectionView();
        // Only the item source is set here, so the list shows whatever the Accounts collection
        // holds.
        accountsList.SetBinding(ItemsView.ItemsSourceProperty, static (BankAccountViewModel vm) => vm.Accounts);

        var settingsSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { toggleLockButton, addAccountButton, saveAccountsButton, accountsLockedSwitch }
                },
                accountsList
            }
        };
        // The whole settings block, including its button row and account list, appears only while
        // IsSettingsWorkspace is true.
        settingsSection.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.IsSettingsWorkspace);

        var monthEndChecklistList = new CollectionView();
        monthEndChecklistList.SetBinding(ItemsView.ItemsSourceProperty, static (BankAccountViewModel vm) => vm.MonthEndChecklist);

        // A local function that creates a new set of date pickers and buttons each time it is
        // called. All of them bind to the same view-model properties.
        View BuildPeriodToolbar()
        {
            var periodStartPicker = new DatePicker();
            // The period start and end pickers are TwoWay, so picking a date writes
            // AccountingPeriodStart or AccountingPeriodEnd back to the view model.
            periodStartPicker.SetBinding(DatePicker.DateProperty, static (BankAccountViewModel vm) => vm.AccountingPeriodStart, BindingMode.TwoWay);

            var periodEndPicker = new DatePicker();
            periodEndPicker.SetBinding(DatePicker.DateProperty, static (BankAccountViewModel vm) => vm.AccountingPeriodEnd, BindingMode.TwoWay);

            var exportPdfButton = new Button { Text = "Export ledger (PDF)" };
            exportPdfButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.ExportGeneralLedgerPdfCommand);

            var exportExcelButton = new Button { Text = "Export ledger (Excel)" };
            exportExcelButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.ExportGeneralLedgerExcelCommand);

            var closePeriodButton = new Button { Text = "Close period" };
            closePeriodButton.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.Access.CanEdit);
            closePeriodButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.CloseAccountingPeriodCommand);

            return new HorizontalStackLayout
            {
                Spacing = 8,
                Children = { periodStartPicker, periodEndPicker, exportPdfButton, exportExcelButton, closePeriodButton }
            };
        }

        var ledgerExportStatusLabel = new Label();
        // Shows whatever status text the view model sets in LedgerExportStatus.
        ledgerExportStatusLabel.SetBinding(Label.TextProperty, static (BankAccountViewModel vm) => vm.LedgerExportStatus);

        var refreshReadinessButton = new Button { Text = "Refresh readiness" };
        refreshReadinessButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.RefreshPeriodReadinessCommand);

        var readinessList = new CollectionView();
        // The readiness list takes its rows from the Accounts of the object held in
        // PeriodStatementReadiness, not from the view model itself.
        readinessList.SetBinding(ItemsView.ItemsSourceProperty, static (BankAccountViewModel vm) => vm.PeriodStatementReadiness.Accounts);

        var showMoreHistoryButton = new Button { Text = "Show more" };
        // HasMoreHistory shows the button only while more history can be loaded.
        showMoreHistoryButton.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.HasMoreHistory);
        showMoreHistoryButton.SetBinding(Button.CommandProperty, static (BankAccountViewModel vm) => (ICommand)vm.ShowMoreHistoryCommand);

        var periodClosesList = new CollectionView { SelectionMode = SelectionMode.Single };
        periodClosesList.SetBinding(ItemsView.ItemsSourceProperty, static (BankAccountViewModel vm) => vm.VisiblePeriodCloses);
        // With single selection and a TwoWay binding, tapping a row sets SelectedPeriodClose, and
        // setting it in the view model highlights that row.
        periodClosesList.SetBinding(SelectableItemsView.SelectedItemProperty, static (BankAccountViewModel vm) => vm.SelectedPeriodClose, BindingMode.TwoWay);

        var periodClosesSummary = new VerticalStackLayout();
        // A bindable layout over the same VisiblePeriodCloses collection, so it follows the list
        // above.
        periodClosesSummary.SetBinding(BindableLayout.ItemsSourceProperty, static (BankAccountViewModel vm) => vm.VisiblePeriodCloses);

        var accountingSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                monthEndChecklistList,
                BuildPeriodToolbar(),
                BuildPeriodToolbar(),
                ledgerExportStatusLabel,
                refreshReadinessButton,
                readinessList,
                showMoreHistoryButton,
                periodClosesList,
                periodClosesSummary
            }
        };
        // The accounting block appears only while IsAccountingWorkspace is true.
        accountingSection.SetBinding(VisualElement.IsVisibleProperty, static (BankAccountViewModel vm) => vm.IsAccountingWorkspace);

        // The header row with the advanced switch has no visibility binding. Only the two sections
        // below it are shown or hidden.
        return new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { advancedActionsSwitch, reverseAdjustmentButton }
                },
                settingsSection,
                accountingSection
            }
        };
    }
}
