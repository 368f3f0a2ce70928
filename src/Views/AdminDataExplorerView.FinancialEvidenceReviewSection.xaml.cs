/*
 * Builds, in code, the admin panel for reviewing financial evidence: summary counts, a selectable
 * list of entries with a read-only view of the selected one, inputs for source references and a
 * note, and buttons to record or close the review. Every control is wired only through bindings
 * with no explicit source, so they resolve against the BindingContext the returned layout inherits
 * from its host, which must expose the named properties and commands. Two further panels, for a
 * saved outcome and a historical recovery review, show or hide themselves from boolean properties
 * on that same context.
 */
namespace CharitySync.Views;

using System.Runtime.CompilerServices;
using CharitySync.ViewModels;

public partial class AdminDataExplorerView : ContentPage
{
    /// <summary>
    /// Static and stateless: each call makes a new control tree, and nothing shows data until the
    /// layout sits under a parent whose BindingContext carries the paths below.
    /// </summary>
    private static View BuildFinancialEvidenceReviewSection()
    {
        var pendingQueueLabel = new Label();
        // A dotted path follows FinancialEvidenceReview, so the label updates when that object is
        // replaced, as long as the context raises change notifications. The numeric count becomes
        // text through the binding's default string conversion.
        pendingQueueLabel.SetBinding(Label.TextProperty, new Binding("FinancialEvidenceReview.PendingQueueCount"));

        var conflictLabel = new Label();
        conflictLabel.SetBinding(Label.TextProperty, new Binding("FinancialEvidenceReview.ConflictCount"));

        var unknownOriginalLabel = new Label();
        unknownOriginalLabel.SetBinding(Label.TextProperty, new Binding("FinancialEvidenceReview.UnknownOriginalCount"));

        var entriesView = new CollectionView { SelectionMode = SelectionMode.Single };
        entriesView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("FinancialEvidenceReview.Entries"));
        // TwoWay binding means picking a row writes the entry back to
        // SelectedFinancialEvidenceEntry, and a change made by the context moves the highlighted
        // row. Single selection keeps this value a single object rather than a list.
        entriesView.SetBinding(SelectableItemsView.SelectedItemProperty, new Binding("SelectedFinancialEvidenceEntry", BindingMode.TwoWay));

        // Display only: it shows SelectedFinancialEvidenceJson for the current selection.
        var selectedJsonEditor = new Editor { IsReadOnly = true };
        selectedJsonEditor.SetBinding(Editor.TextProperty, new Binding("SelectedFinancialEvidenceJson"));

        var sourceReferencesEntry = new Entry { Placeholder = "Evidence source references" };
        // TwoWay binding sends the typed text back to the context as the user edits.
        sourceReferencesEntry.SetBinding(Entry.TextProperty, new Binding("FinancialEvidenceSourceReferences", BindingMode.TwoWay));

        var reviewReasonEditor = new Editor { Placeholder = "Evidence review note" };
        reviewReasonEditor.SetBinding(Editor.TextProperty, new Binding("FinancialEvidenceReviewReason", BindingMode.TwoWay));

        var recordButton = new Button { Text = "Record evidence review" };
        // Enablement comes from its own property, bound separately from the command.
        recordButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("CanRecordFinancialEvidenceReview"));
        recordButton.SetBinding(Button.CommandProperty, new Binding("RecordFinancialEvidenceReviewCommand"));

        var clearButton = new Button { Text = "Close review" };
        // The Close button in the saved-outcome panel binds to the same command, so both buttons
        // clear the review in the same way.
        clearButton.SetBinding(Button.CommandProperty, new Binding("ClearFinancialGroupReviewCommand"));

        var savedOrganizationLabel = new Label();
        savedOrganizationLabel.SetBinding(Label.TextProperty, new Binding("SavedFinancialOutcomeReview.OrganizationId"));

        var savedCommandLabel = new Label();
        savedCommandLabel.SetBinding(Label.TextProperty, new Binding("SavedFinancialOutcomeReview.CommandId"));

        var savedOutcomeLabel = new Label();
        savedOutcomeLabel.SetBinding(Label.TextProperty, new Binding("SavedFinancialOutcomeReview.Outcome"));

        var savedGuidanceLabel = new Label();
        savedGuidanceLabel.SetBinding(Label.TextProperty, new Binding("SavedFinancialOutcomeReview.Guidance"));

        var savedClearButton = new Button { Text = "Close" };
        savedClearButton.SetBinding(Button.CommandProperty, new Binding("ClearFinancialGroupReviewCommand"));

        var savedOutcomePanel = new VerticalStackLayout
        {
            Children =
            {
                savedOrganizationLabel,
                savedCommandLabel,
                savedOutcomeLabel,
                savedGuidanceLabel,
                savedClearButton,
            },
        };
        savedOutcomePanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasSavedFinancialOutcomeReview"));

        var historicalOrganizationLabel = new Label();
        historicalOrganizationLabel.SetBinding(Label.TextProperty, new Binding("HistoricalFinancialRecoveryReview.OrganizationId"));

        var historicalKindLabel = new Label();
        historicalKindLabel.SetBinding(Label.TextProperty, new Binding("HistoricalFinancialRecoveryReview.Kind"));

        var historicalGroupLabel = new Label();
        historicalGroupLabel.SetBinding(Label.TextProperty, new Binding("HistoricalFinancialRecoveryReview.GroupId"));

        // This panel and verifiedCountsPanel both bind to the HasVerifiedServerGroup flag, so
        // kind, group and the three counts appear together. The organization and guidance labels
        // stay visible either way.
        var verifiedGroupPanel = new VerticalStackLayout
        {
            Children =
            {
                historicalKindLabel,
                historicalGroupLabel,
            },
        };
        verifiedGroupPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HistoricalFinancialRecoveryReview.HasVerifiedServerGroup"));

        var historicalGuidanceLabel = new Label();
        historicalGuidanceLabel.SetBinding(Label.TextProperty, new Binding("HistoricalFinancialRecoveryReview.Guidance"));

        var existingRecordLabel = new Label();
        existingRecordLabel.SetBinding(Label.TextProperty, new Binding("HistoricalFinancialRecoveryReview.ExistingRecordCount"));

        var historicalPendingLabel = new Label();
        historicalPendingLabel.SetBinding(Label.TextProperty, new Binding("HistoricalFinancialRecoveryReview.PendingQueueCount"));

        var historicalConflictLabel = new Label();
        historicalConflictLabel.SetBinding(Label.TextProperty, new Binding("HistoricalFinancialRecoveryReview.ConflictCount"));

        var verifiedCountsPanel = new VerticalStackLayout
        {
            Children =
            {
                existingRecordLabel,
                historicalPendingLabel,
                historicalConflictLabel,
            },
        };
        verifiedCountsPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HistoricalFinancialRecoveryReview.HasVerifiedServerGroup"));

        var historicalPanel = new VerticalStackLayout
        {
            Children =
            {
                historicalOrganizationLabel,
                verifiedGroupPanel,
                historicalGuidanceLabel,
                verifiedCountsPanel,
            },
        };
        // When this outer flag is false, the whole historical block is hidden, whatever the inner
        // panels' own flags say.
        historicalPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasHistoricalFinancialRecoveryReview"));

        // The order of the children sets the order on screen: counts, list, detail, inputs,
        // actions, then the two conditional panels.
        return new VerticalStackLayout
        {
            Children =
            {
                pendingQueueLabel,
                conflictLabel,
                unknownOriginalLabel,
                entriesView,
                selectedJsonEditor,
                sourceReferencesEntry,
                reviewReasonEditor,
                recordButton,
                clearButton,
                savedOutcomePanel,
                historicalPanel,
            },
        };
    }
}
