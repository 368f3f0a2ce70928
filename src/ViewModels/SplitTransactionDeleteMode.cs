/*
 * Delete either the selected allocation or the entire split transaction.
 */
namespace CharitySync.ViewModels;

public enum SplitTransactionDeleteMode
{
    SelectedAllocation = 0,
    EntireTransaction = 1
}
