/*
 * Builds the row template that shows one financial period close per item: a six-column grid whose
 * labels bind to the FinancialPeriodCloseEntity set as each row's binding context. The template is
 * created once in a static field, so every BankAccountView instance shares it. Its factory lambda
 * runs for each realized item and returns a fresh grid, so rows never share label instances.
 */
namespace CharitySync.Views;

using CharitySync.Data.Entities;

public partial class BankAccountView : ContentPage
{
    private static readonly DataTemplate FinancialPeriodCloseItemTemplate = CreateFinancialPeriodCloseItemTemplate();

    private static DataTemplate CreateFinancialPeriodCloseItemTemplate()
    {
        return new DataTemplate(() =>
        {
            // Five Auto columns size to their labels. The last Star column takes whatever width is
            // left, so only the reason text is squeezed when the row is narrow.
            var grid = new Grid
            {
                ColumnSpacing = 8,
                Padding = new Thickness(8, 4),
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                }
            };

            var periodStart = new Label { VerticalOptions = LayoutOptions.Center };
            periodStart.SetBinding(Label.TextProperty, static (FinancialPeriodCloseEntity close) => close.PeriodStart, stringFormat: "{0:MMM d, yyyy}");
            grid.Add(periodStart, 0);

            var reopened = new Label { Text = "Reopened", FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
            // The fixed "Reopened" text shows only while IsReopened is true and is hidden
            // otherwise.
            reopened.SetBinding(VisualElement.IsVisibleProperty, static (FinancialPeriodCloseEntity close) => close.IsReopened);
            grid.Add(reopened, 1);

            var periodEnd = new Label { VerticalOptions = LayoutOptions.Center };
            periodEnd.SetBinding(Label.TextProperty, static (FinancialPeriodCloseEntity close) => close.PeriodEnd, stringFormat: "{0:MMM d, yyyy}");
            grid.Add(periodEnd, 2);

            var debitTotal = new Label { HorizontalTextAlignment = TextAlignment.End, VerticalOptions = LayoutOptions.Center };
            // N2 gives two decimals with group separators, so 1234.5 shows as 1,234.50 under an
            // en-US culture.
            debitTotal.SetBinding(Label.TextProperty, static (FinancialPeriodCloseEntity close) => close.DebitTotal, stringFormat: "{0:N2}");
            grid.Add(debitTotal, 3);

            var journalLineCount = new Label { HorizontalTextAlignment = TextAlignment.End, VerticalOptions = LayoutOptions.Center };
            // A count of 3 renders as "3 lines".
            journalLineCount.SetBinding(Label.TextProperty, static (FinancialPeriodCloseEntity close) => close.JournalLineCount, stringFormat: "{0} lines");
            grid.Add(journalLineCount, 4);

            // Tail truncation keeps a long reason on one line, ending in an ellipsis within the
            // Star column.
            var reason = new Label { LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center };
            reason.SetBinding(Label.TextProperty, static (FinancialPeriodCloseEntity close) => close.Reason);
            grid.Add(reason, 5);

            return grid;
        });
    }
}
