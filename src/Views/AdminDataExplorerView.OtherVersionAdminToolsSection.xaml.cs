/*
 * Builds an admin tools page whose controls all read from and write to one view model through
 * named binding paths. The constructor puts the view model in place as the page's binding context
 * and then applies localization to the page. BuildAdminToolsSection creates a panel in code:
 * health status and actions, a searchable and filterable user directory, details of the selected
 * user, and actions on that user. The panel's bindings take effect only once it is placed inside
 * this page, because it takes its binding context from the page.
 */
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    public AdminDataExplorerView(
        AdminDataExplorerViewModel viewModel,
        ILocalizationService localizationService)
    {
        // This runs first so that the elements declared in XAML exist before the binding context
        // and localization are applied to the page.
        InitializeComponent();

        BindingContext = viewModel;
        PageLocalizationApplier.Apply(this, localizationService);
    }

    private View BuildAdminToolsSection()
    {
        // Each binding in this method is a string path that is not checked when the code compiles.
        // If a name does not match a view model property, the control stays empty without
        // throwing, so a renamed property must also be renamed here.
        var readOnlyBanner = new Label();
        // This is a nested path: it reads Access from the view model and then ReadOnlyMessage from
        // that object.
        readOnlyBanner.SetBinding(Label.TextProperty, "Access.ReadOnlyMessage");

        var healthStatus = new Label();
        healthStatus.SetBinding(Label.TextProperty, "HealthStatus");

        var loadHealthButton = new Button { Text = "Refresh health" };
        loadHealthButton.SetBinding(Button.CommandProperty, "LoadAdminHealthCommand");

        var copySummaryButton = new Button { Text = "Copy support summary" };
        copySummaryButton.SetBinding(Button.CommandProperty, "CopySupportSummaryCommand");

        var healthOverall = new Label();
        healthOverall.SetBinding(Label.TextProperty, "HealthOverallText");

        var healthCaptured = new Label();
        healthCaptured.SetBinding(Label.TextProperty, "HealthCapturedText");

        var healthAttention = new Label();
        healthAttention.SetBinding(Label.TextProperty, "HealthAttentionText");

        var healthCritical = new Label();
        healthCritical.SetBinding(Label.TextProperty, "HealthCriticalText");

        var synchronizeButton = new Button { Text = "Synchronize organization" };
        synchronizeButton.SetBinding(Button.CommandProperty, "SynchronizeCurrentOrganizationCommand");

        // No ItemTemplate is set, so each health check is shown as its ToString() text.
        var healthChecks = new CollectionView();
        healthChecks.SetBinding(ItemsView.ItemsSourceProperty, "HealthChecks");

        var incidentReference = new Label();
        incidentReference.SetBinding(Label.TextProperty, "IncidentReference");

        var userCount = new Label();
        userCount.SetBinding(Label.TextProperty, "AdminUserCountText");

        var userApproved = new Label();
        userApproved.SetBinding(Label.TextProperty, "AdminUserApprovedText");

        var userPending = new Label();
        userPending.SetBinding(Label.TextProperty, "AdminUserPendingText");

        var userAttention = new Label();
        userAttention.SetBinding(Label.TextProperty, "AdminUserAttentionText");

        var userAdmin = new Label();
        userAdmin.SetBinding(Label.TextProperty, "AdminUserAdminText");

        var userSearch = new SearchBar();
        // Two-way binding writes each edit back to AdminUserSearchText, so the view model sees the
        // search text as the user types.
        userSearch.SetBinding(SearchBar.TextProperty, "AdminUserSearchText", BindingMode.TwoWay);

        var userFilter = new Picker();
        // ItemsSource is bound before SelectedItem so the selected filter can be matched against a
        // list that is already filled.
        userFilter.SetBinding(Picker.ItemsSourceProperty, "AdminUserFilters");
        userFilter.SetBinding(Picker.SelectedItemProperty, "SelectedAdminUserFilter", BindingMode.TwoWay);

        var clearFilterButton = new Button { Text = "Clear" };
        clearFilterButton.SetBinding(Button.CommandProperty, "ClearAdminUserFilterCommand");

        var loadDirectoryButton = new Button { Text = "Load users" };
        loadDirectoryButton.SetBinding(Button.CommandProperty, "LoadAdminUserDirectoryCommand");

        var directoryStatus = new Label();
        directoryStatus.SetBinding(Label.TextProperty, "AdminUserDirectoryStatus");

        // Single selection mode is needed for the SelectedItem binding below to take effect. With
        // no selection mode, taps would not update SelectedAdminUser.
        var users = new CollectionView { SelectionMode = SelectionMode.Single };
        users.SetBinding(ItemsView.ItemsSourceProperty, "AdminUsers");
        users.SetBinding(SelectableItemsView.SelectedItemProperty, "SelectedAdminUser", BindingMode.TwoWay);

        var selectedName = new Label();
        // These labels all read through SelectedAdminUser. While nothing is selected the path ends
        // at null and the labels show nothing.
        selectedName.SetBinding(Label.TextProperty, "SelectedAdminUser.DisplayName");

        var selectedEmail = new Label();
        selectedEmail.SetBinding(Label.TextProperty, "SelectedAdminUser.PrimaryEmailText");

        var selectedAccess = new Label();
        selectedAccess.SetBinding(Label.TextProperty, "SelectedAdminUser.AccessStatus");

        var selectedOrganizations = new Label();
        selectedOrganizations.SetBinding(Label.TextProperty, "SelectedAdminUser.OrganizationsText");

        var selectedOrganizationRoles = new Label();
        selectedOrganizationRoles.SetBinding(Label.TextProperty, "SelectedAdminUser.OrganizationRolesText");

        var selectedGlobalRoles = new Label();
        selectedGlobalRoles.SetBinding(Label.TextProperty, "SelectedAdminUser.GlobalRolesText");

        var selectedLastUpdate = new Label();
        selectedLastUpdate.SetBinding(Label.TextProperty, "SelectedAdminUser.LastLocalUpdateText");

        var repairLoginButton = new Button { Text = "Repair login" };
        repairLoginButton.SetBinding(Button.CommandProperty, "RepairSelectedAdminLoginCommand");

        // The button's text is bound rather than fixed, so its caption follows
        // ApplicationAdminActionText whenever the view model changes it.
        var toggleAdministratorButton = new Button();
        toggleAdministratorButton.SetBinding(Button.TextProperty, "ApplicationAdminActionText");
        toggleAdministratorButton.SetBinding(Button.CommandProperty, "ToggleSelectedApplicationAdministratorCommand");

        // Controls stack top to bottom in the order listed, 8 units apart. Three horizontal rows
        // group the health actions, the directory search and filter controls, and the actions on
        // the selected user.
        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                readOnlyBanner,
                healthStatus,
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { loadHealthButton, copySummaryButton, synchronizeButton }
                },
                healthOverall,
                healthCaptured,
                healthAttention,
                healthCritical,
                healthChecks,
                incidentReference,
                userCount,
                userApproved,
                userPending,
                userAttention,
                userAdmin,
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { userSearch, userFilter, clearFilterButton, loadDirectoryButton }
                },
                directoryStatus,
                users,
                selectedName,
                selectedEmail,
                selectedAccess,
                selectedOrganizations,
                selectedOrganizationRoles,
                selectedGlobalRoles,
                selectedLastUpdate,
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { repairLoginButton, toggleAdministratorButton }
                }
            }
        };
    }
}
