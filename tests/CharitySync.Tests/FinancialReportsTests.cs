/*
 * Tests the financial reports view model as the page drives it, on one seeded database per test.
 * OpenAsync seeds the gifts, one bank account, a budget line and one payment, sets the page's
 * choices while the view model is deactivated, then sends the organization and activates it. Each
 * test selects a report tab and checks what it loaded. RunAsync runs a button's command and
 * answers any question the host asks meanwhile. ExportAsync takes the newest file in the export
 * folder, which is then opened with ClosedXML, the Open XML SDK or the shared PDF check.
 */
using ClosedXML.Excel;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Host;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.ViewModels;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Tests;

/// <summary>
/// The Financial reports page's jobs through its view model as the page binds it (report picker,
/// date and month pickers, switches, buttons), on the Lovelace household's 2025 gifts (120 in
/// March, 30 on 31 December), a Utilities budget of 1,200 and a 150 Utilities payment in December
/// from the Operating account.
/// </summary>
public class FinancialReportsTests
{
    /// <summary>
    /// Seeds the database, then builds and activates the view model. The steps must run in this
    /// order: seed before construction, page choices before the organization message, and
    /// activation last. `choose` runs after the default date ranges are set, so anything it sets
    /// wins; the register test moves StartDate to 1 December this way. `also` receives the
    /// Operating account before the single SaveChanges, so any extra rows it returns can point at
    /// that account.
    /// </summary>
    private static async Task<FinancialReportsViewModel> OpenAsync(Action<FinancialReportsViewModel>? choose = null, Func<BankAccountEntity, object[]>? also = null)
    {
        // The SingleAsync on Funds below throws unless this seed holds exactly one fund.
        var (factory, organizationId) = await ReportsTests.SeedGiftsAsync();
        await using (var db = await factory.CreateDbContextAsync())
        {
            // The expense below reads the account's and category's ids before anything is added or
            // saved, so the seed relies on these entities carrying their keys from construction.
            var account = new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = organizationId, IsPrimary = true };
            var utilities = new BudgetCategoryEntity { Name = "Utilities", OrganizationId = organizationId };
            db.AddRange(account, utilities,
                new BudgetItemEntity { Category = "Utilities", Year = 2025, BudgetAnnualAmount = 1200m, OrganizationId = organizationId },
                new BudgetExpenseEntity { BudgetCategoryId = utilities.BudgetCategoryId, FundId = (await db.Funds.SingleAsync()).FundId, BankAccountId = account.BankAccountId,
                    Amount = 150m, Vendor = "Power Co", DateOccurred = new DateTime(2025, 12, 10), OrganizationId = organizationId });
            // Extra rows are added in the same batch, so one SaveChanges stores them with the
            // account they reference.
            if (also != null) db.AddRange(also(account));
            await db.SaveChangesAsync();
            // This set-based update bypasses change tracking and runs after the save, so every
            // income row points at the stored account. Because of it the register and treasurer
            // reports count both gifts as deposits to Operating.
            await db.Incomes.ExecuteUpdateAsync(income => income.SetProperty(item => item.BankAccountId, account.BankAccountId));
        }

        // All three services share the same context factory, so they read the rows seeded above.
        var vm = new FinancialReportsViewModel(new DatabaseContext(factory), new ApplicationDataSessionFactory(factory), new HouseholdDonationReportService(factory));
        // The page is not shown yet: choices made before it appears load once, when it appears.
        vm.Deactivate();
        // Each report keeps its own date range, and each one is set to the whole of 2025 so that
        // both gifts and the December payment fall inside it.
        vm.IncomeReportStartDate = new DateTime(2025, 1, 1);
        vm.IncomeReportEndDate = new DateTime(2025, 12, 31);
        vm.BudgetStartDate = new DateTime(2025, 1, 1);
        vm.BudgetEndDate = new DateTime(2025, 12, 31);
        vm.StartDate = new DateTime(2025, 1, 1);
        vm.EndDate = new DateTime(2025, 12, 31);
        // Page choices made here are applied while the view model is still deactivated.
        choose?.Invoke(vm);
        vm.Receive(new SelectedOrganizationChangedMessage(organizationId));
        await vm.ActivateAsync();
        return vm;
    }

    /// <summary>Runs a button's command; a question it asks (file picker, Open/OK alert) gets the answer given.</summary>
    private static async Task RunAsync(IAsyncRelayCommand command, string answer = "OK")
    {
        // The command is started without being awaited, so a prompt it raises can be answered
        // while it is still running.
        var run = command.ExecuteAsync(null);
        while (!run.IsCompleted)
        {
            // Every pending prompt gets the same answer. The default "OK" accepts alerts, and a
            // file path given as the answer is taken by the file picker.
            if (HostConsole.OpenQuestions > 0)
                HostConsole.Answer(answer);
            await Task.Delay(20);
        }

        // The task is awaited once it has completed, so an exception thrown inside the command
        // fails the test.
        await run;
    }

    /// <summary>Runs an export button and returns the file it saved.</summary>
    private static async Task<string> ExportAsync(IAsyncRelayCommand command)
    {
        await RunAsync(command);
        // The newest file in the export root is assumed to be the one this command just wrote.
        // Last throws if the folder is empty. When a test exports twice, the second call returns
        // the second file only if the two write times differ.
        return new DirectoryInfo(SensitiveExportStorage.RootDirectory).GetFiles().OrderBy(file => file.LastWriteTimeUtc).Last().FullName;
    }

    private static void AssertWorkbookHolds(string path, string text)
    {
        using var workbook = new XLWorkbook(path);
        // The check passes if any used cell on any worksheet contains the text as a substring.
        Assert.Contains(workbook.Worksheets, sheet => sheet.CellsUsed().Any(cell => cell.GetString().Contains(text)));
    }

    [Fact]
    public async Task IncomeReportListsTheChosenCategoryNewestFirstAndExports()
    {
        // The category filter and the detail switch are chosen before activation, so the income
        // report loads once with both applied.
        var vm = await OpenAsync(page => { page.SelectedIncomeCategory = "Donations only"; page.ShowIncomeDonationDetails = true; });

        await vm.SelectTabAsync(FinancialReportTab.Income);

        // The total is 150 because both gifts are donations: 120 in March plus 30 on 31 December.
        Assert.Equal(150m, vm.IncomeReportTotal);
        // The rows are newest first: the 30 from 31 December comes before the 120 from March.
        Assert.Equal(new[] { 30m, 120m }, vm.IncomeReportDonationRows.Select(row => row.Amount));
        ReportsTests.AssertPdfRenders(await ExportAsync(vm.ExportPdfCommand));
        AssertWorkbookHolds(await ExportAsync(vm.ExportExcelCommand), "Byron Lovelace");
    }

    [Fact]
    public async Task BudgetIsComparedWithActualsAndWithAnImportedReference()
    {
        var vm = await OpenAsync();
        await vm.SelectTabAsync(FinancialReportTab.Budget);

        // Only the Utilities category has a budget line or a payment, so only one row is not a
        // summary row.
        var utilities = Assert.Single(vm.Rows, row => !row.IsSummary);
        // YtdTotal is the single 150 payment from December; AnnualBudget is the seeded 1,200.
        Assert.Equal(("Utilities", 150m, 1200m), (utilities.Category, utilities.YtdTotal, utilities.AnnualBudget));
        // The template export must list the organization's existing categories.
        AssertWorkbookHolds(await ExportAsync(vm.ExportBudgetReferenceTemplateCommand), "Utilities");

        // The reference file is written into the export root, and its path is the answer given to
        // the import's file picker.
        var csv = Path.Combine(SensitiveExportStorage.RootDirectory, "reference.csv");
        await File.WriteAllTextAsync(csv, "Category,Reference category,Annual budget,Jan,Feb,Mar,Apr,May,Jun,Jul,Aug,Sep,Oct,Nov,Dec\n"
            + "Utilities,Power,1200,100,100,100,100,100,100,100,100,100,100,100,100\n");
        // The reference file maps Utilities to "Power" with 100 in each month, and its path is
        // passed as the answer so the picker question returns it.
        await RunAsync(vm.ImportBudgetReferenceCommand, csv);
        // A successful import turns the comparison view on by itself.
        Assert.True(vm.ShowBudgetComparison);
        Assert.Equal("Power", Assert.Single(vm.BudgetComparisonRows).ReferenceCategory);
        ReportsTests.AssertPdfRenders(await ExportAsync(vm.ExportPdfCommand));
        AssertWorkbookHolds(await ExportAsync(vm.ExportExcelCommand), "Power");
    }

    [Fact]
    public void BudgetExportCountsActualsOnlyToTheEndMonth()
    {
        var actual = new decimal[12];
        actual[11] = 150m;
        // The static builder is called directly with a range that ends on 30 June. The only actual
        // is 150 in December, index 11.
        var document = BudgetComparisonReportService.BuildBudgetDocument([new BudgetComparisonAppRow("Utilities", 1200m, Enumerable.Repeat(100m, 12).ToArray(), actual)],
            new DateTime(2025, 1, 1), new DateTime(2025, 6, 30), "Cash basis");

        // From the fifteenth cell on, the actual up to June is 0 because December lies past the
        // end month. The 600s are six months at 100, and the 1,200s equal the annual figure.
        Assert.Equal(new object?[] { 0m, 600m, 600m, 1200m, 1200m }, document.Sections[0].Rows[0].Skip(14));
    }

    [Fact]
    public async Task SummaryTotalsTheYearsRevenueExpensesAndWeeklyGiving()
    {
        var vm = await OpenAsync();

        await vm.SelectTabAsync(FinancialReportTab.Summary);

        // Revenue is both gifts (150), expenses are the one payment (150), so net income is 150 −
        // 150 = 0.
        Assert.Equal((150m, 150m, 0m), (vm.TotalRevenuePeriod, vm.TotalExpensesPeriod, vm.NetIncomePeriod));
        Assert.Equal("Utilities", Assert.Single(vm.ExpenseSummary).Category);
        Assert.Equal(150m, vm.WeeklyGrandTotal);
        ReportsTests.AssertPdfRenders(await ExportAsync(vm.ExportPdfCommand));
        AssertWorkbookHolds(await ExportAsync(vm.ExportExcelCommand), "Utilities");
    }

    [Fact]
    public async Task TreasurerReportReceiptsAreTheMonthsAndExportInSections()
    {
        // December 2025 is the report month; only the gift on 31 December falls inside it.
        var vm = await OpenAsync(page => { page.SelectedYear = 2025; page.SelectedReportMonth = 12; });

        await vm.SelectTabAsync(FinancialReportTab.Treasurer);

        // The receipts grand total is 30: the March gift of 120 lies outside December.
        Assert.Equal(30m, vm.TreasurerReceiptRows.Sum(row => row.GrandTotal));
        // Current expenses are the 150 payment made on 10 December.
        Assert.Equal((30m, 150m), (vm.TreasurerCurrentReceipts, vm.TreasurerCurrentExpenses));
        // The gifts and the payment are all in the General fund, so the Benevolent column holds nothing.
        Assert.All(vm.TreasurerBudgetComparisonRows, row => Assert.Equal(0m, row.BenevolentAmount));
        // The treasurer report is built as seven sections, and the export writes each of them.
        Assert.Equal(7, vm.TreasurerSections.Count);
        ReportsTests.AssertPdfRenders(await ExportAsync(vm.ExportPdfCommand));
        AssertWorkbookHolds(await ExportAsync(vm.ExportExcelCommand), "Treasurer's Report - December 2025");
    }

    [Fact]
    public async Task TreasurerReportBankBalancesAndInterestAreTheSelectedYearsToTheReportMonth()
    {
        // The two statement cycles fall in different years: March 2024 (500, interest 2) and
        // December 2025 (800, interest 3).
        var vm = await OpenAsync(page => { page.SelectedYear = 2025; page.SelectedReportMonth = 12; }, account =>
        [
            new BankStatementCycleEntity { BankAccountId = account.BankAccountId, OrganizationId = account.OrganizationId,
                CycleDate = new DateTime(2024, 3, 28), StatementTotal = 500m, InterestEarned = 2m },
            new BankStatementCycleEntity { BankAccountId = account.BankAccountId, OrganizationId = account.OrganizationId,
                CycleDate = new DateTime(2025, 12, 31), StatementTotal = 800m, InterestEarned = 3m },
        ]);

        await vm.SelectTabAsync(FinancialReportTab.Treasurer);

        // Months[2] is March. The 2024 March statement must not show in a 2025 report, so every
        // row holds 0 there.
        Assert.All(vm.TreasurerBankBalanceRows, row => Assert.Equal(0m, row.Months[2]));
        var interest = Assert.Single(vm.TreasurerInterestRows);
        // Only the 2025 cycle counts, so period and year-to-date interest are both 3 and the
        // statement total is 800; the 2 earned in 2024 is left out.
        Assert.Equal((3m, 3m, 800m), (interest.PeriodInterest, interest.YtdInterest, interest.PeriodStatementTotal));
    }

    [Fact]
    public async Task AccountRegisterCarriesTheBalanceIntoThePeriod()
    {
        // Only the register's start date changes. The range becomes 1 to 31 December, so the March
        // gift lies before the period.
        var vm = await OpenAsync(page => page.StartDate = new DateTime(2025, 12, 1));

        await vm.SelectTabAsync(FinancialReportTab.Register);

        // Operating is the only account, and the register selects it by itself.
        Assert.Equal("Operating", vm.SelectedBankAccount?.AccountName);
        // The starting balance is the March gift of 120. The period deposits are the 30 gift on 31
        // December and the withdrawals are the 150 payment on 10 December, so the ending balance
        // is 120 + 30 − 150 = 0.
        Assert.Equal((120m, 30m, 150m, 0m), (vm.CheckRegisterStartingBalance, vm.CheckRegisterPeriodDeposits, vm.CheckRegisterPeriodWithdrawals, vm.CheckRegisterEndingBalance));
        ReportsTests.AssertPdfRenders(await ExportAsync(vm.ExportPdfCommand));

        // The same view model is then bound to the real view, to check what the register rows
        // display.
        var window = BankAccountScreenTests.Open(() => new Views.FinancialReportsView(vm));
        var page = new Screen(window);
        // Picking the report in ReportPicker must be done on the host dispatcher, as the page
        // would do it.
        HostPlatform.Dispatcher.Invoke(() => page.Run("pick ReportPicker Account Register"));
        // The check waits until the withdrawal label appears, because the rows are filled after
        // the pick.
        await BankAccountScreenTests.UntilAsync(() => page.Show().Contains("label: Withdrawal 150.00"));
        var shown = BankAccountScreenTests.Shown(window).ReplaceLineEndings("\n");
        // The balance on the 10 December row is −30: 120 − 150, since the 30 deposit comes later,
        // on 31 December.
        Assert.Contains("label: 2025-12-10\n    label: Power Co\n    label: Deposit 0.00\n    label: Withdrawal 150.00\n    label: Balance -30.00", shown);
        Assert.Contains("label: Ending balance: ", shown);
        HostPlatform.Close(window);
    }

    [Fact]
    public async Task MemberDonationsCombineByHouseholdAndExport()
    {
        // With household grouping on, both donors' gifts combine under one name.
        var vm = await OpenAsync(page => page.GroupDonationsByHousehold = true);

        await vm.SelectTabAsync(FinancialReportTab.MemberDonations);

        // The one summary totals 120 + 30 = 150.
        Assert.Equal(150m, Assert.Single(vm.MemberDonationSummaries).Total);
        AssertWorkbookHolds(await ExportAsync(vm.ExportExcelCommand), "Lovelace household");
    }

    [Fact]
    public async Task YearEndStatementsListTheDonorsAndExportToWord()
    {
        var vm = await OpenAsync(page => page.DonationStatementYear = 2025);

        await vm.SelectTabAsync(FinancialReportTab.DonationStatements);

        // The list starts with the "all donors" entry, then each donor by name.
        Assert.Equal(new[] { "All donors with recorded giving", "Ada Lovelace", "Byron Lovelace" }, vm.DonationStatementMembers.Select(member => member.Name));
        // There are two previews, one per donor with 2025 giving; the "all donors" entry adds
        // none.
        Assert.Equal(2, vm.DonationStatementPreviews.Count);
        // The exported document is opened read-only, and its body text is searched.
        using var word = WordprocessingDocument.Open(await ExportAsync(vm.ExportWordCommand), false);
        Assert.Contains("Byron Lovelace", word.MainDocumentPart!.Document.Body!.InnerText);
    }
}
