/*
 * Builds the whole setup page in code and binds every control by property path to the view model
 * given to the constructor. Labels show view-model text, buttons run its commands, and check
 * boxes, entries, pickers and the tier list write choices back two-way. Flags on the view model
 * show or enable whole sections.
 */
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public class PaidOrganizationSetupView : ContentPage
{
    public PaidOrganizationSetupView(PaidOrganizationSetupViewModel vm)
    {
        InitializeComponent();

        // Assigned after the controls exist, so all their path bindings resolve against this view
        // model at once.
        BindingContext = vm;
    }

    private void InitializeComponent()
    {
        var pendingSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                BoundLabel(nameof(PaidOrganizationSetupViewModel.PendingSummary)),
                CommandButton("Check saved", nameof(PaidOrganizationSetupViewModel.CheckSavedCommand))
            }
        };
        pendingSection.SetBinding(IsVisibleProperty, nameof(PaidOrganizationSetupViewModel.HasPendingRequest));

        var completedSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                BoundLabel(nameof(PaidOrganizationSetupViewModel.CompletedSummary))
            }
        };
        completedSection.SetBinding(IsVisibleProperty, nameof(PaidOrganizationSetupViewModel.HasCreatedOrganization));

        var tierList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemTemplate = new DataTemplate(() =>
            {
                var limit = new Label();
                limit.SetBinding(Label.TextProperty, nameof(AccountOnboardingTier.ActivePeopleLimit));
                return limit;
            })
        };
        tierList.SetBinding(ItemsView.ItemsSourceProperty, nameof(PaidOrganizationSetupViewModel.Tiers));
        tierList.SetBinding(SelectableItemsView.SelectedItemProperty, nameof(PaidOrganizationSetupViewModel.SelectedTier), BindingMode.TwoWay);

        var acknowledgement = BoundCheckBox("I understand this is an additional purchase", nameof(PaidOrganizationSetupViewModel.AdditionalPurchaseAcknowledged));
        acknowledgement.SetBinding(IsVisibleProperty, nameof(PaidOrganizationSetupViewModel.HasPreviousPurchase));

        var purchaseSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                tierList,
                BoundCheckBox("Messaging", nameof(PaidOrganizationSetupViewModel.IncludeMessaging)),
                BoundCheckBox("Finance", nameof(PaidOrganizationSetupViewModel.IncludeFinance)),
                BoundCheckBox("Operations", nameof(PaidOrganizationSetupViewModel.IncludeOperations)),
                BoundLabel(nameof(PaidOrganizationSetupViewModel.SelectedPrice)),
                acknowledgement,
                CommandButton("Start purchase", nameof(PaidOrganizationSetupViewModel.StartPurchaseCommand)),
                BoundLabel(nameof(PaidOrganizationSetupViewModel.PurchaseSummary))
            }
        };
        purchaseSection.SetBinding(IsEnabledProperty, nameof(PaidOrganizationSetupViewModel.CanEditPurchase));

        var purchasePicker = new Picker
        {
            Title = "Purchase",
            ItemDisplayBinding = new Binding(nameof(PaidPurchaseChoice.Title))
        };
        purchasePicker.SetBinding(Picker.ItemsSourceProperty, nameof(PaidOrganizationSetupViewModel.Purchases));
        purchasePicker.SetBinding(Picker.SelectedItemProperty, nameof(PaidOrganizationSetupViewModel.SelectedPurchase), BindingMode.TwoWay);

        var licensePicker = new Picker
        {
            Title = "License",
            ItemDisplayBinding = new Binding(nameof(PaidLicenseChoice.Title))
        };
        licensePicker.SetBinding(Picker.ItemsSourceProperty, nameof(PaidOrganizationSetupViewModel.AvailableLicenses));
        licensePicker.SetBinding(Picker.SelectedItemProperty, nameof(PaidOrganizationSetupViewModel.SelectedLicense), BindingMode.TwoWay);

        var organizationSection = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                licensePicker,
                BoundEntry("Organization name", nameof(PaidOrganizationSetupViewModel.OrganizationName)),
                BoundEntry("City", nameof(PaidOrganizationSetupViewModel.City)),
                BoundEntry("State", nameof(PaidOrganizationSetupViewModel.State)),
                BoundEntry("First name", nameof(PaidOrganizationSetupViewModel.FirstName)),
                BoundEntry("Last name", nameof(PaidOrganizationSetupViewModel.LastName)),
                CommandButton("Create organization", nameof(PaidOrganizationSetupViewModel.CreateOrganizationCommand))
            }
        };
        organizationSection.SetBinding(IsEnabledProperty, nameof(PaidOrganizationSetupViewModel.CanEditOrganization));

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 20,
                Spacing = 12,
                Children =
                {
                    BoundLabel(nameof(PaidOrganizationSetupViewModel.AccountEmail)),
                    BoundLabel(nameof(PaidOrganizationSetupViewModel.Availability)),
                    BoundLabel(nameof(PaidOrganizationSetupViewModel.Status)),
                    CommandButton("Refresh", nameof(PaidOrganizationSetupViewModel.RefreshCommand)),
                    pendingSection,
                    completedSection,
                    purchaseSection,
                    purchasePicker,
                    BoundLabel("SelectedPurchase.Details"),
                    CommandButton("Open checkout", nameof(PaidOrganizationSetupViewModel.OpenCheckoutCommand)),
                    CommandButton("Verify payment", nameof(PaidOrganizationSetupViewModel.VerifyPaymentCommand)),
                    BoundLabel(nameof(PaidOrganizationSetupViewModel.LicenseSummary)),
                    organizationSection
                }
            }
        };
    }

    private static Label BoundLabel(string path)
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, path);
        return label;
    }

    private static Button CommandButton(string text, string path)
    {
        var button = new Button { Text = text };
        button.SetBinding(Button.CommandProperty, path);
        return button;
    }

    private static HorizontalStackLayout BoundCheckBox(string text, string path)
    {
        var checkBox = new CheckBox();
        checkBox.SetBinding(CheckBox.IsCheckedProperty, path, BindingMode.TwoWay);
        return new HorizontalStackLayout
        {
            Spacing = 6,
            Children =
            {
                checkBox,
                new Label { Text = text, VerticalOptions = LayoutOptions.Center }
            }
        };
    }

    private static Entry BoundEntry(string placeholder, string path)
    {
        var entry = new Entry { Placeholder = placeholder };
        entry.SetBinding(Entry.TextProperty, path, BindingMode.TwoWay);
        return entry;
    }
}
