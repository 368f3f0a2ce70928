/*
 * Builds the organization plan page in code, binding controls by property name to its binding
 * context.
 */
using CharitySync.Views.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Converters;

namespace CharitySync.Views;

public partial class OrganizationLicensingView : ContentPage
{
    private void InitializeComponent()
    {
        Title = "Organization plan";
        Style = FindAppStyle("AppPageStyle");
        SetValue(ContentPage.SafeAreaEdgesProperty, new SafeAreaEdgesTypeConverter().ConvertFromInvariantString("All"));

        var scroll = new ScrollView();
        scroll.SetValue(ScrollView.SafeAreaEdgesProperty, new SafeAreaEdgesTypeConverter().ConvertFromInvariantString("SoftInput"));

        var root = new VerticalStackLayout
        {
            Padding = new Thickness(24),
            Spacing = 20,
            MaximumWidthRequest = 880,
            HorizontalOptions = LayoutOptions.Fill
        };

        // Header
        var header = new VerticalStackLayout { Spacing = 6 };
        header.Children.Add(new Label { Text = "Organization plan", Style = FindAppStyle("AppPageTitleStyle") });
        var organizationName = new Label
        {
            FontSize = 20,
            LineBreakMode = LineBreakMode.WordWrap,
            AutomationId = "OrganizationLicenseName"
        };
        organizationName.SetBinding(Label.TextProperty, "OrganizationName");
        header.Children.Add(organizationName);
        header.Children.Add(new Label
        {
            Text = "Your organization's modules and capacity, verified by the server.",
            Style = FindAppStyle("AppSecondaryTextStyle")
        });
        root.Children.Add(header);

        var status = new OperationStatusView();
        status.SetBinding(BindableObject.BindingContextProperty, "Status");
        root.Children.Add(status);

        // Current plan
        var planPanel = new Border { Style = FindAppStyle("AppPanelStyle") };
        var planStack = new VerticalStackLayout { Spacing = 10 };
        var planSummary = new Label { Style = FindAppStyle("AppSectionTitleStyle"), AutomationId = "OrganizationLicensePlan" };
        planSummary.SetBinding(Label.TextProperty, "PlanSummary");
        planStack.Children.Add(planSummary);
        var moduleSummary = new Label { LineBreakMode = LineBreakMode.WordWrap };
        moduleSummary.SetBinding(Label.TextProperty, "ModuleSummary");
        planStack.Children.Add(moduleSummary);
        var capacitySummary = new Label { LineBreakMode = LineBreakMode.WordWrap, AutomationId = "OrganizationLicenseCounts" };
        capacitySummary.SetBinding(Label.TextProperty, "CapacitySummary");
        planStack.Children.Add(capacitySummary);
        var validitySummary = new Label { Style = FindAppStyle("AppSecondaryTextStyle"), LineBreakMode = LineBreakMode.WordWrap };
        validitySummary.SetBinding(Label.TextProperty, "ValiditySummary");
        planStack.Children.Add(validitySummary);
        var refreshButton = new Button
        {
            Text = "Refresh status",
            HorizontalOptions = LayoutOptions.Start,
            Style = FindAppStyle("AppSecondaryButtonStyle"),
            AutomationId = "OrganizationLicenseRefresh"
        };
        refreshButton.SetBinding(Button.CommandProperty, "RefreshCommand");
        planStack.Children.Add(refreshButton);
        planPanel.Content = planStack;
        root.Children.Add(planPanel);

        // Administrator toggle
        var adminPanel = new Border { Style = FindAppStyle("AppPanelStyle") };
        adminPanel.SetBinding(VisualElement.IsVisibleProperty, "CanManage");
        var adminStack = new VerticalStackLayout { Spacing = 10 };
        adminStack.Children.Add(new Label { Text = "Application administrator", FontAttributes = FontAttributes.Bold });
        var grantHelp = new Label { Style = FindAppStyle("AppSecondaryTextStyle"), LineBreakMode = LineBreakMode.WordWrap };
        grantHelp.SetBinding(Label.TextProperty, "GrantHelp");
        adminStack.Children.Add(grantHelp);
        var operatorRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10
        };
        var operatorSwitch = new Switch { AutomationId = "OrganizationLicenseOperatorDetails" };
        operatorSwitch.SetBinding(Switch.IsToggledProperty, "OperatorDetails");
        operatorRow.Children.Add(operatorSwitch);
        var operatorLabel = new Label
        {
            Text = "Review or migrate this organization's plan",
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        Grid.SetColumn(operatorLabel, 1);
        operatorRow.Children.Add(operatorLabel);
        adminStack.Children.Add(operatorRow);
        adminPanel.Content = adminStack;
        root.Children.Add(adminPanel);

        // Operator panel
        var operatorPanel = new VerticalStackLayout { Spacing = 20 };
        operatorPanel.SetBinding(VisualElement.IsVisibleProperty, "ShowOperatorPanel");

        // Pending saved request
        var pendingPanel = new Border { Style = FindAppStyle("AppPanelStyle") };
        pendingPanel.SetBinding(VisualElement.IsVisibleProperty, "HasPendingCommand");
        var pendingStack = new VerticalStackLayout { Spacing = 10 };
        pendingStack.Children.Add(new Label { Text = "Saved request needs confirmation", Style = FindAppStyle("AppSectionTitleStyle") });
        pendingStack.Children.Add(new Label
        {
            Text = "The previous server result is uncertain. Check the saved request before proposing another change. The original command ID and values will be reused.",
            LineBreakMode = LineBreakMode.WordWrap
        });
        var pendingSummary = new Label { LineBreakMode = LineBreakMode.CharacterWrap, AutomationId = "OrganizationLicensePendingSummary" };
        pendingSummary.SetBinding(Label.TextProperty, "PendingSummary");
        pendingStack.Children.Add(pendingSummary);
        var confirmSavedButton = new Button { Text = "Check saved request", AutomationId = "OrganizationLicenseConfirmSaved" };
        confirmSavedButton.SetBinding(Button.CommandProperty, "ConfirmSavedCommand");
        pendingStack.Children.Add(confirmSavedButton);
        pendingPanel.Content = pendingStack;
        operatorPanel.Children.Add(pendingPanel);

        // 1. Proposal
        var proposalPanel = new Border { Style = FindAppStyle("AppPanelStyle") };
        var proposalStack = new VerticalStackLayout { Spacing = 10 };
        proposalStack.SetBinding(VisualElement.IsEnabledProperty, "CanEditProposal");
        proposalStack.Children.Add(new Label { Text = "1. Prepare the proposal", Style = FindAppStyle("AppSectionTitleStyle") });
        proposalStack.Children.Add(new Label
        {
            Text = "People / membership is always included. Up to 10 named managing users, including the owner and reserved seats, share the plan.",
            Style = FindAppStyle("AppSecondaryTextStyle"),
            LineBreakMode = LineBreakMode.WordWrap
        });
        proposalStack.Children.Add(new Label { Text = "Owner's Firebase UID", Style = FindAppStyle("AppFieldLabelStyle") });
        var ownerUid = new Entry
        {
            MaxLength = 128,
            Placeholder = "Exact owner UID; keep the existing owner when updating",
            AutomationId = "OrganizationLicenseOwnerUid"
        };
        ownerUid.SetBinding(Entry.TextProperty, "OwnerUid");
        proposalStack.Children.Add(ownerUid);

        proposalStack.Children.Add(new Label { Text = "Member capacity", Style = FindAppStyle("AppFieldLabelStyle") });
        var tierPicker = new Picker
        {
            Title = "Choose a member tier",
            ItemDisplayBinding = new Binding("ActivePeopleLimit", stringFormat: "Up to {0:N0} active members"),
            AutomationId = "OrganizationLicenseTier"
        };
        tierPicker.SetBinding(Picker.ItemsSourceProperty, "Tiers");
        tierPicker.SetBinding(Picker.SelectedItemProperty, "SelectedTier");
        proposalStack.Children.Add(tierPicker);

        proposalStack.Children.Add(new Label { Text = "Additional modules", Style = FindAppStyle("AppFieldLabelStyle") });

        var messagingRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        var messagingCheck = new CheckBox();
        messagingCheck.SetBinding(CheckBox.IsCheckedProperty, "IncludeMessaging");
        messagingRow.Children.Add(messagingCheck);
        var messagingLabel = new Label { Text = "Messaging", VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(messagingLabel, 1);
        messagingRow.Children.Add(messagingLabel);
        proposalStack.Children.Add(messagingRow);

        var financeRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        var financeCheck = new CheckBox();
        financeCheck.SetBinding(CheckBox.IsCheckedProperty, "IncludeFinance");
        financeRow.Children.Add(financeCheck);
        var financeLabel = new Label { Text = "Finance", VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(financeLabel, 1);
        financeRow.Children.Add(financeLabel);
        proposalStack.Children.Add(financeRow);

        var operationsRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        var operationsCheck = new CheckBox();
        operationsCheck.SetBinding(CheckBox.IsCheckedProperty, "IncludeOperations");
        operationsRow.Children.Add(operationsCheck);
        var operationsLabel = new Label
        {
            Text = "Operations — attendance, minutes, training, bylaws and events",
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        Grid.SetColumn(operationsLabel, 1);
        operationsRow.Children.Add(operationsLabel);
        proposalStack.Children.Add(operationsRow);

        proposalStack.Children.Add(new Label { Text = "Grant source", Style = FindAppStyle("AppFieldLabelStyle") });
        var sourcePicker = new Picker { AutomationId = "OrganizationLicenseSource" };
        sourcePicker.SetBinding(Picker.ItemsSourceProperty, "GrantSources");
        sourcePicker.SetBinding(Picker.SelectedItemProperty, "GrantSource");
        proposalStack.Children.Add(sourcePicker);

        proposalStack.Children.Add(new Label
        {
            Text = "Term end (up to 366 days, through the end of this date in UTC)",
            Style = FindAppStyle("AppFieldLabelStyle")
        });
        var termEnd = new DatePicker
        {
            Format = "MMM d, yyyy",
            HorizontalOptions = LayoutOptions.Start,
            AutomationId = "OrganizationLicenseTerm"
        };
        termEnd.SetBinding(DatePicker.DateProperty, "TermEnd");
        proposalStack.Children.Add(termEnd);

        proposalStack.Children.Add(new Label { Text = "Reason", Style = FindAppStyle("AppFieldLabelStyle") });
        var reason = new Editor
        {
            MaxLength = 1000,
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 80,
            Placeholder = "Why this pilot or migration grant is appropriate",
            AutomationId = "OrganizationLicenseReason"
        };
        reason.SetBinding(Editor.TextProperty, "Reason");
        proposalStack.Children.Add(reason);

        proposalStack.Children.Add(new Label { Text = "Source references", Style = FindAppStyle("AppFieldLabelStyle") });
        var references = new Editor
        {
            MaxLength = 2000,
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 80,
            Placeholder = "References supporting the approved grant; no passwords, tokens or payment details",
            AutomationId = "OrganizationLicenseReferences"
        };
        references.SetBinding(Editor.TextProperty, "SourceReferences");
        proposalStack.Children.Add(references);

        var enforceRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10
        };
        var enforceSwitch = new Switch { AutomationId = "OrganizationLicenseEnforce" };
        enforceSwitch.SetBinding(Switch.IsToggledProperty, "EnableEnforcement");
        enforceSwitch.SetBinding(VisualElement.IsEnabledProperty, "CanSwitchEnforcement");
        enforceRow.Children.Add(enforceSwitch);
        var enforceLabel = new Label
        {
            Text = "Enforce module and capacity limits",
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        Grid.SetColumn(enforceLabel, 1);
        enforceRow.Children.Add(enforceLabel);
        proposalStack.Children.Add(enforceRow);

        proposalStack.Children.Add(new Label
        {
            Text = "Observe records the license without restricting admissions. Enforce blocks unpurchased modules, over-limit new members or users, and legacy direct reads that bypass module checks. Existing data is retained.",
            LineBreakMode = LineBreakMode.WordWrap,
            Style = FindAppStyle("AppSecondaryTextStyle")
        });

        var acknowledgeRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        acknowledgeRow.SetBinding(VisualElement.IsVisibleProperty, "EnableEnforcement");
        var acknowledgeCheck = new CheckBox { AutomationId = "OrganizationLicenseEnforcementAcknowledged" };
        acknowledgeCheck.SetBinding(CheckBox.IsCheckedProperty, "EnforcementAcknowledged");
        acknowledgeRow.Children.Add(acknowledgeCheck);
        var acknowledgeLabel = new Label
        {
            Text = "I understand that enabling enforcement can block existing clients or workflows until they use the licensed modules.",
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        Grid.SetColumn(acknowledgeLabel, 1);
        acknowledgeRow.Children.Add(acknowledgeLabel);
        proposalStack.Children.Add(acknowledgeRow);

        proposalPanel.Content = proposalStack;
        operatorPanel.Children.Add(proposalPanel);

        // 2. Sign-in
        var signInPanel = new Border { Style = FindAppStyle("AppPanelStyle") };
        var signInStack = new VerticalStackLayout { Spacing = 10 };
        signInStack.Children.Add(new Label { Text = "2. Confirm your sign-in", Style = FindAppStyle("AppSectionTitleStyle") });
        signInStack.Children.Add(new Label
        {
            Text = "A recent sign-in is required for both a fresh inventory review and checking a saved request. Your password is cleared after this check.",
            Style = FindAppStyle("AppSecondaryTextStyle"),
            LineBreakMode = LineBreakMode.WordWrap
        });
        var password = new Entry
        {
            IsPassword = true,
            MaxLength = 128,
            Placeholder = "Your password",
            AutomationId = "OrganizationLicensePassword"
        };
        password.SetBinding(Entry.TextProperty, "Password");
        signInStack.Children.Add(password);
        var previewButton = new Button { Text = "Review current inventory", AutomationId = "OrganizationLicensePreview" };
        previewButton.SetBinding(Button.CommandProperty, "PreviewCommand");
        signInStack.Children.Add(previewButton);
        signInPanel.Content = signInStack;
        operatorPanel.Children.Add(signInPanel);

        // 3. Review
        var reviewPanel = new Border { Style = FindAppStyle("AppPanelStyle") };
        var reviewStack = new VerticalStackLayout { Spacing = 10 };
        reviewStack.Children.Add(new Label { Text = "3. Review and confirm", Style = FindAppStyle("AppSectionTitleStyle") });
        var reviewSummary = new Label { LineBreakMode = LineBreakMode.WordWrap, AutomationId = "OrganizationLicenseReviewSummary" };
        reviewSummary.SetBinding(Label.TextProperty, "ReviewSummary");
        reviewStack.Children.Add(reviewSummary);
        var quotaSummary = new Label { LineBreakMode = LineBreakMode.WordWrap };
        quotaSummary.SetBinding(Label.TextProperty, "QuotaSummary");
        reviewStack.Children.Add(quotaSummary);
        var inventoryIssues = new Label { LineBreakMode = LineBreakMode.WordWrap, AutomationId = "OrganizationLicenseIssues" };
        inventoryIssues.SetBinding(Label.TextProperty, "InventoryIssues");
        reviewStack.Children.Add(inventoryIssues);
        var fingerprintLabel = new Label { Text = "Inventory fingerprint", Style = FindAppStyle("AppFieldLabelStyle") };
        fingerprintLabel.SetBinding(VisualElement.IsVisibleProperty, "HasReview");
        reviewStack.Children.Add(fingerprintLabel);
        var fingerprint = new Label
        {
            LineBreakMode = LineBreakMode.CharacterWrap,
            FontFamily = "monospace",
            AutomationId = "OrganizationLicenseFingerprint"
        };
        fingerprint.SetBinding(Label.TextProperty, "InventoryFingerprint");
        reviewStack.Children.Add(fingerprint);
        var issueButton = new Button { Text = "Confirm and save license", AutomationId = "OrganizationLicenseIssue" };
        issueButton.SetBinding(Button.CommandProperty, "IssueCommand");
        reviewStack.Children.Add(issueButton);
        reviewStack.Children.Add(new Label
        {
            Text = "Enforcement requires complete, supported inventory and capacity within the selected tier. Every grant is checked again by the server.",
            Style = FindAppStyle("AppSecondaryTextStyle"),
            LineBreakMode = LineBreakMode.WordWrap
        });

        var evidenceRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10
        };
        var evidenceSwitch = new Switch();
        evidenceSwitch.SetBinding(Switch.IsToggledProperty, "ShowEvidence");
        evidenceRow.Children.Add(evidenceSwitch);
        var evidenceLabel = new Label
        {
            Text = "Show inventory and exact saved request",
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        Grid.SetColumn(evidenceLabel, 1);
        evidenceRow.Children.Add(evidenceLabel);
        reviewStack.Children.Add(evidenceRow);

        var evidenceStack = new VerticalStackLayout { Spacing = 10 };
        evidenceStack.SetBinding(VisualElement.IsVisibleProperty, "ShowEvidence");
        evidenceStack.Children.Add(new Label { Text = "Inventory evidence (administrator only)", FontAttributes = FontAttributes.Bold });
        var inventoryEvidence = new Editor
        {
            IsReadOnly = true,
            HeightRequest = 220,
            FontFamily = "monospace",
            FontSize = 12
        };
        inventoryEvidence.SetBinding(Editor.TextProperty, "InventoryEvidence");
        evidenceStack.Children.Add(inventoryEvidence);
        var pendingEvidenceLabel = new Label { Text = "Exact pending request", FontAttributes = FontAttributes.Bold };
        pendingEvidenceLabel.SetBinding(VisualElement.IsVisibleProperty, "HasPendingCommand");
        evidenceStack.Children.Add(pendingEvidenceLabel);
        var pendingEvidence = new Editor
        {
            IsReadOnly = true,
            HeightRequest = 180,
            FontFamily = "monospace",
            FontSize = 12
        };
        pendingEvidence.SetBinding(Editor.TextProperty, "PendingEvidence");
        pendingEvidence.SetBinding(VisualElement.IsVisibleProperty, "HasPendingCommand");
        evidenceStack.Children.Add(pendingEvidence);
        reviewStack.Children.Add(evidenceStack);

        reviewPanel.Content = reviewStack;
        operatorPanel.Children.Add(reviewPanel);

        root.Children.Add(operatorPanel);
        scroll.Content = root;
        Content = scroll;
    }

    /// <summary>
    /// A missing resource key throws instead of returning null.
    /// </summary>
    private static Style FindAppStyle(string key) => (Style)Application.Current!.Resources[key];
}
