/*
 * Builds the historical reference restore section of the admin data explorer page in code, binding
 * each control by property name to AdminDataExplorerViewModel members. The bindings use relative
 * paths, so they resolve against whatever binding context the section inherits. The user types
 * proposal JSON, source references and a reason, then previews the restore. Preview output appears
 * in a review panel listing the review fields and its records, with current and proposed JSON and
 * submit, confirm and protected-repair buttons. Navigation buttons below that panel lead back to
 * source repair, close the review or open restore and protected repair.
 */
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    /// <summary>
    /// Returns one vertical stack. The two-way bindings on the editor, the entries and the record
    /// list write user input back into view-model properties, so those properties hold the
    /// section's state.
    /// </summary>
    private View CreateHistoricalReferenceRestoreSection()
    {
        var jsonHelpLabel = new Label();
        // Both the help text and whether it shows come from the view model, so the label appears
        // only when ShowHistoricalReferenceJsonHelp is true.
        jsonHelpLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.HistoricalReferenceJsonHelp));
        jsonHelpLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(AdminDataExplorerViewModel.ShowHistoricalReferenceJsonHelp));

        var proposalEditor = new Editor { Placeholder = "Reference restore proposal JSON" };
        // TwoWay writes typed JSON back to HistoricalReferenceProposalJson. Without it, edits
        // would stay in the control and the view model would keep its old text.
        proposalEditor.SetBinding(Editor.TextProperty, nameof(AdminDataExplorerViewModel.HistoricalReferenceProposalJson), BindingMode.TwoWay);

        var sourceReferencesEntry = new Entry { Placeholder = "Restore source references" };
        sourceReferencesEntry.SetBinding(Entry.TextProperty, nameof(AdminDataExplorerViewModel.HistoricalReferenceSourceReferences), BindingMode.TwoWay);

        var restoreReasonEntry = new Entry { Placeholder = "Restore reason" };
        restoreReasonEntry.SetBinding(Entry.TextProperty, nameof(AdminDataExplorerViewModel.HistoricalReferenceRestoreReason), BindingMode.TwoWay);

        var previewButton = new Button { Text = "Preview restore" };
        previewButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.PreviewHistoricalReferenceRestoreCommand));
        previewButton.SetBinding(VisualElement.IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanPreviewHistoricalReferenceRestore));

        var inputStatusLabel = new Label();
        inputStatusLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.HistoricalReferenceInputStatus));

        var recordsView = new CollectionView { SelectionMode = SelectionMode.Single };
        // The dotted path reads Records from the current review object. While
        // HistoricalReferenceReview is null the binding cannot resolve, so the list shows no
        // items.
        recordsView.SetBinding(ItemsView.ItemsSourceProperty, $"{nameof(AdminDataExplorerViewModel.HistoricalReferenceReview)}.{nameof(FinancialHistoricalReferenceReview.Records)}");
        // Single selection with TwoWay means picking a row sets SelectedHistoricalReferenceRecord.
        // The two JSON labels below bind to separate view-model properties named for that selected
        // record.
        recordsView.SetBinding(SelectableItemsView.SelectedItemProperty, nameof(AdminDataExplorerViewModel.SelectedHistoricalReferenceRecord), BindingMode.TwoWay);

        var currentJsonLabel = new Label();
        currentJsonLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.SelectedHistoricalReferenceCurrentJson));

        var proposedJsonLabel = new Label();
        proposedJsonLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.SelectedHistoricalReferenceProposedJson));

        var submitButton = new Button { Text = "Submit restore" };
        submitButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.SubmitHistoricalReferenceRestoreCommand));
        submitButton.SetBinding(VisualElement.IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanSubmitHistoricalReferenceRestore));

        var confirmButton = new Button { Text = "Confirm restore" };
        confirmButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ConfirmHistoricalReferenceRestoreCommand));
        confirmButton.SetBinding(VisualElement.IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanConfirmHistoricalReferenceRestore));

        // This button uses the same command and enable flag as openProtectedRepairButton further
        // down; one sits inside the review panel and one outside it.
        var reviewProtectedRepairButton = new Button { Text = "Protected repair" };
        reviewProtectedRepairButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.OpenProtectedHistoricalRepairCommand));
        reviewProtectedRepairButton.SetBinding(VisualElement.IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanOpenProtectedHistoricalRepair));

        var reviewLayout = new VerticalStackLayout
        {
            CreateReviewLabel(nameof(FinancialHistoricalReferenceReview.OrganizationId)),
            CreateReviewLabel(nameof(FinancialHistoricalReferenceReview.GroupId)),
            CreateReviewLabel(nameof(FinancialHistoricalReferenceReview.CommandId)),
            CreateReviewLabel(nameof(FinancialHistoricalReferenceReview.ProtectionSummary)),
            CreateReviewLabel(nameof(FinancialHistoricalReferenceReview.Guidance)),
            CreateReviewLabel(nameof(FinancialHistoricalReferenceReview.SourceReferences)),
            CreateReviewLabel(nameof(FinancialHistoricalReferenceReview.Reason)),
            recordsView,
            currentJsonLabel,
            proposedJsonLabel,
            submitButton,
            confirmButton,
            reviewProtectedRepairButton
        };
        // The whole review panel is shown or hidden by this one flag. Its children keep their own
        // bindings either way.
        reviewLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(AdminDataExplorerViewModel.HasHistoricalReferenceReview));

        var returnToSourceRepairButton = new Button { Text = "Back to source repair" };
        returnToSourceRepairButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ReturnToHistoricalSourceRepairCommand));
        // This button is enabled by CanCloseFinancialGroupReview. The Close review button below is
        // instead shown or hidden through IsHistoricalSourceRepairWorkspaceVisible rather than
        // enabled.
        returnToSourceRepairButton.SetBinding(VisualElement.IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanCloseFinancialGroupReview));

        var clearReviewButton = new Button { Text = "Close review" };
        clearReviewButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ClearFinancialGroupReviewCommand));
        clearReviewButton.SetBinding(VisualElement.IsVisibleProperty, nameof(AdminDataExplorerViewModel.IsHistoricalSourceRepairWorkspaceVisible));

        var openRestoreButton = new Button { Text = "Restore references" };
        openRestoreButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.OpenHistoricalReferenceRestoreCommand));
        openRestoreButton.SetBinding(VisualElement.IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanOpenHistoricalReferenceRestore));

        var openProtectedRepairButton = new Button { Text = "Protected repair" };
        openProtectedRepairButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.OpenProtectedHistoricalRepairCommand));
        openProtectedRepairButton.SetBinding(VisualElement.IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanOpenProtectedHistoricalRepair));

        // Child order is the on-screen top-to-bottom order: inputs, the preview button, input
        // status, the review panel, then the navigation buttons.
        return new VerticalStackLayout
        {
            jsonHelpLabel,
            proposalEditor,
            sourceReferencesEntry,
            restoreReasonEntry,
            previewButton,
            inputStatusLabel,
            reviewLayout,
            returnToSourceRepairButton,
            clearReviewButton,
            openRestoreButton,
            openProtectedRepairButton
        };
    }

    /// <summary>
    /// Binds a label's text to one member of the current review through a dotted path, for example
    /// "OrganizationId" becomes "HistoricalReferenceReview.OrganizationId". It is static because it
    /// reads no page state.
    /// </summary>
    private static Label CreateReviewLabel(string reviewProperty)
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, $"{nameof(AdminDataExplorerViewModel.HistoricalReferenceReview)}.{reviewProperty}");
        return label;
    }
}
