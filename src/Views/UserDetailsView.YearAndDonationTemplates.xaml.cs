/*
 * Builds the item layouts for the user details view in code. One is a per-year total row, and the
 * other is a donation card. Each layout binds its labels to the current item by property name.
 * Text and surface colours come from dynamic resources, so a theme change reaches controls that
 * already exist. Both amounts use currency formatting.
 */
using CharitySync.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class UserDetailsView
{
    private DataTemplate LoadDataTemplate()
    {
        // The factory lambda runs once for each item container the list creates. Each row
        // therefore gets its own Grid and labels, and its values come from that row's
        // BindingContext.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                Padding = new Thickness(6)
            };

            var yearLabel = new Label();
            // The string path "Year" is resolved only at runtime. A misspelled or renamed property
            // leaves the label empty instead of breaking the build.
            yearLabel.SetBinding(Label.TextProperty, "Year");
            // A dynamic resource is looked up again whenever the resource dictionaries change,
            // unlike a value read once with StaticResource.
            yearLabel.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
            grid.Children.Add(yearLabel);

            var amountLabel = new Label
            {
                FontAttributes = FontAttributes.Bold
            };
            // "{0:C}" formats with the current culture, so 1234.5 shows as "$1,234.50" under
            // en-US.
            amountLabel.SetBinding(Label.TextProperty, "TotalAmount", stringFormat: "{0:C}");
            amountLabel.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
            grid.Children.Add(amountLabel);
            // Column 1 is Auto, so the amount takes its natural width and the year's Star column
            // fills the rest.
            Grid.SetColumn(amountLabel, 1);

            return grid;
        });
    }

    private sealed partial class DonationEntryTemplate
    {
        /// <summary>
        /// Unlike the outer method, this returns a newly built Frame rather than a DataTemplate.
        /// Every call creates a fresh card.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var card = new Microsoft.Maui.Controls.Frame
            {
                Padding = new Thickness(12.0),
                CornerRadius = 8.0f
            };
            card.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemeSurface");
            card.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "MembersCardBorder");

            var stack = new VerticalStackLayout
            {
                Spacing = 5.0
            };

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
            // nameof ties the binding path to the DonationEntry member, so renaming that member
            // breaks the build instead of silently emptying the label. "{0:d}" gives the culture's
            // short date.
            dateLabel.SetBinding(Label.TextProperty, new Binding(nameof(DonationEntry.Date), stringFormat: "{0:d}"));
            dateLabel.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
            header.Children.Add(dateLabel);

            var amountLabel = new Label
            {
                FontAttributes = FontAttributes.Bold
            };
            // Grid.Column is an attached property, so setting it before the label is added to the
            // header still takes effect.
            Grid.SetColumn(amountLabel, 1);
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

            var descriptionLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap
            };
            // This binding has no format string. WordWrap lets a long description run over several
            // lines inside the card.
            descriptionLabel.SetBinding(Label.TextProperty, new Binding(nameof(DonationEntry.Description)));
            descriptionLabel.SetDynamicResource(Label.TextColorProperty, "MembersSecondaryTextColor");
            stack.Children.Add(descriptionLabel);

            // The stack is the card's only content.
            card.Content = stack;
            return card;
        }
    }
}
