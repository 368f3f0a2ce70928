/*
 * Drives the Budget, Expenses and Income view models through their commands and bound properties
 * on a real encrypted database, then checks both what they show and what was stored. CreateAsync
 * gives each test an organisation with two funds, General and Building, and one primary account.
 * OpenExpensesAsync and OpenIncomeAsync add reference data, send the organisation-changed message
 * and poll until the page has loaded. ExpensePostingScreenTests works against a StandInBackend
 * through FinancialPostingTests.Books. It opens the Expenses page in a MAUI window and runs
 * commands through BankAccountScreenTests.RunAsync, with answers for the page's prompts.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Host;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Maui.Hosting;

namespace CharitySync.Tests;

/// <summary>
/// The Budget, Expenses and Income jobs through their view models as the pages bind them, on a
/// real encrypted database and the app's own finance services.
/// </summary>
public class FinanceScreenTests
{
    /// <summary>
    /// The host platform is installed into a new temporary folder before the database is made. The
    /// two funds and the primary account are the choices every finance page test starts from.
    /// </summary>
    private static async Task<(IDbContextFactory<CharitySyncDbContext> Factory, OrganizationEntity Organization)> CreateAsync()
    {
        HostPlatform.Install(Path.Combine(Path.GetTempPath(), "charitysync-tests", Guid.NewGuid().ToString("N")));
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        var organization = new OrganizationEntity { Name = "Test charity" };
        var id = organization.OrganizationId;
        await using var db = await factory.CreateDbContextAsync();
        db.AddRange(
            organization,
            new FundEntity { Name = "General", OrganizationId = id },
            new FundEntity { Name = "Building", OrganizationId = id },
            new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = id, IsPrimary = true });
        await db.SaveChangesAsync();
        return (factory, organization);
    }

    /// <summary>The pages load on an organization change message without a task to await.</summary>
    private static async Task LoadedAsync(Func<bool> loaded)
    {
        // Polls every 50 ms and gives up after 200 tries, which is roughly 200 × 50 ms = 10
        // seconds plus the time taken by the checks.
        for (var wait = 0; !loaded(); wait++)
        {
            Assert.True(wait < 200, "The page did not load.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Saves a monthly line with month overrides, reloads it and saves it again, carries it into
    /// the next year, and deletes the copy.
    /// </summary>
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
        // Saving and deleting run on the UI thread, as the page runs them: they tell the other pages.
        await BankAccountScreenTests.RunAsync(() => budget.SaveCommand.ExecuteAsync(null));
        // Opened again and saved, the line keeps its month schedule.
        budget.UseOverrides = false;
        await budget.LoadCommand.ExecuteAsync(null);
        budget.SelectedItem = Assert.Single(budget.FilteredItems);
        await BankAccountScreenTests.RunAsync(() => budget.SaveCommand.ExecuteAsync(null));

        Assert.Equal("Utilities", Assert.Single(budget.FilteredItems).Category);
        await using (var db = await factory.CreateDbContextAsync())
        {
            var saved = await db.BudgetItems.SingleAsync();
            // The annual amount is the sum of the months. Spread monthly, 1200 is 100 a month;
            // with January at 200 and February at 0, the total is 200 + 0 + 10 × 100 = 1200.
            Assert.Equal((200m, 0m, 100m, 1200m), (saved.Jan, saved.Feb, saved.Mar, saved.BudgetAnnualAmount));
        }

        // The next year shows the carry-forward offer, and carrying forward copies the line into
        // that year.
        budget.NextYearCommand.Execute(null);
        await budget.LoadCommand.ExecuteAsync(null);
        Assert.True(budget.ShowCarryForward);
        await budget.CarryForwardCommand.ExecuteAsync(null);
        budget.SelectedItem = Assert.Single(budget.FilteredItems);
        Assert.Equal(2026, budget.SelectedItem.Year);

        // Deleting the carried line leaves the year's list empty.
        await BankAccountScreenTests.RunAsync(() => budget.DeleteCommand.ExecuteAsync(null));
        Assert.Empty(budget.FilteredItems);
    }

    /// <summary>
    /// Turning overrides off and on again keeps January at 300 and the other months at 100. The
    /// annual amount follows the months: 300 + 11 × 100 = 1400.
    /// </summary>
    [Fact]
    public async Task TurningMonthOverridesOnAgainKeepsTheEditedMonths()
    {
        var (factory, _) = await CreateAsync();
        var budget = new BudgetViewModel(new BudgetApplicationService(factory)) { Year = 2025 };
        budget.ClearForNewCommand.Execute(null);
        budget.SelectedFrequency = "Monthly";
        budget.AnnualAmount = 1200m;
        budget.UseOverrides = true;
        budget.SelectedItem!.Jan = 300m;
        budget.UseOverrides = false;
        budget.UseOverrides = true;
        Assert.Equal((300m, 100m, 1400m), (budget.SelectedItem.Jan, budget.SelectedItem.Feb, budget.AnnualAmount));
    }

    /// <summary>
    /// Saving with no category shows the category error and writes no budget line.
    /// </summary>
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

    /// <summary>
    /// Adds the categories Utilities and Rent and hands the organisation change to the view model
    /// as a message. It then waits until bank accounts are listed and the view model is no longer
    /// busy.
    /// </summary>
    private static async Task<(IDbContextFactory<CharitySyncDbContext> Factory, ExpensesViewModel Expenses)> OpenExpensesAsync()
    {
        var (factory, organization) = await CreateAsync();
        var id = organization.OrganizationId;
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.AddRange(
                new BudgetCategoryEntity { Name = "Utilities", OrganizationId = id },
                new BudgetCategoryEntity { Name = "Rent", OrganizationId = id });
            await db.SaveChangesAsync();
        }
        var expenses = new ExpensesViewModel(new ExpenseApplicationService(factory), accountingControls: new FinancialAccountingControlService(factory));
        expenses.Receive(new Messages.SelectedOrganizationChangedMessage(id));
        await LoadedAsync(() => expenses.BankAccounts.Count > 0 && !expenses.IsBusy);
        return (factory, expenses);
    }

    /// <summary>
    /// An 80 Utilities line paid from General, plus an added 20 Rent allocation from Building, make
    /// one payment. It is stored as two rows that share one ExpenseTransactionId.
    /// </summary>
    [Fact]
    public async Task ExpenseIsRecordedSplitAcrossFundsAndDeleted()
    {
        var (factory, expenses) = await OpenExpensesAsync();
        expenses.SelectedCategoryOption = expenses.CategoryOptions.Single(option => option.RawCategory == "Utilities");
        expenses.SelectedFund = expenses.Funds.Single(fund => fund.Name == "General");
        expenses.SelectedBankAccount = expenses.BankAccounts.Single();
        expenses.SelectedExpense.Vendor = "Power Co";
        expenses.SelectedExpense.Amount = 80m;
        // The main line keeps its own 80, and the added allocation is stored beside it. The rows
        // therefore hold 20 and 80 rather than one 100.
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
        Assert.Equal(["Rent", "Utilities"], expenses.Expenses.Select(row => row.CategoryName).Order());

        // Selecting a listed row moves the fund picker to that row's fund.
        expenses.SelectedExpense = expenses.Expenses.First();
        Assert.Equal(expenses.SelectedExpense.FundId, expenses.SelectedFund?.FundId);
        // After the selected row is deleted, the list holds neither allocation of the payment.
        await expenses.DeleteExpenseCommand.ExecuteAsync(null);
        Assert.Empty(expenses.Expenses);
    }

    /// <summary>
    /// Saving the typed vendor stores it once and selects it.
    /// </summary>
    [Fact]
    public async Task VendorIsKept()
    {
        var (factory, expenses) = await OpenExpensesAsync();
        expenses.SelectedExpense.Vendor = "Power Co";
        await expenses.SaveVendorCommand.ExecuteAsync(null);

        Assert.Equal("Power Co", expenses.SelectedVendor?.Name);
        await using var db = await factory.CreateDbContextAsync();
        Assert.Equal("Power Co", (await db.ExpenseVendors.SingleAsync()).Name);
    }

    /// <summary>
    /// A payment and its allocation saved outside the page come back from LoadExpensesAsync with
    /// the receipt fields, plus the fund and account names joined in.
    /// </summary>
    [Fact]
    public async Task ReopenedExpenseKeepsItsReceiptLinkFundAndAccount()
    {
        var (factory, organization) = await CreateAsync();
        var payment = new ExpenseTransactionEntity { OrganizationId = organization.OrganizationId, ReceiptUri = "https://receipts.example.org/1.pdf", ReceiptDescription = "Invoice" };
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.AddRange(payment, new BudgetExpenseEntity { OrganizationId = organization.OrganizationId, ExpenseTransactionId = payment.ExpenseTransactionId, Amount = 10m,
                FundId = db.Funds.Single(fund => fund.Name == "General").FundId, BankAccountId = db.BankAccounts.Single().BankAccountId });
            await db.SaveChangesAsync();
        }

        var expense = Assert.Single(await new ExpenseApplicationService(factory).LoadExpensesAsync(organization.OrganizationId));

        Assert.Equal((payment.ReceiptUri, payment.ReceiptDescription, "General", "Operating"), (expense.ReceiptUri, expense.ReceiptDescription, expense.FundName, expense.BankAccountName));
    }

    /// <summary>
    /// With no amount, the save stops with the amount message and writes nothing.
    /// </summary>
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

    /// <summary>
    /// Vendor is optional: the payment is stored with a null Vendor.
    /// </summary>
    [Fact]
    public async Task ExpenseWithoutVendorIsSaved()
    {
        var (factory, expenses) = await OpenExpensesAsync();
        expenses.SelectedCategoryOption = expenses.CategoryOptions.Single(option => option.RawCategory == "Rent");
        expenses.SelectedBankAccount = expenses.BankAccounts.Single();
        expenses.SelectedExpense.Amount = 25m;
        await expenses.SaveExpenseCommand.ExecuteAsync(null);

        Assert.False(expenses.OperationStatus.IsError, expenses.OperationStatus.Message);
        await using var db = await factory.CreateDbContextAsync();
        Assert.Null((await db.ExpenseTransactions.SingleAsync()).Vendor);
    }

    /// <summary>
    /// Adds a donor with an approved membership plus one donor type, payment method and income
    /// type, and loads the page. It then picks the single choice of each, leaving the fund
    /// unselected for each test to choose.
    /// </summary>
    private static async Task<(IDbContextFactory<CharitySyncDbContext> Factory, IncomeViewModel Income)> OpenIncomeAsync()
    {
        var (factory, organization) = await CreateAsync();
        var id = organization.OrganizationId;
        var donor = new MemberEntity { FirstName = "Ada", LastName = "Lovelace" };
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.AddRange(
                donor,
                new OrganizationMembershipEntity { OrganizationId = id, MemberId = donor.MemberId, Status = OrganizationMembershipStatus.Approved },
                new DonorTypeEntity { Name = "Individual", OrganizationId = id },
                new PaymentMethodEntity { Name = "Cash", OrganizationId = id },
                new IncomeTypeEntity { Name = "Donation", OrganizationId = id });
            await db.SaveChangesAsync();
        }
        // The data context, the session factory and the reference data service are each built on
        // the same factory.
        var income = new IncomeViewModel(new DatabaseContext(factory), new ApplicationDataSessionFactory(factory), new OrganizationReferenceDataService(factory));
        income.Receive(new Messages.SelectedOrganizationChangedMessage(id));
        await LoadedAsync(() => income.PaymentMethods.Count > 0 && !income.IsBusy);
        income.SelectedDonorTypeChoice = income.DonorTypes.Single(type => type.Name == "Individual");
        income.SelectedDonor = income.Donors.Single();
        income.SelectedIncomeType = income.IncomeTypes.Single(type => type.Name == "Donation");
        income.SelectedPaymentMethod = income.PaymentMethods.Single();
        return (factory, income);
    }

    /// <summary>
    /// Returns the stored amounts sorted ascending, read through a new context.
    /// </summary>
    private static async Task<decimal[]> SavedIncomeAsync(IDbContextFactory<CharitySyncDbContext> factory)
    {
        await using var db = await factory.CreateDbContextAsync();
        return await db.Incomes.OrderBy(row => row.Amount).Select(row => row.Amount).ToArrayAsync();
    }

    /// <summary>
    /// Records a 50 donation to General, edits it to 60 and deletes it, checking the stored amounts
    /// after each step.
    /// </summary>
    [Fact]
    public async Task DonationIsRecordedEditedAndDeleted()
    {
        var (factory, income) = await OpenIncomeAsync();
        income.SelectedFund = income.Funds.Single(fund => fund.Name == "General");
        income.SelectedIncome.Amount = 50m;
        await income.SaveIncomeCommand.ExecuteAsync(null);
        Assert.Equal([50m], await SavedIncomeAsync(factory));
        Assert.Contains(income.FilteredIncomes, row => row.Amount == 50m && row.FundName == "General" && row.DonorFullName == "Ada Lovelace");

        income.SelectedIncomeRow = income.FilteredIncomes.Single(row => row.Amount == 50m);
        income.SelectedIncome.Amount = 60m;
        // With a single fund, that fund's entry is also set to the new total, so the entry matches
        // the 60 being saved.
        income.FundEntries.Single().Amount = 60m;
        await income.SaveIncomeCommand.ExecuteAsync(null);
        Assert.Equal([60m], await SavedIncomeAsync(factory));

        income.SelectedIncomeRow = income.FilteredIncomes.Single(row => row.Amount == 60m);
        await income.DeleteIncomeCommand.ExecuteAsync(null);
        Assert.Empty(await SavedIncomeAsync(factory));
        Assert.Empty(income.Incomes);
    }

    /// <summary>
    /// Splits 100 across both funds as 70 and 30, giving each entry the one income type. The two
    /// stored rows share one IncomeGroupId.
    /// </summary>
    [Fact]
    public async Task DonationIsSplitAcrossFunds()
    {
        var (factory, income) = await OpenIncomeAsync();
        income.IsMultiFundMode = true;
        income.SelectedIncome.Amount = 100m;
        // Selecting every choice gives one fund entry per fund, which the lookups by name below
        // rely on.
        foreach (var choice in income.MultiFundChoices)
            choice.IsSelected = true;
        income.FundEntries.Single(entry => entry.Fund.Name == "General").Amount = 70m;
        income.FundEntries.Single(entry => entry.Fund.Name == "Building").Amount = 30m;
        foreach (var entry in income.FundEntries)
            entry.IncomeType = income.IncomeTypes.Single();
        await income.SaveIncomeCommand.ExecuteAsync(null);

        Assert.Equal([30m, 70m], await SavedIncomeAsync(factory));
        await using var db = await factory.CreateDbContextAsync();
        Assert.Single(db.Incomes.Select(row => row.IncomeGroupId).Distinct());
    }

    /// <summary>
    /// Income listing a receipt split 70/30 between General and Building (5 March) and an older
    /// cleared gift of 10 to General (1 March).
    /// </summary>
    private static async Task<IncomeViewModel> OpenIncomeListAsync()
    {
        // Builds on OpenIncomeAsync and adds three rows saved outside the page. Row fills each one
        // from the page's single choices. Split rows get a group total of 100 and an allocation
        // count of 2; the ungrouped row leaves both null.
        var (factory, income) = await OpenIncomeAsync();
        var receipt = Guid.NewGuid().ToString("N");
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.AddRange(Row(income, "General", 70m, 5, receipt), Row(income, "Building", 30m, 5, receipt), Row(income, "General", 10m, 1, cleared: true));
            await db.SaveChangesAsync();
        }
        // Reloads through the page's own command, so the directly added rows are listed.
        await income.LoadPageCommand.ExecuteAsync(false);
        return income;
    }

    /// <summary>A receipt line saved outside the page, from the page's own choices.</summary>
    private static IncomeEntity Row(IncomeViewModel income, string fund, decimal amount, int day, string? group = null, bool cleared = false) => new()
    {
        OrganizationId = income.Funds.First().OrganizationId, DonorTypeId = income.DonorTypes.Single().DonorTypeId,
        PaymentMethodId = income.PaymentMethods.Single().PaymentMethodId, BankAccountId = income.BankAccounts.Single().BankAccountId,
        IncomeTypeId = income.IncomeTypes.Single().IncomeTypeId, FundId = income.Funds.Single(row => row.Name == fund).FundId,
        Amount = amount, DonationDate = new DateTime(2026, 3, day), IncomeGroupId = group, Cleared = cleared,
        IncomeGroupTotal = group is null ? null : 100m, IncomeGroupAllocationCount = group is null ? null : 2
    };

    /// <summary>
    /// Opens the Income page in a window and adds an income outside it. It then clicks Reload on
    /// the dispatcher and waits for the page to list that row.
    /// </summary>
    [Fact]
    public async Task ReloadOnThePageShowsAReceiptSavedElsewhere()
    {
        var (factory, income) = await OpenIncomeAsync();
        var window = BankAccountScreenTests.Open(() => new Views.IncomeView(income));
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.Add(Row(income, "General", 25m, 2));
            await db.SaveChangesAsync();
        }

        // Screen.Run is expected to return null here.
        Assert.Null(HostPlatform.Dispatcher.Invoke(() => new Screen(window).Run("click Reload")));
        await BankAccountScreenTests.UntilAsync(() => income.Incomes.Count == 1);
        HostPlatform.Close(window);
    }

    /// <summary>
    /// Searching for Building matches only the 30 allocation. The list still shows the whole
    /// receipt as one summary row worth 100.
    /// </summary>
    [Fact]
    public async Task IncomeSearchForOneFundShowsItsWholeSplitReceipt()
    {
        var income = await OpenIncomeListAsync();

        income.SearchQuery = "Building";

        var receipt = Assert.Single(income.FilteredIncomes);
        Assert.Equal((true, 100m), (receipt.IsTransactionSummary, receipt.DisplayAmount));
    }

    /// <summary>
    /// The first Amount sort is ascending and the second reverses it, with the split receipt
    /// counted as 100.
    /// </summary>
    [Fact]
    public async Task IncomeIsSortedByTheChosenColumnEachWay()
    {
        var income = await OpenIncomeListAsync();

        income.SortCommand.Execute("Amount");
        Assert.Equal([10m, 100m], income.FilteredIncomes.Select(row => row.DisplayAmount));
        income.SortCommand.Execute("Amount");
        Assert.Equal([100m, 10m], income.FilteredIncomes.Select(row => row.DisplayAmount));
    }

    /// <summary>
    /// Fund allocation mode lists 10, 30 and 70. Transaction view folds the split back into one
    /// receipt of 100, beside the gift of 10.
    /// </summary>
    [Fact]
    public async Task IncomeListShowsEachFundAllocationOrEachReceipt()
    {
        var income = await OpenIncomeListAsync();

        income.ShowFundAllocations = true;
        Assert.Equal([10m, 30m, 70m], income.FilteredIncomes.Select(row => row.DisplayAmount).Order());
        income.IsTransactionView = true;
        Assert.Equal([10m, 100m], income.FilteredIncomes.Select(row => row.DisplayAmount).Order());
    }

    /// <summary>
    /// The split receipt shows Undeposited and the cleared gift shows Cleared, in that order, and
    /// the cleared row cannot be edited.
    /// </summary>
    [Fact]
    public async Task ClearedIncomeShowsItsPaymentStatusAndCannotBeEdited()
    {
        var income = await OpenIncomeListAsync();
        Assert.Equal(["Undeposited", "Cleared"], income.FilteredIncomes.Select(row => row.TransactionStatus));

        income.SelectedIncomeRow = income.FilteredIncomes.Single(row => row.Cleared);

        Assert.False(income.CanEditReceipt);
        Assert.StartsWith("This income is marked as cleared.", income.ReceiptEditIssue);
    }

    /// <summary>
    /// With no fund, both the status and the fund error ask for one. Once a fund is picked, a zero
    /// amount gets its own message and clears the fund error. Nothing is stored either way.
    /// </summary>
    [Fact]
    public async Task DonationWithoutFundOrAmountShowsTheAppsMessage()
    {
        var (factory, income) = await OpenIncomeAsync();
        income.SelectedIncome.Amount = 50m;
        await income.SaveIncomeCommand.ExecuteAsync(null);
        Assert.Equal(("Select a fund.", "Select a fund."), (income.OperationStatus.Message, income.FundError));

        income.SelectedFund = income.Funds.Single(fund => fund.Name == "General");
        income.SelectedIncome.Amount = 0m;
        await income.SaveIncomeCommand.ExecuteAsync(null);
        Assert.Equal(("Enter an amount greater than zero.", ""), (income.OperationStatus.Message, income.FundError));
        Assert.Empty(await SavedIncomeAsync(factory));
    }
}

/// <summary>
/// The Expenses jobs that go through the server (clearing, approval and its retry) through the
/// view model as its page binds it, over the stand-in's first organisation.
/// </summary>
public class ExpensePostingScreenTests
{
    /// <summary>
    /// Saves a payment of 40 with one allocation through ExpenseApplicationService. It then passes
    /// the books to FinancialPostingTests.AsUnsentAsync and returns the new payment id.
    /// </summary>
    private static async Task<string> AddPaymentAsync(FinancialPostingTests.Books books)
    {
        var paymentId = await new ExpenseApplicationService(books.Factory).SaveTransactionAsync(new ExpenseTransactionDraft(
            null!, FinancialPostingTests.OrganizationId, books.AccountId, new DateTime(2026, 3, 5), "Hardware store", "Repairs", "", false,
            [new ExpenseAllocationDraft(null!, books.CategoryId, books.FundId, 40m, false)]));
        await FinancialPostingTests.AsUnsentAsync(books);
        return paymentId;
    }

    /// <summary>
    /// Toggles the selected expense to cleared and back from its page. If an assertion fails, the
    /// status message is shown with it.
    /// </summary>
    [Fact]
    public async Task ExpenseIsMarkedClearedAndUnclearedFromItsPage()
    {
        var books = await FinancialPostingTests.OpenBooksAsync();
        await AddPaymentAsync(books);
        var (expenses, window) = await OpenPageAsync(books);

        await SelectedAsync(expenses, () => expenses.ToggleExpenseClearedCommand.ExecuteAsync(expenses.SelectedExpense));
        Assert.True(BankAccountScreenTests.On(() => expenses.Expenses.Single().Cleared), BankAccountScreenTests.On(() => expenses.OperationStatus.Message));
        await SelectedAsync(expenses, () => expenses.ToggleExpenseClearedCommand.ExecuteAsync(expenses.SelectedExpense));
        Assert.False(BankAccountScreenTests.On(() => expenses.Expenses.Single().Cleared), BankAccountScreenTests.On(() => expenses.OperationStatus.Message));
        HostPlatform.Close(window);
    }

    /// <summary>An install signed in as the stand-in's administrator, with an account, a category and a fund in its first organisation.</summary>
    private static async Task<(ServiceProvider App, FinancialPostingTests.Books Books)> SignedInBooksAsync(StandInBackend backend)
    {
        // Adds an account, a category and a fund to the first organisation. The registered posting
        // service is cast to FinancialPostingService, and the cast throws InvalidCastException if
        // a different implementation is registered.
        var app = await StandInApp.SignedInInstallAsync(backend);
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        var account = new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = StandInApp.FirstCharity };
        var category = new BudgetCategoryEntity { Name = "Supplies", OrganizationId = StandInApp.FirstCharity };
        var fund = new FundEntity { Name = "General", OrganizationId = StandInApp.FirstCharity };
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.AddRange(account, category, fund);
            await db.SaveChangesAsync();
        }
        return (app, new(factory, (FinancialPostingService)app.GetRequiredService<IFinancialPostingService>(), account.BankAccountId, category.BudgetCategoryId, fund.FundId));
    }

    /// <summary>The Expenses page open in a window (its prompts are answered at the host's prompt), as the given member.</summary>
    private static async Task<(ExpensesViewModel Expenses, Window Window)> OpenPageAsync(FinancialPostingTests.Books books, AuthService? auth = null, FinancialPostingService? approvals = null)
    {
        // The approvals argument replaces only the approval service given to the accounting
        // controls, and defaults to books.Posting. The organisation change is delivered through
        // RunAsync, and the method returns once expenses are listed and loading has finished.
        var expenses = new ExpensesViewModel(new ExpenseApplicationService(books.Factory, books.Posting), auth,
            accountingControls: new FinancialAccountingControlService(books.Factory, approvals ?? books.Posting, books.Posting), financialPosting: books.Posting);
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp(_ => new BankAccountScreenTests.PageApp(() => new Views.ExpensesView(expenses)));
        var window = HostPlatform.Open(builder.Build());
        await BankAccountScreenTests.RunAsync(() => { expenses.Receive(new Messages.SelectedOrganizationChangedMessage(FinancialPostingTests.OrganizationId)); return Task.CompletedTask; });
        await BankAccountScreenTests.UntilAsync(() => expenses.Expenses.Count > 0 && !expenses.IsBusy);
        return (expenses, window);
    }

    /// <summary>
    /// The single expense is selected inside the same run as the command, and any answers go to the
    /// prompts that the command raises.
    /// </summary>
    private static Task SelectedAsync(ExpensesViewModel expenses, Func<Task> command, params string[] answers) =>
        BankAccountScreenTests.RunAsync(() => { expenses.SelectedExpense = expenses.Expenses.Single(); return command(); }, answers);

    /// <summary>
    /// The signed-in member submits the payment, which is stored as Pending. The same member is
    /// then refused both approval and rejection of that submission, even with a reason given at the
    /// prompt.
    /// </summary>
    [Fact]
    public async Task ExpenseIsSubmittedForApprovalAndItsSubmitterCanNeitherApproveNorRejectIt()
    {
        using var backend = new StandInBackend();
        var (app, books) = await SignedInBooksAsync(backend);
        await using var _ = app;
        var paymentId = await AddPaymentAsync(books);
        var (expenses, window) = await OpenPageAsync(books, app.GetRequiredService<AuthService>());
        Task Selected(Func<Task> command, params string[] answers) => SelectedAsync(expenses, command, answers);

        await Selected(() => expenses.SubmitForApprovalCommand.ExecuteAsync(null));
        Assert.Equal("The complete payment was submitted for independent approval.", BankAccountScreenTests.On(() => expenses.OperationStatus.Message));
        await using (var db = await books.Factory.CreateDbContextAsync())
            Assert.Equal("Pending", (await db.ExpenseTransactions.SingleAsync(row => row.ExpenseTransactionId == paymentId)).ApprovalStatus);
        await Selected(() => expenses.ApproveExpenseCommand.ExecuteAsync(null));
        Assert.Equal("The person who submitted this payment cannot approve or reject it.", BankAccountScreenTests.On(() => expenses.OperationStatus.Message));
        await Selected(() => expenses.RejectExpenseCommand.ExecuteAsync(null), "Duplicate invoice");
        Assert.Equal("The person who submitted this payment cannot approve or reject it.", BankAccountScreenTests.On(() => expenses.OperationStatus.Message));
        HostPlatform.Close(window);
    }

    /// <summary>
    /// A payment another member (listed by the administrator, signed in on this install) submitted;
    /// the administrator then signs in again and opens the Expenses page.
    /// </summary>
    private static async Task<(ServiceProvider App, FinancialPostingTests.Books Books, string PaymentId)> SubmittedByAnotherMemberAsync(StandInBackend backend)
    {
        // The administrator adds a listed person, who creates a sign-in. That member signs in,
        // adds a payment and submits it under their own member id, then signs out so the
        // administrator can sign in again.
        var (app, books) = await SignedInBooksAsync(backend);
        var auth = await StandInApp.ListedPersonCreatesSignInAsync(backend, app, "treasurer@charitysync.test");
        Assert.True((await auth.AuthenticateUser("treasurer@charitysync.test", "New-Person-7a", false)).IsSuccess);
        var paymentId = await AddPaymentAsync(books);
        await books.Posting.SubmitExpenseAsync(StandInApp.FirstCharity, paymentId, auth.GetCurrentMemberId()!);
        auth.Logout();
        Assert.True((await auth.AuthenticateUser(StandInApp.AdminEmail, StandInApp.AdminPassword, false)).IsSuccess);
        return (app, books, paymentId);
    }

    /// <summary>
    /// The administrator approves another member's submission from the page. The stored payment
    /// then records Approved and the administrator's member id.
    /// </summary>
    [Fact]
    public async Task ExpenseSubmittedByAnotherMemberIsApprovedFromThePage()
    {
        using var backend = new StandInBackend();
        var (app, books, paymentId) = await SubmittedByAnotherMemberAsync(backend);
        await using var _ = app;
        var (expenses, window) = await OpenPageAsync(books, app.GetRequiredService<AuthService>());

        await SelectedAsync(expenses, () => expenses.ApproveExpenseCommand.ExecuteAsync(null));

        Assert.Equal("The complete payment was independently approved.", BankAccountScreenTests.On(() => expenses.OperationStatus.Message));
        await using var db = await books.Factory.CreateDbContextAsync();
        var payment = await db.ExpenseTransactions.SingleAsync(row => row.ExpenseTransactionId == paymentId);
        Assert.Equal(("Approved", app.GetRequiredService<AuthService>().GetCurrentMemberId()), (payment.ApprovalStatus, payment.ApprovedByMemberId));
        HostPlatform.Close(window);
    }

    /// <summary>
    /// The posting service itself refuses a blank reason. The page's reject, answered with a reason
    /// at the prompt, stores Rejected with that reason as the note.
    /// </summary>
    [Fact]
    public async Task ExpenseSubmittedByAnotherMemberIsRejectedFromThePageWithTheReasonGivenAtThePrompt()
    {
        using var backend = new StandInBackend();
        var (app, books, paymentId) = await SubmittedByAnotherMemberAsync(backend);
        await using var _ = app;
        var (expenses, window) = await OpenPageAsync(books, app.GetRequiredService<AuthService>());
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            books.Posting.DecideExpenseAsync(StandInApp.FirstCharity, paymentId, false, " ", app.GetRequiredService<AuthService>().GetCurrentMemberId()!));

        await SelectedAsync(expenses, () => expenses.RejectExpenseCommand.ExecuteAsync(null), "No receipt attached");

        Assert.Equal("The complete payment was rejected; the explanation is retained in its financial history.", BankAccountScreenTests.On(() => expenses.OperationStatus.Message));
        await using var db = await books.Factory.CreateDbContextAsync();
        var payment = await db.ExpenseTransactions.SingleAsync(row => row.ExpenseTransactionId == paymentId);
        Assert.Equal(("Rejected", "No receipt attached"), (payment.ApprovalStatus, payment.ApprovalNote));
        HostPlatform.Close(window);
    }

    /// <summary>Sends each financial group command and loses the server's reply, as a dropped connection does.</summary>
    private sealed class LostCommandReply(string commandEndpoint) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// The request is really sent first, so the server acts on it. For URIs that start with the
        /// command endpoint (ordinal match), the reply is disposed and an HttpRequestException is
        /// thrown; all other requests get their replies.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            // A null RequestUri yields null, which is not true, so such requests also get their
            // reply.
            if (request.RequestUri?.AbsoluteUri.StartsWith(commandEndpoint, StringComparison.Ordinal) != true)
                return response;
            response.Dispose();
            throw new HttpRequestException("The connection closed before the reply arrived.");
        }
    }

    /// <summary>
    /// The submission reaches the server but its reply is lost. The page warns against submitting a
    /// replacement and lists one saved pending operation, and retrying that saved request confirms
    /// the original.
    /// </summary>
    [Fact]
    public async Task SubmissionWhoseReplyWasLostIsConfirmedByRetryingItsSavedRequest()
    {
        using var backend = new StandInBackend();
        var (app, books) = await SignedInBooksAsync(backend);
        await using var _ = app;
        var paymentId = await AddPaymentAsync(books);
        var options = app.GetRequiredService<IOptions<FirebaseSyncOptions>>();
        // This posting service is built with a gateway whose HttpClient loses the replies from the
        // financial group command endpoint. It is handed to the page as the approvals service.
        var dropped = new FinancialPostingService(books.Factory,
            new FinancialConflictGroupGateway(new HttpClient(new LostCommandReply(options.Value.FinancialGroupCommandEndpoint)), app.GetRequiredService<IFirebaseIdTokenProvider>(), options),
            app.GetRequiredService<ICurrentMemberContext>(), app.GetRequiredService<IFirebaseSyncCoordinator>(), null);
        var (expenses, window) = await OpenPageAsync(books, app.GetRequiredService<AuthService>(), dropped);

        await SelectedAsync(expenses, () => expenses.SubmitForApprovalCommand.ExecuteAsync(null));
        Assert.Contains("do not submit a replacement", BankAccountScreenTests.On(() => expenses.OperationStatus.Message));
        await BankAccountScreenTests.RunAsync(() => expenses.LoadPendingApprovalOperationsCommand.ExecuteAsync(null));
        await BankAccountScreenTests.RunAsync(() => expenses.RetryPendingApprovalCommand.ExecuteAsync(Assert.Single(expenses.PendingApprovalOperations)));

        Assert.Equal("The original saved payment approval was confirmed and its current server records were refreshed.", BankAccountScreenTests.On(() => expenses.OperationStatus.Message));
        Assert.Empty(BankAccountScreenTests.On(() => expenses.PendingApprovalOperations));
        await using var db = await books.Factory.CreateDbContextAsync();
        // The payment ends Pending, as it would after a single submission.
        Assert.Equal("Pending", (await db.ExpenseTransactions.SingleAsync(row => row.ExpenseTransactionId == paymentId)).ApprovalStatus);
        HostPlatform.Close(window);
    }
}
