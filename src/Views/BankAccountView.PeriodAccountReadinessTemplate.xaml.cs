/*
 * Builds a list item template that shows each PeriodAccountReadiness as a bold account name above
 * a smaller detail line.
 */
using CharitySync.Services;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    /// <summary>
    /// Each item rendered from this template gets its own labels from the factory, and the typed
    /// lambda bindings read from that item's BindingContext.
    /// </summary>
    private static DataTemplate CreatePeriodAccountReadinessTemplate() =>
        new(() =>
        {
            var accountName = new Label { FontAttributes = FontAttributes.Bold };
            accountName.SetBinding(Label.TextProperty,
                static (PeriodAccountReadiness readiness) => readiness.AccountName);

            var detail = new Label { FontSize = 12 };
            detail.SetBinding(Label.TextProperty,
                static (PeriodAccountReadiness readiness) => readiness.Detail);

            return new VerticalStackLayout
            {
                Spacing = 2,
                Children = { accountName, detail }
            };
        });
}
