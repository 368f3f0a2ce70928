/*
 * Builds the expenses part of the page in code: entry buttons, an approval area shown only to
 * users who can edit, a search box, an allocation-details switch and a sortable expense list. No
 * control sets its own binding source, so each binding resolves against the binding context
 * inherited from the page. Paths written with nameof refer to ExpensesViewModel members and are
 * checked when compiled. Dotted string paths such as Access.CanEdit reach into nested objects and
 * are not checked. Whether each sub-section shows is driven entirely by view model flags.
 */
using CharitySync.ViewModels;
using CharitySync.Data.Entities;

namespace CharitySync.Views;

public partial class ExpensesView : ContentPage
{
    /// <summary>
    /// Controls are added in display order, so reordering any Children list changes the layout.
    /// </summary>
    private View BuildExpensesSection()
    {
        var entryActions = new HorizontalStackLayout { Spacing = 8 };

        var clearEntryButton = new Button { Text = "Clear" };
        clearEntryButton.SetBinding(Button.CommandProperty, nameof(ExpensesViewModel.ClearEntryCommand));
        // Both entry buttons bind IsEnabled to the same nested path, so they switch on and off
        // together.
        clearEntryButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");
        entryActions.Children.Add(clearEntryButton);

        var clearForNewButton = new Button { Text = "New" };
        clearForNewButton.SetBinding(Button.CommandProperty, nameof(ExpensesViewModel.ClearForNewCommand));
        clearForNewButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");
        entryActions.Children.Add(clearForNewButton);

        var pendingSection = new VerticalStackLayout { Spacing = 8 };
        // Hiding this stack also hides the saved-outcome and recovery panels nested in it, so a
        // user who cannot edit never sees them, even when their own flags are true.
        pendingSection.SetBinding(VisualElement.IsVisibleProperty, "Access.CanEdit");

        var loadPendingButton = new Button { Text = "Refresh pending approvals" };
        loadPendingButton.SetBinding(Button.CommandProperty, nameof(ExpensesViewModel.LoadPendingApprovalOperationsCommand));
        pendingSection.Children.Add(loadPendingButton);

        var pendingList = new CollectionView { ItemTemplate = CreatePendingApprovalItemTemplate() };
        pendingList.SetBinding(ItemsView.ItemsSourceProperty, nameof(ExpensesViewModel.PendingApprovalOperations));
        // Only the list hides when nothing is pending; the refresh button above stays visible so
        // the user can reload.
        pendingList.SetBinding(VisualElement.IsVisibleProperty, nameof(ExpensesViewModel.HasPendingApprovalOperations));
        pendingSection.Children.Add(pendingList);

        var savedOutcomeSection = new VerticalStackLayout { Spacing = 4 };
        // Shows the four SavedApprovalOutcomeReview fields only while
        // HasSavedApprovalOutcomeReview is true. Each label binds straight to the raw value, with
        // no converter or format.
        savedOutcomeSection.SetBinding(VisualElement.IsVisibleProperty, nameof(ExpensesViewModel.HasSavedApprovalOutcomeReview));

        var savedOrganizationLabel = new Label();
        savedOrganizationLabel.SetBinding(Label.TextProperty, "SavedApprovalOutcomeReview.OrganizationId");
        savedOutcomeSection.Children.Add(savedOrganizationLabel);

        var savedCommandLabel = new Label();
        savedCommandLabel.SetBinding(Label.TextProperty, "SavedApprovalOutcomeReview.CommandId");
        savedOutcomeSection.Children.Add(savedCommandLabel);

        var savedOutcomeLabel = new Label();
        savedOutcomeLabel.SetBinding(Label.TextProperty, "SavedApprovalOutcomeReview.Outcome");
        savedOutcomeSection.Children.Add(savedOutcomeLabel);

        var savedGuidanceLabel = new Label();
        savedGuidanceLabel.SetBinding(Label.TextProperty, "SavedApprovalOutcomeReview.Guidance");
        savedOutcomeSection.Children.Add(savedGuidanceLabel);

        var dismissOutcomeButton = new Button { Text = "Dismiss" };
        dismissOutcomeButton.SetBinding(Button.CommandProperty, nameof(ExpensesViewModel.DismissSavedApprovalOutcomeCommand));
        savedOutcomeSection.Children.Add(dismissOutcomeButton);

        // Added after the pending list, so a saved outcome appears below the pending items.
        pendingSection.Children.Add(savedOutcomeSection);

        var recoverySection = new VerticalStackLayout { Spacing = 4 };
        // Visible only while a recovery review exists; the spinner, guidance, differences, reason
        // and actions all live inside it.
        recoverySection.SetBinding(VisualElement.IsVisibleProperty, nameof(ExpensesViewModel.HasAcceptedApprovalRecoveryReview));

        var recoveryBusyIndicator = new ActivityIndicator();
        // IsRunning follows IsApprovalRecoveryBusy, so the spinner animates only while the view
        // model reports recovery work.
        recoveryBusyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(ExpensesViewModel.IsApprovalRecoveryBusy));
        recoverySection.Children.Add(recoveryBusyIndicator);

        var recoveryOrganizationLabel = new Label();
        recoveryOrganizationLabel.SetBinding(Label.TextProperty, "AcceptedApprovalRecoveryReview.OrganizationId");
        recoverySection.Children.Add(recoveryOrganizationLabel);

        var recoveryGuidanceLabel = new Label();
        recoveryGuidanceLabel.SetBinding(Label.TextProperty, "AcceptedApprovalRecoveryReview.Guidance");
        recoverySection.Children.Add(recoveryGuidanceLabel);

        var differencesList = new CollectionView { ItemTemplate = CreateRecoveryDifferenceTemplate() };
        differencesList.SetBinding(ItemsView.ItemsSourceProperty, "AcceptedApprovalRecoveryReview.Differences");
        recoverySection.Children.Add(differencesList);

        var recoveryReasonEditor = new Editor { Placeholder = "Reason" };
        // Two-way, so text typed here is written back to AcceptedApprovalRecoveryReason on the
        // view model.
        recoveryReasonEditor.SetBinding(Editor.TextProperty, nameof(ExpensesViewModel.AcceptedApprovalRecoveryReason), BindingMode.TwoWay);
        recoverySection.Children.Add(recoveryReasonEditor);

        var recoveryActions = new HorizontalStackLayout { Spacing = 8 };

        var applyRecoveryButton = new Button { Text = "Apply" };
        applyRecoveryButton.SetBinding(Button.CommandProperty, nameof(ExpensesViewModel.ApplyAcceptedApprovalRecoveryCommand));
        recoveryActions.Children.Add(applyRecoveryButton);

        var cancelRecoveryButton = new Button { Text = "Cancel" };
        cancelRecoveryButton.SetBinding(Button.CommandProperty, nameof(ExpensesViewModel.CancelAcceptedApprovalRecoveryCommand));
        recoveryActions.Children.Add(cancelRecoveryButton);

        recoverySection.Children.Add(recoveryActions);
        pendingSection.Children.Add(recoverySection);

        var searchEntry = new Entry { Placeholder = "Search" };
        // Two-way, so each edit updates SearchQuery as the user types.
        searchEntry.SetBinding(Entry.TextProperty, nameof(ExpensesViewModel.SearchQuery), BindingMode.TwoWay);

        var allocationSwitch = new Switch();
        allocationSwitch.SetBinding(Switch.IsToggledProperty, nameof(ExpensesViewModel.ShowAllocationDetails), BindingMode.TwoWay);

        var sortHeader = new HorizontalStackLayout { Spacing = 4 };
        // Each column name serves as both the button label and its CommandParameter. For example,
        // tapping Amount passes the string "Amount" to SortCommand, so renaming a label also
        // changes the key the view model receives.
        foreach (var column in new[] { "Date", "Category", "Description", "Payee", "Amount", "Status" })
        {
            var sortButton = new Button { Text = column, CommandParameter = column };
            sortButton.SetBinding(Button.CommandProperty, nameof(ExpensesViewModel.SortCommand));
            sortHeader.Children.Add(sortButton);
        }

        // The sort header sits in the list's Header, so it scrolls with the rows. Each row is
        // built by ExpenseItemTemplate's LoadDataTemplate, used as the template factory.
        var expensesList = new CollectionView
        {
            AutomationId = "ExpensesList",
            SelectionMode = SelectionMode.Single,
            Header = sortHeader,
            ItemTemplate = new DataTemplate(new ExpenseItemTemplate().LoadDataTemplate)
        };
        expensesList.SetBinding(ItemsView.ItemsSourceProperty, nameof(ExpensesViewModel.FilteredExpenses));
        // Two-way selection means tapping a row sets SelectedExpense. Setting SelectedExpense in
        // the view model also highlights the matching row.
        expensesList.SetBinding(SelectableItemsView.SelectedItemProperty, nameof(ExpensesViewModel.SelectedExpense), BindingMode.TwoWay);

        // The sort header and the nested approval panels are not listed here, because they already
        // sit inside expensesList and pendingSection.
        return new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                entryActions,
                pendingSection,
                searchEntry,
                allocationSwitch,
                expensesList
            }
        };
    }
}
