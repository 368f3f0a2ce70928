/*
 * Builds the per-member card template for the member page: a bordered, rounded card whose labels
 * bind to the name, email, phone and household of a MembersPrimaryInformationViewEntity. Theme
 * colours are attached as dynamic resources, so they follow later resource changes. Styles and the
 * phone converter are looked up when each card is built, first in the page's resources and then in
 * the application's.
 */
using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls.Shapes;

namespace CharitySync.Views;

public partial class MemberView : ContentPage
{
    public MemberView()
    {
        InitializeComponent();
    }

    private DataTemplate CreateMemberItemTemplate()
    {
        // The factory runs once per realised item, so each card gets its own views and repeats the
        // resource lookups.
        return new DataTemplate(() =>
        {
            var nameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 16
            };
            nameLabel.SetBinding(Label.TextProperty, nameof(MembersPrimaryInformationViewEntity.FullName));
            nameLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");

            var chevronLabel = new Label
            {
                Text = "›",
                FontSize = 24
            };
            chevronLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");

            var emailLabel = new Label
            {
                Style = (Style)FindStaticResource("AppSecondaryTextStyle")
            };
            emailLabel.SetBinding(Label.TextProperty, nameof(MembersPrimaryInformationViewEntity.EmailAddress));

            var detailsLabel = new Label
            {
                Style = (Style)FindStaticResource("AppSecondaryTextStyle")
            };
            // Shows the converted phone text, two spaces, a bullet, two spaces, then
            // HouseholdName.
            detailsLabel.SetBinding(Label.TextProperty, new MultiBinding
            {
                StringFormat = "{0}  •  {1}",
                Bindings =
                {
                    new Binding(nameof(MembersPrimaryInformationViewEntity.PhoneNumber),
                        converter: (IValueConverter)FindStaticResource("PhoneNumberFormatConverter")),
                    new Binding(nameof(MembersPrimaryInformationViewEntity.HouseholdName))
                }
            });

            // The star column takes the remaining width for text; the auto column is only as wide
            // as the chevron.
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                RowSpacing = 4
            };

            // With no position given, the name goes to row 0, column 0.
            grid.Add(nameLabel);
            grid.Add(chevronLabel, 1, 0);
            grid.Add(emailLabel, 0, 1);
            // Spanning both columns lets the email and the details use the full width under the
            // chevron column.
            Grid.SetColumnSpan(emailLabel, 2);
            grid.Add(detailsLabel, 0, 2);
            Grid.SetColumnSpan(detailsLabel, 2);

            var border = new Border
            {
                StrokeThickness = 1,
                Padding = new Thickness(12),
                Margin = new Thickness(10, 0),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
                Content = grid
            };
            border.SetDynamicResource(Border.StrokeProperty, "ThemeBorderBrush");
            border.SetDynamicResource(VisualElement.BackgroundProperty, "ThemeSurfaceBrush");

            return border;
        });
    }

    private object FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;

        // The comparison with true is needed because the null-conditional call yields a nullable
        // bool; a missing application or key gives null.
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }
}
