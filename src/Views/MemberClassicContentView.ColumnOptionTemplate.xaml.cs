/*
 * Builds a row template for column options, pairing a checkbox bound to each option's visibility
 * flag with a label showing the option's name.
 */
using CharitySync.Data;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace CharitySync.Views;

public partial class MemberClassicContentView : ContentView
{
    private static DataTemplate CreateColumnOptionTemplate()
    {
        return new DataTemplate(() =>
        {
            var checkBox = new CheckBox();
            // TwoWay makes ticking the box write back to IsVisible on the bound option, not just
            // display it.
            checkBox.SetBinding(CheckBox.IsCheckedProperty, nameof(MemberListColumnOption.IsVisible), BindingMode.TwoWay);

            var label = new Label { VerticalOptions = LayoutOptions.Center };
            label.SetBinding(Label.TextProperty, nameof(MemberListColumnOption.Label));

            return new HorizontalStackLayout
            {
                Children = { checkBox, label }
            };
        });
    }
}
