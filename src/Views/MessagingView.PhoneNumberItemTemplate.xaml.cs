/*
 * Builds the row template for the messaging page's list of phone-number items, along with a typed
 * resource lookup that the template uses. Each row is a three-column grid: a selection checkbox, a
 * stack with name and number, and a right-aligned stack with phone type and notification status.
 * All of these bind to the row's item. The checkbox's enabled state comes from a converter that
 * combines the item's eligibility with the enclosing view model's edit permission.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class MessagingView : ContentPage
{
    private DataTemplate CreatePhoneNumberItemTemplate()
    {
        // The factory runs once for each row that is created, so every row gets its own controls
        // and repeats the converter lookup.
        return new DataTemplate(() =>
        {
            // The outer columns size to their content and the star column takes the remaining
            // width.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8,
                Padding = new Thickness(0, 5)
            };

            var selectCheckBox = new CheckBox { VerticalOptions = LayoutOptions.Center };
            // TwoWay writes each tap back to the item's IsSelected.
            selectCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsSelected", BindingMode.TwoWay));
            selectCheckBox.SetBinding(VisualElement.IsEnabledProperty, new MultiBinding
            {
                Converter = FindResource<IMultiValueConverter>("BooleanAndMultiConverter"),
                Bindings =
                {
                    new Binding("IsNotificationEligible"),
                    new Binding("Access.CanEdit",
                        source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(MessagingViewModel)))
                }
            });
            grid.Add(selectCheckBox, 0);

            var contactStack = new VerticalStackLayout { Spacing = 1 };

            var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
            nameLabel.SetBinding(Label.TextProperty, new Binding("DisplayName"));
            // A dynamic resource re-applies the colour whenever the theme entry is replaced.
            nameLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
            contactStack.Children.Add(nameLabel);

            var phoneLabel = new Label();
            phoneLabel.SetBinding(Label.TextProperty, new Binding("PhoneNumber"));
            phoneLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
            contactStack.Children.Add(phoneLabel);

            grid.Add(contactStack, 1);

            var statusStack = new VerticalStackLayout { Spacing = 1 };

            var phoneTypeLabel = new Label { HorizontalTextAlignment = TextAlignment.End };
            phoneTypeLabel.SetBinding(Label.TextProperty, new Binding("TypeOfPhone"));
            phoneTypeLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
            statusStack.Children.Add(phoneTypeLabel);

            var notificationLabel = new Label { HorizontalTextAlignment = TextAlignment.End };
            notificationLabel.SetBinding(Label.TextProperty, new Binding("NotificationStatus"));
            notificationLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            statusStack.Children.Add(notificationLabel);

            grid.Add(statusStack, 2);

            return grid;
        });
    }

    private T? FindResource<T>(string key) where T : class
    {
        // If a page entry has this key but the wrong type, the lookup falls through to the
        // application resources instead of returning null.
        if (Resources.TryGetValue(key, out var value) && value is T local)
            return local;

        // A null Application.Current makes this comparison false, and a wrong-typed application
        // entry yields null through the as cast.
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value as T;

        return null;
    }
}
