/*
 * Defines a member screen whose controls bind to a MemberViewModel, with phone-type selection
 * passed to the view model as a list position. The constructor loads the XAML form and hooks the
 * phone-type picker. BuildMemberLayout builds a similar screen in code: a search bar,
 * column-settings controls, two member lists and a details form inside an expander. The two lists
 * and the form all bind to the view model's MemberView, so picking a member in either list fills
 * the form. The compiled bindings are typed on MemberViewModel and resolve only once that is the
 * inherited BindingContext.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
using CharitySync.Data.Entities;
using CommunityToolkit.Maui.Views;

namespace CharitySync.Views;

public partial class MemberClassicContentView : ContentView
{
    public MemberClassicContentView()
    {
        // InitializeComponent assigns the TypeOfPhone field from the XAML, so it must run before
        // the subscription below or that line would reach an unassigned field.
        InitializeComponent();
        // Subscribed once per view instance; TypeOfPhone is replaced in BuildMemberLayout, which
        // subscribes the Picker it creates as well.
        TypeOfPhone.SelectedIndexChanged += TypeOfPhone_SelectedIndexChanged;
    }

    /// <summary>
    /// Copies the chosen phone entity's position into the view model, which holds the picker
    /// index (the SelectedIndex binding reads it back as a position in PhoneLineTypes).
    /// </summary>
    private void TypeOfPhone_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Nothing is copied until a MemberViewModel is the binding context, for example while the
        // view is still being constructed.
        if (BindingContext is not MemberViewModel vm)
            return;

        // SelectedItem is null when SelectedIndex is -1 (nothing chosen or the items replaced), so
        // this handler never copies -1; an item that is not a phone-line entity also stops the
        // copy.
        if (TypeOfPhone.SelectedItem is not TypeOfPhoneLineEntity selectedPhone)
            return;

        // Example: with three entries in PhoneLineTypes and the second one picked,
        // SelectedTypeOfPhone becomes 1.
        vm.SelectedTypeOfPhone = TypeOfPhone.SelectedIndex;
    }

    /// <summary>
    /// Each control gets compiled bindings, and the returned tree takes its BindingContext from
    /// wherever it is placed.
    /// </summary>
    private View BuildMemberLayout()
    {
        var searchBar = new SearchBar();
        searchBar.SetBinding(SearchBar.TextProperty, static (MemberViewModel vm) => vm.SearchQuery, BindingMode.TwoWay);

        var openColumnSettingsButton = new Button();
        // Both buttons run the same toggle command, so opening or closing the column settings
        // depends only on the view model's current state.
        openColumnSettingsButton.SetBinding(Button.CommandProperty, static (MemberViewModel vm) => vm.ToggleColumnSettingsCommand);

        var closeColumnSettingsButton = new Button();
        closeColumnSettingsButton.SetBinding(Button.CommandProperty, static (MemberViewModel vm) => vm.ToggleColumnSettingsCommand);

        var columnList = new CollectionView();
        columnList.SetBinding(ItemsView.ItemsSourceProperty, static (MemberViewModel vm) => vm.MemberListColumns);

        var membersList = new CollectionView { SelectionMode = SelectionMode.Single };
        // The list and the grid share one filtered source and one two-way selection, so choosing a
        // row in either sets MemberView and moves the other's selection with it.
        membersList.SetBinding(ItemsView.ItemsSourceProperty, static (MemberViewModel vm) => vm.FilteredMembersView, BindingMode.TwoWay);
        membersList.SetBinding(SelectableItemsView.SelectedItemProperty, static (MemberViewModel vm) => vm.MemberView, BindingMode.TwoWay);

        var membersGrid = new CollectionView { SelectionMode = SelectionMode.Single };
        membersGrid.SetBinding(ItemsView.ItemsSourceProperty, static (MemberViewModel vm) => vm.FilteredMembersView, BindingMode.TwoWay);
        membersGrid.SetBinding(SelectableItemsView.SelectedItemProperty, static (MemberViewModel vm) => vm.MemberView, BindingMode.TwoWay);

        var expandButton = new ImageButton();
        expandButton.SetBinding(ImageButton.SourceProperty, static (MemberViewModel vm) => vm.ButtonImage, BindingMode.TwoWay);
        expandButton.SetBinding(ImageButton.CommandProperty, static (MemberViewModel vm) => vm.ToggleVisibilityCommand);

        var statusLabel = new Label();
        statusLabel.SetBinding(Label.TextProperty, static (MemberViewModel vm) => vm.OperationStatus);

        var directoryActivityPicker = new Picker();
        // The picker is shown only when UsesLicensedPeopleIntake is true and can be used only
        // while CanEditFields is true.
        directoryActivityPicker.SetBinding(IsVisibleProperty, static (MemberViewModel vm) => vm.UsesLicensedPeopleIntake);
        directoryActivityPicker.SetBinding(IsEnabledProperty, static (MemberViewModel vm) => vm.CanEditFields);
        directoryActivityPicker.SetBinding(Picker.ItemsSourceProperty, static (MemberViewModel vm) => vm.DirectoryActivityChoices);
        directoryActivityPicker.SetBinding(Picker.SelectedItemProperty, static (MemberViewModel vm) => vm.SelectedDirectoryActivityStatus, BindingMode.TwoWay);

        var firstNameEntry = new Entry();
        firstNameEntry.SetBinding(InputView.IsReadOnlyProperty, static (MemberViewModel vm) => vm.IsReadOnly);
        firstNameEntry.SetBinding(IsEnabledProperty, static (MemberViewModel vm) => vm.CanEditFields);
        // The null-conditional path leaves the entry empty while no member is selected; otherwise
        // typing edits the selected member's FirstName.
        firstNameEntry.SetBinding(Entry.TextProperty, static (MemberViewModel vm) => vm.MemberView?.FirstName, BindingMode.TwoWay);

        var firstNameErrorLabel = new Label();
        firstNameErrorLabel.SetBinding(Label.TextProperty, static (MemberViewModel vm) => vm.FirstNameError, BindingMode.TwoWay);
        // The error text appears only while HasFirstNameError is true; the last-name and email
        // labels below follow the same pattern.
        firstNameErrorLabel.SetBinding(IsVisibleProperty, static (MemberViewModel vm) => vm.HasFirstNameError);

        var lastNameEntry = new Entry();
        // Unlike the first-name entry, this entry and the later ones have no IsReadOnly or
        // CanEditFields binding, so those flags do not lock them.
        lastNameEntry.SetBinding(Entry.TextProperty, static (MemberViewModel vm) => vm.MemberView?.LastName, BindingMode.TwoWay);

        var lastNameErrorLabel = new Label();
        lastNameErrorLabel.SetBinding(Label.TextProperty, static (MemberViewModel vm) => vm.LastNameError, BindingMode.TwoWay);
        lastNameErrorLabel.SetBinding(IsVisibleProperty, static (MemberViewModel vm) => vm.HasLastNameError);

        var emailEntry = new Entry { Keyboard = Keyboard.Email };
        emailEntry.SetBinding(Entry.TextProperty, static (MemberViewModel vm) => vm.MemberView?.EmailAddress, BindingMode.TwoWay);

        var emailErrorLabel = new Label();
        emailErrorLabel.SetBinding(Label.TextProperty, static (MemberViewModel vm) => vm.EmailError, BindingMode.TwoWay);
        emailErrorLabel.SetBinding(IsVisibleProperty, static (MemberViewModel vm) => vm.HasEmailError);

        var addressEntry = new Entry();
        addressEntry.SetBinding(Entry.TextProperty, static (MemberViewModel vm) => vm.MemberView?.Address1, BindingMode.TwoWay);

        var cityEntry = new Entry();
        cityEntry.SetBinding(Entry.TextProperty, static (MemberViewModel vm) => vm.MemberView?.City, BindingMode.TwoWay);

        var stateEntry = new Entry();
        stateEntry.SetBinding(Entry.TextProperty, static (MemberViewModel vm) => vm.MemberView?.State, BindingMode.TwoWay);

        var zipEntry = new Entry();
        zipEntry.SetBinding(Entry.TextProperty, static (MemberViewModel vm) => vm.MemberView?.Zip, BindingMode.TwoWay);

        // Assigning the field replaces the XAML picker, and from then on the handler reads this
        // picker; each row shows its entity's TypeOfPhone text.
        TypeOfPhone = new Picker
        {
            ItemDisplayBinding = BindingBase.Create(static (TypeOfPhoneLineEntity phone) => phone.TypeOfPhone, BindingMode.TwoWay)
        };
        TypeOfPhone.SetBinding(Picker.ItemsSourceProperty, static (MemberViewModel vm) => vm.PhoneLineTypes, BindingMode.TwoWay);
        // The handler is attached before the SelectedIndex binding, so index changes applied
        // through that binding also reach it.
        TypeOfPhone.SelectedIndexChanged += TypeOfPhone_SelectedIndexChanged;
        // SelectedIndex is a position, so SelectedTypeOfPhone is only meaningful against the
        // current order of PhoneLineTypes.
        TypeOfPhone.SetBinding(Picker.SelectedIndexProperty, static (MemberViewModel vm) => vm.SelectedTypeOfPhone, BindingMode.TwoWay);

        // The children are listed in the form's top-to-bottom display order.
        var detailsLayout = new VerticalStackLayout
        {
            statusLabel,
            directoryActivityPicker,
            firstNameEntry,
            firstNameErrorLabel,
            lastNameEntry,
            lastNameErrorLabel,
            emailEntry,
            emailErrorLabel,
            addressEntry,
            cityEntry,
            stateEntry,
            zipEntry,
            TypeOfPhone
        };

        var detailsExpander = new Expander
        {
            Header = expandButton,
            Content = detailsLayout
        };
        // Because IsExpanded is two-way, a header tap and a change made in the view model both
        // open or close the form, and the two stay in step.
        detailsExpander.SetBinding(Expander.IsExpandedProperty, static (MemberViewModel vm) => vm.IsExpanded, BindingMode.TwoWay);

        return new VerticalStackLayout
        {
            searchBar,
            openColumnSettingsButton,
            closeColumnSettingsButton,
            columnList,
            membersList,
            membersGrid,
            detailsExpander
        };
    }
}
