/*
 * Builds, in code, a themed card that shows one income record. The constructor makes the page's
 * view model the binding context and keeps the workflow service. CreateIncomeItemView returns a
 * Border whose bindings are read from whatever item object becomes its binding context. The
 * caption and value label helpers fill the card's rows. FindResource supplies the colors that are
 * read once rather than kept in step with the theme.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls.Shapes;

namespace CharitySync.Views;

public partial class IncomeView : ContentPage
{
    private readonly IIncomeWorkflowService _incomeWorkflowService;

    public IncomeView(IncomeViewModel viewModel,
                      IIncomeWorkflowService incomeWorkflowService)
    {
        InitializeComponent();
        // The expand button's command binding searches upward for a binding context of type
        // IncomeViewModel, and this page-level context is the one it can find when a card sits
        // inside this page.
        BindingContext = viewModel;
        _incomeWorkflowService = incomeWorkflowService;
    }

    /// <summary>
    /// Every path bound inside this card resolves against the item set as the card's binding
    /// context, except the expand command, which reaches the page view model.
    /// </summary>
    private Border CreateIncomeItemView()
    {
        var border = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(12),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) }
        };
        // Dynamic resources keep these brushes tracking later theme or resource changes, unlike
        // values fetched through FindResource.
        border.SetDynamicResource(Border.StrokeProperty, "ThemeBorderBrush");
        border.SetDynamicResource(VisualElement.BackgroundProperty, "ThemeSurfaceBrush");
        // The margin comes from each item, so rows in the same list can be offset differently.
        border.SetBinding(View.MarginProperty, "DisplaySplitRowMargin");

        // While HasSplitDiscrepancy matches, the background switches to TertiaryBrush, and when it
        // stops matching it returns to ThemeSurfaceBrush. TertiaryBrush is read once here, so a
        // missing key leaves the setter value null.
        var discrepancyTrigger = new DataTrigger(typeof(Border))
        {
            Binding = new Binding("HasSplitDiscrepancy"),
            Value = "True"
        };
        discrepancyTrigger.Setters.Add(new Setter
        {
            Property = VisualElement.BackgroundProperty,
            Value = FindResource("TertiaryBrush")
        });
        border.Triggers.Add(discrepancyTrigger);

        // The five auto-sized rows hold, in order, the split header, the summary, the payment
        // details, the status and the missing-data message.
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
            RowSpacing = 6
        };

        var splitHeaderRow = new HorizontalStackLayout { Spacing = 6 };
        Grid.SetRow(splitHeaderRow, 0);
        // The whole header row, including the expand button, shows only for split transactions.
        splitHeaderRow.SetBinding(VisualElement.IsVisibleProperty, "IsSplitTransaction");

        var expandButton = new Button
        {
            Padding = new Thickness(4, 0),
            MinimumWidthRequest = 28,
            HeightRequest = 28,
            BackgroundColor = Colors.Transparent
        };
        expandButton.SetBinding(Button.TextProperty, "TransactionExpandGlyph");
        expandButton.SetBinding(VisualElement.IsVisibleProperty, "CanExpandTransaction");
        // The toggle command belongs to the page view model, not to the item. CommandParameter "."
        // then passes the item itself, so the command knows which transaction to expand or
        // collapse.
        expandButton.SetBinding(Button.CommandProperty, new Binding(
            "ToggleTransactionExpansionCommand",
            source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(IncomeViewModel))));
        expandButton.SetBinding(Button.CommandParameterProperty, ".");
        expandButton.SetDynamicResource(Button.TextColorProperty, "ThemeAccent");
        splitHeaderRow.Children.Add(expandButton);

        var connectorLabel = new Label { FontAttributes = FontAttributes.Bold };
        connectorLabel.SetBinding(Label.TextProperty, "DisplaySplitConnector");
        connectorLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowSplitConnector");
        connectorLabel.SetDynamicResource(Label.TextColorProperty, "ThemeAccent");
        splitHeaderRow.Children.Add(connectorLabel);

        var relationshipLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 12 };
        relationshipLabel.SetBinding(Label.TextProperty, "DisplaySplitRelationshipText");
        relationshipLabel.SetDynamicResource(Label.TextColorProperty, "ThemeAccent");
        splitHeaderRow.Children.Add(relationshipLabel);

        grid.Children.Add(splitHeaderRow);

        // Literal captions such as " | Fund:" carry their own separators, so the values read as
        // one pipe-delimited line.
        var summaryRow = new HorizontalStackLayout
        {
            CreateCaptionLabel("Donor:"),
            CreateValueLabel("DonorFullName"),
            CreateCaptionLabel(" | Income Type:"),
            CreateValueLabel("IncomeTypeName"),
            CreateCaptionLabel(" | Donor Type:"),
            CreateValueLabel("DonorTypeName"),
            CreateCaptionLabel(" | Amount:"),
            CreateValueLabel("DisplayAmount", "{0:C}"),
            CreateCaptionLabel(" | Fund:"),
            CreateValueLabel("DisplayFundName"),
            CreateCaptionLabel(" | Bank:"),
            CreateValueLabel("BankAccountName")
        };
        Grid.SetRow(summaryRow, 1);
        grid.Children.Add(summaryRow);

        var paymentRow = new HorizontalStackLayout
        {
            CreateCaptionLabel("Method:"),
            CreateValueLabel("PaymentMethodName"),
            CreateCaptionLabel(" | Txn:"),
            CreateValueLabel("TransactionId"),
            CreateCaptionLabel(" | Note:"),
            CreateValueLabel("Notes")
        };
        Grid.SetRow(paymentRow, 2);
        grid.Children.Add(paymentRow);

        var clearedCheckBox = new CheckBox { IsEnabled = false };
        // A one-way binding on a disabled checkbox makes Cleared display-only, so the user cannot
        // change the item through this control.
        clearedCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("Cleared", BindingMode.OneWay));

        // The "{0:d}" format gives a short date in the current culture.
        var statusRow = new HorizontalStackLayout
        {
            CreateCaptionLabel("Donation:"),
            CreateValueLabel("DonationDate", "{0:d}"),
            CreateCaptionLabel(" | In-Kind:"),
            CreateValueLabel("InKind"),
            CreateCaptionLabel(" | Restricted:"),
            CreateValueLabel("Restriction"),
            CreateCaptionLabel(" | Deposit:"),
            CreateValueLabel("DepositDate", "{0:d}"),
            CreateCaptionLabel(" | Cleared:"),
            clearedCheckBox,
            CreateCaptionLabel(" | Status:"),
            CreateValueLabel("TransactionStatus")
        };
        Grid.SetRow(statusRow, 3);
        grid.Children.Add(statusRow);

        var missingDataLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 12 };
        Grid.SetRow(missingDataLabel, 4);
        missingDataLabel.SetBinding(Label.TextProperty, "MissingReferenceDataMessage");
        missingDataLabel.SetBinding(VisualElement.IsVisibleProperty, "HasMissingReferenceData");
        // SetAppTheme selects the light or dark danger color, and both are looked up once when the
        // card is built.
        missingDataLabel.SetAppTheme(Label.TextColorProperty, FindResource("AppDanger"), FindResource("AppDangerDark"));
        grid.Children.Add(missingDataLabel);

        border.Content = grid;
        return border;
    }

    private static Label CreateCaptionLabel(string text)
    {
        var label = new Label { Text = text, FontAttributes = FontAttributes.Bold };
        label.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
        return label;
    }

    /// <summary>
    /// With a null stringFormat the value shows as plain text, while "{0:C}" turns 1234.5 into
    /// "$1,234.50" under en-US.
    /// </summary>
    private static Label CreateValueLabel(string path, string? stringFormat = null)
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: stringFormat));
        label.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
        return label;
    }

    /// <summary>
    /// Looks in the page's own resources first and falls back to the application's, so a page-level
    /// key overrides an app-wide one.
    /// </summary>
    private object? FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;

        // Comparing with true yields null both when no application is current and when the key is
        // absent.
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }
}
