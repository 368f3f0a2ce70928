/*
 * One enabled bank account's interest and statement sums, mapped by column alias from the bank
 * interest SQL query.
 */
namespace CharitySync.ViewModels;

public class BankInterestRow
{
    public string AccountName { get; set; } = string.Empty;
    public string AccountType { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public decimal PeriodInterest { get; set; }
    public decimal YtdInterest { get; set; }
    public decimal PeriodStatementTotal { get; set; }
}
