/*
 * Collects an organization's income rows whose type is labelled as interest and whose effective
 * date falls in a period. It skips rows already tied, by reconciliation or by a cross-reference
 * link, to a statement cycle on the same bank account that records positive interest. It returns
 * each row's account, date and amount.
 */
using CharitySync.Data;
using CharitySync.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels;

public partial class FinancialReportsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    private static async Task<IReadOnlyList<BankInterestIncome>> GetReportBankInterestIncomeRowsAsync(
        CharitySyncDbContext db,
        string organizationId,
        DateTime yearStart,
        DateTime periodEndExclusive,
        IReadOnlyDictionary<string, string> typeNames,
        CancellationToken cancellationToken)
    {
        // Keeps the type ids whose label normalizes to one of the three interest labels.
        var bankInterestTypeIds = typeNames
            .Where(item => NormalizeIncomeTypeLabel(item.Value) is "accountinterest" or "bankinterest" or "interest")
            .Select(item => item.Key)
            .ToList();
        // With no interest type defined, no database query runs and the result is empty.
        if (bankInterestTypeIds.Count == 0)
        {
            return [];
        }

        // These queries are not run here; they become subqueries of the income query below.
        var cycleRows = db.BankStatementCycles
            .AsNoTracking()
            .Where(item =>
                item.OrganizationId == organizationId &&
                item.InterestEarned > 0m);
        var interestLinksByIncomeId = db.BankStatementIncomeXrefs
            .AsNoTracking()
            .Where(item => item.OrganizationId == organizationId);

        return await db.Incomes
            .AsNoTracking()
            .Where(item =>
                item.OrganizationId == organizationId &&
                item.BankAccountId != string.Empty &&
                item.IncomeTypeId != null &&
                bankInterestTypeIds.Contains(item.IncomeTypeId) &&
                (item.DepositDate ?? item.DonationDate) >= yearStart &&
                (item.DepositDate ?? item.DonationDate) < periodEndExclusive &&
                !cycleRows.Any(cycle =>
                    cycle.BankAccountId == item.BankAccountId &&
                    cycle.BankStatementCycleId == item.ReconciledBankStatementCycleId) &&
                !interestLinksByIncomeId.Any(link =>
                    link.IncomeId == item.IncomeId &&
                    cycleRows.Any(cycle =>
                        cycle.BankAccountId == item.BankAccountId &&
                        cycle.BankStatementCycleId == link.BankStatementCycleId)))
            .Select(item => new BankInterestIncome(
                item.BankAccountId,
                item.DepositDate ?? item.DonationDate,
                item.Amount))
            .ToListAsync(cancellationToken);
    }
}
