using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Host;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Tests;

/// <summary>
/// The Budget, Expenses and Income jobs through their view models as the pages bind them, on a
/// real encrypted database and the app's own finance services.
/// </summary>
public class FinanceScreenTests
{
    private static async Task<(IDbContextFactory<CharitySyncDbContext> Factory, OrganizationEntity Organization)> CreateAsync()
    {
        HostPlatform.Install(Path.Combine(Path.GetTempPath(), "charitysync-tests", Guid.NewGuid().ToString("N")));
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        var organization = new OrganizationEntity { Name = "Test charity" };
        await using var db = await factory.CreateDbContextAsync();
        db.Organizations.Add(organization);
        await db.SaveChangesAsync();
        return (factory, organization);
    }

    [Fact]
    public async Task BudgetLineIsSavedWithMonthOverridesCarriedForwardAndDeleted()
    {
        var (factory, organization) = await CreateAsync();
        var budget = new BudgetViewModel(new BudgetApplicationService(factory)) { Year = 2025 };
        budget.SetCurrentOrganization(organization.OrganizationId);

        budget.ClearForNewCommand.Execute(null);
        budget.EditingCategory = "Utilities";
        budget.SelectedFrequency = "Monthly";
        budget.AnnualAmount = 1200m;
        budget.UseOverrides = true;
        budget.SelectedItem!.Jan = 200m;
        budget.SelectedItem.Feb = 0m;
        await budget.SaveCommand.ExecuteAsync(null);

        Assert.Equal("Utilities", Assert.Single(budget.FilteredItems).Category);
        await using (var db = await factory.CreateDbContextAsync())
        {
            var saved = await db.BudgetItems.SingleAsync();
            Assert.Equal((200m, 0m, 100m, 1200m), (saved.Jan, saved.Feb, saved.Mar, saved.BudgetAnnualAmount));
        }

        budget.NextYearCommand.Execute(null);
        await budget.LoadCommand.ExecuteAsync(null);
        Assert.True(budget.ShowCarryForward);
        await budget.CarryForwardCommand.ExecuteAsync(null);
        budget.SelectedItem = Assert.Single(budget.FilteredItems);
        Assert.Equal(2026, budget.SelectedItem.Year);

        await budget.DeleteCommand.ExecuteAsync(null);
        Assert.Empty(budget.FilteredItems);
    }

    [Fact]
    public async Task BudgetLineWithoutCategoryShowsTheAppsMessage()
    {
        var (factory, organization) = await CreateAsync();
        var budget = new BudgetViewModel(new BudgetApplicationService(factory));
        budget.SetCurrentOrganization(organization.OrganizationId);

        budget.ClearForNewCommand.Execute(null);
        await budget.SaveCommand.ExecuteAsync(null);

        Assert.Equal("Category is required.", budget.CategoryError);
        await using var db = await factory.CreateDbContextAsync();
        Assert.Empty(db.BudgetItems);
    }

    private static async Task<(IDbContextFactory<CharitySyncDbContext> Factory, ExpensesViewModel Expenses)> OpenExpensesAsync()
    {
        var (factory, organization) = await CreateAsync();
        var id = organization.OrganizationId;
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.AddRange(
                new BudgetCategoryEntity { Name = "Utilities", OrganizationId = id },
                new BudgetCategoryEntity { Name = "Rent", OrganizationId = id },
                new FundEntity { Name = "General", OrganizationId = id },
                new FundEntity { Name = "Building", OrganizationId = id },
                new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = id, IsPrimary = true });
            await db.SaveChangesAsync();
        }
        var expenses = new ExpensesViewModel(new ExpenseApplicationService(factory));
        expenses.Receive(new Messages.SelectedOrganizationChangedMessage(id));
        for (var wait = 0; expenses.BankAccounts.Count == 0 || expenses.IsBusy; wait++)
        {
            Assert.True(wait < 200, "Expenses did not load.");
            await Task.Delay(50);
        }
        return (factory, expenses);
    }

    [Fact]
    public async Task ExpenseIsRecordedSplitAcrossFundsAndDeleted()
    {
        var (factory, expenses) = await OpenExpensesAsync();
        expenses.SelectedCategoryOption = expenses.CategoryOptions.Single(option => option.RawCategory == "Utilities");
        expenses.SelectedFund = expenses.Funds.Single(fund => fund.Name == "General");
        expenses.SelectedBankAccount = expenses.BankAccounts.Single();
        expenses.SelectedExpense.Vendor = "Power Co";
        expenses.SelectedExpense.Amount = 80m;
        expenses.AddAllocationCommand.Execute(null);
        var split = expenses.AdditionalAllocations.Single();
        split.SelectedCategory = expenses.BudgetCategories.Single(category => category.Name == "Rent");
        split.SelectedFund = expenses.Funds.Single(fund => fund.Name == "Building");
        split.Amount = 20m;
        await expenses.SaveExpenseCommand.ExecuteAsync(null);

        Assert.False(expenses.OperationStatus.IsError, expenses.OperationStatus.Message);
        await using (var db = await factory.CreateDbContextAsync())
        {
            var rows = await db.BudgetExpenses.OrderBy(row => row.Amount).ToListAsync();
            Assert.Equal([20m, 80m], rows.Select(row => row.Amount));
            Assert.Single(rows.Select(row => row.ExpenseTransactionId).Distinct());
        }
        Assert.Contains(expenses.FilteredExpenses, row => row.Vendor == "Power Co");

        expenses.SelectedExpense = expenses.Expenses.First();
        await expenses.DeleteExpenseCommand.ExecuteAsync(null);
        Assert.Empty(expenses.Expenses);
    }

    [Fact]
    public async Task ExpenseWithoutAmountShowsTheAppsMessage()
    {
        var (factory, expenses) = await OpenExpensesAsync();
        expenses.SelectedCategoryOption = expenses.CategoryOptions.Single(option => option.RawCategory == "Utilities");
        expenses.SelectedBankAccount = expenses.BankAccounts.Single();
        await expenses.SaveExpenseCommand.ExecuteAsync(null);

        Assert.Equal("Enter an expense amount greater than zero.", expenses.OperationStatus.Message);
        await using var db = await factory.CreateDbContextAsync();
        Assert.Empty(db.BudgetExpenses);
    }
}
