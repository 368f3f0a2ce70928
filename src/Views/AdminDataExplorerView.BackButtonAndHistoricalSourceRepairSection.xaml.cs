/*
 * Builds the historical source repair section of an admin data explorer page in code and makes the
 * back button close its JSON help first. Every control binds by property path to the page's
 * BindingContext, which is expected to be the view model. The inputs feed a preview command. Once
 * the view model reports a review, a panel shows the review fields, a selectable record list with
 * current and proposed JSON, and submit, confirm and clear commands. The help switch and help
 * panel share one boolean.
 */
using CharitySync.ViewModels;
using System;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    /// <summary>
    /// Returns true to swallow the back press, so the page stays open. It does this only when the
    /// help panel is showing; otherwise default navigation runs.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        // If the BindingContext is null or of another type, the pattern fails and the press falls
        // through to base.
        if (BindingContext is AdminDataExplorerViewModel viewModel && viewModel.ShowHistoricalSourceRepairJsonHelp)
        {
            // Clearing the flag hides the help panel and turns off the switch, because both bind
            // to this same property.
            viewModel.ShowHistoricalSourceRepairJsonHelp = false;
            return true;
        }

        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// Children are added in the order they appear on screen, top to bottom.
    /// </summary>
    private View BuildHistoricalSourceRepairSection()
    {
        var section = new VerticalStackLayout { Spacing = 8 };

        var helpPanel = new Border();
        // IsVisibleProperty resolves to the page's inherited VisualElement property, which is the
        // same bindable property on Border, so this binding applies to the help panel.
        helpPanel.SetBinding(IsVisibleProperty, nameof(AdminDataExplorerViewModel.ShowHistoricalSourceRepairJsonHelp));
        var helpLabel = new Label();
        helpLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.HistoricalSourceRepairJsonHelp));
        helpPanel.Content = helpLabel;
        section.Children.Add(helpPanel);

        var helpSwitch = new Switch();
        // IsToggled binds two-way by default, so flipping the switch writes the flag back and
        // shows or hides the panel above it.
        helpSwitch.SetBinding(Switch.IsToggledProperty, nameof(AdminDataExplorerViewModel.ShowHistoricalSourceRepairJsonHelp));
        section.Children.Add(helpSwitch);

        // Editor text binds two-way by default, and AutoSize lets the box grow as text is typed.
        var proposalEditor = new Editor { Placeholder = "Repair proposal JSON", AutoSize = EditorAutoSizeOption.TextChanges };
        proposalEditor.SetBinding(Editor.TextProperty, nameof(AdminDataExplorerViewModel.HistoricalSourceRepairProposalJson));
        section.Children.Add(proposalEditor);

        var sourceReferencesEditor = new Editor { Placeholder = "Repair source references", AutoSize = EditorAutoSizeOption.TextChanges };
        sourceReferencesEditor.SetBinding(Editor.TextProperty, nameof(AdminDataExplorerViewModel.HistoricalSourceRepairSourceReferences));
        section.Children.Add(sourceReferencesEditor);

        var reasonEntry = new Entry { Placeholder = "Repair reason" };
        reasonEntry.SetBinding(Entry.TextProperty, nameof(AdminDataExplorerViewModel.HistoricalSourceRepairReason));
        section.Children.Add(reasonEntry);

        var previewButton = new Button { Text = "Preview" };
        previewButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.PreviewHistoricalSourceRepairCommand));
        // Enabling is driven by a separate view-model flag as well as by the command.
        previewButton.SetBinding(IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanPreviewHistoricalSourceRepair));
        section.Children.Add(previewButton);

        var inputStatusLabel = new Label();
        inputStatusLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.HistoricalSourceRepairInputStatus));
        section.Children.Add(inputStatusLabel);

        var reviewPanel = new VerticalStackLayout { Spacing = 6 };
        reviewPanel.SetBinding(IsVisibleProperty, nameof(AdminDataExplorerViewModel.HasHistoricalSourceRepairReview));
        // These paths are plain strings rather than nameof because they pass through the nested
        // review object.
        reviewPanel.Children.Add(CreateBoundLabel("HistoricalSourceRepairReview.OrganizationId"));
        reviewPanel.Children.Add(CreateBoundLabel("HistoricalSourceRepairReview.GroupId"));
        reviewPanel.Children.Add(CreateBoundLabel("HistoricalSourceRepairReview.CommandId"));
        // The totals text lives on the view model itself, not on the review object.
        reviewPanel.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.HistoricalSourceRepairTotalsText)));
        reviewPanel.Children.Add(CreateBoundLabel("HistoricalSourceRepairReview.Guidance"));
        reviewPanel.Children.Add(CreateBoundLabel("HistoricalSourceRepairReview.SourceReferences"));
        reviewPanel.Children.Add(CreateBoundLabel("HistoricalSourceRepairReview.Reason"));

        // No ItemTemplate is set, so each record is shown with the CollectionView's default item
        // rendering.
        var recordsView = new CollectionView { SelectionMode = SelectionMode.Single };
        recordsView.SetBinding(ItemsView.ItemsSourceProperty, "HistoricalSourceRepairReview.Records");
        // The selection is written back to the view model; the two read-only editors below bind to
        // its selected-record JSON properties.
        recordsView.SetBinding(SelectableItemsView.SelectedItemProperty, nameof(AdminDataExplorerViewModel.SelectedHistoricalSourceRepairRecord));
        reviewPanel.Children.Add(recordsView);

        var currentJsonEditor = new Editor { IsReadOnly = true, AutoSize = EditorAutoSizeOption.TextChanges };
        currentJsonEditor.SetBinding(Editor.TextProperty, nameof(AdminDataExplorerViewModel.SelectedHistoricalSourceRepairCurrentJson));
        reviewPanel.Children.Add(currentJsonEditor);

        var proposedJsonEditor = new Editor { IsReadOnly = true, AutoSize = EditorAutoSizeOption.TextChanges };
        proposedJsonEditor.SetBinding(Editor.TextProperty, nameof(AdminDataExplorerViewModel.SelectedHistoricalSourceRepairProposedJson));
        reviewPanel.Children.Add(proposedJsonEditor);

        var submitButton = new Button { Text = "Submit" };
        submitButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.SubmitHistoricalSourceRepairCommand));
        submitButton.SetBinding(IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanSubmitHistoricalSourceRepair));
        reviewPanel.Children.Add(submitButton);

        var confirmButton = new Button { Text = "Confirm" };
        confirmButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ConfirmHistoricalSourceRepairCommand));
        confirmButton.SetBinding(IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanConfirmHistoricalSourceRepair));
        reviewPanel.Children.Add(confirmButton);

        var clearButton = new Button { Text = "Clear" };
        // This button has no IsEnabled binding, so its enabled state is left to the command alone.
        clearButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ClearFinancialGroupReviewCommand));
        reviewPanel.Children.Add(clearButton);

        section.Children.Add(reviewPanel);

        var evidencePanel = new VerticalStackLayout { Spacing = 6 };
        // This panel's visibility is independent of the repair review panel, so both can show at
        // once.
        evidencePanel.SetBinding(IsVisibleProperty, nameof(AdminDataExplorerViewModel.HasFinancialEvidenceReview));
        evidencePanel.Children.Add(CreateBoundLabel("FinancialEvidenceReview.OrganizationId"));
        evidencePanel.Children.Add(CreateBoundLabel("FinancialEvidenceReview.RecordLabel"));
        evidencePanel.Children.Add(CreateBoundLabel("FinancialEvidenceReview.ServerEvidenceSummary"));
        evidencePanel.Children.Add(CreateBoundLabel("FinancialEvidenceReview.Guidance"));
        section.Children.Add(evidencePanel);

        return section;
    }

    /// <summary>
    /// The path is resolved against the label's inherited binding context, so dotted paths reach
    /// into nested objects.
    /// </summary>
    private static Label CreateBoundLabel(string path)
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, path);
        return label;
    }
}
