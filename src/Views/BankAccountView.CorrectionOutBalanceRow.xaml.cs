/*
 * Defines a private row type nested in the bank account page that groups name, amounts, receipt
 * and allocation details with a selection flag.
 */
using CharitySync.ViewModels;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    private sealed class CorrectionOutBalanceRow
    {
        public string Name { get; init; } = "";
        public decimal Amount { get; init; }
        public decimal OriginalAmount { get; init; }
        public bool HasReceipt { get; init; }
        public string DocNum { get; init; } = "";
        public string AllocatedText { get; init; } = "";
        public string AllocationDestination { get; init; } = "extra_charity";
        public string AllocationFundName { get; init; } = "";
        public string AllocationNote { get; init; } = "";
        /// <summary>
        /// Only this property can be set after creation; all the others are fixed once the row is
        /// initialized.
        /// </summary>
        public bool IsSelected { get; set; }
    }
}
