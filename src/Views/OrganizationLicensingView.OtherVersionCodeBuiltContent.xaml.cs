/*
 * Builds the organization licensing page in code and binds every control to the view model that
 * the constructor resolves from the app's service provider. The read-only summary labels and the
 * Refresh command sit at the top. The manage section shows only while CanManage is true. Inside
 * it, the operator panel depends on ShowOperatorPanel and holds a pending-command area and a
 * proposal form. Each binding path is taken with nameof on OrganizationLicensingViewModel, so
 * renaming one of its properties without updating this page fails to compile rather than silently
 * breaking the binding.
 */
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class OrganizationLicensingView : ContentPage
{
    public OrganizationLicensingView()
    {
        // InitializeComponent runs first so the next line's assignment replaces whatever content
        // it set, leaving the code-built tree as the page's only content.
        InitializeComponent();
        Content = BuildContent();
        // Children inherit BindingContext from the page, so this single assignment feeds every
        // path-based binding that BuildContent attached, whether or not those bindings were
        // created before the context existed.
        BindingContext = App.Services.GetRequiredService<OrganizationLicensingViewModel>();
    }

    /// <summary>
    /// Label.Text binds one-way by default, so labels made here only display view model values and
    /// never write back.
    /// </summary>
    private static Label BoundLabel(string path)
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, path);
        return label;
    }

    /// <summary>
    /// Pairs a two-way bound CheckBox with a caption, so ticking the box writes the bool straight
    /// to the named view model property.
    /// </summary>
    private static HorizontalStackLayout CheckRow(string caption, string path)
    {
        var check = new CheckBox();
        check.SetBinding(CheckBox.IsCheckedProperty, path, BindingMode.TwoWay);
        return new HorizontalStackLayout
        {
            Spacing = 6,
            Children = { check, new Label { Text = caption, VerticalOptions = LayoutOptions.Center } }
        };
    }

    /// <summary>
    /// Declares each bound control first and then nests them into sections, so that each section's
    /// visibility or enabled state can be bound before it is placed in its parent.
    /// </summary>
    private View BuildContent()
    {
        var organizationEntry = new Entry { Placeholder = "Organization" };
        organizationEntry.SetBinding(Entry.TextProperty, nameof(OrganizationLicensingViewModel.OrganizationName), BindingMode.TwoWay);

        var statusLabel = BoundLabel(nameof(OrganizationLicensingViewModel.Status));

        var refreshButton = new Button { Text = "Refresh" };
        refreshButton.SetBinding(Button.CommandProperty, nameof(OrganizationLicensingViewModel.RefreshCommand));

        var operatorSwitch = new Switch();
        operatorSwitch.SetBinding(Switch.IsToggledProperty, nameof(OrganizationLicensingViewModel.OperatorDetails), BindingMode.TwoWay);

        var confirmButton = new Button { Text = "Confirm saved" };
        confirmButton.SetBinding(Button.CommandProperty, nameof(OrganizationLicensingViewModel.ConfirmSavedCommand));

        var pendingSection = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                BoundLabel(nameof(OrganizationLicensingViewModel.PendingSummary)),
                confirmButton
            }
        };
        // The pending summary and its Confirm saved button appear together only while
        // HasPendingCommand is true.
        pendingSection.SetBinding(VisualElement.IsVisibleProperty, nameof(OrganizationLicensingViewModel.HasPendingCommand));

        var ownerEntry = new Entry { Placeholder = "Owner UID" };
        ownerEntry.SetBinding(Entry.TextProperty, nameof(OrganizationLicensingViewModel.OwnerUid), BindingMode.TwoWay);

        // ItemDisplayBinding makes the picker show each tier's ActivePeopleLimit as its text,
        // while SelectedItem hands the whole AccountOnboardingTier object back to SelectedTier.
        var tierPicker = new Picker
        {
            Title = "Tier",
            ItemDisplayBinding = new Binding(nameof(AccountOnboardingTier.ActivePeopleLimit))
        };
        tierPicker.SetBinding(Picker.ItemsSourceProperty, nameof(OrganizationLicensingViewModel.Tiers));
        tierPicker.SetBinding(Picker.SelectedItemProperty, nameof(OrganizationLicensingViewModel.SelectedTier), BindingMode.TwoWay);

        var grantSourcePicker = new Picker { Title = "Grant source" };
        grantSourcePicker.SetBinding(Picker.ItemsSourceProperty, nameof(OrganizationLicensingViewModel.GrantSources));
        grantSourcePicker.SetBinding(Picker.SelectedItemProperty, nameof(OrganizationLicensingViewModel.GrantSource), BindingMode.TwoWay);

        var termEndPicker = new DatePicker();
        termEndPicker.SetBinding(DatePicker.DateProperty, nameof(OrganizationLicensingViewModel.TermEnd), BindingMode.TwoWay);

        var reasonEditor = new Editor { Placeholder = "Reason", AutoSize = EditorAutoSizeOption.TextChanges };
        reasonEditor.SetBinding(Editor.TextProperty, nameof(OrganizationLicensingViewModel.Reason), BindingMode.TwoWay);

        var referencesEditor = new Editor { Placeholder = "Source references", AutoSize = EditorAutoSizeOption.TextChanges };
        referencesEditor.SetBinding(Editor.TextProperty, nameof(OrganizationLicensingViewModel.SourceReferences), BindingMode.TwoWay);

        // This check box and the switch below both bind two-way to EnableEnforcement. Only the
        // check box also has its IsEnabled bound, to CanSwitchEnforcement.
        var enforcementCheck = new CheckBox();
        enforcementCheck.SetBinding(CheckBox.IsCheckedProperty, nameof(OrganizationLicensingViewModel.EnableEnforcement), BindingMode.TwoWay);
        enforcementCheck.SetBinding(VisualElement.IsEnabledProperty, nameof(OrganizationLicensingViewModel.CanSwitchEnforcement));

        var enforcementSwitch = new Switch();
        enforcementSwitch.SetBinding(Switch.IsToggledProperty, nameof(OrganizationLicensingViewModel.EnableEnforcement), BindingMode.TwoWay);

        // IsPassword masks the typed text on screen, while the plain value is still written
        // two-way into the view model's Password property.
        var passwordEntry = new Entry { Placeholder = "Password", IsPassword = true };
        passwordEntry.SetBinding(Entry.TextProperty, nameof(OrganizationLicensingViewModel.Password), BindingMode.TwoWay);

        var previewButton = new Button { Text = "Preview" };
        previewButton.SetBinding(Button.CommandProperty, nameof(OrganizationLicensingViewModel.PreviewCommand));

        var issueButton = new Button { Text = "Issue" };
        issueButton.SetBinding(Button.CommandProperty, nameof(OrganizationLicensingViewModel.IssueCommand));

        // Shows the inventory fingerprint next to the Issue button, and the pair is visible only
        // while HasReview is true.
        var reviewSection = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                BoundLabel(nameof(OrganizationLicensingViewModel.InventoryFingerprint)),
                issueButton
            }
        };
        reviewSection.SetBinding(VisualElement.IsVisibleProperty, nameof(OrganizationLicensingViewModel.HasReview));

        var evidenceSwitch = new Switch();
        evidenceSwitch.SetBinding(Switch.IsToggledProperty, nameof(OrganizationLicensingViewModel.ShowEvidence), BindingMode.TwoWay);

        // The section is created with no children; only its visibility is bound, to the same
        // ShowEvidence value that the evidence switch toggles.
        var evidenceSection = new VerticalStackLayout { Spacing = 6 };
        evidenceSection.SetBinding(VisualElement.IsVisibleProperty, nameof(OrganizationLicensingViewModel.ShowEvidence));

        // Lays out the proposal inputs in the order owner, tier, modules, grant source, term end,
        // reason, references, enforcement, acknowledgement, password and Preview. The review
        // summary, quota summary and inventory issues labels follow, with the review section last.
        var proposalSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                ownerEntry,
                tierPicker,
                CheckRow("Messaging", nameof(OrganizationLicensingViewModel.IncludeMessaging)),
                CheckRow("Finance", nameof(OrganizationLicensingViewModel.IncludeFinance)),
                CheckRow("Operations", nameof(OrganizationLicensingViewModel.IncludeOperations)),
                grantSourcePicker,
                termEndPicker,
                reasonEditor,
                referencesEditor,
                new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children = { enforcementCheck, new Label { Text = "Enable enforcement", VerticalOptions = LayoutOptions.Center }, enforcementSwitch }
                },
                CheckRow("I understand the effect of enforcement", nameof(OrganizationLicensingViewModel.EnforcementAcknowledged)),
                passwordEntry,
                previewButton,
                BoundLabel(nameof(OrganizationLicensingViewModel.ReviewSummary)),
                BoundLabel(nameof(OrganizationLicensingViewModel.QuotaSummary)),
                BoundLabel(nameof(OrganizationLicensingViewModel.InventoryIssues)),
                reviewSection
            }
        };
        // Binds the whole proposal form's enabled state to CanEditProposal, separately from the
        // visibility conditions on the surrounding sections.
        proposalSection.SetBinding(VisualElement.IsEnabledProperty, nameof(OrganizationLicensingViewModel.CanEditProposal));

        // Hidden whenever ShowOperatorPanel is false. Because it sits inside the manage section,
        // it can appear only when CanManage is also true.
        var operatorPanel = new VerticalStackLayout
        {
            Spacing = 10,
            Children = { pendingSection, proposalSection }
        };
        operatorPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(OrganizationLicensingViewModel.ShowOperatorPanel));

        var manageSection = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                BoundLabel(nameof(OrganizationLicensingViewModel.GrantHelp)),
                new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children = { new Label { Text = "Operator details", VerticalOptions = LayoutOptions.Center }, operatorSwitch }
                },
                operatorPanel
            }
        };
        // When CanManage is false, the grant help, the operator toggle and the whole operator
        // panel are hidden, and only the summaries, Refresh and the evidence controls remain.
        manageSection.SetBinding(VisualElement.IsVisibleProperty, nameof(OrganizationLicensingViewModel.CanManage));

        // Wraps the single vertical stack in a ScrollView because the proposal form can make the
        // page taller than the screen.
        return new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 16,
                Spacing = 10,
                Children =
                {
                    organizationEntry,
                    statusLabel,
                    BoundLabel(nameof(OrganizationLicensingViewModel.PlanSummary)),
                    BoundLabel(nameof(OrganizationLicensingViewModel.ModuleSummary)),
                    BoundLabel(nameof(OrganizationLicensingViewModel.CapacitySummary)),
                    BoundLabel(nameof(OrganizationLicensingViewModel.ValiditySummary)),
                    refreshButton,
                    manageSection,
                    new HorizontalStackLayout
                    {
                        Spacing = 6,
                        Children = { new Label { Text = "Show evidence", VerticalOptions = LayoutOptions.Center }, evidenceSwitch }
                    },
                    evidenceSection
                }
            }
        };
    }
}
