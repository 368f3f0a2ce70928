using System.IO;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
#if WINDOWS
using Microsoft.Maui.Storage;
using Windows.Storage;
using Windows.Storage.Pickers;
#endif
#if ANDROID
using Android.App;
using Android.Content;
using Android.Provider;
using Microsoft.Maui.Storage;
#endif

namespace CharitySync.ViewModels;

public partial class FinancialReportsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    private async Task PrepareDonationStatementsAsync(CancellationToken cancellationToken)
    {
        var organizationId = OrganizationId;
        var year = DonationStatementYear;
        if (year is < 1900 or > 9998)
        {
            throw new InvalidOperationException("Choose a year between 1900 and 9998.");
        }

        if (_statementOptionsOrganizationId != organizationId || _statementOptionsYear != year)
        {
            await LoadDonationStatementMembersAsync(cancellationToken);
        }

        var report = await _donationStatements.BuildAsync(
            organizationId,
            year,
            GroupStatementsByHousehold,
            SelectedStatementMember?.MemberId,
            DonationAcknowledgmentText,
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        PublishDonationStatements(report);
    }

    private async Task ReloadAsync(CancellationToken cancellationToken)
    {
        var organizationId = OrganizationId;
        var planningYear = PlanningYear;
        var fiscalReportDate = GetFiscalReportDate();
        await using var dbContext = await _sessions.OpenAsync(cancellationToken);
        var funds = await dbContext.Funds
            .Where(row => row.OrganizationId == organizationId)
            .OrderBy(row => row.Name)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        var paymentMethods = await dbContext.PaymentMethods
            .Where(row => row.OrganizationId == organizationId)
            .OrderBy(row => row.Name)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        var memberNames = await LoadMemberNamesByIdAsync(dbContext, organizationId, cancellationToken);
        var incomes = await dbContext.Incomes
            .Where(row => row.OrganizationId == organizationId)
            .Where(row => row.DonationDate >= DateRangeStart && row.DonationDate <= DateRangeEnd)
            .OrderByDescending(row => row.DonationDate)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        var expenses = await dbContext.BudgetExpenses
            .Where(row => row.OrganizationId == organizationId)
            .Where(row => !row.IsVoided)
            .Where(row => row.PaidOn >= DateRangeStart && row.PaidOn <= DateRangeEnd)
            .OrderByDescending(row => row.PaidOn)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        var adjustments = await dbContext.FinancialAdjustments
            .Where(row => row.OrganizationId == organizationId)
            .Where(row => row.EffectiveDate >= DateRangeStart && row.EffectiveDate <= DateRangeEnd)
            .OrderByDescending(row => row.EffectiveDate)
            .ThenByDescending(row => row.CreatedOn)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        var bankStatementCycles = await dbContext.BankStatementCycles
            .Where(row => row.OrganizationId == organizationId)
            .Where(row => row.StatementDate <= fiscalReportDate)
            .OrderByDescending(row => row.EffectiveDate)
            .ThenByDescending(row => row.StatementDate)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        var bankInterestIncomes = await LoadBankInterestIncomesAsync(
            dbContext,
            organizationId,
            fiscalReportDate,
            cancellationToken);
        var bankMetadata = await dbContext.BankAccounts
            .Where(row => row.OrganizationId == organizationId)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        var budgetItems = await dbContext.BudgetItems
            .Where(row => row.OrganizationId == organizationId && row.BudgetYear == planningYear)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        FinancialReport = _reports.Build(new FinancialReportInput(
            Funds: funds.Select(row => new FinancialReportFund(row.FundId, row.Name, row.IsActive)).ToArray(),
            PaymentMethods: paymentMethods.Select(row => new FinancialReportPaymentMethod(row.PaymentMethodId, row.Name)).ToArray(),
            MembersById: memberNames,
            Incomes: incomes.Select(row =>
            {
                var metadata = Budgeting.DonationMetadata.Read(row.SpecialNotes);
                return new FinancialReportIncome(
                    ConstituentId: row.DonorId,
                    FundId: row.FundId,
                    PaymentMethodId: row.PaymentMethodId,
                    DonationDate: row.DonationDate,
                    Amount: row.Amount,
                    Kind: metadata.Kind);
            }).ToArray(),
            Expenses: expenses.Select(row =>
                new FinancialReportExpense(row.PaidOn, row.Amount, row.BudgetCategory, row.BudgetFundName)).ToArray(),
            Adjustments: adjustments.Select(row =>
                new FinancialReportAdjustment(row.Kind, row.EffectiveDate, row.Amount, row.FundId)).ToArray(),
            BankMetadata: bankMetadata.Select(row => new FinancialReportBankMetadata(
                row.Institution,
                row.AccountNumber,
                row.RoutingNumber,
                row.OnlineBillPayReference,
                row.CheckingAccountType)).ToArray(),
            FiscalYear: ConfigurationSettings.FiscalYear,
            CashBasisDate: _ => false,
            AccrualExpenseCategories: BudgetExpenseCategories.All.ToArray(),
            BankInterestIncomes: bankInterestIncomes.Select(row =>
                    new FinancialReportBankInterestIncome(row.StatementDate, row.Amount))
                .ToArray(),
            BankStatementCycles: bankStatementCycles.Select(row => new FinancialReportBankStatementCycle(
                    row.EffectiveDate,
                    row.StatementDate,
                    row.OpeningBalance,
                    row.ClosingBalance,
                    row.PaymentsBilled,
                    row.Income,
                    row.NetBalanceChange))
                .ToArray()));
        FinancialBudget = Budgeting.FinancialBudgetReportService.Build(
            budgetItems,
            ConfigurationSettings.FiscalYear,
            AnnualMembershipDues,
            funds,
            planningYear,
            format: BudgetMoneyFormatter);
    }

    private void PublishFinancialBudget(Budgeting.FinancialBudgetReport report)
    {
        FinancialBudgetFunds.Clear();
        foreach (var row in report.FundRows)
        {
            FinancialBudgetFunds.Add(row);
        }

        FinancialBudgetCategories.Clear();
        foreach (var row in report.CategoryRows)
        {
            FinancialBudgetCategories.Add(row);
        }

        FinancialBudgetSummaries.Clear();
        foreach (var row in report.SummaryRows)
        {
            FinancialBudgetSummaries.Add(row);
        }

        FinancialBudgetReport = $"{report.FiscalYearLabel}{Environment.NewLine}{report.SourceCaveat}";
        RaisePropertyChanged(nameof(FinancialBudgetApplicabilityMessage));
        RaisePropertyChanged(nameof(IsFinancialBudgetApplicable));
        RaisePropertyChanged(nameof(FinancialBudgetEmptyMessage));
        RaisePropertyChanged(nameof(IsFinancialBudgetEmpty));
    }

    private async Task ExportFinancialBudgetAsync(CancellationToken cancellationToken)
    {
        var organizationId = OrganizationId;
        var year = PlanningYear;
        var organizationName = OrganizationName;
        var combineParallelFunds = CombineParallelFunds;
        await using var dbContext = await _sessions.OpenAsync(cancellationToken);
        var items = await dbContext.BudgetItems
            .AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && row.BudgetYear == year)
            .OrderBy(row => row.TargetMonth)
            .ThenBy(row => row.Category)
            .ThenBy(row => row.Section)
            .ToListAsync(cancellationToken);
        var funds = await dbContext.Funds
            .AsNoTracking()
            .Where(row => row.OrganizationId == organizationId)
            .ToListAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        var report = Budgeting.FinancialBudgetReportService.Build(
            items,
            ConfigurationSettings.FiscalYear,
            AnnualMembershipDues,
            funds,
            year,
            combineParallelFunds,
            BudgetMoneyFormatter);

        CrossPlatformFilePicker.PromptToSave(
            _fileSaver,
            $"Organization_Financial_Budget_{DateTime.Now:yyyyMMdd}.pdf",
            (fileName, stream) =>
            {
                WriteFinancialBudgetPdf(fileName, stream, report, organizationName, organizationId, combineParallelFunds);
                SuccessMessage = "Organization financial budget PDF exported.";
            });
    }

    private static void WriteFinancialBudgetPdf(
        string fileName,
        Stream stream,
        Budgeting.FinancialBudgetReport report,
        string organizationName,
        string organizationId,
        bool combineParallelFunds) =>
        new FinancialBudgetPdfExporter().Write(fileName, stream, report, organizationName, organizationId, combineParallelFunds);

    private static async Task<IReadOnlyList<BankInterestIncome>> LoadBankInterestIncomesAsync(
        CharitySyncDbContext dbContext,
        string organizationId,
        DateTime fiscalReportDate,
        CancellationToken cancellationToken)
    {
        var descriptions = await dbContext.BankTransactions
            .AsNoTracking()
            .Where(row => row.OrganizationId == organizationId)
            .Where(row => row.StatementDate <= fiscalReportDate)
            .Where(row => row.Description != null && row.Description != "")
            .Select(row => new
            {
                row.BankTransactionId,
                row.StatementDate,
                Description = row.Description!,
                row.Amount
            })
            .ToListAsync(cancellationToken);
        // EF only translates the simple historical predicate. The complete
        // bank-interest vocabulary, including mid-word wording, is evaluated
        // here and returns only the joined period/amount projection.
        return descriptions
            .Where(row => BankInterestEvidence.IsInterestIncomeTransaction(row.Description, row.Amount))
            .Select(row => new BankInterestIncome(row.StatementDate, row.Amount))
            .ToArray();
    }
}
