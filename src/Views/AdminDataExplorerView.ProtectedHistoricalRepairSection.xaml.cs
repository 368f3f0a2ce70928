/*
 * Builds, in code rather than XAML, the admin page section for previewing, reviewing and
 * submitting a protected historical repair. Every binding is a path resolved against the binding
 * context the section inherits, named after members of AdminDataExplorerViewModel, so the view
 * keeps no state of its own. The outer section shows only while the preview flag is true, and the
 * nested review panel shows only while a review exists. Inside the panel, the selected record is
 * written back to the view model, and the buttons take their visibility from separate submit,
 * confirm and close flags.
 */
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    /// <summary>
    /// Creates a new layout tree on each call, with children added in the order they appear on
    /// screen.
    /// </summary>
    private View CreateProtectedHistoricalRepairSection()
    {
        var section = new VerticalStackLayout { Spacing = 8 };
        // Hiding the section also hides the review panel and both switches below, whatever their
        // own flags say.
        section.SetBinding(IsVisibleProperty, nameof(AdminDataExplorerViewModel.CanPreviewProtectedHistoricalRepair));

        var inputStatusLabel = new Label();
        inputStatusLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.ProtectedHistoricalRepairInputStatus));
        section.Add(inputStatusLabel);

        var reviewPanel = new VerticalStackLayout { Spacing = 6 };
        // Because it sits inside the section, this panel is visible only when both this flag and
        // the preview flag are true.
        reviewPanel.SetBinding(IsVisibleProperty, nameof(AdminDataExplorerViewModel.HasProtectedHistoricalRepairReview));

        // Dotted paths read properties of the review object itself, while the three text
        // properties further down are read straight from the view model.
        reviewPanel.Add(CreateBoundLabel("ProtectedHistoricalRepairReview.OrganizationId"));
        reviewPanel.Add(CreateBoundLabel("ProtectedHistoricalRepairReview.GroupId"));
        reviewPanel.Add(CreateBoundLabel("ProtectedHistoricalRepairReview.SourceCommandId"));
        reviewPanel.Add(CreateBoundLabel("ProtectedHistoricalRepairReview.SourceStatementId"));
        reviewPanel.Add(CreateBoundLabel("ProtectedHistoricalRepairReview.SourceRequestHash"));
        reviewPanel.Add(CreateBoundLabel("ProtectedHistoricalRepairReview.SourceFingerprint"));
        reviewPanel.Add(CreateBoundLabel("ProtectedHistoricalRepairReview.CommandId"));
        reviewPanel.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.ProtectedHistoricalRepairTotalsText)));
        reviewPanel.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.ProtectedHistoricalRepairSourcesText)));
        reviewPanel.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.ProtectedHistoricalRepairGroupsText)));
        reviewPanel.Add(CreateBoundLabel("ProtectedHistoricalRepairReview.ProtectionSummary"));
        reviewPanel.Add(CreateBoundLabel("ProtectedHistoricalRepairReview.Guidance"));
        reviewPanel.Add(CreateBoundLabel("ProtectedHistoricalRepairReview.SourceReferences"));

        var reasonEditor = new Editor { Placeholder = "Reason", AutoSize = EditorAutoSizeOption.TextChanges };
        // TwoWay sends the typed text back into the review object's Reason property, so the reason
        // is stored with the review and not in a separate view-model field.
        reasonEditor.SetBinding(Editor.TextProperty, "ProtectedHistoricalRepairReview.Reason", BindingMode.TwoWay);
        reviewPanel.Add(reasonEditor);

        var recordsView = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemTemplate = new DataTemplate(() =>
            {
                var recordLabel = new Label();
                // The path "." binds to the record item itself, so the label shows that item's
                // string form.
                recordLabel.SetBinding(Label.TextProperty, ".");
                return recordLabel;
            })
        };
        recordsView.SetBinding(ItemsView.ItemsSourceProperty, "ProtectedHistoricalRepairReview.Records");
        // TwoWay writes the tapped record to the view model, and Single mode means at most one
        // record is held at a time.
        recordsView.SetBinding(SelectableItemsView.SelectedItemProperty, nameof(AdminDataExplorerViewModel.SelectedProtectedHistoricalRecord), BindingMode.TwoWay);
        reviewPanel.Add(recordsView);

        reviewPanel.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SelectedProtectedHistoricalCurrentJson)));
        reviewPanel.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SelectedProtectedHistoricalOriginalJson)));

        var submitButton = new Button { Text = "Submit repair" };
        submitButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.SubmitProtectedHistoricalRepairCommand));
        // Submit and confirm have separate visibility flags, so the view model decides which step
        // is offered. Back has no flag and shows whenever the panel does.
        submitButton.SetBinding(IsVisibleProperty, nameof(AdminDataExplorerViewModel.CanSubmitProtectedHistoricalRepair));

        var confirmButton = new Button { Text = "Confirm repair" };
        confirmButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ConfirmProtectedHistoricalRepairCommand));
        confirmButton.SetBinding(IsVisibleProperty, nameof(AdminDataExplorerViewModel.CanConfirmProtectedHistoricalRepair));

        var returnButton = new Button { Text = "Back" };
        returnButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ReturnFromProtectedHistoricalRepairCommand));

        var closeReviewButton = new Button { Text = "Close review" };
        // Unlike the other buttons, this one is bound to financial-group review members rather
        // than repair members.
        closeReviewButton.SetBinding(IsVisibleProperty, nameof(AdminDataExplorerViewModel.CanCloseFinancialGroupReview));
        closeReviewButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ClearFinancialGroupReviewCommand));

        reviewPanel.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { submitButton, confirmButton, returnButton, closeReviewButton }
        });

        section.Add(reviewPanel);

        var restoreSwitch = new Switch();
        // Both switches are TwoWay, so toggling one writes the flag to the view model, and a
        // change made in the view model moves the switch.
        restoreSwitch.SetBinding(Switch.IsToggledProperty, nameof(AdminDataExplorerViewModel.IsHistoricalReferenceRestoreOpen), BindingMode.TwoWay);
        section.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { new Label { Text = "Restore references" }, restoreSwitch }
        });

        var jsonHelpSwitch = new Switch();
        jsonHelpSwitch.SetBinding(Switch.IsToggledProperty, nameof(AdminDataExplorerViewModel.ShowHistoricalReferenceJsonHelp), BindingMode.TwoWay);
        section.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { new Label { Text = "Show JSON help" }, jsonHelpSwitch }
        });

        return section;
    }
}
