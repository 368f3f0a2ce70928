/*
 * Builds the row template for a member list: each row stacks a read-only full-name label above
 * editable email, phone and household-name entries, all bound to one members primary-information
 * entity.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Views;

public partial class MemberView : ContentPage
{
    private static DataTemplate CreateMemberItemTemplate()
    {
        // The factory runs for each row the list creates, so every item gets its own controls;
        // that item becomes their binding context.
        return new DataTemplate(() =>
        {
            var fullNameLabel = new Label();
            fullNameLabel.SetBinding(Label.TextProperty, static (MembersPrimaryInformationViewEntity member) => member.FullName);

            var emailAddressEntry = new Entry();
            // Two-way mode writes each edit back to the bound entity's property.
            emailAddressEntry.SetBinding(Entry.TextProperty, static (MembersPrimaryInformationViewEntity member) => member.EmailAddress, BindingMode.TwoWay);

            var phoneNumberEntry = new Entry();
            phoneNumberEntry.SetBinding(Entry.TextProperty, static (MembersPrimaryInformationViewEntity member) => member.PhoneNumber, BindingMode.TwoWay);

            var householdNameEntry = new Entry();
            householdNameEntry.SetBinding(Entry.TextProperty, static (MembersPrimaryInformationViewEntity member) => member.HouseholdName, BindingMode.TwoWay);

            return new VerticalStackLayout
            {
                Children =
                {
                    fullNameLabel,
                    emailAddressEntry,
                    phoneNumberEntry,
                    householdNameEntry
                }
            };
        });
    }
}
