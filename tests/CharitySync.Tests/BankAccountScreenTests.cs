/*
 * Runs the Bank account page's jobs against real books, driving BankAccountViewModel through the
 * BankAccountView it is bound to, and checking the page as the host renders it. OpenBooksAsync and
 * the other unqualified helpers come from FinancialPostingTests, which is imported statically.
 * CreateViewModel wires every service over the books' one DbContext factory. ShowAsync shows the
 * page in a window of its own through PageApp and HostPlatform.Open, then loads the organisation.
 * All view-model work goes through the host's UI dispatcher: RunAsync runs commands and answers
 * their dialogs at HostConsole, On reads state, and Shown renders the page as text. The tests need
 * HostPlatform.Dispatcher to be set by Install, and each test ends by closing its window.
 */
using System.Diagnostics;
using ClosedXML.Excel;
using CharitySync.Data.Entities;
using CharitySync.Host;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.ViewModels;
using CharitySync.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using static CharitySync.Tests.FinancialPostingTests;

namespace CharitySync.Tests;

/// <summary>
/// The Bank account jobs through the view model as its page binds it: the page is shown in a host
/// window (its dialogs answered at the host's prompt) over the stand-in's first organisation.
/// </summary>
public class BankAccountScreenTests
{
    /// <summary>An application holding the app's colours and styles and showing one page.</summary>
    internal sealed class PageApp : Application
    {
        /// <summary>
        /// Called by CreateWindow rather than held as a page, so every window gets a page built
        /// just for it.
        /// </summary>
        private readonly Func<Page> _page;

        public PageApp(Func<Page> page)
        {
            _page = page;
            // For each path, finds the compiled XAML type whose resource path matches and creates
            // it as a dictionary; Single throws if no type or more than one type matches. Colours
            // are merged before styles.
            foreach (var path in new[] { "Resources/Styles/Colors.xaml", "Resources/Styles/Styles.xaml" })
                Resources.MergedDictionaries.Add((ResourceDictionary)Activator.CreateInstance(typeof(App).Assembly
                    .GetCustomAttributes(typeof(Microsoft.Maui.Controls.Xaml.XamlResourceIdAttribute), false)
                    .Cast<Microsoft.Maui.Controls.Xaml.XamlResourceIdAttribute>().Single(resource => resource.Path == path).Type)!);
        }

        /// <summary>
        /// Reached through IApplication.CreateWindow when HostPlatform.Open asks the app for its
        /// window.
        /// </summary>
        protected override Window CreateWindow(IActivationState? activationState) => new(_page());
    }

    /// <summary>
    /// What a test needs after opening: the view model to drive, the window to render and close,
    /// and the books to read back.
    /// </summary>
    private sealed record Opened(BankAccountViewModel Vm, Window Window, Books Books);

    /// <summary>
    /// The reconciliation service takes the given posting only when it is a
    /// FinancialPostingService, and otherwise takes books.Posting. The adjustment service and the
    /// view model's last argument take the given posting as it is. The accounting control service
    /// always uses books.Posting.
    /// </summary>
    private static BankAccountViewModel CreateViewModel(Books books, IFinancialPostingService posting) =>
        new(new Data.DatabaseContext(books.Factory), new ApplicationDataSessionFactory(books.Factory),
            new FinancialReconciliationService(books.Factory, posting as FinancialPostingService ?? books.Posting),
            new BankStatementImportService(), new FinancialReportExportService(),
            new FinancialAdjustmentService(books.Factory, posting), null, null,
            new FinancialAccountingControlService(books.Factory, books.Posting, books.Posting), posting);

    /// <summary>The page in a window over the books, loaded for the organisation.</summary>
    private static async Task<Opened> OpenAsync(Books books, IFinancialPostingService? posting = null)
    {
        // With no posting given, the books' own posting service is used throughout.
        var vm = CreateViewModel(books, posting ?? books.Posting);
        return new(vm, await ShowAsync(vm), books);
    }

    /// <summary>A page in a host window of its own.</summary>
    internal static Window Open(Func<Page> page)
    {
        // Each call builds a separate MauiApp with its own PageApp, so windows opened by different
        // tests share only the host's dispatcher and Essentials state.
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp(_ => new PageApp(page));
        return HostPlatform.Open(builder.Build());
    }

    /// <summary>
    /// The page as the host shows it, checked for what a user must never see: a list row read as
    /// its type name or record dump, a button without text.
    /// </summary>
    internal static string Shown(Window window)
    {
        // Screen is built and read on the UI thread, where the page's bindings live.
        var shown = On(new Screen(window).Show);
        // A full type name on screen means a row fell back to its type's ToString.
        Assert.DoesNotContain("CharitySync.", shown);
        // " { " is how a record's generated ToString opens its member list.
        Assert.DoesNotContain(" { ", shown);
        // A button rendered with empty text.
        Assert.DoesNotContain("button: \"\"", shown);
        return shown;
    }

    /// <summary>The Bank account page as shown: each section once, so no list is an unnamed builder copy.</summary>
    private static string ShownOnce(Window window)
    {
        var shown = Shown(window);
        // Named lists show as "[Name]: N rows" in the checks below, so text starting "list: " is
        // rejected.
        Assert.DoesNotContain("list: ", shown);
        return shown;
    }

    private static async Task<Window> ShowAsync(BankAccountViewModel vm)
    {
        // The window opens before any data loads, which lets the page see the load as it happens.
        var window = Open(() => new BankAccountView(vm));
        // The message starts the load on the UI thread. A completed task is returned, so RunAsync
        // does not wait for the load; UntilAsync polls for it instead.
        await RunAsync(() => { vm.Receive(new SelectedOrganizationChangedMessage(OrganizationId)); return Task.CompletedTask; });
        // Loading is finished once an account is selected and the view model is no longer busy.
        await UntilAsync(() => vm.SelectedAccount is not null && !vm.IsBusy);
        return window;
    }

    internal static async Task UntilAsync(Func<bool> done)
    {
        // Checks the condition on the UI thread every 25 ms and fails on the 400th wait, so a
        // state that never arrives fails after about ten seconds.
        for (var wait = 0; !HostPlatform.Dispatcher.Invoke(done); wait++)
        {
            Assert.True(wait < 400, "The page did not get there.");
            await Task.Delay(25);
        }
    }

    /// <summary>Runs a page action on the UI thread, giving each dialog it opens the next answer.</summary>
    internal static async Task RunAsync(Func<Task> action, params string[] answers)
    {
        // Invoke blocks only until the action returns its task. Any code after the action's first
        // await keeps running on the UI thread through the dispatcher's synchronisation context,
        // so dialogs opened later are still awaited here.
        var task = HostPlatform.Dispatcher.Invoke(action);
        foreach (var answer in answers)
        {
            // Each answer waits for a question to be open. The test fails, naming the answer, if
            // 400 polls pass or the action finishes without asking, so extra answers are caught.
            for (var wait = 0; HostConsole.OpenQuestions == 0; wait++)
            {
                Assert.True(wait < 400 && !task.IsCompleted, $"No dialog asked for '{answer}'.");
                await Task.Delay(25);
            }
            // The line goes to the oldest open question, so answers are given in the order the
            // dialogs ask.
            HostConsole.Answer(answer);
        }
        // Failures thrown by the action surface here. An action that asks more questions than it
        // has answers stays pending and ends with a timeout after 60 seconds.
        await task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Reads view-model or page state on the UI thread, as the bindings do.
    /// </summary>
    internal static T On<T>(Func<T> read) => HostPlatform.Dispatcher.Invoke(read);

    /// <summary>The one export whose file name matches the pattern.</summary>
    private static string Exported(string pattern) =>
        Assert.Single(Directory.GetFiles(Path.Combine(FileSystem.CacheDirectory, "SensitiveExports"), pattern));

    private static void AssertPdfRenders(string path)
    {
        // A new folder name under the temp path for each render, so runs never read each other's
        // images.
        var output = Path.Combine(Path.GetTempPath(), "charitysync-tests", Guid.NewGuid().ToString("N"));
        // Needs pdftoppm on the PATH. It renders at 30 dpi and writes the first page as the output
        // prefix followed by "-1.png".
        using var render = Process.Start("pdftoppm", ["-png", "-r", "30", path, output])!;
        render.WaitForExit();
        // Exit code zero plus the first page's image shows that the PDF was parsed and drawn.
        Assert.Equal(0, render.ExitCode);
        Assert.True(File.Exists(output + "-1.png"));
    }

    private static async Task<Opened> OpenMonthAsync()
    {
        // The month is a 100 receipt on 3 March and a 40 expense on 5 March, so the bank's net for
        // March is 100 − 40 = 60. That is why the tests that use it save a statement total of 60.
        var books = await OpenBooksAsync();
        await AddIncomeAsync(books, 100m, new DateTime(2026, 3, 3));
        // One allocation of the whole 40 to the books' category and fund.
        await new ExpenseApplicationService(books.Factory).SaveTransactionAsync(new ExpenseTransactionDraft(
            null!, OrganizationId, books.AccountId, new DateTime(2026, 3, 5), "Hardware store", "Repairs", "", false,
            [new ExpenseAllocationDraft(null!, books.CategoryId, books.FundId, 40m, false)]));
        // AsUnsentAsync runs before the page opens, so the view model loads the books as they
        // stand after it.
        await AsUnsentAsync(books);
        return await OpenAsync(books);
    }

    [Fact]
    public async Task AccountsAreAddedAndStatementsEnteredOnThePage()
    {
        // Fresh books with their one Operating account.
        var screen = await OpenAsync(await OpenBooksAsync());
        var vm = screen.Vm;

        // AddAccountCommand is synchronous, so it is wrapped in a completed task.
        await RunAsync(() => { vm.AddAccountCommand.Execute(null); return Task.CompletedTask; });
        // The new row is on screen before its names are typed.
        ShownOnce(screen.Window);
        await RunAsync(() =>
        {
            // The added row is the selected account, so its names are set through the selection.
            var added = vm.SelectedAccount!;
            (added.BankName, added.AccountName) = ("First Bank", "Savings");
            return vm.SaveAccountsCommand.ExecuteAsync(null);
        });
        // A new context from the factory reads what was saved, not what the view model holds.
        await using (var db = await screen.Books.Factory.CreateDbContextAsync())
            Assert.Equal(["Operating", "Savings"], await db.BankAccounts.OrderBy(row => row.AccountName).Select(row => row.AccountName).ToListAsync());
        // Once saved, the picker offers both accounts with Savings selected, and the list shows
        // two rows.
        var settings = ShownOnce(screen.Window);
        Assert.Contains("picker [AccountPicker] Bank account: Savings of [Operating | Savings]", settings);
        Assert.Contains("[AccountsList]: 2 rows", settings);
        Assert.Contains("    label: Savings", settings);
        // The second name differs from "Savings" only in letter case, and the assertion shows that
        // this is refused as a duplicate.
        await RunAsync(() =>
        {
            vm.AddAccountCommand.Execute(null);
            (vm.Accounts.Last().BankName, vm.Accounts.Last().AccountName) = ("Other Bank", "savings");
            return vm.SaveAccountsCommand.ExecuteAsync(null);
        });
        Assert.Equal("Duplicate account name detected: 'savings'. Each account name must be unique per organization.", On(() => vm.StatusMessage));

        // Reloading asks one dialog here, which is answered "1"; RunAsync fails if no dialog asks.
        await RunAsync(() => vm.LoadAsync(), "1");
        await RunAsync(() =>
        {
            vm.SelectedAccount = vm.Accounts.First(account => account.AccountName == "Operating");
            vm.AddStatementCommand.Execute(null);
            vm.SelectedStatement!.StatementStartDate = new DateTime(2026, 3, 1);
            vm.SelectedStatement.CycleDate = new DateTime(2026, 3, 31);
            // The total goes in as text, as the entry gives it, and the assertion below reads back
            // 60 as a number.
            vm.SelectedStatement.StatementTotalText = "60.00";
            return vm.SaveStatementsCommand.ExecuteAsync(null);
        });
        // Exactly one statement cycle exists, holding the end date and the parsed total.
        await using (var db = await screen.Books.Factory.CreateDbContextAsync())
            Assert.Equal((new DateTime(2026, 3, 31), 60m), await db.BankStatementCycles.Select(row => new ValueTuple<DateTime, decimal>(row.CycleDate, row.StatementTotal)).SingleAsync());
        HostPlatform.Close(screen.Window);
    }

    [Fact]
    public async Task MonthIsImportedMatchedFinalisedReopenedAndRecordsUnclearedAndCleared()
    {
        var screen = await OpenMonthAsync();
        var vm = screen.Vm;
        var csv = Path.Combine(FileSystem.AppDataDirectory, "march.csv");
        // One line for each booked entry: the 100 receipt and the 40 expense as −40, on their
        // booked dates.
        await File.WriteAllTextAsync(csv, "Date,Description,Amount\n2026-03-03,Deposit,100.00\n2026-03-05,Hardware store,-40.00\n");
        // An empty amount makes this file fail to import, which the status message shows.
        await File.WriteAllTextAsync(csv + ".blank.csv", "Date,Description,Amount\n2026-03-04,Service charge,\n");
        // The March statement, with the net 60, is saved before importing so the statement lines
        // have a cycle to join.
        await RunAsync(() =>
        {
            vm.AddStatementCommand.Execute(null);
            (vm.SelectedStatement!.StatementStartDate, vm.SelectedStatement.CycleDate, vm.SelectedStatement.StatementTotal) = (new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), 60m);
            return vm.SaveStatementsCommand.ExecuteAsync(null);
        });
        await RunAsync(() => vm.ReviewStatementRecordsCommand.ExecuteAsync(null));

        // The import's file question is answered at HostConsole with the file's path.
        await RunAsync(() => vm.ImportStatementCsvCommand.ExecuteAsync(null), csv + ".blank.csv");
        Assert.StartsWith("The statement file could not be imported.", On(() => vm.OperationStatus.Message));
        await RunAsync(() => vm.ImportStatementCsvCommand.ExecuteAsync(null), csv);
        // Both lines find their booked entries as suggestions.
        Assert.Equal(2, On(() => vm.SuggestedStatementMatchCount));
        var import = ShownOnce(screen.Window);
        Assert.Contains("[StatementMatchesList]: 2 rows", import);
        Assert.Contains("label: Hardware store", import);
        Assert.Contains("label: 2 suggested matches", import);
        await RunAsync(() => vm.ApplyStatementMatchesCommand.ExecuteAsync(null));
        await RunAsync(() => vm.ReviewStatementRecordsCommand.ExecuteAsync(null));
        // With both entries cleared, the statement's 60 equals the cleared 100 − 40, leaving no
        // difference.
        Assert.Equal(0m, On(() => vm.CurrentStatementReview!.Preview.Difference));

        await RunAsync(() => vm.ExportStatementReviewExcelCommand.ExecuteAsync(null));
        using (var review = new XLWorkbook(Exported("statement-review-*.xlsx")))
            Assert.Contains(review.Worksheets.SelectMany(sheet => sheet.CellsUsed()), cell => cell.GetString().Contains("Hardware store"));
        // Finalising asks for one confirmation, answered "1".
        await RunAsync(() => vm.FinalizeReconciliationCommand.ExecuteAsync(null), "1");
        Assert.True(On(() => vm.CurrentStatementReview!.IsReconciled));
        // Reopening asks first for a reason and then for confirmation; the reason is stored on the
        // review.
        await RunAsync(() => vm.ReopenReconciliationCommand.ExecuteAsync(null), "Bank corrected a fee", "1");
        Assert.Equal((false, "Bank corrected a fee"), On(() => (vm.CurrentStatementReview!.IsReconciled, vm.CurrentStatementReview.ReopenReason)));
        await RunAsync(() => vm.ReviewStatementRecordsCommand.ExecuteAsync(null));
        await RunAsync(() =>
        {
            vm.SelectedStatementRecord = vm.VisibleStatementRecords.Single(record => record.Amount == 100m);
            // The command takes the cleared state as the text "false" or "true".
            return vm.SetSelectedRecordClearedCommand.ExecuteAsync("false");
        });
        await RunAsync(() => vm.ReviewStatementRecordsCommand.ExecuteAsync(null));
        // With the receipt uncleared only −40 is cleared, so 60 − (−40) leaves the receipt's 100
        // as the difference.
        Assert.Equal(100m, On(() => vm.CurrentStatementReview!.Preview.Difference));
        await RunAsync(() =>
        {
            vm.SelectedStatementRecord = vm.VisibleStatementRecords.Single(record => record.Amount == 100m);
            return vm.SetSelectedRecordClearedCommand.ExecuteAsync("true");
        });
        await RunAsync(() => vm.ReviewStatementRecordsCommand.ExecuteAsync(null));
        // Clearing it again brings the difference back to zero.
        Assert.Equal(0m, On(() => vm.CurrentStatementReview!.Preview.Difference));

        HostPlatform.Close(screen.Window);
    }

    [Fact]
    public async Task UndepositedReceiptIsAnExceptionThenDepositedWithItsSlipAndReversed()
    {
        var screen = await OpenMonthAsync();
        var vm = screen.Vm;
        // Exceptions are computed before they are read.
        await RunAsync(() => vm.RefreshReconciliationHealthCommand.ExecuteAsync(null));
        // The wider scope is set before the undeposited receipt is looked for among the
        // exceptions.
        await RunAsync(() => { vm.ExceptionScope = "All account history"; return Task.CompletedTask; });
        var undeposited = On(() => vm.VisibleReconciliationExceptions.Single(row => row.Category == "Undeposited"));
        // Reviewing an undeposited exception moves the page to the deposits workspace.
        await RunAsync(() => vm.ReviewExceptionCommand.ExecuteAsync(undeposited));
        Assert.True(On(() => vm.IsDepositsWorkspace));

        await RunAsync(() =>
        {
            // The month's one undeposited receipt is the only candidate.
            vm.DepositCandidates.Single().IsSelected = true;
            vm.DepositBatchDate = new DateTime(2026, 3, 4);
            vm.DepositBatchReference = "Slip 7";
            return vm.CreateDepositBatchCommand.ExecuteAsync(null);
        });
        // The batch carries the slip reference and the 100 receipt's total.
        Assert.Equal(("Slip 7", 100m), On(() => (vm.SelectedDepositBatch!.Reference, vm.SelectedDepositBatch.TotalAmount)));
        // The row shows its date, then its status, then its reference as an entry.
        Assert.Contains("[DepositBatchesList]: 1 rows\n    date: 2026-03-04\n    label: Posted\n    entry: \"Slip 7\"", ShownOnce(screen.Window).ReplaceLineEndings("\n"));
        await RunAsync(() => vm.ExportDepositSlipCommand.ExecuteAsync(null));
        // The slip's file name carries the batch date.
        AssertPdfRenders(Exported("deposit-20260304-*.pdf"));

        // Reversal asks for a reason, then for confirmation.
        await RunAsync(() => vm.ReverseDepositBatchCommand.ExecuteAsync(null), "Wrong slip", "1");
        // Disposed when the test method ends, after the check and the close.
        await using var db = await screen.Books.Factory.CreateDbContextAsync();
        Assert.True((await db.DepositBatches.SingleAsync()).IsReversed);
        HostPlatform.Close(screen.Window);
    }

    [Fact]
    public async Task DepositRowsCannotBeChangedWithoutEditRights()
    {
        var screen = await OpenMonthAsync();
        var vm = screen.Vm;
        await RunAsync(() => vm.ShowWorkspaceCommand.ExecuteAsync("Deposits"));
        // Candidates load after the workspace switch, so the test waits for them.
        await UntilAsync(() => vm.DepositCandidates.Count == 1);
        await RunAsync(() =>
        {
            vm.DepositCandidates.Single().IsSelected = true;
            return vm.CreateDepositBatchCommand.ExecuteAsync(null);
        });
        // Dropping to read access after the batch exists shows how a saved row looks to a reader.
        await RunAsync(() => { vm.Access.AccessLevel = ViewAccessLevel.Read; return Task.CompletedTask; });
        // After the row's date and status: its reference, total and allocation count entries.
        var row = ShownOnce(screen.Window).ReplaceLineEndings("\n").Split("[DepositBatchesList]: 1 rows\n")[1].Split('\n').Skip(2).Take(3);
        Assert.All(row, line => Assert.EndsWith("(disabled)", line));
        HostPlatform.Close(screen.Window);
    }

    [Fact]
    public async Task StatementInterestIsPostedAsAClearedReceipt()
    {
        var books = await OpenBooksAsync();
        await using (var db = await books.Factory.CreateDbContextAsync())
        {
            // A payment method and an income type as the organisation's financial defaults. The
            // interest receipt below is expected to be booked with these defaults and the books'
            // fund.
            var method = new PaymentMethodEntity { Name = "Bank", OrganizationId = OrganizationId };
            var interest = new IncomeTypeEntity { Name = "Bank interest", OrganizationId = OrganizationId };
            db.AddRange(method, interest, new OrganizationFinancialDefaultsEntity
            {
                OrganizationId = OrganizationId, DefaultFundId = books.FundId, DefaultPaymentMethodId = method.PaymentMethodId, DefaultIncomeTypeId = interest.IncomeTypeId
            });
            await db.SaveChangesAsync();
        }
        var screen = await OpenAsync(books);
        var vm = screen.Vm;
        await RunAsync(() =>
        {
            vm.AddStatementCommand.Execute(null);
            (vm.SelectedStatement!.StatementStartDate, vm.SelectedStatement.CycleDate, vm.SelectedStatement.StatementTotal) = (new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), 2.5m);
            vm.SelectedStatement.InterestEarnedText = "2.50";
            return vm.SaveStatementsCommand.ExecuteAsync(null);
        });

        await using (var db = await books.Factory.CreateDbContextAsync())
        {
            var receipt = await db.Incomes.SingleAsync();
            // The receipt is cleared and dated on the cycle's end date, and its transaction id is
            // "interest:" followed by the cycle's id.
            Assert.Equal((2.5m, true, new DateTime(2026, 3, 31), "interest:" + (await db.BankStatementCycles.SingleAsync()).BankStatementCycleId),
                (receipt.Amount, receipt.Cleared, receipt.DonationDate, receipt.TransactionId));
        }
        await RunAsync(() => vm.ReviewStatementRecordsCommand.ExecuteAsync(null));
        Assert.Equal(0m, On(() => vm.CurrentStatementReview!.Preview.Difference));
        HostPlatform.Close(screen.Window);
    }

    [Fact]
    public async Task MatchedDepositIsUnmatchedWholeFromOneOfItsReceiptsAndATransferByItsLeg()
    {
        var books = await OpenBooksAsync();
        // Two receipts of 100 and 50 that go into one deposit of 150.
        var receipts = new[] { await AddIncomeAsync(books, 100m, new DateTime(2026, 3, 3)), await AddIncomeAsync(books, 50m, new DateTime(2026, 3, 3)) };
        await AsUnsentAsync(books);
        await books.Posting.CreateDepositAsync(OrganizationId, books.AccountId, new DateTime(2026, 3, 4), "Slip 9", receipts.Select(row => row.IncomeId), MemberId);
        var savings = new BankAccountEntity { AccountName = "Savings", AccountType = "Savings", BankName = "First Bank", OrganizationId = OrganizationId };
        await using (var db = await books.Factory.CreateDbContextAsync())
        {
            db.BankAccounts.Add(savings);
            await db.SaveChangesAsync();
        }
        // A 50 transfer from Operating to Savings on 10 March.
        await new FinancialAdjustmentService(books.Factory, books.Posting).PostAsync(new FinancialAdjustmentDraft(FinancialAdjustmentType.Transfer,
            OrganizationId, new DateTime(2026, 3, 10), 50m, books.AccountId, savings.BankAccountId, null!, "Move to savings", "Funding savings", MemberId));
        var screen = await OpenAsync(books);
        var vm = screen.Vm;
        var csv = Path.Combine(FileSystem.AppDataDirectory, "march.csv");
        // The bank shows the 150 deposit in one line and the transfer as −50, so the net is 150 −
        // 50 = 100, the statement total saved below.
        await File.WriteAllTextAsync(csv, "Date,Description,Amount\n2026-03-04,Deposit,150.00\n2026-03-10,Move to savings,-50.00\n");
        await RunAsync(() =>
        {
            vm.SelectedAccount = vm.Accounts.Single(account => account.AccountName == "Operating");
            vm.AddStatementCommand.Execute(null);
            (vm.SelectedStatement!.StatementStartDate, vm.SelectedStatement.CycleDate, vm.SelectedStatement.StatementTotal) = (new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), 100m);
            return vm.SaveStatementsCommand.ExecuteAsync(null);
        });
        await RunAsync(() => vm.ImportStatementCsvCommand.ExecuteAsync(null), csv);
        await RunAsync(() => vm.ApplyStatementMatchesCommand.ExecuteAsync(null));
        await RunAsync(() => vm.ReviewStatementRecordsCommand.ExecuteAsync(null));
        Assert.Equal(0m, On(() => vm.CurrentStatementReview!.Preview.Difference));

        await RunAsync(() =>
        {
            // The 100 is one receipt of the 150 deposit, and unmatching it is allowed.
            vm.SelectedStatementRecord = vm.VisibleStatementRecords.Single(record => record.Amount == 100m);
            Assert.True(vm.CanUnmatchSelectedStatementRecord);
            return vm.UnmatchSelectedStatementRecordCommand.ExecuteAsync(null);
        });
        await RunAsync(() => vm.ReviewStatementRecordsCommand.ExecuteAsync(null));
        // The whole deposit is unmatched, not just the 100: only −50 stays cleared, so 100 − (−50)
        // = 150.
        Assert.Equal(150m, On(() => vm.CurrentStatementReview!.Preview.Difference));
        // Both receipts lose their cleared flag and their statement cycle.
        await using (var db = await books.Factory.CreateDbContextAsync())
            Assert.All(await db.Incomes.ToListAsync(), row => Assert.Equal((false, null), (row.Cleared, row.ReconciledBankStatementCycleId)));

        await RunAsync(() =>
        {
            // The transfer is unmatched by its −50 leg on this account.
            vm.SelectedStatementRecord = vm.VisibleStatementRecords.Single(record => record.Amount == -50m);
            return vm.UnmatchSelectedStatementRecordCommand.ExecuteAsync(null);
        });
        await RunAsync(() => vm.ReviewStatementRecordsCommand.ExecuteAsync(null));
        // With nothing cleared, the difference is the full statement total of 100.
        Assert.Equal(100m, On(() => vm.CurrentStatementReview!.Preview.Difference));
        HostPlatform.Close(screen.Window);
    }

    [Fact]
    public async Task DepositLeftPendingIsConfirmedFromItsSavedRequest()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        var factory = app.GetRequiredService<IDbContextFactory<Data.CharitySyncDbContext>>();
        await using (var db = await factory.CreateDbContextAsync())
        {
            var (account, fund) = (new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = OrganizationId }, new FundEntity { Name = "General", OrganizationId = OrganizationId });
            var (method, donorType) = (new PaymentMethodEntity { Name = "Cash", OrganizationId = OrganizationId }, new DonorTypeEntity { Name = "Individual", OrganizationId = OrganizationId });
            db.AddRange(account, fund, method, donorType, new IncomeEntity
            {
                OrganizationId = OrganizationId, BankAccountId = account.BankAccountId, FundId = fund.FundId, PaymentMethodId = method.PaymentMethodId,
                DonorTypeId = donorType.DonorTypeId, Amount = 100m, DonationDate = new DateTime(2026, 3, 3)
            });
            await db.SaveChangesAsync();
        }
        // A sync runs first, so the backend holds the rows that the deposit refers to.
        Assert.True((await app.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync()).Succeeded);
        var posting = (FinancialPostingService)app.GetRequiredService<IFinancialPostingService>();
        var vm = new BankAccountViewModel(app.GetRequiredService<Data.DatabaseContext>(), new ApplicationDataSessionFactory(factory),
            new FinancialReconciliationService(factory, posting), new BankStatementImportService(), new FinancialReportExportService(),
            new FinancialAdjustmentService(factory, posting), app.GetRequiredService<AuthService>(), null, new FinancialAccountingControlService(factory, posting, posting), posting);
        var window = await ShowAsync(vm);
        var options = app.GetRequiredService<IOptions<FirebaseSyncOptions>>().Value;
        var endpoint = options.FinancialGroupCommandEndpoint;
        // The group command goes to a port from StandIn.FreePort. The pending-posting check below
        // requires this call to fail, leaving the deposit's request saved.
        options.FinancialGroupCommandEndpoint = $"http://127.0.0.1:{StandIn.FreePort()}/functions/financialGroupCommand";
        await RunAsync(() => vm.ShowWorkspaceCommand.ExecuteAsync("Deposits"));
        await UntilAsync(() => vm.DepositCandidates.Count == 1);
        await RunAsync(() =>
        {
            vm.DepositCandidates.Single().IsSelected = true;
            return vm.CreateDepositBatchCommand.ExecuteAsync(null);
        });
        // The deposit is kept locally as one pending posting, which is what the retry below uses.
        var saved = On(() => Assert.Single(vm.PendingFinancialPostings));

        // The real endpoint is restored before the retry, so the saved request can reach the
        // backend.
        options.FinancialGroupCommandEndpoint = endpoint;
        // Retrying asks for one confirmation. Afterwards nothing is pending and the batch still
        // totals 100.
        await RunAsync(() => vm.RetryFinancialPostingCommand.ExecuteAsync(saved), "1");
        Assert.Equal((0, 100m, true), On(() => (vm.PendingFinancialPostings.Count, vm.SelectedDepositBatch!.TotalAmount,
            vm.StatusMessage.StartsWith("The original financial posting is confirmed."))));
        HostPlatform.Close(window);
    }

    [Fact]
    public async Task TransferIsPostedReversedAndTheHistoryExported()
    {
        var books = await OpenBooksAsync();
        await using (var db = await books.Factory.CreateDbContextAsync())
        {
            db.BankAccounts.Add(new BankAccountEntity { AccountName = "Savings", AccountType = "Savings", BankName = "First Bank", OrganizationId = OrganizationId });
            await db.SaveChangesAsync();
        }
        await AsUnsentAsync(books);
        var screen = await OpenAsync(books);
        var vm = screen.Vm;
        // The steps run in one UI action because each step depends on the workspace that the step
        // before it shows.
        await RunAsync(async () =>
        {
            vm.SelectedAccount = vm.Accounts.Single(account => account.AccountName == "Operating");
            await vm.ShowWorkspaceCommand.ExecuteAsync("History");
            await vm.ShowAdvancedToolsCommand.ExecuteAsync(null);
            vm.SelectedFinancialAdjustmentType = "Move to another bank";
            (vm.FinancialAdjustmentDate, vm.FinancialAdjustmentAmount) = (new DateTime(2026, 3, 10), 50m);
            vm.FinancialAdjustmentDestinationAccount = vm.Accounts.Single(account => account.AccountName == "Savings");
            (vm.FinancialAdjustmentDescription, vm.FinancialAdjustmentReason) = ("Move to savings", "Funding the savings account");
            await vm.PostFinancialAdjustmentCommand.ExecuteAsync(null);
        });
        // The history row names both accounts, with the source first.
        Assert.Equal("Operating → Savings", On(() => vm.VisibleFinancialAdjustmentHistory.Single().Accounts));
        Assert.Contains("entry: \"Operating → Savings\"", ShownOnce(screen.Window));

        await RunAsync(() =>
        {
            vm.SelectedFinancialAdjustment = vm.VisibleFinancialAdjustmentHistory.Single();
            return vm.ReverseFinancialAdjustmentCommand.ExecuteAsync(null);
        }, "Entered twice");
        // Reversing leaves the original marked Reversed and adds a Reversal row; Order sorts the
        // two statuses alphabetically.
        Assert.Equal(["Reversal", "Reversed"], On(() => vm.VisibleFinancialAdjustmentHistory.Select(row => row.Status).Order().ToList()));

        // Exports only the history rows now visible, to a workbook checked below for the
        // transfer's description.
        await RunAsync(() => vm.ExportFilteredHistoryCommand.ExecuteAsync(null));
        using var history = new XLWorkbook(Exported("account-history-*.xlsx"));
        Assert.Contains(history.Worksheets.SelectMany(sheet => sheet.CellsUsed()), cell => cell.GetString().Contains("Move to savings"));
        HostPlatform.Close(screen.Window);
    }

    [Fact]
    public async Task PeriodIsClosedWhenReadyWithItsLedgerExportedAndReopened()
    {
        var screen = await OpenMonthAsync();
        var vm = screen.Vm;
        await RunAsync(async () =>
        {
            vm.AddStatementCommand.Execute(null);
            (vm.SelectedStatement!.StatementStartDate, vm.SelectedStatement.CycleDate, vm.SelectedStatement.StatementTotal) = (new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), 60m);
            await vm.SaveStatementsCommand.ExecuteAsync(null);
            await vm.ShowWorkspaceCommand.ExecuteAsync("Close books (all accounts)");
            (vm.AccountingPeriodStart, vm.AccountingPeriodEnd) = (new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
            await vm.RefreshPeriodReadinessCommand.ExecuteAsync(null);
        });
        // The statement saved for March is still open, so period readiness counts it on Operating.
        Assert.Equal(1, On(() => vm.PeriodStatementReadiness!.Accounts.Single().OpenStatementCount));
        Assert.Contains("[ReadinessList]: 1 rows\n    label: Operating", ShownOnce(screen.Window).ReplaceLineEndings("\n"));

        await RunAsync(async () =>
        {
            await vm.ShowWorkspaceCommand.ExecuteAsync("Reconcile a month");
            await vm.ReviewStatementRecordsCommand.ExecuteAsync(null);
            // ToList takes a copy first, because clearing a record may rebuild
            // VisibleStatementRecords.
            foreach (var record in vm.VisibleStatementRecords.ToList())
            {
                vm.SelectedStatementRecord = record;
                await vm.SetSelectedRecordClearedCommand.ExecuteAsync("true");
            }
        });
        // Finalising the month leaves no open statement, so the period can be closed.
        await RunAsync(() => vm.FinalizeReconciliationCommand.ExecuteAsync(null), "1");
        await RunAsync(async () =>
        {
            await vm.ShowWorkspaceCommand.ExecuteAsync("Close books (all accounts)");
            await vm.RefreshPeriodReadinessCommand.ExecuteAsync(null);
            // Both ledger exports are named by the period's start and end dates.
            await vm.ExportGeneralLedgerPdfCommand.ExecuteAsync(null);
            await vm.ExportGeneralLedgerExcelCommand.ExecuteAsync(null);
        });
        AssertPdfRenders(Exported("general-ledger-20260301-20260331*.pdf"));
        using (var workbook = new XLWorkbook(Exported("general-ledger-20260301-20260331*.xlsx")))
            Assert.Contains(workbook.Worksheets.SelectMany(sheet => sheet.CellsUsed()), cell => cell.GetString().Contains("Bank: Operating"));

        // Closing asks for a name, then for confirmation.
        await RunAsync(() => vm.CloseAccountingPeriodCommand.ExecuteAsync(null), "March books", "1");
        var closed = On(() => vm.VisiblePeriodCloses.Single());
        Assert.Equal((new DateTime(2026, 3, 31), false), (closed.PeriodEnd, closed.IsReopened));
        await RunAsync(() =>
        {
            vm.SelectedPeriodClose = closed;
            // Reopening asks for one reason.
            return vm.ReopenAccountingPeriodCommand.ExecuteAsync(null);
        }, "Late bank fee");
        Assert.True(On(() => vm.VisiblePeriodCloses.Single().IsReopened));
        HostPlatform.Close(screen.Window);
    }

    [Fact]
    public async Task HelpOpensFromThePage()
    {
        var screen = await OpenAsync(await OpenBooksAsync());
        // A second Screen over the same window, used to send a host command.
        var host = new Screen(screen.Window);
        // Clicking only starts the navigation, so the test waits for the help page's title before
        // reading it.
        HostPlatform.Dispatcher.Invoke(() => host.Run("click Help"));
        await UntilAsync(() => host.Page?.Title == "Account Information Help");
        Assert.Contains("Recommended monthly workflow", On(host.Show));
        HostPlatform.Close(screen.Window);
    }
}
