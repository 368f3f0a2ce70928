/*
 * Builds the member detail form in code as one vertical column of pickers, entries, buttons and a
 * date picker. Each control binds by name to MemberViewModel properties on its binding context, or
 * through the nested MemberView object for the phone number, notification flag and first name. The
 * carrier picker is kept in the CellCarrier member so the notification picker's triggers can watch
 * its selection. Household controls all share one permission flag, while the first name has its
 * own.
 */
using Microsoft.Maui.Controls;
using CharitySync.Data.Entities;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class MemberClassicContentView : ContentView
{
    /// <summary>
    /// Besides returning the layout, assigns CellCarrier as a side effect, so each call replaces
    /// that member with a fresh picker.
    /// </summary>
    private View CreateMemberDetailFields()
    {
        // ItemDisplayBinding labels each carrier item by its CellCarrier property.
        CellCarrier = new Picker
        {
            Title = "Phone carrier",
            ItemDisplayBinding = new Binding(nameof(PhoneCarrierEntity.CellCarrier))
        };
        CellCarrier.SetBinding(Picker.ItemsSourceProperty, nameof(MemberViewModel.PhoneCarriers));
        // SelectedCarrier holds a list position, not an object; the picker uses -1 for no
        // selection.
        CellCarrier.SetBinding(Picker.SelectedIndexProperty, nameof(MemberViewModel.SelectedCarrier), BindingMode.TwoWay);
        CellCarrier.SetBinding(VisualElement.IsEnabledProperty, nameof(MemberViewModel.IsCarrierSelectionEnabled));

        var cellNumberEntry = new Entry { Keyboard = Keyboard.Telephone };
        // The path runs through MemberView, so the entry shows nothing while that object is null.
        cellNumberEntry.SetBinding(Entry.TextProperty, "MemberView.PhoneNumber", BindingMode.TwoWay);

        // "No" sits at index 0 and "Yes" at index 1, so SendNotification is stored as 0 or 1.
        var sendNotificationPicker = new Picker { AutomationId = "ClassicSendNotificationPicker", Title = "Send notification", ItemsSource = new[] { "No", "Yes" } };
        sendNotificationPicker.SetBinding(Picker.SelectedIndexProperty, "MemberView.SendNotification", BindingMode.TwoWay);
        // While the carrier picker has no selected item, this picker is disabled; choosing a
        // carrier lifts the setter.
        sendNotificationPicker.Triggers.Add(new DataTrigger(typeof(Picker))
        {
            Binding = new Binding(nameof(Picker.SelectedItem), source: CellCarrier),
            Value = null,
            Setters = { new Setter { Property = VisualElement.IsEnabledProperty, Value = false } }
        });
        // Same condition as the trigger above, dimming the picker to half opacity while no carrier
        // is chosen.
        sendNotificationPicker.Triggers.Add(new DataTrigger(typeof(Picker))
        {
            Binding = new Binding(nameof(Picker.SelectedItem), source: CellCarrier),
            Value = null,
            Setters = { new Setter { Property = VisualElement.OpacityProperty, Value = 0.5 } }
        });
        // Disables the picker when the phone text equals the empty string; a null Text does not
        // match, so this trigger leaves it enabled.
        sendNotificationPicker.Triggers.Add(new DataTrigger(typeof(Picker))
        {
            Binding = new Binding(nameof(Entry.Text), source: cellNumberEntry),
            Value = string.Empty,
            Setters = { new Setter { Property = VisualElement.IsEnabledProperty, Value = false } }
        });

        var membershipPicker = new Picker
        {
            Title = "Membership",
            ItemDisplayBinding = new Binding(nameof(MembershipDefinitionEntity.Name))
        };
        membershipPicker.SetBinding(Picker.ItemsSourceProperty, nameof(MemberViewModel.MembershipDefinitions));
        // Membership and household selections bind by index into their lists, whereas relationship
        // and giving access below bind the chosen object itself.
        membershipPicker.SetBinding(Picker.SelectedIndexProperty, nameof(MemberViewModel.SelectedMembershipDefinitionIndex), BindingMode.TwoWay);

        var householdPicker = new Picker
        {
            Title = "Household",
            ItemDisplayBinding = new Binding(nameof(HouseholdEntity.Name))
        };
        householdPicker.SetBinding(Picker.ItemsSourceProperty, nameof(MemberViewModel.Households));
        householdPicker.SetBinding(Picker.SelectedIndexProperty, nameof(MemberViewModel.SelectedHouseholdIndex), BindingMode.TwoWay);
        householdPicker.SetBinding(VisualElement.IsEnabledProperty, nameof(MemberViewModel.CanManageHouseholdPrivacy));

        var relationshipPicker = new Picker
        {
            Title = "Relationship",
            ItemDisplayBinding = new Binding(nameof(HouseholdRelationshipChoice.Label))
        };
        relationshipPicker.SetBinding(Picker.ItemsSourceProperty, nameof(MemberViewModel.HouseholdRelationshipChoices));
        // Binding SelectedItem means the view model receives a HouseholdRelationshipChoice
        // instance from the bound list.
        relationshipPicker.SetBinding(Picker.SelectedItemProperty, nameof(MemberViewModel.SelectedHouseholdRelationship), BindingMode.TwoWay);
        relationshipPicker.SetBinding(VisualElement.IsEnabledProperty, nameof(MemberViewModel.CanManageHouseholdPrivacy));

        var setDateOfBirthButton = new Button { Text = "Set date of birth" };
        // Visibility comes from IsHouseholdDateOfBirthUnset here and HasHouseholdDateOfBirth on
        // the date picker; only their values decide whether the button, the picker, or both show.
        setDateOfBirthButton.SetBinding(VisualElement.IsVisibleProperty, nameof(MemberViewModel.IsHouseholdDateOfBirthUnset));
        setDateOfBirthButton.SetBinding(Button.CommandProperty, nameof(MemberViewModel.SetHouseholdDateOfBirthCommand));
        setDateOfBirthButton.SetBinding(VisualElement.IsEnabledProperty, nameof(MemberViewModel.CanManageHouseholdPrivacy));

        var dateOfBirthPicker = new DatePicker();
        dateOfBirthPicker.SetBinding(VisualElement.IsVisibleProperty, nameof(MemberViewModel.HasHouseholdDateOfBirth));
        dateOfBirthPicker.SetBinding(DatePicker.DateProperty, nameof(MemberViewModel.HouseholdDateOfBirth), BindingMode.TwoWay);
        dateOfBirthPicker.SetBinding(VisualElement.IsEnabledProperty, nameof(MemberViewModel.CanManageHouseholdPrivacy));

        var clearDateOfBirthButton = new Button { Text = "Clear" };
        // The Clear button has no visibility binding, so it remains shown even when no date is
        // set.
        clearDateOfBirthButton.SetBinding(Button.CommandProperty, nameof(MemberViewModel.ClearHouseholdDateOfBirthCommand));
        clearDateOfBirthButton.SetBinding(VisualElement.IsEnabledProperty, nameof(MemberViewModel.CanManageHouseholdPrivacy));

        var givingAccessPicker = new Picker
        {
            Title = "Giving access",
            ItemDisplayBinding = new Binding(nameof(HouseholdGivingAccessChoice.Label))
        };
        givingAccessPicker.SetBinding(Picker.ItemsSourceProperty, nameof(MemberViewModel.HouseholdGivingAccessChoices));
        givingAccessPicker.SetBinding(Picker.SelectedItemProperty, nameof(MemberViewModel.SelectedHouseholdGivingAccess), BindingMode.TwoWay);
        givingAccessPicker.SetBinding(VisualElement.IsEnabledProperty, nameof(MemberViewModel.CanManageHouseholdPrivacy));

        var firstNameEntry = new Entry();
        // Unlike the household controls, the first name is gated by CanEditFields.
        firstNameEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(MemberViewModel.CanEditFields));
        firstNameEntry.SetBinding(Entry.TextProperty, "MemberView.FirstName", BindingMode.TwoWay);

        // Children appear top to bottom in this order, 8 units apart.
        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                CellCarrier,
                cellNumberEntry,
                sendNotificationPicker,
                membershipPicker,
                householdPicker,
                relationshipPicker,
                setDateOfBirthButton,
                dateOfBirthPicker,
                clearDateOfBirthButton,
                givingAccessPicker,
                firstNameEntry
            }
        };
    }
}
