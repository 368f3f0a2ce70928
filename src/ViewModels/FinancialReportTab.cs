/*
 * Seven financial report tabs, numbered zero to six in fixed order.
 */
namespace CharitySync.ViewModels;

public enum FinancialReportTab
{
    Income = 0,
    Budget = 1,
    Summary = 2,
    Treasurer = 3,
    Register = 4,
    MemberDonations = 5,
    DonationStatements = 6
}
