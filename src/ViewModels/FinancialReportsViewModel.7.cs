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
    public class CheckRegisterRow
    {
        public DateTime Date { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal Deposit { get; set; }
        public decimal Withdrawal { get; set; }
        public decimal RunningBalance { get; set; }
    }

    private static IEnumerable<BankInterestRow> BuildBankInterestRows(
        IEnumerable<BankAccountEntity> accounts,
        IEnumerable<BankStatementCycleEntity> ytdCycles,
        IEnumerable<BankInterestIncome> ytdIncome,
        int periodMonth)
    {
        // Both lookups key on BankAccountId with ordinal comparison, so IDs differing only in case
        // are treated as separate accounts.
        var cyclesByAccount = ytdCycles.ToLookup(item => item.BankAccountId, StringComparer.Ordinal);
        var incomeByAccount = ytdIncome.ToLookup(item => item.BankAccountId, StringComparer.Ordinal);
        foreach (var account in accounts)
        {
            var accountCycles = cyclesByAccount[account.BankAccountId];
            var accountIncome = incomeByAccount[account.BankAccountId];
            // An account with no statement cycles and no interest income in the year yields no row
            // at all, rather than a row of zeros.
            if (!accountCycles.Any() && !accountIncome.Any())
            {
                continue;
            }

            // Interest stated on a statement cycle takes precedence for its whole month. A month
            // counts as stated only if at least one cycle in it reports nonzero interest; months
            // whose cycles all show zero fall back to posted interest income.
            var statedInterest = accountCycles
                .GroupBy(item => item.CycleDate.Month)
                .Where(month => month.Any(item => item.InterestEarned != 0m))
                .ToDictionary(month => month.Key, month => month.Sum(item => item.InterestEarned));
            // Posted interest income is kept only for months without stated interest, so a month
            // is never counted twice. For example, a March cycle stating 4.10 and a March income
            // posting of 4.10 add 4.10 to the year, not 8.20.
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

    private async Task LoadBankAccountsAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
    {
        BankAccounts.Clear();
        if (string.IsNullOrWhiteSpace(_currentOrgId))
        {
            return;
        }

        // The previous selection is captured before the list is rebuilt, so the same account can
        // be reselected by ID after the reload.
        var selectedId = SelectedBankAccount?.BankAccountId;
        var accounts = await db.BankAccounts
            .Where(a => a.OrganizationId == _currentOrgId)
            .OrderBy(a => a.AccountName)
            .ToListAsync(cancellationToken);
        // A cancelled load stops here, before the collection is touched, which leaves the cleared
        // list in place rather than a partial one.
        cancellationToken.ThrowIfCancellationRequested();

        // Changing SelectedBankAccount schedules a reload through its change handler. The flag
        // stops the handler from starting another load while this load is still filling the list.
        _suppressAutomaticReload = true;
        try
        {
            BankAccounts.Clear();
            foreach (var account in accounts)
            {
                BankAccounts.Add(account);
            }

            // Selection falls back in this order: the account selected before, then the primary
            // account, then the first account alphabetically. It is null only when the
            // organization has no accounts.
            SelectedBankAccount = BankAccounts.FirstOrDefault(a => a.BankAccountId == selectedId)
                ?? BankAccounts.FirstOrDefault(a => a.IsPrimary)
                ?? BankAccounts.FirstOrDefault();
        }
        finally
        {
            _suppressAutomaticReload = false;
        }
    }

    public void Receive(SelectedOrganizationChangedMessage message)
    {
        // Repeating the current organization does nothing, so pending loads are not cancelled for
        // a message that changes nothing.
        if (string.Equals(_currentOrgId, message.OrganizationId, StringComparison.Ordinal))
        {
            return;
        }

        // Pending loads for the old organization are cancelled before the ID changes, so their
        // results cannot land under the new organization.
        CancelPendingLoads();
        _currentOrgId = message.OrganizationId;
        _organizationChangePending = true;
        // An organization switch reloads with no delay. Filter changes use a 350 ms debounce
        // instead.
        ScheduleReload(0);
    }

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

    private string ReportError(Exception exception, string operation, string userMessage)
        => _errorReporter?.Report(exception, operation, userMessage)
            ?? $"{userMessage} {exception.Message}";

    private void EnsureYearOption(int y)
    {
        if (!YearOptions.Contains(y))
            YearOptions.Add(y);
    }

    partial void OnDonationStatementYearChanged(int value)
    {
        // Changes to the statement options reload only while the statements tab is showing. On
        // other tabs the new values are used at the next load.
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

    partial void OnSelectedReportMonthChanged(int value)
    {
        OnPropertyChanged(nameof(ReportPeriodDisplay));
        OnPropertyChanged(nameof(TreasurerReportTitle));
        OnPropertyChanged(nameof(TreasurerPeriodEndDisplay));
        OnPropertyChanged(nameof(TreasurerBeginningDateDisplay));
        // The month and treasurer-month selectors keep each other in sync. The inequality checks
        // stop the two change handlers from calling each other without end.
        var option = TreasurerMonthOptions.FirstOrDefault(item => item.Month == value);
        if (option is not null && SelectedTreasurerMonth != option)
        {
            SelectedTreasurerMonth = option;
        }

        ScheduleReload(350);
    }

    partial void OnSelectedYearChanged(int value)
    {
        // Changing the selected year also sets Year, which other reports read.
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
        // While a query runs, the busy status is kept and the empty or clear status is not
        // applied.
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

    private sealed record IncomeReportSource(
        string OrganizationId,
        DateTime Start,
        DateTime End,
        string Breakdown,
        IReadOnlyList<IncomeReportDonationRow> Rows,
        string AttendanceGroupName,
        IReadOnlyDictionary<DateTime, int> AttendanceByPeriod);

    partial void OnSelectedBankAccountChanged(BankAccountEntity? value)
    {
        ScheduleReload(350);
    }

    [RelayCommand]
    private async Task ImportBudgetReferenceAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentOrgId))
        {
            return;
        }

        var options = await _filePickerService.PickSingleAsync($"{FilePickerService.SpreadsheetImportLabel};{FilePickerService.WindowsExcelFileTypes}");
        var result = await _fileImportService.ReadFileAsync(options);
        if (!result.Success)
        {
            if (!IsUserCancellation(result))
            {
                OperationStatus.Fail(result.ErrorMessage ?? "Unable to import the budget reference.");
            }

            return;
        }

        // The local path is preferred, and the original file name is used only when no local path
        // is given.
        var path = string.IsNullOrWhiteSpace(result.LocalPath) ? result.OriginalFileName : result.LocalPath!;
        using var db = DbContextFactory.Create();
        var rows = await _budgetReferenceImportService.ImportAsync(_currentOrgId, SelectedReportMonth, path);
        // Months 1 to 6 map to the previous calendar year and months 7 to 12 to the current one.
        // For example, month 3 imported in 2025 sets Year to 2024.
        Year = SelectedReportMonth <= 6 ? DateTime.Today.Year - 1 : DateTime.Today.Year;
        // The cached balances, donations and envelope data are invalidated before the reload, so
        // the reload does not show data from before the import.
        _accountBalancesCache = null;
        _memberDonationsCache = null;
        _envelopeCache?.Invalidate(_currentOrgId);
        await LoadAsync(CancellationToken.None);
        await _alertService.ShowInfoAsync("Budget reference imported", $"{rows} Donor Paper Budget reference row(s) were imported.");
    }

    [RelayCommand]
    private async Task ExportBudgetReferenceTemplateAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentOrgId))
        {
            return;
        }

        var folder = await _folderPickerService.PickFolderAsync();
        if (folder is null || !folder.Success || string.IsNullOrWhiteSpace(folder.FolderPath))
        {
            if (folder is not null && !IsUserCancellation(folder))
            {
                OperationStatus.Fail(folder.ErrorMessage ?? "Unable to choose a folder.");
            }

            return;
        }

        // The file name carries today's date as yyyyMMdd, so exports on the same day go to the
        // same path.
        var path = Path.Combine(folder.FolderPath, $"CharitySync_Budget_Reference_{DateTime.Today:yyyyMMdd}.xlsx");
        await _budgetReferenceExportService.ExportTemplateAsync(path);
        await _alertService.ShowInfoAsync("Template exported", path);
    }

    [RelayCommand]
    private void ClearBudgetReference()
    {
        // The draft value is limited to between 1 and 24 months.
        BudgetMonths = Math.Clamp(BudgetMonthsDraft, 1, 24);
    }

    [RelayCommand(CanExecute = nameof(IsDonationStatementReport))]
    private async Task ExportWordAsync()
    {
        // This check repeats the tab condition so that a stale or empty report cannot be exported.
        if (_donationStatementReport is null || _donationStatementReport.Recipients.Count == 0)
        {
            OperationStatus.ShowEmpty("Generate donation statements before Word export.");
            return;
        }

        var options = _filePickerService.CreateSaveOptions("Export Donation Statements", _donationStatementReport.FileName, DocumentWordFileTypes);
        var result = await _filePickerService.PickSaveLocationAsync(options);
        if (!result.Success || string.IsNullOrWhiteSpace(result.LocalPath))
        {
            if (!IsUserCancellation(result))
            {
                OperationStatus.Fail(result.ErrorMessage ?? "Unable to choose a location.");
            }

            return;
        }

        try
        {
            await _donationStatementWordService.ExportAsync(result.LocalPath, _donationStatementReport);
            OperationStatus.Clear();
            await _alertService.ShowInfoAsync("Export complete", $"Donation statements exported to:\n{result.LocalPath}", "Open", "Close");
        }
        catch (Exception exception)
        {
            var userMessage = ReportError(exception, "export the donation statement Word document", "The donation statement export did not complete.");
            OperationStatus.Fail(userMessage);
            await _alertService.ShowErrorAsync("Donation statement export failed", userMessage);
        }
    }

    [RelayCommand]
    private void ExpandTreasurerSections() => SetTreasurerSectionsExpanded(true);

    [RelayCommand]
    private void CollapseTreasurerSections() => SetTreasurerSectionsExpanded(false);

    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        var report = await BuildReportAsync(ReportExportFormat.Excel, CancellationToken.None);
        await ExportReportAsync(report);
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        var report = await BuildReportAsync(ReportExportFormat.Pdf, CancellationToken.None);
        await ExportReportAsync(report);
    }

    [RelayCommand]
    private Task LoadAsync(CancellationToken cancellationToken)
    {
        // A command-driven load waits for the reload fence, so it does not overlap a debounced
        // reload.
        return LoadAsync(waitForReloadFence: true, cancellationToken: cancellationToken);
    }

    private bool IsSelectedTreasurerMonth(TreasurerMonthOption option) => option.Month == SelectedReportMonth;

    internal static string GetIncomeFundGroupKey(IncomeReportDonationRow row)
    {
        // The general fund is checked first, then the benevolent fund. A fund matching both goes
        // under "general".
        if (IsGeneralFund(row.Fund))
        {
            return "general";
        }

        if (IsBenevolentFund(row.Fund))
        {
            return "benevolent";
        }

        // Restricted funds each get their own key built from their display name. All other
        // unrestricted funds share a single group.
        return IsRestrictedIncomeReportRow(row)
            ? "restricted:" + RestrictedFundDisplay(row.Fund)
            : "other-unrestricted";
    }
}
