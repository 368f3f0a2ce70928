/*
 * Builds five sections of the admin data explorer page in code, each as a vertical stack of
 * labels, entries, editors and buttons. Nothing here handles events or keeps state. Every value,
 * enabled flag, visibility flag and command comes from a string-path binding that resolves against
 * the binding context the controls inherit once they are placed in the page. Property names are
 * taken with nameof from AdminDataExplorerViewModel, so renaming a property there breaks the build
 * rather than silently breaking a binding. Each method builds a fresh tree of controls on every
 * call.
 */
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    /// <summary>
    /// Shows the historical financial recovery review through dotted paths into the view model's
    /// HistoricalFinancialRecoveryReview object, and lets the user restore records once a reason is
    /// entered.
    /// </summary>
    private View CreateHistoricalFinancialRecoverySection()
    {
        var conflictCountLabel = new Label();
        conflictCountLabel.SetBinding(Label.TextProperty, "HistoricalFinancialRecoveryReview.ConflictCount");

        var unknownOriginalCountLabel = new Label();
        unknownOriginalCountLabel.SetBinding(Label.TextProperty, "HistoricalFinancialRecoveryReview.UnknownOriginalCount");

        var missingRecordsView = new CollectionView();
        missingRecordsView.SetBinding(ItemsView.ItemsSourceProperty, "HistoricalFinancialRecoveryReview.MissingRecords");

        var reasonEditor = new Editor { Placeholder = "Recovery reason" };
        // TwoWay writes the typed reason back to HistoricalFinancialRecoveryReason, so the view
        // model holds the current text when RestoreHistoricalFinancialRecordsCommand runs.
        reasonEditor.SetBinding(Editor.TextProperty, nameof(AdminDataExplorerViewModel.HistoricalFinancialRecoveryReason), BindingMode.TwoWay);

        var restoreButton = new Button { Text = "Restore records" };
        // Restoring has two gates. The view-model flag CanRestoreHistoricalFinancialRecords
        // enables this button, while the review's own CanRestore shows or hides the whole panel
        // around it.
        restoreButton.SetBinding(IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanRestoreHistoricalFinancialRecords));
        restoreButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.RestoreHistoricalFinancialRecordsCommand));

        var restorePanel = new VerticalStackLayout
        {
            Children = { reasonEditor, restoreButton }
        };
        // When the review reports CanRestore as false, both the reason editor and the restore
        // button are hidden together.
        restorePanel.SetBinding(IsVisibleProperty, "HistoricalFinancialRecoveryReview.CanRestore");

        var closeButton = new Button { Text = "Close review" };
        // This button is bound to ClearFinancialGroupReviewCommand, the same command as the close
        // button in the financial group review. Unlike that button, it has no IsEnabled binding.
        closeButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ClearFinancialGroupReviewCommand));

        return new VerticalStackLayout
        {
            Children =
            {
                conflictCountLabel,
                unknownOriginalCountLabel,
                missingRecordsView,
                restorePanel,
                closeButton
            }
        };
    }

    /// <summary>
    /// Lets the user compare a financial group's server and local versions and accept one of them.
    /// The button captions also come from the view model.
    /// </summary>
    private View CreateFinancialGroupReviewSection()
    {
        var summaryLabel = new Label();
        summaryLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.FinancialGroupSummaryText));

        var baselineLabel = new Label();
        baselineLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.FinancialGroupBaselineText));

        var guidanceLabel = new Label();
        guidanceLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.FinancialGroupLocalChoiceGuidance));

        var differencesLabel = new Label();
        differencesLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.FinancialGroupDifferencesText));

        var acceptServerButton = new Button();
        acceptServerButton.SetBinding(Button.TextProperty, nameof(AdminDataExplorerViewModel.AcceptServerFinancialGroupText));
        acceptServerButton.SetBinding(IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanAcceptServerFinancialGroup));
        acceptServerButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.AcceptServerFinancialGroupCommand));

        var acceptLocalButton = new Button();
        acceptLocalButton.SetBinding(Button.TextProperty, nameof(AdminDataExplorerViewModel.AcceptLocalFinancialGroupText));
        acceptLocalButton.SetBinding(IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanAcceptLocalFinancialGroup));
        acceptLocalButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.AcceptLocalFinancialGroupCommand));

        var closeButton = new Button { Text = "Close review" };
        closeButton.SetBinding(IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanCloseFinancialGroupReview));
        closeButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ClearFinancialGroupReviewCommand));

        var section = new VerticalStackLayout
        {
            Children =
            {
                summaryLabel,
                baselineLabel,
                guidanceLabel,
                differencesLabel,
                acceptServerButton,
                acceptLocalButton,
                closeButton
            }
        };
        // The whole section, buttons included, is shown only while IsFinancialGroupReviewVisible
        // is true.
        section.SetBinding(IsVisibleProperty, nameof(AdminDataExplorerViewModel.IsFinancialGroupReviewVisible));
        return section;
    }

    /// <summary>
    /// Shows the debug Firebase testing status and the current selection text.
    /// </summary>
    private View CreateDebugFirebaseTestingSection()
    {
        var statusLabel = new Label();
        statusLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.DebugFirebaseTestingStatus));

        var selectionLabel = new Label();
        selectionLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.DebugFirebaseTestingSelectionText));

        var content = new VerticalStackLayout
        {
            Children = { statusLabel, selectionLabel }
        };
        // Disabling the inner content greys out both labels, while the outer section's visibility
        // is controlled by a separate flag. The section can therefore be visible but disabled.
        content.SetBinding(IsEnabledProperty, nameof(AdminDataExplorerViewModel.IsDebugFirebaseTestingEnabled));

        var section = new VerticalStackLayout
        {
            Children = { content }
        };
        section.SetBinding(IsVisibleProperty, nameof(AdminDataExplorerViewModel.IsDebugFirebaseTestingVisible));
        return section;
    }

    /// <summary>
    /// Collects the fields for a new organization and shows the settings status below them.
    /// </summary>
    private View CreateOrganizationSection()
    {
        var nameEntry = new Entry();
        // Each entry uses TwoWay binding, so the matching NewOrg property always holds what the
        // user typed when AddOrganizationCommand runs.
        nameEntry.SetBinding(Entry.TextProperty, nameof(AdminDataExplorerViewModel.NewOrgName), BindingMode.TwoWay);

        var descriptionEntry = new Entry();
        descriptionEntry.SetBinding(Entry.TextProperty, nameof(AdminDataExplorerViewModel.NewOrgDescription), BindingMode.TwoWay);

        var cityEntry = new Entry();
        cityEntry.SetBinding(Entry.TextProperty, nameof(AdminDataExplorerViewModel.NewOrgCity), BindingMode.TwoWay);

        var stateEntry = new Entry();
        stateEntry.SetBinding(Entry.TextProperty, nameof(AdminDataExplorerViewModel.NewOrgState), BindingMode.TwoWay);

        var addButton = new Button();
        addButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.AddOrganizationCommand));

        var statusLabel = new Label();
        statusLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.SettingsStatus));

        var form = new VerticalStackLayout
        {
            Children = { nameEntry, descriptionEntry, cityEntry, stateEntry, addButton }
        };
        // When Access.CanEdit is false, the whole form, including the add button, is disabled.
        form.SetBinding(IsEnabledProperty, "Access.CanEdit");

        // The status label sits outside the form, so it stays enabled and readable even when
        // editing is not allowed.
        return new VerticalStackLayout
        {
            Children = { form, statusLabel }
        };
    }

    /// <summary>
    /// Offers seed-pack import and an immediate Firebase sync as two commands.
    /// </summary>
    private View CreateMaintenanceSection()
    {
        var importSeedPackButton = new Button();
        // Each button carries its own Access.CanEdit binding, so both are disabled for users who
        // cannot edit.
        importSeedPackButton.SetBinding(IsEnabledProperty, "Access.CanEdit");
        importSeedPackButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ImportSeedPackCommand));

        var syncNowButton = new Button();
        syncNowButton.SetBinding(IsEnabledProperty, "Access.CanEdit");
        syncNowButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.SyncFirebaseNowCommand));

        return new VerticalStackLayout
        {
            Children = { importSeedPackButton, syncNowButton }
        };
    }
}
