/*
 * Builds the statement import and deposit batch area of the bank account page in code, binding
 * every control by property name to BankAccountViewModel members through the binding context it
 * inherits from the page. BuildStatementImportSection is the entry point: it stacks its own three
 * controls, then the mapping editor, match summary, match list and deposit batch section, in that
 * order. No fields hold state, so each call creates a fresh control tree bound to the same view
 * model.
 */
using System.Runtime.CompilerServices;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

/// <summary>
/// Displays bank account reconciliation and statement matching.
/// </summary>
public partial class BankAccountView : ContentPage
{
    private View BuildStatementImportSection()
    {
        var applyMatchesButton = new Button();
        applyMatchesButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.ApplyStatementMatchesCommand));

        var statementNameEntry = new Entry();
        statementNameEntry.SetBinding(Entry.TextProperty, nameof(BankAccountViewModel.ImportedStatementName));

        var customMappingSwitch = new Switch();
        customMappingSwitch.SetBinding(Switch.IsToggledProperty, nameof(BankAccountViewModel.UseCustomStatementMapping));

        return new VerticalStackLayout
        {
            applyMatchesButton,
            statementNameEntry,
            customMappingSwitch,
            BuildStatementMappingEditor(),
            BuildStatementMatchSummary(),
            BuildStatementMatchList(),
            BuildDepositBatchSection()
        };
    }

    private View BuildStatementMappingEditor()
    {
        var editor = new VerticalStackLayout();
        // The editor shows only while UseCustomStatementMapping is true, so the switch bound to
        // that same property in BuildStatementImportSection hides and shows it.
        editor.SetBinding(VisualElement.IsVisibleProperty, nameof(BankAccountViewModel.UseCustomStatementMapping));

        // Each name becomes the binding path of its own Entry, added in this order: date,
        // description, amount, credit, debit, balance. Using nameof keeps these paths in step when
        // a view model property is renamed.
        var columns = new[]
        {
            nameof(BankAccountViewModel.StatementDateColumn),
            nameof(BankAccountViewModel.StatementDescriptionColumn),
            nameof(BankAccountViewModel.StatementAmountColumn),
            nameof(BankAccountViewModel.StatementCreditColumn),
            nameof(BankAccountViewModel.StatementDebitColumn),
            nameof(BankAccountViewModel.StatementBalanceColumn)
        };

        foreach (var column in columns)
        {
            var columnEntry = new Entry();
            columnEntry.SetBinding(Entry.TextProperty, column);
            editor.Add(columnEntry);
        }

        return editor;
    }

    private View BuildStatementMatchSummary()
    {
        var suggestedLabel = new Label();
        // Both labels display counts, so the numeric values are turned into text for display.
        suggestedLabel.SetBinding(Label.TextProperty, nameof(BankAccountViewModel.SuggestedStatementMatchCount));

        var unmatchedLabel = new Label();
        unmatchedLabel.SetBinding(Label.TextProperty, nameof(BankAccountViewModel.UnmatchedStatementRowCount));

        var unmatchedOnlySwitch = new Switch();
        unmatchedOnlySwitch.SetBinding(Switch.IsToggledProperty, nameof(BankAccountViewModel.ShowUnmatchedStatementRowsOnly));

        return new HorizontalStackLayout
        {
            suggestedLabel,
            unmatchedLabel,
            unmatchedOnlySwitch
        };
    }

    private View BuildStatementMatchList()
    {
        var matchList = new CollectionView();
        matchList.SetBinding(ItemsView.ItemsSourceProperty, nameof(BankAccountViewModel.VisibleStatementMatches));
        return matchList;
    }

    private View BuildDepositBatchSection()
    {
        var section = new VerticalStackLayout();
        // The whole section, including the create button, is hidden unless IsDepositsWorkspace is
        // true.
        section.SetBinding(VisualElement.IsVisibleProperty, nameof(BankAccountViewModel.IsDepositsWorkspace));

        AddDepositBatchFields(section);

        var createBatchButton = new Button();
        // Enabled state comes from HasSelectedDepositCandidates, a property separate from the
        // command bound on the next line.
        createBatchButton.SetBinding(VisualElement.IsEnabledProperty, nameof(BankAccountViewModel.HasSelectedDepositCandidates));
        createBatchButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.CreateDepositBatchCommand));
        section.Add(createBatchButton);

        var batchSummary = new VerticalStackLayout();
        // A second call builds a new set of the same four bound controls, so date and reference
        // appear twice and edits in either copy change the same view model property.
        AddDepositBatchFields(batchSummary);
        section.Add(batchSummary);

        return section;
    }

    /// <summary>
    /// New controls are created on every call, because a single view can sit in only one layout.
    /// They are added in order: date, reference, count, total.
    /// </summary>
    private static void AddDepositBatchFields(Layout layout)
    {
        var batchDatePicker = new DatePicker();
        batchDatePicker.SetBinding(DatePicker.DateProperty, nameof(BankAccountViewModel.DepositBatchDate));

        var batchReferenceEntry = new Entry();
        batchReferenceEntry.SetBinding(Entry.TextProperty, nameof(BankAccountViewModel.DepositBatchReference));

        var depositCountLabel = new Label();
        depositCountLabel.SetBinding(Label.TextProperty, nameof(BankAccountViewModel.SelectedDepositCount));

        var depositTotalLabel = new Label();
        depositTotalLabel.SetBinding(Label.TextProperty, nameof(BankAccountViewModel.SelectedDepositTotal));

        layout.Add(batchDatePicker);
        layout.Add(batchReferenceEntry);
        layout.Add(depositCountLabel);
        layout.Add(depositTotalLabel);
    }
}
