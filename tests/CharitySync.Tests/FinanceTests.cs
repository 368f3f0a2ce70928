/*
 * Integration tests for the charity bookkeeping services, each run against a new database from
 * DatabaseTests.CreateDatabaseAsync. FinanceTests seeds an organisation, account, budget category
 * and fund. It then runs expense saving, bank statement import and matching, reconciliation
 * previews and health reviews, period readiness and budget lines, and checks the figures each
 * service returns. FinancialPostingTests also signs in through StandIn, links the identity and
 * builds a FinancialPostingService whose commands go through a FinancialConflictGroupGateway,
 * covering deposits, refunds with reversals, and closing and reopening periods.
 * ExpenseApprovalTests runs a signed-in install against StandInBackend to show that a posting left
 * pending while its endpoint is unreachable is completed by the next sync.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace CharitySync.Tests;

/// <summary>
/// These services are built from the context factory alone, with no gateway or member context
/// passed in, so every check here reads and writes only the local database.
/// </summary>
public class FinanceTests
{
    /// <summary>
    /// Holds the factory and the keys of the seeded rows, so each test can open its own short-lived
    /// contexts and refer to the same organisation, account, category and fund.
    /// </summary>
    internal sealed record Books(IDbContextFactory<CharitySyncDbContext> Factory, string OrganizationId, string AccountId, string CategoryId, string FundId);

    private static async Task<Books> CreateBooksAsync()
    {
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        var organization = new OrganizationEntity { Name = "Test charity" };
        // The account, category and fund take the organisation's OrganizationId before anything is
        // saved, so the keys must already be set when the entities are constructed.
        var account = new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = organization.OrganizationId };
        var category = new BudgetCategoryEntity { Name = "Supplies", OrganizationId = organization.OrganizationId };
        var fund = new FundEntity { Name = "General", OrganizationId = organization.OrganizationId };
        await using var db = await factory.CreateDbContextAsync();
        db.AddRange(organization, account, category, fund);
        await db.SaveChangesAsync();
        return new(factory, organization.OrganizationId, account.BankAccountId, category.BudgetCategoryId, fund.FundId);
    }

    /// <summary>
    /// Builds one expense draft with one allocation per amount, each charged to the seeded category
    /// and fund, so Payment(books, date, 40m, 60m) describes a single payment split into a 40 line
    /// and a 60 line.
    /// </summary>
    private static ExpenseTransactionDraft Payment(Books books, DateTime date, params decimal[] amounts) => new(
        null!, books.OrganizationId, books.AccountId, date, "Hardware store", "Repairs", "", false,
        amounts.Select(amount => new ExpenseAllocationDraft(null!, books.CategoryId, books.FundId, amount, false)).ToList());

    /// <summary>
    /// Creates a new donor type and payment method on every call, so repeated calls never share
    /// lookup rows, and returns the entity so callers can compare its IncomeId.
    /// </summary>
    internal static async Task<IncomeEntity> AddIncomeAsync(Books books, decimal amount, DateTime date)
    {
        await using var db = await books.Factory.CreateDbContextAsync();
        var donorType = new DonorTypeEntity { Name = "Individual", OrganizationId = books.OrganizationId };
        var method = new PaymentMethodEntity { Name = "Cash", OrganizationId = books.OrganizationId };
        var income = new IncomeEntity
        {
            OrganizationId = books.OrganizationId, DonorTypeId = donorType.DonorTypeId, PaymentMethodId = method.PaymentMethodId,
            BankAccountId = books.AccountId, FundId = books.FundId, Amount = amount, DonationDate = date, Notes = "Sunday offering"
        };
        db.AddRange(donorType, method, income);
        await db.SaveChangesAsync();
        return income;
    }

    [Fact]
    public async Task ExpensePaymentIsSavedWithItsAllocationsAndClosedPeriodRefusesIt()
    {
        var books = await CreateBooksAsync();
        var expenses = new ExpenseApplicationService(books.Factory);

        // The payment is dated 5 March 2026, before any period is closed.
        var id = await expenses.SaveTransactionAsync(Payment(books, new DateTime(2026, 3, 5), 40m, 60m));

        await using (var db = await books.Factory.CreateDbContextAsync())
        {
            // TotalAmount is summed from the allocations, 40 + 60 = 100, and each allocation
            // becomes its own BudgetExpenses row carrying the payment's bank account.
            Assert.Equal(100m, (await db.ExpenseTransactions.SingleAsync(row => row.ExpenseTransactionId == id)).TotalAmount);
            Assert.Equal(2, await db.BudgetExpenses.CountAsync(row => row.ExpenseTransactionId == id && row.BankAccountId == books.AccountId));
            // The April close is added only after the March save, and the payment attempted below
            // is dated 10 April, inside 1–30 April.
            db.FinancialPeriodCloses.Add(new FinancialPeriodCloseEntity { OrganizationId = books.OrganizationId, PeriodStart = new DateTime(2026, 4, 1), PeriodEnd = new DateTime(2026, 4, 30), Reason = "April" });
            await db.SaveChangesAsync();
        }

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => expenses.SaveTransactionAsync(Payment(books, new DateTime(2026, 4, 10), 25m)));
        // The refusal comes back as an InvalidOperationException whose message names the closed
        // period.
        Assert.Contains("closed accounting period", refused.Message);
        // The count is still 2, the March payment's two allocation rows, so the refused payment
        // wrote nothing.
        Assert.Equal(2, (await expenses.LoadExpensesAsync(books.OrganizationId)).Count);
    }

    [Fact]
    public async Task BankStatementCsvIsMatchedToTheBooksAndTheMonthIsReviewed()
    {
        var books = await CreateBooksAsync();
        var income = await AddIncomeAsync(books, 100m, new DateTime(2026, 3, 3));
        var paymentId = await new ExpenseApplicationService(books.Factory).SaveTransactionAsync(Payment(books, new DateTime(2026, 3, 5), 40m));
        var reconciliation = new FinancialReconciliationService(books.Factory);
        // The CSV has three rows: a 100 deposit on 3 March, a negative 40 payment on 5 March, and
        // a 2 fee with no counterpart in the books.
        var document = new BankStatementImportService().Analyze(
            "Date,Description,Amount\n2026-03-03,Deposit,100.00\n2026-03-05,Hardware store,-40.00\n2026-03-06,Service fee,-2.00\n", "march.csv");

        var suggestions = await reconciliation.SuggestStatementMatchesAsync(books.OrganizationId, books.AccountId, document.Rows);

        // Suggestions are compared in statement row order. The deposit matches the 100 income of
        // the same date, the -40 matches the 40 payment, and the fee gets None with a null id.
        Assert.Equal([(StatementMatchKind.IncomeTransaction, income.IncomeId), (StatementMatchKind.ExpenseTransaction, paymentId), (StatementMatchKind.None, null)],
            suggestions.Select(item => (item.MatchKind, item.MatchId)));
        Assert.Equal("High", suggestions[0].Confidence);

        // Once both items are cleared, the month's review balances them against the statement.
        var cycle = new BankStatementCycleEntity { OrganizationId = books.OrganizationId, BankAccountId = books.AccountId, StatementStartDate = new DateTime(2026, 3, 1), CycleDate = new DateTime(2026, 3, 31), StatementTotal = 58m };
        // The cycle above covers March with a statement total of 58, which is 100 − 40 − 2 as the
        // bank recorded it.
        await using (var db = await books.Factory.CreateDbContextAsync())
        {
            db.BankStatementCycles.Add(cycle);
            // ExecuteUpdateAsync writes the Cleared flags straight to the database without change
            // tracking, while the cycle insert waits for SaveChangesAsync, so all three are stored
            // before PreviewAsync runs.
            await db.Incomes.Where(row => row.IncomeId == income.IncomeId).ExecuteUpdateAsync(row => row.SetProperty(item => item.Cleared, true));
            await db.BudgetExpenses.Where(row => row.ExpenseTransactionId == paymentId).ExecuteUpdateAsync(row => row.SetProperty(item => item.Cleared, true));
            await db.SaveChangesAsync();
        }
        var preview = await reconciliation.PreviewAsync(books.OrganizationId, cycle.BankStatementCycleId);
        // The book balance is cleared income minus cleared expenses, 100 − 40 = 60. The difference
        // is the statement total minus that balance, 58 − 60 = −2, which is the unmatched fee.
        Assert.Equal((100m, 40m, 60m, -2m), (preview.ClearedIncome, preview.ClearedExpenses, preview.BookEndingBalance, preview.Difference));
    }

    [Fact]
    public void OfxAmountsKeepTheirDecimalsUnderACommaCulture()
    {
        // The current culture is saved here and restored in finally, so a failed assertion cannot
        // leave de-DE in place for later code on the same thread.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE uses a comma as the decimal separator and a dot for grouping, so parsing "-40.00"
        // by the current culture would misread the dot.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var document = new BankStatementImportService().Analyze(
                "<OFX><BANKTRANLIST><STMTTRN><DTPOSTED>20260305<TRNAMT>-40.00<NAME>Hardware store</STMTTRN>"
                + "<STMTTRN><DTPOSTED>20260306<TRNAMT>-2,50<NAME>Service fee</STMTTRN></BANKTRANLIST></OFX>", "march.ofx");
            // Both notations must keep their decimals, in file order: the dotted -40.00 becomes
            // -40 and the comma form -2,50 becomes -2.5.
            Assert.Equal([-40m, -2.5m], document.Rows.Select(row => row.Amount));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task UndepositedIncomeIsListedInTheReconciliationHealthReview()
    {
        var books = await CreateBooksAsync();
        // No deposit is created for this income.
        var income = await AddIncomeAsync(books, 75m, new DateTime(2026, 1, 10));

        var review = await new FinancialReconciliationService(books.Factory).LoadHealthReviewAsync(books.OrganizationId, books.AccountId, new DateTime(2026, 3, 1));

        var item = Assert.Single(review.Exceptions);
        // AgeDays runs from the donation date to the review date: 21 days to 31 January, 28 in
        // February and 1 more to 1 March gives 50.
        Assert.Equal((ReconciliationExceptionKind.UndepositedIncome, income.IncomeId, 75m, 50), (item.Kind, item.RecordId, item.Amount, item.AgeDays));
    }

    [Fact]
    public async Task OldAdjustmentLeavesTheHealthReviewOnceReconciled()
    {
        var books = await CreateBooksAsync();
        // Both transfers leave the seeded account as their source. Only the second is marked
        // SourceCleared and tied to a statement cycle id.
        var open = new FinancialAdjustmentEntity { OrganizationId = books.OrganizationId, AdjustmentType = "Transfer", Amount = 20m, EffectiveDate = new DateTime(2026, 1, 10), SourceBankAccountId = books.AccountId, Description = "To savings" };
        var reconciled = new FinancialAdjustmentEntity { OrganizationId = books.OrganizationId, AdjustmentType = "Transfer", Amount = 30m, EffectiveDate = new DateTime(2026, 1, 12), SourceBankAccountId = books.AccountId, Description = "To savings", SourceCleared = true, SourceReconciledBankStatementCycleId = "january" };
        await using (var db = await books.Factory.CreateDbContextAsync())
        {
            db.FinancialAdjustments.AddRange(open, reconciled);
            await db.SaveChangesAsync();
        }

        var review = await new FinancialReconciliationService(books.Factory).LoadHealthReviewAsync(books.OrganizationId, books.AccountId, new DateTime(2026, 3, 1));

        var item = Assert.Single(review.Exceptions);
        // The open transfer is reported as −20, money out of the source account, and the
        // reconciled 30 transfer does not appear.
        Assert.Equal((ReconciliationExceptionKind.StaleFinancialAdjustment, open.FinancialAdjustmentId, -20m), (item.Kind, item.RecordId, item.Amount));
    }

    [Fact]
    public async Task PeriodIsNotReadyToCloseUntilItsStatementIsReconciled()
    {
        var books = await CreateBooksAsync();
        var controls = new FinancialAccountingControlService(books.Factory);
        var (start, end) = (new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));

        // With no statement cycles at all, the period is not ready.
        Assert.False((await controls.LoadPeriodStatementReadinessAsync(books.OrganizationId, start, end)).IsReady);
        await using (var db = await books.Factory.CreateDbContextAsync())
        {
            // This cycle ends on 15 March, which leaves 16–31 March uncovered even though the
            // cycle is reconciled.
            db.BankStatementCycles.Add(new BankStatementCycleEntity { OrganizationId = books.OrganizationId, BankAccountId = books.AccountId, StatementStartDate = start, CycleDate = new DateTime(2026, 3, 15), IsReconciled = true });
            await db.SaveChangesAsync();
        }
        var partial = await controls.LoadPeriodStatementReadinessAsync(books.OrganizationId, start, end);
        // Accounts holds one entry for the single seeded account, and its Detail gives the reason
        // it is not ready.
        Assert.Equal((false, "Statement dates have a gap or overlap"), (partial.IsReady, partial.Accounts.Single().Detail));
        await using (var db = await books.Factory.CreateDbContextAsync())
        {
            // This cycle starts on 16 March, the day after the first one ends, so the two cycles
            // meet without gap or overlap and reach the period end.
            db.BankStatementCycles.Add(new BankStatementCycleEntity { OrganizationId = books.OrganizationId, BankAccountId = books.AccountId, StatementStartDate = new DateTime(2026, 3, 16), CycleDate = end, IsReconciled = true });
            await db.SaveChangesAsync();
        }
        Assert.True((await controls.LoadPeriodStatementReadinessAsync(books.OrganizationId, start, end)).IsReady);
    }

    [Fact]
    public async Task BudgetLinesCarryTheYearsSpendingInTheirCategory()
    {
        var books = await CreateBooksAsync();
        // The 40 payment dated 5 March 2026 falls inside the budget year queried below.
        await new ExpenseApplicationService(books.Factory).SaveTransactionAsync(Payment(books, new DateTime(2026, 3, 5), 40m));
        await using (var db = await books.Factory.CreateDbContextAsync())
        {
            // The annual budget of 1200 sits on the same category the payment was charged to.
            db.BudgetItems.Add(new BudgetItemEntity { OrganizationId = books.OrganizationId, BudgetCategoryId = books.CategoryId, Category = "Supplies", Year = 2026, FrequencyPaid = "Annual", BudgetAnnualAmount = 1200m });
            await db.SaveChangesAsync();
        }

        // LoadAsync takes the year, then the date range, then the organisation.
        var line = Assert.Single(await new BudgetApplicationService(books.Factory).LoadAsync(2026, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), books.OrganizationId));

        // ExpenseYTD picks up the 40 allocation, and UnderOver is budget minus spending, 1200 − 40
        // = 1160.
        Assert.Equal((40m, 1160m), (line.ExpenseYTD, line.UnderOver));
    }
}

public class FinancialPostingTests
{
    /// <summary>
    /// These fixed ids are used by every test in this class and by SignedInMember, so local rows,
    /// the current member and every posting call name the same pair.
    /// </summary>
    internal const string OrganizationId = "01J9ZQ3T5C8M0R6G2V4XK7D1A0", MemberId = "01J9ZQ3T5C8M0R6G2V4XK7D1B1";

    private sealed class SignedInMember : ICurrentMemberContext
    {
        /// <summary>
        /// Always reports the fixed MemberId as the current member to the posting service.
        /// </summary>
        public string? MemberId => FinancialPostingTests.MemberId;
    }

    /// <summary>
    /// Like FinanceTests.Books, but it carries the posting service and no organisation id, since
    /// the organisation is the fixed constant.
    /// </summary>
    internal sealed record Books(IDbContextFactory<CharitySyncDbContext> Factory, FinancialPostingService Posting, string AccountId, string CategoryId, string FundId);

    /// <summary>The stand-in's first organisation, signed in as its administrator, with one account.</summary>
    internal static async Task<Books> OpenBooksAsync()
    {
        var (factory, _) = await DatabaseTests.CreateDatabaseAsync();
        var standIn = await StandIn.GetAsync();
        // This session is used first to link the identity and then by the gateway below, so the
        // link is in place before any posting is sent.
        var session = await standIn.SignInAsync();
        await new FirebaseIdentityLinkService(StandIn.Http, session, standIn.Options()).LinkCurrentUserAsync();
        var account = new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = OrganizationId };
        var category = new BudgetCategoryEntity { Name = "Supplies", OrganizationId = OrganizationId };
        var fund = new FundEntity { Name = "General", OrganizationId = OrganizationId };
        await using (var db = await factory.CreateDbContextAsync())
        {
            // The organisation is inserted with the fixed OrganizationId instead of a generated
            // key.
            db.AddRange(new OrganizationEntity { OrganizationId = OrganizationId, Name = "First Charity" }, account, category, fund);
            await db.SaveChangesAsync();
        }
        // Commands go through a FinancialConflictGroupGateway on StandIn.Http with the same
        // session, and the acting member comes from SignedInMember.
        var posting = new FinancialPostingService(factory, new FinancialConflictGroupGateway(StandIn.Http, session, standIn.Options()),
            new SignedInMember(), new FirebaseSyncCoordinator(), null);
        return new(factory, posting, account.BankAccountId, category.BudgetCategoryId, fund.FundId);
    }

    /// <summary>
    /// Local records not yet on the server and with no queued change: a posting's command creates
    /// them there at their first version.
    /// </summary>
    internal static async Task AsUnsentAsync(Books books)
    {
        await using var db = await books.Factory.CreateDbContextAsync();
        // These updates run on the database at once over every row, so they affect only records
        // added before the call. The tests therefore call this after seeding income and before
        // posting.
        await db.SyncOutboxMessages.ExecuteUpdateAsync(row => row.SetProperty(item => item.ProcessedUtc, 1L));
        // Only incomes, expense transactions and budget expenses lose their Version; other tables
        // keep theirs.
        await db.Incomes.ExecuteUpdateAsync(row => row.SetProperty(item => item.Version, (int?)null));
        await db.ExpenseTransactions.ExecuteUpdateAsync(row => row.SetProperty(item => item.Version, (int?)null));
        await db.BudgetExpenses.ExecuteUpdateAsync(row => row.SetProperty(item => item.Version, (int?)null));
    }

    /// <summary>
    /// Same as FinanceTests.AddIncomeAsync, but for the fixed organisation and without notes.
    /// </summary>
    internal static async Task<IncomeEntity> AddIncomeAsync(Books books, decimal amount, DateTime date)
    {
        await using var db = await books.Factory.CreateDbContextAsync();
        var donorType = new DonorTypeEntity { Name = "Individual", OrganizationId = OrganizationId };
        var method = new PaymentMethodEntity { Name = "Cash", OrganizationId = OrganizationId };
        var income = new IncomeEntity { OrganizationId = OrganizationId, DonorTypeId = donorType.DonorTypeId, PaymentMethodId = method.PaymentMethodId, BankAccountId = books.AccountId, FundId = books.FundId, Amount = amount, DonationDate = date };
        db.AddRange(donorType, method, income);
        await db.SaveChangesAsync();
        return income;
    }

    [Fact]
    public async Task SavedDepositRequestIsCheckedAsAcceptedWithoutBeingSentAgain()
    {
        var books = await OpenBooksAsync();
        var income = await AddIncomeAsync(books, 80m, new DateTime(2026, 3, 1));
        await AsUnsentAsync(books);
        // The deposit takes the 80 income by id and is dated the day after the gift.
        var deposit = await books.Posting.CreateDepositAsync(OrganizationId, books.AccountId, new DateTime(2026, 3, 2), "Slip 2", [income.IncomeId], MemberId);
        string commandId;
        await using (var db = await books.Factory.CreateDbContextAsync())
            commandId = (await db.FinancialGroupCommands.SingleAsync(row => row.GroupId == deposit.GroupId)).CommandId;

        var review = await books.Posting.ReviewSavedOperationOutcomeAsync(OrganizationId, MemberId, commandId);

        // A saved command reviews as Accepted, carries the same id and has a commit time.
        Assert.Equal(("Accepted", commandId), (review.Outcome, review.CommandId));
        Assert.NotNull(review.CommittedAtUtc);
        // An id with no saved command comes back as Unproven rather than throwing.
        var unknown = await books.Posting.ReviewSavedOperationOutcomeAsync(OrganizationId, MemberId, "no-such-command");
        Assert.Equal("Unproven", unknown.Outcome);
    }

    [Fact]
    public async Task DonorRefundOfTheWholeGiftIsReversed()
    {
        var books = await OpenBooksAsync();
        var income = await AddIncomeAsync(books, 100m, new DateTime(2026, 3, 1));
        await AsUnsentAsync(books);
        // The refund amount equals the whole 100 gift, and the draft names that income by its id.
        var refund = await books.Posting.PostAdjustmentAsync(new FinancialAdjustmentDraft(FinancialAdjustmentType.DonorRefund, OrganizationId,
            new DateTime(2026, 3, 5), 100m, books.AccountId, null!, income.IncomeId, "Refund", "Gift returned to the donor", MemberId));

        // Reversing one day later creates an adjustment that points back to the refund through
        // ReversesFinancialAdjustmentId.
        var reversal = await books.Posting.ReverseAdjustmentAsync(OrganizationId, refund.FinancialAdjustmentId, new DateTime(2026, 3, 6), "Refunded in error", MemberId);

        Assert.Equal(refund.FinancialAdjustmentId, reversal.ReversesFinancialAdjustmentId);
    }

    [Fact]
    public async Task PeriodIsClosedOnlyWhenReadyAndCanBeReopened()
    {
        var books = await OpenBooksAsync();
        // The posting service is passed for both of the last two constructor parameters.
        var controls = new FinancialAccountingControlService(books.Factory, books.Posting, books.Posting);
        var (start, end) = (new DateTime(2026, 2, 1), new DateTime(2026, 2, 28));
        await AsUnsentAsync(books);

        // With no statement for February, the close is refused, and the message mentions a
        // statement in any letter case.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => controls.ClosePeriodAsync(OrganizationId, start, end, "February books", MemberId));
        Assert.Contains("statement", refused.Message, StringComparison.OrdinalIgnoreCase);
        // This one cycle spans the whole period, 1–28 February.
        var cycle = new BankStatementCycleEntity { OrganizationId = OrganizationId, BankAccountId = books.AccountId, StatementStartDate = start, CycleDate = end };
        await books.Posting.SaveStatementAsync(OrganizationId, cycle);
        // Finalizing comes after the save because it takes the saved cycle's id, and only after
        // both steps does the close below succeed.
        await books.Posting.FinalizeStatementAsync(OrganizationId, cycle.BankStatementCycleId);

        var close = await controls.ClosePeriodAsync(OrganizationId, start, end, "February books", MemberId);
        Assert.False(close.IsReopened);
        // Reopening keeps the close row: LoadPeriodClosesAsync still returns exactly one, now
        // flagged as reopened.
        await controls.ReopenPeriodAsync(OrganizationId, close.FinancialPeriodCloseId, "Late invoice", MemberId);
        Assert.True((await controls.LoadPeriodClosesAsync(OrganizationId)).Single().IsReopened);
    }
}

/// <summary>
/// Payment approval between two members of the stand-in's first organisation on one install: a
/// listed person submits, the administrator decides.
/// </summary>
public sealed class ExpenseApprovalTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets its own
    /// StandInBackend, released in Dispose once the test is over.
    /// </summary>
    private readonly StandInBackend _backend = new();

    public void Dispose() => _backend.Dispose();

    [Fact]
    public async Task PostingLeftPendingWhileTheServerWasUnreachableIsSentByTheNextSync()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        var (accountId, categoryId, fundId) = await AddBooksAsync(factory);
        var paymentId = await new ExpenseApplicationService(factory).SaveTransactionAsync(new ExpenseTransactionDraft(
            null!, StandInApp.FirstCharity, accountId, new DateTime(2026, 3, 5), "Hardware store", "Repairs", "", false,
            [new ExpenseAllocationDraft(null!, categoryId, fundId, 40m, false)]));
        var sync = app.GetRequiredService<IRemoteSyncMonitorService>();
        // The first sync must succeed before the offline submission is attempted.
        Assert.True((await sync.SynchronizeNowAsync()).Succeeded);
        // Only the command endpoint is overridden, pointing at a loopback port taken from
        // StandIn.FreePort().
        var unreachable = Options.Create(new FirebaseSyncOptions { FinancialGroupCommandEndpoint = $"http://127.0.0.1:{StandIn.FreePort()}/functions/financialGroupCommand" });
        // This second posting service shares the app's database, HttpClient, token provider,
        // member context and sync coordinator, and differs only in its gateway options.
        var offline = new FinancialPostingService(factory, new FinancialConflictGroupGateway(app.GetRequiredService<HttpClient>(), app.GetRequiredService<IFirebaseIdTokenProvider>(), unreachable),
            app.GetRequiredService<ICurrentMemberContext>(), app.GetRequiredService<IFirebaseSyncCoordinator>(), null);
        var memberId = app.GetRequiredService<AuthService>().GetCurrentMemberId()!;
        // With the endpoint unreachable, submission throws FinancialPostingPendingException, and
        // the rest of the test checks that the request is still completed later.
        await Assert.ThrowsAsync<FinancialPostingPendingException>(() => offline.SubmitExpenseAsync(StandInApp.FirstCharity, paymentId, memberId));

        // This sync runs through the app's own services, which keep the normal command endpoint.
        Assert.True((await sync.SynchronizeNowAsync()).Succeeded);

        await using var db = await factory.CreateDbContextAsync();
        // After that sync the payment is pending approval and records the submitting member.
        Assert.Equal(("Pending", memberId), await db.ExpenseTransactions.Where(row => row.ExpenseTransactionId == paymentId)
            .Select(row => ValueTuple.Create(row.ApprovalStatus, row.SubmittedByMemberId)).SingleAsync());
        // The only group command now has CompletedUtc set.
        Assert.NotNull((await db.FinancialGroupCommands.SingleAsync()).CompletedUtc);
    }

    /// <summary>
    /// Adds an account, category and fund for StandInApp.FirstCharity; unlike the other seeding
    /// helpers, it adds no organisation row.
    /// </summary>
    private static async Task<(string AccountId, string CategoryId, string FundId)> AddBooksAsync(IDbContextFactory<CharitySyncDbContext> factory)
    {
        await using var db = await factory.CreateDbContextAsync();
        var account = new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = StandInApp.FirstCharity };
        var category = new BudgetCategoryEntity { Name = "Supplies", OrganizationId = StandInApp.FirstCharity };
        var fund = new FundEntity { Name = "General", OrganizationId = StandInApp.FirstCharity };
        db.AddRange(account, category, fund);
        await db.SaveChangesAsync();
        return (account.BankAccountId, category.BudgetCategoryId, fund.FundId);
    }
}
