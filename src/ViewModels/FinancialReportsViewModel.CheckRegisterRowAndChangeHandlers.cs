/*
 * Holds the check-register row shape, the per-account bank interest calculation, bank-account
 * loading, the organization-change message handler, per-tab emptiness and naming helpers, and the
 * property-change hooks behind the report filters. Most filter hooks queue a reload through
 * ScheduleReload with a 350 delay, while an organization change cancels pending loads and
 * schedules one with a delay of 0. SelectedReportMonth and SelectedTreasurerMonth mirror each
 * other, and each hook assigns the other only when the value differs, so the pair settles after
 * one round. Loading bank accounts raises _suppressAutomaticReload while the list is refilled and
 * the selection restored.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
namespace CharitySync.ViewModels;

public partial class FinancialReportsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// Carries one register line; RunningBalance is stored as assigned and is not computed by this
    /// class.
    /// </summary>
    public class CheckRegisterRow
    {
        public DateTime Date { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal Deposit { get; set; }
        public decimal Withdrawal { get; set; }
        public decimal RunningBalance { get; set; }
    }

    /// <summary>
    /// Yields rows lazily, one per account that has at least one statement cycle or income entry.
    /// For any month where a statement cycle reports interest, that figure replaces the automatic
    /// income for the month. Example: January cycle interest 2.10, income of 2.00 in January and
    /// 1.50 in February, periodMonth 2: February gets PeriodInterest 1.50 and YtdInterest 2.10 +
    /// 1.50 = 3.60.
    /// </summary>
    private static IEnumerable<BankInterestRow> BuildBankInterestRows(
        IEnumerable<BankAccountEntity> accounts,
        IEnumerable<BankStatementCycleEntity> ytdCycles,
        IEnumerable<BankInterestIncome> ytdIncome,
        int periodMonth)
    {
        // Both lookups use ordinal keys, and an account with no entries gets an empty sequence
        // rather than an error.
        var cyclesByAccount = ytdCycles.ToLookup(item => item.BankAccountId, StringComparer.Ordinal);
        var incomeByAccount = ytdIncome.ToLookup(item => item.BankAccountId, StringComparer.Ordinal);
        foreach (var account in accounts)
        {
            var accountCycles = cyclesByAccount[account.BankAccountId];
            var accountIncome = incomeByAccount[account.BankAccountId];
            if (!accountCycles.Any() && !accountIncome.Any())
            {
                continue;
            }

            var statedInterest = accountCycles
                .GroupBy(item => item.CycleDate.Month)
                .Where(month => month.Any(item => item.InterestEarned != 0m))
                .ToDictionary(month => month.Key, month => month.Sum(item => item.InterestEarned));
            var autoInterest = accountIncome
                .Where(item => !statedInterest.ContainsKey(item.PostingDate.Month))
                .ToList();
            yield return new BankInterestRow
            {
                AccountName = account.AccountName,
                BankName = account.BankName,
                AccountType = account.AccountType,
                PeriodInterest = statedInterest.GetValueOrDefault(periodMonth)
                    + autoInterest.Where(item => item.PostingDate.Month == periodMonth).Sum(item => item.Amount),
                YtdInterest = statedInterest.Values.Sum() + autoInterest.Sum(item => item.Amount),
                PeriodStatementTotal = accountCycles
                    .Where(item => item.CycleDate.Month == periodMonth)
                    .OrderByDescending(item => item.CycleDate)
                    .FirstOrDefault()?
                    .StatementTotal ?? 0m
            };
        }
    }

    /// <summary>
    /// Leaves BankAccounts empty when no organization is current; otherwise reloads the
    /// organization's accounts ordered by name.
    /// </summary>
    private async Task LoadBankAccountsAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
    {
        BankAccounts.Clear();
        if (string.IsNullOrWhiteSpace(_currentOrgId))
        {
            return;
        }

        // Captures the current selection's id so the same account can be reselected after the
        // refill.
        var selectedId = SelectedBankAccount?.BankAccountId;
        var accounts = await db.BankAccounts
            .Where(a => a.OrganizationId == _currentOrgId)
            .OrderBy(a => a.AccountName)
            .ToListAsync(cancellationToken);
        // Stops here if cancelled during the query, so results from a load that was abandoned
        // never replace the list.
        cancellationToken.ThrowIfCancellationRequested();

        _suppressAutomaticReload = true;
        try
        {
            BankAccounts.Clear();
            foreach (var account in accounts)
            {
                BankAccounts.Add(account);
            }

            // Selection preference is the previously selected id, then the primary account, then
            // the first account, and null when there are none.
            SelectedBankAccount = BankAccounts.FirstOrDefault(a => a.BankAccountId == selectedId)
                ?? BankAccounts.FirstOrDefault(a => a.IsPrimary)
                ?? BankAccounts.FirstOrDefault();
        }
        finally
        {
            // Runs in finally, so the flag is cleared even if refilling or selecting throws.
            _suppressAutomaticReload = false;
        }
    }

    /// <summary>
    /// Ignores a message for the organization already current; otherwise it drops in-flight loads
    /// before switching ids and schedules an immediate reload.
    /// </summary>
    public void Receive(SelectedOrganizationChangedMessage message)
    {
        if (string.Equals(_currentOrgId, message.OrganizationId, StringComparison.Ordinal))
        {
            return;
        }

        CancelPendingLoads();
        _currentOrgId = message.OrganizationId;
        _organizationChangePending = true;
        ScheduleReload(0);
    }

    /// <summary>
    /// Decides whether a tab has nothing to show. Budget counts as empty with one row or fewer,
    /// DonationStatements is empty when there is no report or no recipients, and unlisted tabs are
    /// always empty.
    /// </summary>
    private bool IsActiveTabEmpty(FinancialReportTab tab) => tab switch
    {
        FinancialReportTab.Income => IncomeReportDonationRows.Count == 0,
        FinancialReportTab.Budget => Rows.Count <= 1,
        FinancialReportTab.Summary => WeeklyDonations.Count == 0 && FundTotals.Count == 0 && BankInterestRows.Count == 0,
        FinancialReportTab.Treasurer => TreasurerReceiptRows.Count == 0
            && TreasurerInterestRows.Count == 0
            && TreasurerSpecialFundRows.Count == 0
            && TreasurerBankBalanceRows.Count == 0,
        FinancialReportTab.Register => CheckRegisterRows.Count == 0,
        FinancialReportTab.MemberDonations => MemberDonationSummaries.Count == 0,
        FinancialReportTab.DonationStatements => _donationStatementReport?.Recipients.Count is not > 0,
        _ => true
    };

    /// <summary>
    /// Returns lower-case names per tab, with a generic name for any tab not listed.
    /// </summary>
    private static string GetTabDisplayName(FinancialReportTab tab) => tab switch
    {
        FinancialReportTab.Income => "income report",
        FinancialReportTab.Budget => "budget expenses",
        FinancialReportTab.Summary => "financial summary",
        FinancialReportTab.Treasurer => "treasurer's report",
        FinancialReportTab.Register => "check register",
        FinancialReportTab.MemberDonations => "member donations",
        FinancialReportTab.DonationStatements => "donation statements",
        _ => "financial report"
    };

    /// <summary>
    /// Uses the reporter's message when a reporter is set and returns non-null; otherwise joins the
    /// user message and the exception message with a space.
    /// </summary>
    private string ReportError(Exception exception, string operation, string userMessage)
        => _errorReporter?.Report(exception, operation, userMessage)
            ?? $"{userMessage} {exception.Message}";

    private void EnsureYearOption(int y)
    {
        // Prevents duplicate years in the options list.
        if (!YearOptions.Contains(y))
            YearOptions.Add(y);
    }

    /// <summary>
    /// Statement filters reload only while the donation statements tab is active, and the same
    /// holds for the two hooks below.
    /// </summary>
    partial void OnDonationStatementYearChanged(int value)
    {
        if (ActiveTab == FinancialReportTab.DonationStatements)
        {
            ScheduleReload(350);
        }
    }

    partial void OnGroupStatementsByHouseholdChanged(bool value)
    {
        if (ActiveTab == FinancialReportTab.DonationStatements)
        {
            ScheduleReload(350);
        }
    }

    partial void OnSelectedStatementMemberChanged(DonationStatementMemberOption? value)
    {
        if (ActiveTab == FinancialReportTab.DonationStatements)
        {
            ScheduleReload(350);
        }
    }

    /// <summary>
    /// Refreshes the period and treasurer displays, moves the treasurer month selector to the
    /// matching option, and then reloads.
    /// </summary>
    partial void OnSelectedReportMonthChanged(int value)
    {
        OnPropertyChanged(nameof(ReportPeriodDisplay));
        OnPropertyChanged(nameof(TreasurerReportTitle));
        OnPropertyChanged(nameof(TreasurerPeriodEndDisplay));
        OnPropertyChanged(nameof(TreasurerBeginningDateDisplay));
        var option = TreasurerMonthOptions.FirstOrDefault(item => item.Month == value);
        if (option is not null && SelectedTreasurerMonth != option)
        {
            SelectedTreasurerMonth = option;
        }

        ScheduleReload(350);
    }

    partial void OnSelectedYearChanged(int value)
    {
        // Keeps Year in step with the selected year before the dependent displays are refreshed.
        Year = value;
        OnPropertyChanged(nameof(ReportPeriodDisplay));
        OnPropertyChanged(nameof(TreasurerReportTitle));
        OnPropertyChanged(nameof(TreasurerPeriodEndDisplay));
        OnPropertyChanged(nameof(TreasurerBeginningDateDisplay));
        ScheduleReload(350);
    }

    partial void OnBudgetStartDateChanged(DateTime value) => ScheduleReload(350);

    partial void OnBudgetEndDateChanged(DateTime value) => ScheduleReload(350);

    partial void OnGroupDonationsByHouseholdChanged(bool value) => ScheduleReload(350);

    /// <summary>
    /// Does not reload itself; assigning SelectedReportMonth runs that property's hook, which does
    /// the reload.
    /// </summary>
    partial void OnSelectedTreasurerMonthChanged(TreasurerMonthOption? value)
    {
        if (value is not null && SelectedReportMonth != value.Month)
        {
            SelectedReportMonth = value.Month;
        }
    }

    partial void OnSelectedIncomeBreakdownChanged(string value) => ScheduleReload(350);

    partial void OnSelectedIncomeCategoryChanged(string value)
    {
        if (ActiveTab != FinancialReportTab.Income
            || CurrentIncomeReportSource is not { } source)
        {
            return;
        }

        // The selector is populated from the same completed snapshot. Reapplying
        // that snapshot changes only visibility/status and never refetches or
        // blocks while the report query is running.
        ApplyIncomeReportSource(source);
        // Status messages are left alone while an operation is running, so they do not overwrite
        // its busy state.
        if (OperationStatus.IsBusy)
        {
            return;
        }

        if (IncomeReportEntryCount == 0)
        {
            OperationStatus.ShowEmpty("No income records match the selected category and period.");
        }
        else if (OperationStatus.IsEmpty)
        {
            OperationStatus.Clear();
        }
    }

    partial void OnIncomeReportStartDateChanged(DateTime value)
    {
        OnPropertyChanged(nameof(IncomeReportRangeDisplay));
        ScheduleReload(350);
    }

    partial void OnIncomeReportEndDateChanged(DateTime value)
    {
        OnPropertyChanged(nameof(IncomeReportRangeDisplay));
        ScheduleReload(350);
    }

    /// <summary>
    /// Notifies every derived view flag and the sort text, because switching between detail and
    /// summary changes all of them.
    /// </summary>
    partial void OnShowIncomeDonationDetailsChanged(bool value)
    {
        OnPropertyChanged(nameof(IsIncomeSummaryView));
        OnPropertyChanged(nameof(IsIncomeDetailView));
        OnPropertyChanged(nameof(IsIncomeStandardSummaryView));
        OnPropertyChanged(nameof(IsIncomeRotatedSummaryView));
        OnPropertyChanged(nameof(IncomeReportSortDisplay));
    }

    partial void OnShowIncomeRotatedSummaryChanged(bool value)
    {
        OnPropertyChanged(nameof(IsIncomeStandardSummaryView));
        OnPropertyChanged(nameof(IsIncomeRotatedSummaryView));
        OnPropertyChanged(nameof(IncomeReportSortDisplay));
    }

    partial void OnIncomeReportPeriodErrorChanged(string? value)
    {
        OnPropertyChanged(nameof(HasIncomeReportPeriodError));
    }

    partial void OnSelectedBankAccountChanged(BankAccountEntity? value)
    {
        ScheduleReload(350);
    }

    private bool IsSelectedTreasurerMonth(TreasurerMonthOption option) => option.Month == SelectedReportMonth;

    /// <summary>
    /// General is checked before benevolent. Each restricted fund gets its own key built from its
    /// display name, and all remaining funds share one unrestricted key.
    /// </summary>
    internal static string GetIncomeFundGroupKey(IncomeReportDonationRow row)
    {
        if (IsGeneralFund(row.Fund))
        {
            return "general";
        }

        if (IsBenevolentFund(row.Fund))
        {
            return "benevolent";
        }

        return IsRestrictedIncomeReportRow(row)
            ? "restricted:" + RestrictedFundDisplay(row.Fund)
            : "other-unrestricted";
    }
}
