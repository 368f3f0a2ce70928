/*
 * Wraps a paid setup order or an onboarding license in a record that builds the text shown for
 * each onboarding choice. Both records remove the "people_" prefix from the tier id to show the
 * people limit, and the order record also turns its status into a phrase, with unknown statuses
 * shown as "Preparing checkout".
 */
using CharitySync.Services;
using System.Globalization;

namespace CharitySync.ViewModels;

public sealed record PaidPurchaseChoice(PaidSetupOrder Order)
{
    public string Title => $"Up to {Order.TierId.Replace("people_", "", StringComparison.Ordinal)} people — " +
        Order.Status switch
        {
            "CheckoutReady" => "Ready for payment",
            "PaymentPending" => "Payment confirmation pending",
            "Paid" => "Payment verified",
            "Expired" => "Checkout expired",
            "Blocked" => "Needs billing review",
            _ => "Preparing checkout"
        };
    public string Details
    {
        get
        {
            // Cents become a decimal amount in US format whatever the user's culture, so 4999
            // shows as $49.99.
            var total = Order.AmountCents / 100m;
            return $"{total.ToString("C2", CultureInfo.GetCultureInfo("en-US"))}/month USD · {string.Join(", ", Order.Modules)} · Purchase {Order.OrderId}";
        }
    }
}

public sealed record PaidLicenseChoice(AccountOnboardingLicense License)
{
    public string Title => $"Up to {License.TierId.Replace("people_", "", StringComparison.Ordinal)} active people · {string.Join(", ", License.Modules)}";
}
