/*
 * Builds a scrolling member form in code, with entries, error labels and pickers whose bindings
 * resolve against the view's inherited binding context, and writes picker choices back to a
 * MemberViewModel. The constructor builds the layout once. Triggers grey out or disable pickers
 * based on their own selection and on the phone number entry. The selection handlers and
 * OnBindingContextChanged ignore the view's own context: they walk up the Parent chain to the
 * nearest ancestor whose BindingContext is a MemberViewModel and write into it. When the context
 * changes, stored phone line type and carrier IDs become picker indexes, and change notifications
 * make the bound pickers refresh.
 */
namespace CharitySync.Views;

using CharitySync.ViewModels;
using CharitySync.Data.Entities;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public partial class MemberClassicContentView : ContentView
{
    public MemberClassicContentView()
    {
        // BuildLayout sets Content, so every control and binding exists before any context
        // arrives; the bindings name no source and resolve later against the inherited context.
        BuildLayout();
    }

    private void BuildLayout()
    {
        var firstNameEntry = CreateEntry("MemberView.FirstName", "First Name");
        var firstNameError = CreateErrorLabel("FirstNameError", "HasFirstNameError");

        var lastNameEntry = CreateEntry("MemberView.LastName", "Last Name");
        var lastNameError = CreateErrorLabel("LastNameError", "HasLastNameError");

        var emailEntry = CreateEntry("MemberView.EmailAddress", "Email");
        var emailError = CreateErrorLabel("EmailError", "HasEmailError");

        // Items are shown by their Name, but the two-way binding moves only the selected position,
        // not the item itself.
        var membershipPicker = CreatePicker("Membership", "MembershipDefinitions", "Name", "SelectedMembershipDefinitionIndex");

        var address1Entry = CreateEntry("MemberView.Address1", "Address");
        var cityEntry = CreateEntry("MemberView.City", "City");
        var stateEntry = CreateEntry("MemberView.State", "State");
        var zipEntry = CreateEntry("MemberView.Zip", "Zip");

        var phoneNumberEntry = CreateEntry("MemberView.PhoneNumber", "Phone Number");

        TypeOfPhone = CreatePicker("Type of Phone", "PhoneLineTypes", "TypeOfPhone", "SelectedTypeOfPhone");
        // The handler is attached before any context exists, so selection changes made later by
        // binding updates also reach it, not just taps.
        TypeOfPhone.SelectedIndexChanged += OnTypeOfPhoneChanged;

        CellCarrier = CreatePicker("Cell Carrier", "PhoneCarriers", "CellCarrier", "SelectedCarrier");
        CellCarrier.SetBinding(Picker.IsEnabledProperty, new Binding("IsCarrierSelectionEnabled"));
        CellCarrier.SelectedIndexChanged += OnCellCarrierChanged;

        // Built without CreatePicker, so there is no ItemDisplayBinding and each item shows as its
        // own text; the selected position is bound straight into MemberView.SendNotification, so
        // position 0 pairs with value 0 and position 1 with value 1.
        var sendNotificationPicker = new Picker { Title = "Send Notification" };
        sendNotificationPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("NotificationFrequencies"));
        sendNotificationPicker.SetBinding(Picker.SelectedIndexProperty, new Binding("MemberView.SendNotification", BindingMode.TwoWay));
        sendNotificationPicker.SelectedIndexChanged += OnSendNotificationChanged;

        // Grey out the titles of the phone pickers while nothing is selected
        AddEmptySelectionTrigger(TypeOfPhone);
        AddEmptySelectionTrigger(CellCarrier);

        // Phone line type can only be chosen once a phone number has been entered
        var noPhoneNumberTrigger = new DataTrigger(typeof(Picker))
        {
            Binding = new Binding(nameof(Entry.Text), source: phoneNumberEntry),
            Value = string.Empty
        };
        // When the entry's text no longer equals the empty string, the trigger's setter is
        // withdrawn and the picker's IsEnabled returns to its untriggered value.
        noPhoneNumberTrigger.Setters.Add(new Setter { Property = Picker.IsEnabledProperty, Value = false });
        TypeOfPhone.Triggers.Add(noPhoneNumberTrigger);

        // The label and household picker are kept in fields because OnBindingContextChanged also
        // sets their visibility directly.
        householdLabel = new Label { Text = "Household" };
        householdLabel.SetBinding(Label.IsVisibleProperty, new Binding("CanManageHouseholdPrivacy"));

        householdPicker = CreatePicker("Household", "Households", "Name", "SelectedHouseholdIndex");
        householdPicker.SetBinding(Picker.IsVisibleProperty, new Binding("CanManageHouseholdPrivacy"));
        householdPicker.SelectedIndexChanged += HouseholdPicker_SelectedIndexChanged;

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    firstNameEntry,
                    firstNameError,
                    lastNameEntry,
                    lastNameError,
                    emailEntry,
                    emailError,
                    membershipPicker,
                    address1Entry,
                    cityEntry,
                    stateEntry,
                    zipEntry,
                    phoneNumberEntry,
                    TypeOfPhone,
                    CellCarrier,
                    sendNotificationPicker,
                    householdLabel,
                    householdPicker
                }
            }
        };
    }

    private static Entry CreateEntry(string path, string placeholder)
    {
        var entry = new Entry { Placeholder = placeholder };
        // Two-way, so each keystroke is written to the bound path on the context.
        entry.SetBinding(Entry.TextProperty, new Binding(path, BindingMode.TwoWay));
        return entry;
    }

    private static Label CreateErrorLabel(string errorPath, string hasErrorPath)
    {
        var label = new Label { TextColor = Colors.Red, FontSize = 12 };
        label.SetBinding(Label.TextProperty, new Binding(errorPath));
        // The label shows only while the paired has-error flag is true, so stale error text stays
        // hidden once the flag clears.
        label.SetBinding(Label.IsVisibleProperty, new Binding(hasErrorPath));
        return label;
    }

    private static Picker CreatePicker(string title, string itemsPath, string displayPath, string selectedIndexPath)
    {
        var picker = new Picker { Title = title };
        picker.SetBinding(Picker.ItemsSourceProperty, new Binding(itemsPath));
        // ItemDisplayBinding is evaluated on each item, not on the context, so displayPath names a
        // property of the list items.
        picker.ItemDisplayBinding = new Binding(displayPath);
        picker.SetBinding(Picker.SelectedIndexProperty, new Binding(selectedIndexPath, BindingMode.TwoWay));
        return picker;
    }

    private static void AddEmptySelectionTrigger(Picker picker)
    {
        // The trigger binds to the picker itself rather than the context; while SelectedItem is
        // null (nothing chosen, or an empty list) the title turns grey, and choosing an item
        // withdraws the setter.
        var trigger = new DataTrigger(typeof(Picker))
        {
            Binding = new Binding(nameof(Picker.SelectedItem), source: picker),
            Value = null
        };
        trigger.Setters.Add(new Setter { Property = Picker.TitleColorProperty, Value = Colors.Gray });
        picker.Triggers.Add(trigger);
    }

    /// <summary>
    /// Handle Type of Phone picker selection - store the selected phone line type index in ViewModel for save
    /// </summary>
    private void OnTypeOfPhoneChanged(object? sender, EventArgs e)
    {
        // Deselection, which leaves SelectedItem null, and items of another type are ignored.
        if (sender is not Picker picker || picker.SelectedItem is not TypeOfPhoneLineEntity phoneLineType)
            return;

        // Find which MemberViewModel this belongs to by checking PhoneLineTypes collection
        var parent = this.Parent;
        // The walk starts at Parent, so this view's own context is never checked; requiring the
        // chosen item to be in that model's PhoneLineTypes skips ancestors bound to a different
        // MemberViewModel. If no ancestor matches, nothing is stored.
        while (parent != null)
        {
            if (parent is BindableObject bindable && 
                bindable.BindingContext is MemberViewModel memberVm && 
                memberVm.PhoneLineTypes.Contains(phoneLineType))
            {
                // The bound property holds the picker index, not the ID.
                memberVm.SelectedTypeOfPhone = picker.SelectedIndex;
                // Stops at the nearest matching ancestor so outer models are left untouched.
                break;
            }
            parent = parent.Parent;
        }
    }

    /// <summary>
    /// Handle Cell Carrier picker selection - store the selected carrier index in ViewModel for save
    /// </summary>
    private void OnCellCarrierChanged(object? sender, EventArgs e)
    {
        if (sender is not Picker picker || picker.SelectedItem is not PhoneCarrierEntity carrier)
            return;

        // Find which MemberViewModel this belongs to by checking PhoneCarriers collection
        var parent = this.Parent;
        // Same ancestor walk as the phone type handler, matched on membership in PhoneCarriers.
        while (parent != null)
        {
            if (parent is BindableObject bindable && 
                bindable.BindingContext is MemberViewModel memberVm && 
                memberVm.PhoneCarriers.Contains(carrier))
            {
                // The bound property holds the picker index, not the ID.
                memberVm.SelectedCarrier = picker.SelectedIndex;
                break;
            }
            parent = parent.Parent;
        }
    }

    /// <summary>
    /// Handle Send Notification picker selection - store the selected notification frequency in ViewModel for save
    /// </summary>
    private void OnSendNotificationChanged(object? sender, EventArgs e)
    {
        if (sender is not Picker picker || picker.SelectedItem is not string frequency)
            return;

        // Find which MemberViewModel this belongs to by checking NotificationFrequencies collection
        var parent = this.Parent;
        while (parent != null)
        {
            if (parent is BindableObject bindable && 
                bindable.BindingContext is MemberViewModel memberVm && 
                memberVm.NotificationFrequencies.Contains(frequency))
            {
                // Any frequency whose text is "No" in any letter case stores 0; every other string
                // stores 1, so "no" gives 0 and "Weekly" gives 1.
                int sendNotificationValue = frequency.Equals("No", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                memberVm.MemberView.SendNotification = sendNotificationValue;
                // The entity field was written directly, so this notification lets anything bound
                // to SelectedNotification re-read it.
                memberVm.NotifyPropertyChanged("SelectedNotification");
                break;
            }
            parent = parent.Parent;
        }
    }

    private void HouseholdPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (sender is not Picker picker)
            return;

        if (picker.SelectedItem is not HouseholdEntity householdEntity)
            return;

        // Find which MemberViewModel this picker belongs to
        var memberViewModel = FindParentMemberViewModel();
        if (memberViewModel != null)
        {
            memberViewModel.SelectedHouseholdIndex = picker.SelectedIndex;
        }
    }

    private MemberViewModel? FindParentMemberViewModel()
    {
        var parent = this.Parent;
        while (parent != null)
        {
            if (parent is BindableObject bindable && 
                bindable.BindingContext is MemberViewModel memberVm)
            {
                return memberVm;
            }
            parent = parent.Parent;
        }
        // Also null while the view is not yet attached to any parent.
        return null;
    }
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        // Find parent MemberViewModel by searching the visual tree
        MemberViewModel? memberViewModel = null;
        // Inline version of the FindParentMemberViewModel walk; it finds the nearest
        // MemberViewModel ancestor regardless of its collections.
        var parent = this.Parent;
        while (parent != null)
        {
            if (parent is BindableObject bindable && 
                bindable.BindingContext is MemberViewModel memberVm)
            {
                memberViewModel = memberVm;
                break;
            }
            parent = parent.Parent;
        }

        // Skips the sync entirely when no ancestor model is found or it has no loaded entity.
        if (memberViewModel != null && memberViewModel.MemberView != null)
        {
            // Sync phone data from loaded MemberView entity to ViewModel
            memberViewModel.PhoneNumber = memberViewModel.MemberView.PhoneNumber ?? string.Empty;
            
            // Set selected indexes for phone type and carrier
            var phoneTypeId = memberViewModel.MemberView.TypeOfPhoneLineId ?? 0;
            // Stored IDs become list positions: with type IDs 3, 5 and 7, a stored 5 gives index
            // 1; a null ID is treated as 0 and matches only an entry whose ID is 0.
            var idx = memberViewModel.PhoneLineTypes.ToList().FindIndex(p => p.TypeOfPhoneLineId == phoneTypeId);
            // FindIndex returns -1 when no ID matches, and that case falls back to the first item,
            // index 0.
            memberViewModel.SelectedTypeOfPhone = idx >= 0 ? idx : 0;
            
            var carrierId = memberViewModel.MemberView.CellCarrierId ?? 0;
            idx = memberViewModel.PhoneCarriers.ToList().FindIndex(c => c.CellCarrierId == carrierId);
            // Same ID-to-index mapping and first-item fallback as for the phone line type.
            memberViewModel.SelectedCarrier = idx >= 0 ? idx : 0;
            
            // Sync SendNotification from loaded MemberView entity to ViewModel
            memberViewModel.NotifyPropertyChanged("SelectedNotification");

            // Visibility is set here from CanManageHouseholdPrivacy as it stands at this moment,
            // alongside the bindings set up in BuildLayout.
            if (memberViewModel.CanManageHouseholdPrivacy)
            {
                householdLabel.IsVisible = true;
                householdPicker.IsVisible = true;
            }
            else
            {
                householdLabel.IsVisible = false;
                householdPicker.IsVisible = false;
            }

            // Raised so the household picker re-reads its selected position now that the context
            // has arrived.
            memberViewModel.NotifyPropertyChanged("SelectedHouseholdIndex");
        }
    }
}
