/*
 * Builds the visual row used for each recipient in the messaging page's list: a selection
 * checkbox, name, editable email address and status side by side. Each control binds to the row's
 * DistinctEmailAddressesEntity, except the address box's enabled state, which comes from the
 * page's MessagingViewModel.
 */
#pragma warning disable CA1416
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;
using System.ComponentModel;

namespace CharitySync.Views;

public partial class MessagingView : ContentPage
{
    private static DataTemplate CreateRecipientTemplate()
    {
        // The factory runs for each row created, so every row gets its own controls.
        return new DataTemplate(() =>
        {
            var selectedBox = new CheckBox();
            selectedBox.SetBinding(CheckBox.IsCheckedProperty,
                new Binding(nameof(DistinctEmailAddressesEntity.IsSelected), BindingMode.TwoWay));
            // A recipient that is not notification-eligible shows its checkbox greyed out and
            // cannot be ticked from here.
            selectedBox.SetBinding(VisualElement.IsEnabledProperty,
                new Binding(nameof(DistinctEmailAddressesEntity.IsNotificationEligible)));

            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty,
                new Binding(nameof(DistinctEmailAddressesEntity.DisplayName)));

            var emailEntry = new Entry();
            emailEntry.SetBinding(Entry.TextProperty,
                new Binding(nameof(DistinctEmailAddressesEntity.EmailAddress), BindingMode.TwoWay));
            // The row's own context is the entity, so this binding walks up to the nearest
            // ancestor whose context is a MessagingViewModel to read Access.CanEdit.
            emailEntry.SetBinding(VisualElement.IsEnabledProperty,
                new Binding($"{nameof(MessagingViewModel.Access)}.{nameof(PageAccessState.CanEdit)}",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(MessagingViewModel))));

            var statusLabel = new Label();
            statusLabel.SetBinding(Label.TextProperty,
                new Binding(nameof(DistinctEmailAddressesEntity.NotificationStatus)));

            // Auto columns fit the checkbox and status, and the two star columns split the
            // remaining width equally.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            row.Add(selectedBox, 0, 0);
            row.Add(nameLabel, 1, 0);
            row.Add(emailEntry, 2, 0);
            row.Add(statusLabel, 3, 0);
            return row;
        });
    }
}
