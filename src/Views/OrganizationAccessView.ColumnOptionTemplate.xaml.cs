/*
 * Builds a row template for column options, pairing a checkbox bound two-way to each option's
 * visibility with its label.
 */
using Microsoft.Maui.Controls;
using CharitySync.ViewModels;

namespace CharitySync.Views
{
    public partial class OrganizationAccessView : ContentPage
    {
        private static DataTemplate CreateColumnOptionTemplate()
        {
            // The factory runs once per item, so each row gets its own controls bound to that
            // item's context.
            return new DataTemplate(() =>
            {
                var visibleCheckBox = new CheckBox();
                // TwoWay lets ticking the box write back to IsVisible.
                visibleCheckBox.SetBinding(CheckBox.IsCheckedProperty, nameof(MemberListColumnOption.IsVisible), BindingMode.TwoWay);

                var label = new Label { VerticalOptions = LayoutOptions.Center };
                label.SetBinding(Label.TextProperty, nameof(MemberListColumnOption.Label));

                var row = new HorizontalStackLayout();
                row.Children.Add(visibleCheckBox);
                row.Children.Add(label);
                return row;
            });
        }
    }
}
