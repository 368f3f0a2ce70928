/*
 * Binds three revenue labels' Text to RevenueSummaryRow properties read from each label's binding
 * context, through typed lambda bindings.
 */
namespace CharitySync.Views;

using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

public partial class FinancialReportsView
{
    partial void ConfigureFinancialBindingArgumentAccessorsPortable()
    {
        // Static lambdas capture nothing, so each reads only the row given as the binding source.
        RevenueCategoryLabel.SetBinding(Label.TextProperty, static (RevenueSummaryRow row) => row.Category);

        RevenuePeriodLabel.SetBinding(Label.TextProperty, static (RevenueSummaryRow row) => row.Period);

        RevenueYtdLabel.SetBinding(Label.TextProperty, static (RevenueSummaryRow row) => row.Ytd);
    }
}
