/*
 * Builds the bank account page's statement review area in code and handles the search bar's
 * refresh request by asking the view model to reload. Every control binds by path to members of
 * BankAccountViewModel, so it only shows data once the layout's binding context is that view
 * model. The returned layout stacks three parts: an editor for the selected statement record, a
 * review summary with collapsible accounting details, and the import and apply-matches actions.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    /// <summary>
    /// The handler is async void, so an exception thrown by RefreshAsync is not returned to the
    /// caller that raised the event.
    /// </summary>
    private async void OnSearchFilterBarRefreshRequested(object? sender, EventArgs e)
    {
        // A null binding context or one of another type fails this pattern match, and the refresh
        // request is silently ignored.
        if (BindingContext is BankAccountViewModel viewModel)
        {
            await viewModel.RefreshAsync();
        }
    }

    /// <summary>
    /// Each call creates a new set of controls and bindings, so calling it twice yields two
    /// independent sections bound to the same view model.
    /// </summary>
    private View CreateStatementReviewSection()
    {
        var closeRecordButton = new Button { Text = "Close" };
        closeRecordButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.ClearSelectedStatementRecordCommand));

        var summaryLabel = new Label { FontAttributes = FontAttributes.Bold };
        // Paths through SelectedStatementRecord produce no value while no record is selected, so
        // these record fields show nothing until one is chosen.
        summaryLabel.SetBinding(Label.TextProperty, "SelectedStatementRecord.SummaryDescription");

        var descriptionEntry = new Entry { Placeholder = "Description" };
        descriptionEntry.SetBinding(Entry.TextProperty, "SelectedStatementRecord.Description");

        var referenceEntry = new Entry { Placeholder = "Reference" };
        referenceEntry.SetBinding(Entry.TextProperty, "SelectedStatementRecord.Reference");

        var includedAmountEntry = new Entry { Placeholder = "Included amount", Keyboard = Keyboard.Numeric };
        // Entry text binds two-way by default, so typing here writes back to the selected record's
        // IncludedAmount through the binding's string conversion.
        includedAmountEntry.SetBinding(Entry.TextProperty, "SelectedStatementRecord.IncludedAmount");

        var recordIdLabel = new Label();
        recordIdLabel.SetBinding(Label.TextProperty, "SelectedStatementRecord.RecordId");

        var statusLabel = new Label();
        statusLabel.SetBinding(Label.TextProperty, "SelectedStatementRecord.ReconciliationStatus");

        // The parameter is the string "true" rather than a bool, and the uncleared button passes
        // "false" to the same command, so the command must read a string to tell the two apart.
        var markClearedButton = new Button { Text = "Mark cleared", CommandParameter = "true" };
        markClearedButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.SetSelectedRecordClearedCommand));
        // Both clear buttons share one enabling flag, so they are always enabled or disabled
        // together.
        markClearedButton.SetBinding(IsEnabledProperty, nameof(BankAccountViewModel.CanClearSelectedStatementRecord));

        var markUnclearedButton = new Button { Text = "Mark uncleared", CommandParameter = "false" };
        markUnclearedButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.SetSelectedRecordClearedCommand));
        markUnclearedButton.SetBinding(IsEnabledProperty, nameof(BankAccountViewModel.CanClearSelectedStatementRecord));

        var unmatchButton = new Button { Text = "Unmatch" };
        unmatchButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.UnmatchSelectedStatementRecordCommand));
        unmatchButton.SetBinding(IsEnabledProperty, nameof(BankAccountViewModel.CanUnmatchSelectedStatementRecord));

        // Each allocation row shows its fund, category and the amount included in the balance.
        var allocationsView = new CollectionView
        {
            AutomationId = "StatementRecordAllocationsList",
            ItemTemplate = new DataTemplate(() => new HorizontalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    CreateBoundLabel(nameof(StatementReviewAllocation.Fund)),
                    CreateBoundLabel(nameof(StatementReviewAllocation.Category)),
                    CreateBoundLabel(nameof(StatementReviewAllocation.IncludedAmount), "{0:N2}")
                }
            })
        };
        // Inside the item template, bindings resolve against each allocation item rather than the
        // view model.
        allocationsView.SetBinding(ItemsView.ItemsSourceProperty, "SelectedStatementRecord.Allocations");

        // The order here is the on-screen order: Close first, then the record fields, the action
        // row and the allocation list last.
        var recordPanel = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                closeRecordButton,
                summaryLabel,
                descriptionEntry,
                referenceEntry,
                includedAmountEntry,
                recordIdLabel,
                statusLabel,
                new HorizontalStackLayout { Spacing = 8, Children = { markClearedButton, markUnclearedButton, unmatchButton } },
                allocationsView
            }
        };

        var exportButton = new Button { Text = "Export to Excel" };
        exportButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.ExportStatementReviewExcelCommand));

        var toggleDetailsButton = new Button();
        // The button's caption comes from the view model, so the toggle text can change as the
        // details are shown or hidden.
        toggleDetailsButton.SetBinding(Button.TextProperty, nameof(BankAccountViewModel.AccountingDetailsAction));
        toggleDetailsButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.ToggleAccountingDetailsCommand));

        var balanceCheckLabel = new Label();
        balanceCheckLabel.SetBinding(Label.TextProperty, nameof(BankAccountViewModel.BalanceCheckSummary));

        var previewCaption = new Label { Text = "Reconciliation preview", FontAttributes = FontAttributes.Bold };
        // The preview caption, preview values, audit caption and audit text all bind to the same
        // ShowAccountingDetails flag, so one toggle shows or hides all four.
        previewCaption.SetBinding(IsVisibleProperty, nameof(BankAccountViewModel.ShowAccountingDetails));

        var openingBalanceLabel = new Label();
        // These preview values bind with no format string, so each one appears as the plain text
        // of its value.
        openingBalanceLabel.SetBinding(Label.TextProperty, "CurrentStatementReview.Preview.OpeningBalance");

        var clearedIncomeLabel = new Label();
        clearedIncomeLabel.SetBinding(Label.TextProperty, "CurrentStatementReview.Preview.ClearedIncome");

        var clearedExpensesLabel = new Label();
        clearedExpensesLabel.SetBinding(Label.TextProperty, "CurrentStatementReview.Preview.ClearedExpenses");

        var clearedAdjustmentsLabel = new Label();
        clearedAdjustmentsLabel.SetBinding(Label.TextProperty, "CurrentStatementReview.Preview.ClearedAdjustments");

        var previewLayout = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                new Label { Text = "Opening balance" },
                openingBalanceLabel,
                new Label { Text = "Cleared income" },
                clearedIncomeLabel,
                new Label { Text = "Cleared expenses" },
                clearedExpensesLabel,
                new Label { Text = "Cleared adjustments" },
                clearedAdjustmentsLabel
            }
        };
        previewLayout.SetBinding(IsVisibleProperty, nameof(BankAccountViewModel.ShowAccountingDetails));

        var auditLabel = new Label();
        auditLabel.SetBinding(Label.TextProperty, "CurrentStatementReview.AuditSummary");

        var auditCaption = new Label { Text = "Audit", FontAttributes = FontAttributes.Bold };
        auditCaption.SetBinding(IsVisibleProperty, nameof(BankAccountViewModel.ShowAccountingDetails));
        auditLabel.SetBinding(IsVisibleProperty, nameof(BankAccountViewModel.ShowAccountingDetails));

        var reviewPanel = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new HorizontalStackLayout { Spacing = 8, Children = { exportButton, toggleDetailsButton } },
                balanceCheckLabel,
                previewCaption,
                previewLayout,
                auditCaption,
                auditLabel
            }
        };
        // Hiding this panel also hides the details inside it, so the details only appear when
        // HasStatementReview and ShowAccountingDetails are both true.
        reviewPanel.SetBinding(IsVisibleProperty, nameof(BankAccountViewModel.HasStatementReview));

        var importButton = new Button { Text = "Import statement CSV" };
        importButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.ImportStatementCsvCommand));

        var applyMatchesButton = new Button { Text = "Apply matches" };
        applyMatchesButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.ApplyStatementMatchesCommand));
        // Import has no enabling binding, while Apply matches stays disabled until the view model
        // reports that matches can be applied.
        applyMatchesButton.SetBinding(IsEnabledProperty, nameof(BankAccountViewModel.CanApplyStatementMatches));

        var reconcileActions = new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { importButton, applyMatchesButton }
        };
        // Both reconcile actions are hidden together outside the reconcile workspace.
        reconcileActions.SetBinding(IsVisibleProperty, nameof(BankAccountViewModel.IsReconcileWorkspace));

        // The record panel sits above the review panel, and the reconcile actions sit at the
        // bottom.
        return new VerticalStackLayout
        {
            Spacing = 12,
            Children = { recordPanel, reviewPanel, reconcileActions }
        };
    }
}
