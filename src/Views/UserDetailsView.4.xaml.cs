using CharitySync.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class UserDetailsView
{
    private sealed partial class dtt
    {
        /// <summary>
        /// Builds one donation card per item; the bindings resolve by name against a DonationEntry
        /// binding context.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var card = new Frame
            {
                Padding = new Thickness(12.0),
                CornerRadius = 8.0f
            };
            // Dynamic resources follow theme changes at runtime; a key missing from resources
            // leaves the default colour.
            card.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemeSurface");
            card.SetDynamicResource(Frame.BorderColorProperty, "MembersCardBorder");

            var stack = new VerticalStackLayout
            {
                Spacing = 5.0
            };

            // The star column takes the leftover width, pushing the Auto-sized amount to the right
            // edge.
            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var dateLabel = new Label
            {
                FontAttributes = FontAttributes.Bold
            };
            // "d" is the current culture's short date, so order and separators vary by device
            // locale.
            dateLabel.SetBinding(Label.TextProperty, new Binding(nameof(DonationEntry.Date), stringFormat: "{0:d}"));
            dateLabel.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
            header.Children.Add(dateLabel);

            var amountLabel = new Label
            {
                FontAttributes = FontAttributes.Bold
            };
            Grid.SetColumn(amountLabel, 1);
            // "C" uses the current culture's currency, e.g. 12.5 shows as "£12.50" under en-GB.
            amountLabel.SetBinding(Label.TextProperty, new Binding(nameof(DonationEntry.Amount), stringFormat: "{0:C}"));
            amountLabel.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
            header.Children.Add(amountLabel);

            stack.Children.Add(header);

            var incomeTypeLabel = new Label();
            incomeTypeLabel.SetBinding(Label.TextProperty, new Binding(nameof(DonationEntry.IncomeType), stringFormat: "Income type: {0}"));
            incomeTypeLabel.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
            stack.Children.Add(incomeTypeLabel);

            var fundLabel = new Label();
            fundLabel.SetBinding(Label.TextProperty, new Binding(nameof(DonationEntry.Fund), stringFormat: "Fund: {0}"));
            fundLabel.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
            stack.Children.Add(fundLabel);

            var methodLabel = new Label();
            methodLabel.SetBinding(Label.TextProperty, new Binding(nameof(DonationEntry.PaymentMethod), stringFormat: "Method: {0}"));
            methodLabel.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
            stack.Children.Add(methodLabel);

            // Word wrap lets long descriptions grow the card's height.
            var descriptionLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap
            };
            descriptionLabel.SetBinding(Label.TextProperty, new Binding(nameof(DonationEntry.Description)));
            descriptionLabel.SetDynamicResource(Label.TextColorProperty, "MembersSecondaryTextColor");
            stack.Children.Add(descriptionLabel);

            card.Content = stack;
            return card;
        }
    }
}
