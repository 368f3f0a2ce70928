/*
 * Builds the paid setup page in code as a scrolling stack of panels, each bound by property name
 * to PaidOrganizationSetupViewModel members for text, visibility, enabled state and commands.
 */
using CharitySync.ViewModels;
using CharitySync.Views.Controls;
using Microsoft.Maui.Converters;

namespace CharitySync.Views;

public partial class PaidOrganizationSetupView : ContentPage
{
    private void InitializeComponent()
    {
        Title = "Purchase and organization setup";
        Style = FindStyle("AppPageStyle");
        Shell.SetFlyoutBehavior(this, FlyoutBehavior.Disabled);
        SetValue(SafeAreaEdgesProperty, new SafeAreaEdgesTypeConverter().ConvertFromInvariantString("All"));

        var root = new VerticalStackLayout
        {
            Padding = new Thickness(24),
            Spacing = 20,
            MaximumWidthRequest = 880,
            HorizontalOptions = LayoutOptions.Fill
        };

        var header = new VerticalStackLayout { Spacing = 6 };
        header.Add(new Label { Text = "Set up your organization", Style = FindStyle("AppPageTitleStyle") });
        var accountEmail = new Label { LineBreakMode = LineBreakMode.CharacterWrap };
        accountEmail.SetBinding(Label.TextProperty, nameof(PaidOrganizationSetupViewModel.AccountEmail));
        header.Add(accountEmail);
        var availability = new Label
        {
            Style = FindStyle("AppSecondaryTextStyle"),
            LineBreakMode = LineBreakMode.WordWrap,
            AutomationId = "PaidSetupAvailability"
        };
        availability.SetBinding(Label.TextProperty, nameof(PaidOrganizationSetupViewModel.Availability));
        header.Add(availability);
        root.Add(header);

        var statusView = new OperationStatusView();
        statusView.SetBinding(BindingContextProperty, nameof(PaidOrganizationSetupViewModel.Status));
        root.Add(statusView);

        var refreshButton = new Button
        {
            Text = "Refresh purchases and licenses",
            HorizontalOptions = LayoutOptions.Start,
            Style = FindStyle("AppSecondaryButtonStyle"),
            AutomationId = "PaidSetupRefresh"
        };
        refreshButton.SetBinding(Button.CommandProperty, nameof(PaidOrganizationSetupViewModel.RefreshCommand));
        root.Add(refreshButton);

        // Saved request panel
        var pendingPanel = new Border { Style = FindStyle("AppPanelStyle") };
        pendingPanel.SetBinding(IsVisibleProperty, nameof(PaidOrganizationSetupViewModel.HasPendingRequest));
        var pendingStack = new VerticalStackLayout { Spacing = 10 };
        pendingStack.Add(new Label { Text = "Finish the saved request first", Style = FindStyle("AppSectionTitleStyle") });
        var pendingSummary = new Label { LineBreakMode = LineBreakMode.WordWrap, AutomationId = "PaidSetupPendingSummary" };
        pendingSummary.SetBinding(Label.TextProperty, nameof(PaidOrganizationSetupViewModel.PendingSummary));
        pendingStack.Add(pendingSummary);
        var checkSavedButton = new Button { Text = "Check exact saved request", AutomationId = "PaidSetupCheckSaved" };
        checkSavedButton.SetBinding(Button.CommandProperty, nameof(PaidOrganizationSetupViewModel.CheckSavedCommand));
        pendingStack.Add(checkSavedButton);
        pendingPanel.Content = pendingStack;
        root.Add(pendingPanel);

        // Completed panel
        var completedPanel = new Border { Style = FindStyle("AppPanelStyle") };
        completedPanel.SetBinding(IsVisibleProperty, nameof(PaidOrganizationSetupViewModel.HasCreatedOrganization));
        var completedStack = new VerticalStackLayout { Spacing = 10 };
        completedStack.Add(new Label { Text = "Your organization is ready", Style = FindStyle("AppSectionTitleStyle") });
        var completedSummary = new Label { LineBreakMode = LineBreakMode.WordWrap, AutomationId = "PaidSetupCompletedSummary" };
        completedSummary.SetBinding(Label.TextProperty, nameof(PaidOrganizationSetupViewModel.CompletedSummary));
        completedStack.Add(completedSummary);
        completedStack.Add(new Label
        {
            Text = "Use organization sign-in to load only the workspace authorized for this account. This setup page does not open organization data.",
            Style = FindStyle("AppSecondaryTextStyle")
        });
        completedPanel.Content = completedStack;
        root.Add(completedPanel);

        // 1. Plan
        var planPanel = new Border { Style = FindStyle("AppPanelStyle") };
        var planStack = new VerticalStackLayout { Spacing = 10 };
        planStack.Add(new Label { Text = "1. Choose your plan", Style = FindStyle("AppSectionTitleStyle") });
        planStack.Add(new Label
        {
            Text = "People / Membership is included. Add the modules your organization needs. Each plan covers one organization and up to ten named managing users.",
            Style = FindStyle("AppSecondaryTextStyle"),
            LineBreakMode = LineBreakMode.WordWrap
        });

        var purchaseOptions = new VerticalStackLayout { Spacing = 10 };
        purchaseOptions.SetBinding(IsEnabledProperty, nameof(PaidOrganizationSetupViewModel.CanEditPurchase));
        purchaseOptions.Add(new Label { Text = "Member capacity", Style = FindStyle("AppFieldLabelStyle") });
        var tierPicker = new Picker
        {
            ItemDisplayBinding = new Binding("ActivePeopleLimit", stringFormat: "Up to {0:N0} active people"),
            AutomationId = "PaidSetupTier"
        };
        tierPicker.SetBinding(Picker.ItemsSourceProperty, nameof(PaidOrganizationSetupViewModel.Tiers));
        tierPicker.SetBinding(Picker.SelectedItemProperty, nameof(PaidOrganizationSetupViewModel.SelectedTier));
        purchaseOptions.Add(tierPicker);

        var messagingCheck = new CheckBox();
        messagingCheck.SetBinding(CheckBox.IsCheckedProperty, nameof(PaidOrganizationSetupViewModel.IncludeMessaging));
        purchaseOptions.Add(CreateOptionRow(messagingCheck, new Label { Text = "Messaging", VerticalOptions = LayoutOptions.Center }));

        var financeCheck = new CheckBox();
        financeCheck.SetBinding(CheckBox.IsCheckedProperty, nameof(PaidOrganizationSetupViewModel.IncludeFinance));
        purchaseOptions.Add(CreateOptionRow(financeCheck, new Label { Text = "Finance", VerticalOptions = LayoutOptions.Center }));

        var operationsCheck = new CheckBox();
        operationsCheck.SetBinding(CheckBox.IsCheckedProperty, nameof(PaidOrganizationSetupViewModel.IncludeOperations));
        purchaseOptions.Add(CreateOptionRow(operationsCheck, new Label
        {
            Text = "Operations — attendance, minutes, training, bylaws and events",
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap
        }));

        var selectedPrice = new Label { LineBreakMode = LineBreakMode.WordWrap, AutomationId = "PaidSetupPrice" };
        selectedPrice.SetBinding(Label.TextProperty, nameof(PaidOrganizationSetupViewModel.SelectedPrice));
        purchaseOptions.Add(selectedPrice);

        var acknowledgedCheck = new CheckBox { AutomationId = "PaidSetupAdditionalAcknowledged" };
        acknowledgedCheck.SetBinding(CheckBox.IsCheckedProperty, nameof(PaidOrganizationSetupViewModel.AdditionalPurchaseAcknowledged));
        var acknowledgeRow = CreateOptionRow(acknowledgedCheck, new Label
        {
            Text = "I want a new purchase for another organization. I have checked my existing purchases and understand this may create another monthly subscription.",
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap
        });
        acknowledgeRow.SetBinding(IsVisibleProperty, nameof(PaidOrganizationSetupViewModel.HasPreviousPurchase));
        purchaseOptions.Add(acknowledgeRow);
        planStack.Add(purchaseOptions);

        var startCheckoutButton = new Button { Text = "Continue to secure checkout", AutomationId = "PaidSetupStartCheckout" };
        startCheckoutButton.SetBinding(Button.CommandProperty, nameof(PaidOrganizationSetupViewModel.StartPurchaseCommand));
        planStack.Add(startCheckoutButton);
        planStack.Add(new Label
        {
            Text = "Payment details are entered only on Stripe's hosted checkout. Creating or refreshing a checkout order does not verify payment.",
            Style = FindStyle("AppSecondaryTextStyle"),
            LineBreakMode = LineBreakMode.WordWrap
        });
        planPanel.Content = planStack;
        root.Add(planPanel);

        // 2. Resume or check
        var purchasePanel = new Border { Style = FindStyle("AppPanelStyle") };
        var purchaseStack = new VerticalStackLayout { Spacing = 10 };
        purchaseStack.Add(new Label { Text = "2. Resume or check a purchase", Style = FindStyle("AppSectionTitleStyle") });
        var purchaseSummary = new Label { Style = FindStyle("AppSecondaryTextStyle"), LineBreakMode = LineBreakMode.WordWrap };
        purchaseSummary.SetBinding(Label.TextProperty, nameof(PaidOrganizationSetupViewModel.PurchaseSummary));
        purchaseStack.Add(purchaseSummary);
        var purchasePicker = new Picker { ItemDisplayBinding = new Binding("Title"), AutomationId = "PaidSetupPurchase" };
        purchasePicker.SetBinding(Picker.ItemsSourceProperty, nameof(PaidOrganizationSetupViewModel.Purchases));
        purchasePicker.SetBinding(Picker.SelectedItemProperty, nameof(PaidOrganizationSetupViewModel.SelectedPurchase));
        purchaseStack.Add(purchasePicker);
        var purchaseDetails = new Label { LineBreakMode = LineBreakMode.WordWrap };
        purchaseDetails.SetBinding(Label.TextProperty, "SelectedPurchase.Details");
        purchaseStack.Add(purchaseDetails);
        var openCheckoutButton = new Button { Text = "Open existing secure checkout", AutomationId = "PaidSetupOpenCheckout" };
        openCheckoutButton.SetBinding(Button.CommandProperty, nameof(PaidOrganizationSetupViewModel.OpenCheckoutCommand));
        purchaseStack.Add(openCheckoutButton);
        var checkPaymentButton = new Button
        {
            Text = "Check payment status",
            Style = FindStyle("AppSecondaryButtonStyle"),
            AutomationId = "PaidSetupCheckPayment"
        };
        checkPaymentButton.SetBinding(Button.CommandProperty, nameof(PaidOrganizationSetupViewModel.VerifyPaymentCommand));
        purchaseStack.Add(checkPaymentButton);
        purchasePanel.Content = purchaseStack;
        root.Add(purchasePanel);

        // 3. Create organization
        var organizationPanel = new Border { Style = FindStyle("AppPanelStyle") };
        var organizationStack = new VerticalStackLayout { Spacing = 10 };
        organizationStack.Add(new Label { Text = "3. Create your organization", Style = FindStyle("AppSectionTitleStyle") });
        var licenseSummary = new Label { Style = FindStyle("AppSecondaryTextStyle"), LineBreakMode = LineBreakMode.WordWrap };
        licenseSummary.SetBinding(Label.TextProperty, nameof(PaidOrganizationSetupViewModel.LicenseSummary));
        organizationStack.Add(licenseSummary);

        var organizationFields = new VerticalStackLayout { Spacing = 10 };
        organizationFields.SetBinding(IsEnabledProperty, nameof(PaidOrganizationSetupViewModel.CanEditOrganization));
        var licensePicker = new Picker { ItemDisplayBinding = new Binding("Title"), AutomationId = "PaidSetupLicense" };
        licensePicker.SetBinding(Picker.ItemsSourceProperty, nameof(PaidOrganizationSetupViewModel.AvailableLicenses));
        licensePicker.SetBinding(Picker.SelectedItemProperty, nameof(PaidOrganizationSetupViewModel.SelectedLicense));
        organizationFields.Add(licensePicker);

        organizationFields.Add(new Label { Text = "Organization name", Style = FindStyle("AppFieldLabelStyle") });
        var organizationNameEntry = new Entry
        {
            MaxLength = 120,
            Placeholder = "Organization name",
            AutomationId = "PaidSetupOrganizationName"
        };
        organizationNameEntry.SetBinding(Entry.TextProperty, nameof(PaidOrganizationSetupViewModel.OrganizationName));
        organizationFields.Add(organizationNameEntry);

        organizationFields.Add(new Label { Text = "City", Style = FindStyle("AppFieldLabelStyle") });
        var cityEntry = new Entry { MaxLength = 120, AutomationId = "PaidSetupCity" };
        cityEntry.SetBinding(Entry.TextProperty, nameof(PaidOrganizationSetupViewModel.City));
        organizationFields.Add(cityEntry);

        organizationFields.Add(new Label { Text = "State or region", Style = FindStyle("AppFieldLabelStyle") });
        var stateEntry = new Entry { MaxLength = 64, AutomationId = "PaidSetupState" };
        stateEntry.SetBinding(Entry.TextProperty, nameof(PaidOrganizationSetupViewModel.State));
        organizationFields.Add(stateEntry);

        organizationFields.Add(new Label { Text = "Owner first name", Style = FindStyle("AppFieldLabelStyle") });
        var firstNameEntry = new Entry { MaxLength = 100, AutomationId = "PaidSetupFirstName" };
        firstNameEntry.SetBinding(Entry.TextProperty, nameof(PaidOrganizationSetupViewModel.FirstName));
        organizationFields.Add(firstNameEntry);

        organizationFields.Add(new Label { Text = "Owner last name", Style = FindStyle("AppFieldLabelStyle") });
        var lastNameEntry = new Entry { MaxLength = 100, AutomationId = "PaidSetupLastName" };
        lastNameEntry.SetBinding(Entry.TextProperty, nameof(PaidOrganizationSetupViewModel.LastName));
        organizationFields.Add(lastNameEntry);
        organizationStack.Add(organizationFields);

        var createButton = new Button { Text = "Create licensed organization", AutomationId = "PaidSetupCreateOrganization" };
        createButton.SetBinding(Button.CommandProperty, nameof(PaidOrganizationSetupViewModel.CreateOrganizationCommand));
        organizationStack.Add(createButton);
        organizationPanel.Content = organizationStack;
        root.Add(organizationPanel);

        var backButton = new Button
        {
            Text = "Back to organization sign-in",
            Style = FindStyle("AppSecondaryButtonStyle"),
            AutomationId = "PaidSetupBackToLogin"
        };
        backButton.Clicked += Back_Clicked;
        root.Add(backButton);

        var scrollView = new ScrollView { Content = root };
        scrollView.SetValue(ScrollView.SafeAreaEdgesProperty, new SafeAreaEdgesTypeConverter().ConvertFromInvariantString("SoftInput"));
        Content = scrollView;
    }

    private static Grid CreateOptionRow(CheckBox checkBox, Label label)
    {
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        row.Add(checkBox, 0);
        row.Add(label, 1);
        return row;
    }

    private Style? FindStyle(string key)
    {
        // Page resources win over application ones; a missing key or non-Style value gives null,
        // leaving the default style.
        if (Resources.TryGetValue(key, out var local))
            return local as Style;
        if (Application.Current?.Resources.TryGetValue(key, out var shared) == true)
            return shared as Style;
        return null;
    }
}
