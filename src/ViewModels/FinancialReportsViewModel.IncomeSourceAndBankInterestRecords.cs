/*
 * Declares two private immutable records on the financial reports view model: one carries an
 * income report's date range, breakdown, donation rows and attendance counts per period, and the
 * other holds one bank interest posting.
 */
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace CharitySync.ViewModels;

public partial class FinancialReportsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    private sealed record IncomeReportSource(
        string? OrganizationId,
        DateTime Start,
        DateTime End,
        string Breakdown,
        IReadOnlyList<IncomeReportDonationRow> Rows,
        string? AttendanceGroupName,
        IReadOnlyDictionary<DateTime, int> AttendanceByPeriod);

    /// <summary>
    /// Being a record, two postings compare equal when account, posting date and amount all match.
    /// </summary>
    private sealed record BankInterestIncome(string BankAccountId, DateTime PostingDate, decimal Amount);
}
