/*
 * One donation row with three fund amounts for a WeekStart date; TotalAmount adds all three on
 * each read.
 */
namespace CharitySync.ViewModels;

public class WeeklyDonationRow
{
    public DateTime WeekStart { get; set; }
    public decimal CurrentAmount { get; set; }
    public decimal BenevolentAmount { get; set; }
    public decimal DesignatedAmount { get; set; }
    public decimal TotalAmount => CurrentAmount + BenevolentAmount + DesignatedAmount;
}
