/*
 * Kinds of financial adjustment, from a plain transfer through a fund transfer.
 */
namespace CharitySync.Services;

public enum FinancialAdjustmentType
{
    Transfer = 0,
    DonorRefund = 1,
    ExpenseVoid = 2,
    VendorCredit = 3,
    FundTransfer = 4,
}
