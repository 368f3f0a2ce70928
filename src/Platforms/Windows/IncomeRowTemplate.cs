/*
 * Builds the row template for the income list: every time the list needs a row, the factory builds
 * a new 14-column grid whose children bind to properties of that row's item. Fixed column widths
 * make the cells of every row line up as columns. The first column holds a nested grid with an
 * expand button or a split connector next to the donor type, the split relationship and a repair
 * warning. The other columns are labels plus a read-only checkbox. Colours come from dynamic
 * resources, which follow theme changes, or from values that GetStaticResource reads once per row
 * and that are null when the key is missing.
 */
using CharitySync.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CharitySync.Platforms.Windows;

public static class IncomeRowTemplate
{
    /// <summary>
    /// Returns a template rather than a view so the list can call the lambda once per realised row,
    /// giving each row its own controls and triggers.
    /// </summary>
    public static DataTemplate Create()
    {
        return new DataTemplate(() =>
        {
            Grid grid1 = new Grid();
            // Widths are fixed, not star-sized, so all rows share one layout:
            // 135+160+180+100+110+110+100+120+130+130+90+100+100+80 gives 1645 units per row.
            // Children below use column indices 0 to 13, so a new column needs both a definition
            // here and a matching index.
            grid1.SetValue(Grid.ColumnDefinitionsProperty, new ColumnDefinitionCollection(new ColumnDefinition(135), new ColumnDefinition(160), new ColumnDefinition(180), new ColumnDefinition(100), new ColumnDefinition(110), new ColumnDefinition(110), new ColumnDefinition(100), new ColumnDefinition(120), new ColumnDefinition(130), new ColumnDefinition(130), new ColumnDefinition(90), new ColumnDefinition(100), new ColumnDefinition(100), new ColumnDefinition(80)));
            // This two-value Thickness means 8 units left and right and 6 units top and bottom.
            grid1.SetValue(Layout.PaddingProperty, new Thickness(8.0, 6.0));
            grid1.SetDynamicResource(VisualElement.BackgroundProperty, "ThemeSurfaceBrush");
            // While the bound HasSplitDiscrepancy value matches "True", the setter replaces the
            // dynamic ThemeSurfaceBrush background, and the dynamic resource applies again once it
            // stops matching.
            DataTrigger trigger = new DataTrigger(typeof (Grid));
            trigger.Binding = new Binding("HasSplitDiscrepancy");
            trigger.Value = "True";
            Setter setter = new Setter();
            setter.Property = VisualElement.BackgroundProperty;
            // The brush is read once when the row is built, so it does not follow a later theme
            // switch. A missing key gives a null background while the trigger is active.
            setter.Value = GetStaticResource("TertiaryBrush");
            trigger.Setters.Add(setter);
            grid1.Triggers.Add(trigger);

            Grid grid2 = new Grid();
            grid2.SetValue(Grid.ColumnProperty, 0);
            // The 28-unit column fits the 26-unit expand button. The star column takes whatever
            // part of the 135-unit outer column the bound margin leaves over.
            grid2.SetValue(Grid.ColumnDefinitionsProperty, new ColumnDefinitionCollection(new ColumnDefinition(28), new ColumnDefinition(GridLength.Star)));
            // The margin comes from the row item, so split rows can be indented in the first
            // column.
            grid2.SetBinding(View.MarginProperty, new Binding("DisplaySplitRowMargin"));

            // The button and the connector label below both sit in column 0 of this grid, because
            // neither sets a column. Which of them shows depends only on their own visibility
            // bindings.
            Button button = new Button();
            button.SetBinding(Button.TextProperty, new Binding("TransactionExpandGlyph"));
            button.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanExpandTransaction"));
            // The command is on the page's IncomeViewModel, not on the row item, so the binding
            // looks up the ancestor whose binding context is of that type.
            RelativeBindingSource relativeBindingSource = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof (IncomeViewModel));
            button.SetBinding(Button.CommandProperty, new Binding("ToggleTransactionExpansionCommand", source: relativeBindingSource));
            // The "." path passes the row item itself, so the command knows which transaction to
            // expand or collapse.
            button.SetBinding(Button.CommandParameterProperty, new Binding("."));
            button.SetValue(Button.PaddingProperty, new Thickness(0.0));
            button.SetValue(VisualElement.MinimumWidthRequestProperty, 26.0);
            button.SetValue(VisualElement.HeightRequestProperty, 26.0);
            button.SetValue(VisualElement.BackgroundColorProperty, Colors.Transparent);
            button.SetDynamicResource(Button.TextColorProperty, "ThemeAccent");
            grid2.Children.Add(button);

            Label label = new Label();
            label.SetBinding(Label.TextProperty, new Binding("DisplaySplitConnector"));
            label.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowSplitConnector"));
            label.FontAttributes = FontAttributes.Bold;
            label.SetDynamicResource(Label.TextColorProperty, "ThemeAccent");
            grid2.Children.Add(label);

            VerticalStackLayout verticalStackLayout = new VerticalStackLayout();
            verticalStackLayout.SetValue(Grid.ColumnProperty, 1);
            verticalStackLayout.SetValue(StackBase.SpacingProperty, 0.0);

            Label label1 = new Label();
            label1.SetBinding(Label.TextProperty, new Binding("DonorTypeName"));
            label1.LineBreakMode = LineBreakMode.TailTruncation;
            label1.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            verticalStackLayout.Children.Add(label1);

            Label label2 = new Label();
            label2.SetBinding(Label.TextProperty, new Binding("DisplaySplitRelationshipText"));
            label2.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSplitTransaction"));
            label2.SetValue(Label.FontSizeProperty, 9.0);
            label2.LineBreakMode = LineBreakMode.TailTruncation;
            label2.SetDynamicResource(Label.TextColorProperty, "ThemeAccent");
            verticalStackLayout.Children.Add(label2);

            Label label3 = new Label();
            // This text is fixed. Only its visibility depends on the row, through
            // HasMissingReferenceData.
            label3.SetValue(Label.TextProperty, "Needs repair");
            label3.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasMissingReferenceData"));
            label3.FontAttributes = FontAttributes.Bold;
            label3.SetValue(Label.FontSizeProperty, 9.0);
            // Both the light and dark colours are looked up once when the row is built. The
            // platform then chooses between them when the app theme changes.
            label3.SetAppTheme(Label.TextColorProperty, GetStaticResource("AppDanger"), GetStaticResource("AppDangerDark"));
            verticalStackLayout.Children.Add(label3);

            grid2.Children.Add(verticalStackLayout);
            grid1.Children.Add(grid2);

            Label label4 = new Label();
            label4.SetValue(Grid.ColumnProperty, 1);
            label4.SetBinding(Label.TextProperty, new Binding("DonorFullName"));
            label4.LineBreakMode = LineBreakMode.TailTruncation;
            label4.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
            grid1.Children.Add(label4);

            Label label5 = new Label();
            label5.SetValue(Grid.ColumnProperty, 2);
            label5.SetBinding(Label.TextProperty, new Binding("IncomeTypeName"));
            label5.LineBreakMode = LineBreakMode.TailTruncation;
            label5.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            grid1.Children.Add(label5);

            Label label6 = new Label();
            label6.SetValue(Grid.ColumnProperty, 3);
            label6.SetBinding(Label.TextProperty, new Binding("DisplayFundName"));
            label6.LineBreakMode = LineBreakMode.TailTruncation;
            label6.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            grid1.Children.Add(label6);

            Label label7 = new Label();
            label7.SetValue(Grid.ColumnProperty, 4);
            label7.SetBinding(Label.TextProperty, new Binding("BankAccountName"));
            label7.LineBreakMode = LineBreakMode.TailTruncation;
            label7.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            grid1.Children.Add(label7);

            Label label8 = new Label();
            label8.SetValue(Grid.ColumnProperty, 5);
            // The "C" format shows the amount as currency in the current culture.
            label8.SetBinding(Label.TextProperty, new Binding("DisplayAmount", stringFormat: "{0:C}"));
            label8.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            grid1.Children.Add(label8);

            Label label9 = new Label();
            label9.SetValue(Grid.ColumnProperty, 6);
            label9.SetBinding(Label.TextProperty, new Binding("PaymentMethodName"));
            label9.LineBreakMode = LineBreakMode.TailTruncation;
            label9.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            grid1.Children.Add(label9);

            Label label10 = new Label();
            label10.SetValue(Grid.ColumnProperty, 7);
            label10.SetBinding(Label.TextProperty, new Binding("TransactionId"));
            label10.LineBreakMode = LineBreakMode.TailTruncation;
            label10.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            grid1.Children.Add(label10);

            Label label11 = new Label();
            label11.SetValue(Grid.ColumnProperty, 8);
            label11.SetBinding(Label.TextProperty, new Binding("InKind"));
            label11.LineBreakMode = LineBreakMode.TailTruncation;
            label11.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            grid1.Children.Add(label11);

            Label label12 = new Label();
            label12.SetValue(Grid.ColumnProperty, 9);
            label12.SetBinding(Label.TextProperty, new Binding("Notes"));
            label12.LineBreakMode = LineBreakMode.TailTruncation;
            label12.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            grid1.Children.Add(label12);

            Label label13 = new Label();
            label13.SetValue(Grid.ColumnProperty, 10);
            // The "d" format shows the short date pattern of the current culture.
            label13.SetBinding(Label.TextProperty, new Binding("DonationDate", stringFormat: "{0:d}"));
            label13.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            grid1.Children.Add(label13);

            Label label14 = new Label();
            label14.SetValue(Grid.ColumnProperty, 11);
            label14.SetBinding(Label.TextProperty, new Binding("Restriction"));
            label14.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            grid1.Children.Add(label14);

            Label label15 = new Label();
            label15.SetValue(Grid.ColumnProperty, 12);
            label15.SetBinding(Label.TextProperty, new Binding("TransactionStatus"));
            label15.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            grid1.Children.Add(label15);

            CheckBox checkBox = new CheckBox();
            checkBox.SetValue(Grid.ColumnProperty, 13);
            // The binding is one-way and the box is disabled, so it only shows the Cleared value
            // and clicking it cannot change the item.
            checkBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("Cleared", BindingMode.OneWay));
            checkBox.IsEnabled = false;
            grid1.Children.Add(checkBox);
            return grid1;
        });
    }

    /// <summary>
    /// Looks only in the application-level resource dictionary, not in page or element resources.
    /// </summary>
    private static object GetStaticResource(string key)
    {
        // Returns null when no application is running yet or the key is absent, so callers get no
        // exception. The property they set is left without a value instead.
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out object value))
            return value;
        return null;
    }
}
