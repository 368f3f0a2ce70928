/*
 * Drives the data administration view model the way its page does, on an install signed in to
 * StandInBackend as the administrator, so commands run against a real local database and a backend
 * the tests can also call directly. Each test builds the install, lets OpenAsync assemble the view
 * model from concrete services plus the app's container, and then runs commands in the order a
 * person would click them. Answers approves every modal dialog, so no command waits for input. The
 * checks read status text, view-model collections and the database itself, and some tests open a
 * second install on the same backend to see what reached it.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Host;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.Tests;

/// <summary>
/// The Data administration page's view model, as the page binds it, on an install signed in to
/// the stand-in backend as its administrator. Only the modal dialogs are answered in code.
/// </summary>
public class AdminViewModelTests
{
    /// <summary>
    /// One object answers all three dialog services, so every confirmation, choice and password
    /// prompt the view model raises is accepted at once without any window.
    /// </summary>
    private sealed class Answers : IAdminActionConfirmationService, IConfirmationDialogService, IPortableRecoveryPasswordDialogService
    {
        /// <summary>
        /// The required phrase is ignored; the confirmation carries the administrator password,
        /// which is what lets guarded actions such as reset or role changes go ahead.
        /// </summary>
        public Task<AdminActionConfirmation> RequestAsync(string title, string warning, string requiredPhrase, string confirmButtonText = "", CancellationToken cancellationToken = default)
            => Task.FromResult(new AdminActionConfirmation(StandInApp.AdminPassword));
        public Task<bool> ConfirmAsync(string title, string message, string confirmText = "Continue", string cancelText = "Cancel") => Task.FromResult(true);
        /// <summary>
        /// Any dialog that offers options gets its first option back; an empty choices array would
        /// throw here instead of returning.
        /// </summary>
        public Task<string> ChooseAsync(string title, string message, string cancelText, params string[] choices) => Task.FromResult(choices[0]);
        /// <summary>
        /// New and existing password prompts return the same text, so a recovery package protected
        /// during a test can be reopened with the password it was given.
        /// </summary>
        public Task<string?> RequestNewPasswordAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>("correct horse battery");
        public Task<string?> RequestExistingPasswordAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>("correct horse battery");
    }

    /// <summary>
    /// ActivatorUtilities fills each constructor parameter from the explicit arguments whose type
    /// fits it and resolves every other parameter from the app's container. The sessions factory
    /// and key provider are shared by the backup, catalog and recovery services so that all of them
    /// work on the same database and key.
    /// </summary>
    private static async Task<AdminDataExplorerViewModel> OpenAsync(ServiceProvider app)
    {
        // AppInfo.Current has to be set before any service built below reads the app's details.
        AdminPlatform.Use();
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        var sessions = new ApplicationDataSessionFactory(factory);
        var keys = app.GetRequiredService<IDatabaseEncryptionKeyProvider>();
        var backups = new VerifiedDatabaseBackupService(sessions, keys);
        var answers = new Answers();
        // The same Answers instance is passed three times, once for each dialog interface the
        // constructor takes.
        var vm = ActivatorUtilities.CreateInstance<AdminDataExplorerViewModel>(app,
            new DatabaseContext(factory), (IApplicationDataSessionFactory)sessions, (ISyncOutboxService)new SyncOutboxService(factory),
            (ISeedPackService)new SeedPackService(factory), (IAdminActionConfirmationService)answers, (IConfirmationDialogService)answers,
            (IPortableRecoveryPasswordDialogService)answers, (IVerifiedDatabaseBackupService)backups,
            (IAdminBackupCatalogService)new AdminBackupCatalogService(sessions, keys, backups),
            (IPortableRecoveryPackageService)new PortableRecoveryPackageService(sessions, keys, backups),
            (IApplicationDiagnosticsService)new ApplicationDiagnosticsService(new JsonFileLoggerProvider(Path.Combine(FileSystem.AppDataDirectory, "Logs"))),
            (IAdminHealthService)ActivatorUtilities.CreateInstance<AdminHealthService>(app, new UnavailableFirebaseAppCheckTokenProvider()),
            (IAdminUserDirectoryService)new AdminUserDirectoryService(factory),
            (IAdminDataIntegrityService)new AdminDataIntegrityService(factory),
            (IFirebaseSyncUsageAdministrationService)ActivatorUtilities.CreateInstance<FirebaseSyncUsageAdministrationService>(app),
            (IFirebaseMemberIdentityService)ActivatorUtilities.CreateInstance<FirebaseMemberIdentityService>(app),
            (IFirebaseSyncService)ActivatorUtilities.CreateInstance<FirebaseSyncService>(app, (ISyncOutboxService)new SyncOutboxService(factory),
                (IFirebaseScopedPayloadBuilder)ActivatorUtilities.CreateInstance<FirebaseScopedPayloadBuilder>(app),
                (IFirebaseGenerationPublisher)ActivatorUtilities.CreateInstance<FirebaseGenerationPublisher>(app)),
            (IFinancialConflictGroupResolutionService)ActivatorUtilities.CreateInstance<FinancialConflictGroupResolutionService>(app));
        // The view model's access is refreshed for the first charity before it is returned, so
        // every command in a test runs against that organization.
        await vm.Access.RefreshAsync(StandInApp.FirstCharity);
        return vm;
    }

    /// <summary>
    /// Waits up to 100 × 50 ms = 5 s for the status to end with "rows loaded."; when that time runs
    /// out it simply returns, and the test's later asserts fail instead.
    /// </summary>
    private static async Task OpenTableAsync(AdminDataExplorerViewModel vm, string table)
    {
        await vm.ForceReloadAsync();
        vm.SelectedTable = table;
        // A null status counts as not loaded yet, because the null-conditional call yields null
        // and null != true.
        for (var wait = 0; wait < 100 && vm.StatusMessage?.EndsWith("rows loaded.") != true; wait++)
            await Task.Delay(50);
    }

    /// <summary>
    /// Opens the real view over the view model, clicks the sync usage tab and checks the rendered
    /// list against the view model's own rows.
    /// </summary>
    [Fact]
    public async Task SyncUsageRowsNameEachAccountAndItsRequestsToday()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        var vm = await OpenAsync(app);
        var window = BankAccountScreenTests.Open(() => new Views.AdminDataExplorerView(vm));

        // Screen touches UI controls, so it runs on the UI thread; Invoke blocks until the click
        // has been handled.
        HostPlatform.Dispatcher.Invoke(() => new Screen(window).Run("click TabSyncUsageBtn"));
        await BankAccountScreenTests.UntilAsync(() => new Screen(window).Show().Contains("Requests today: "));
        // Line endings are normalised so that the expected text below, written with "\n", matches
        // on every OS.
        var shown = BankAccountScreenTests.Shown(window).ReplaceLineEndings("\n");
        var admin = vm.SyncUsageUsers.Single(user => user.Email == StandInApp.AdminEmail);
        // The list is expected to render as a header with its row count, followed by
        // four-space-indented labels for the administrator's account name and today's request
        // count.
        Assert.Contains($"[SyncUsageUsersList]: {vm.SyncUsageUsers.Count} rows\n    label: {admin.AccountName}\n    label: Requests today: {admin.TodayRequestsText}", shown);
        HostPlatform.Close(window);
    }

    [Fact]
    public async Task AdministratorEditsARowAddsAnOrganizationAndResetsTheDatabase()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        var vm = await OpenAsync(app);
        await OpenTableAsync(vm, "Organizations");

        // At this point only the first charity exists, so Single selects its row; a second
        // organization would make this throw.
        vm.SelectedItem = vm.Items.Single();
        // The value is set through the PropertyInfo, the same way the page edits any column of a
        // row.
        vm.SetPropertyValue(typeof(OrganizationEntity).GetProperty(nameof(OrganizationEntity.City))!, "York");
        await vm.SaveItemCommand.ExecuteAsync(null);
        vm.NewOrgName = "Second charity";
        await vm.AddOrganizationCommand.ExecuteAsync(null);
        await vm.RefreshCommand.ExecuteAsync(null);
        // The rows are captured after the refresh and before cleanup and reset, because the reset
        // empties the table these rows come from.
        var shown = vm.Items.Select(item => (OrganizationEntity)item.Instance).ToList();
        await vm.CleanupLocalDataCommand.ExecuteAsync(null);
        // The cleanup status is saved here because the reset command that follows overwrites
        // StatusMessage.
        var cleanup = vm.StatusMessage;
        await vm.ResetDatabaseCommand.ExecuteAsync(null);

        Assert.Equal("York", shown.Single(o => o.OrganizationId == StandInApp.FirstCharity).City);
        Assert.Contains(shown, o => o.Name == "Second charity");
        Assert.Equal("Local cleanup complete.", cleanup);
        Assert.StartsWith("Database recreated empty.", vm.StatusMessage);
        // A fresh context reads the database directly, so the final check does not depend on
        // anything the view model has cached.
        await using var db = await app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>().CreateDbContextAsync();
        Assert.Empty(await db.Organizations.ToListAsync());
    }

    /// <summary>
    /// Covers the user directory, dead letters, synchronization and the push of all data in one
    /// sequence, each command relying on the state left by the previous one.
    /// </summary>
    [Fact]
    public async Task AdministratorGrantsApplicationAdministratorRequeuesFailedWorkSynchronizesAndPushesEverything()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        await using (var db = await factory.CreateDbContextAsync())
        {
            // A second member with a primary email and an approved membership in the first charity
            // becomes the account that the administrator promotes.
            var helper = new MemberEntity { FirstName = "Second", LastName = "Helper" };
            db.Members.Add(helper);
            db.EmailAddresses.Add(new EmailAddressEntity { MemberId = helper.MemberId, Email = "helper@charitysync.test", IsPrimary = true });
            db.OrganizationMemberships.Add(new OrganizationMembershipEntity { OrganizationId = StandInApp.FirstCharity, MemberId = helper.MemberId, Status = OrganizationMembershipStatus.Approved });
            await db.SaveChangesAsync();
            // Every outbox row, including those the save above just queued, is given an attempt
            // count of 5, so the dead-letter list marks them as needing attention.
            await db.SyncOutboxMessages.ExecuteUpdateAsync(update => update.SetProperty(message => message.AttemptCount, 5));
        }
        // Generation publishing is switched on before OpenAsync creates the sync services that
        // read these options.
        app.GetRequiredService<IOptions<FirebaseSyncOptions>>().Value.BackendGenerationPublishingEnabled = true;
        var vm = await OpenAsync(app);

        await vm.LoadAdminUserDirectoryCommand.ExecuteAsync(null);
        vm.SelectedAdminUser = vm.AdminUsers!.Single(user => user.PrimaryEmail == "helper@charitysync.test");
        // The repair status is saved here because the later commands overwrite it; the assert
        // expects the message about the local emulator connection.
        await vm.RepairSelectedAdminLoginCommand.ExecuteAsync(null);
        var repair = vm.AdminAccountActionStatus;
        await vm.ToggleSelectedApplicationAdministratorCommand.ExecuteAsync(null);
        await vm.LoadDeadLettersCommand.ExecuteAsync(null);
        // The failed items are counted before the requeue; the assert that this count is above
        // zero shows the dead-letter list was not empty to begin with.
        var failed = vm.DeadLetters.Count(item => item.NeedsAttention);
        // Selecting every item first makes the requeue apply to all dead letters rather than to a
        // single one.
        vm.SelectAllDeadLettersCommand.Execute(null);
        await vm.RequeueDeadLetterCommand.ExecuteAsync(null);
        await vm.SynchronizeCurrentOrganizationCommand.ExecuteAsync(null);
        // Loading again after the synchronize should show an empty list, because the requeued
        // changes have now been sent.
        await vm.LoadDeadLettersCommand.ExecuteAsync(null);
        // A row that never went out as a change (as after a restore) reaches the backend only by
        // the push of all data.
        var choir = new GroupEntity { GroupName = "Pushed choir", GroupDescription = "", GroupAddress1 = "", GroupCity = "", GroupState = "", GroupZip = "", OrganizationId = StandInApp.FirstCharity };
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.Groups.Add(choir);
            await db.SaveChangesAsync();
            // Deleting this group's outbox rows leaves it stored only locally, so the ordinary
            // change queue can never deliver it.
            await db.SyncOutboxMessages.Where(message => message.RecordId == choir.GroupId).ExecuteDeleteAsync();
        }
        // The command is cast so the test can await it; a plain Execute call would return before
        // the push finished.
        await ((IAsyncRelayCommand)vm.SyncFirebaseNowCommand).ExecuteAsync(null);

        Assert.StartsWith("Firebase v3 canonical data and authorized view manifests were replaced successfully.", vm.StatusMessage);
        Assert.StartsWith("Debug mode is connected to the local Firebase emulator.", repair);
        Assert.True(vm.SelectedAdminUser!.IsApplicationAdmin);
        Assert.True(failed > 0);
        Assert.Empty(vm.DeadLetters);
        // A second install signed in to the same backend pulls the data; finding the group there
        // proves the push of all data carried it.
        await using var second = await StandInApp.SignedInInstallAsync(backend);
        // The result message is passed to the assert so that a failed pull explains itself.
        var pulled = await second.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync();
        Assert.True(pulled.Succeeded, pulled.Message);
        await using var check = await second.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>().CreateDbContextAsync();
        Assert.True(await check.Groups.AnyAsync(group => group.GroupId == choir.GroupId));
    }

    [Fact]
    public async Task AdministratorReviewsAReceiptInConflictAsAWholeAndKeepsTheFirebaseVersion()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        // The helper leaves one receipt in conflict and returns the income id with its conflict
        // id; the assert below expects a local total of 130 and a server total of 150.
        var (incomeId, conflictId) = await FinancialConflictGroupTests.ReceiptInConflictAsync(backend, app);
        var vm = await OpenAsync(app);

        await vm.LoadConflictsCommand.ExecuteAsync(null);
        // Only the single conflict is selected, and the review command works on whatever is
        // selected.
        vm.Conflicts.Single().IsSelected = true;
        await vm.ReviewFinancialGroupCommand.ExecuteAsync(null);
        // The review is captured before the accept command, which resolves and clears the
        // conflict.
        var review = vm.FinancialGroupReview!;
        await vm.AcceptServerFinancialGroupCommand.ExecuteAsync(null);

        Assert.Equal((130m, 150m), (review.LocalTotal, review.ServerTotal));
        Assert.StartsWith("Accepted Firebase for the complete receipt.", vm.StatusMessage);
        Assert.Empty(vm.Conflicts);
        await using var db = await app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>().CreateDbContextAsync();
        // Accepting the server side writes its amount of 150 into the local row and leaves no
        // unprocessed outbox row for this income, so the local 130 is never sent back.
        Assert.Equal(150m, (await db.Incomes.SingleAsync(row => row.IncomeId == incomeId)).Amount);
        Assert.False(await db.SyncOutboxMessages.AnyAsync(row => row.RecordId == incomeId && row.ProcessedUtc == null));
        // Once the conflict is resolved, reviewing it again by its id throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ActivatorUtilities.CreateInstance<FinancialConflictGroupResolutionService>(app).ReviewAsync(conflictId));
    }

    [Fact]
    public async Task AdministratorRestoresTheServerLineOfAReceiptInConflictThatThisDeviceLost()
    {
        using var backend = new StandInBackend();
        await using var app = await StandInApp.SignedInInstallAsync(backend);
        var (incomeId, _) = await FinancialConflictGroupTests.ReceiptInConflictAsync(backend, app);
        // Another install adds a second line of 20 to the receipt; this device receives it and
        // then loses its copy (an older database put back).
        var first = (await app.GetRequiredService<IFinancialConflictGroupGateway>().GetAsync(StandInApp.FirstCharity, "Income", incomeId)).Records.Single().Record;
        // The raw JSON is parsed into a mutable object so that fields can be replaced before it is
        // sent.
        var line = System.Text.Json.Nodes.JsonNode.Parse(first.GetRawText())!.AsObject();
        var lineId = Guid.NewGuid().ToString("N");
        (line["IncomeId"], line["Amount"], line["IncomeGroupId"], line["IncomeGroupTotal"], line["IncomeGroupAllocationCount"]) = (lineId, 20m, incomeId, 170m, 2);
        // ExpectedVersion 0 sends the line as a new record, as if another install had added it.
        await backend.CallAsAdministratorAsync("syncCommand", new { CommandId = "elsewhere-line", OrganizationId = StandInApp.FirstCharity, Table = "Income",
            SourceView = "MemberView", RecordId = lineId, Operation = "UpsertTable", ExpectedVersion = 0, Record = line });
        // Synchronizing pulls the new line down to this device before it is removed.
        await app.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync();
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        await using (var db = await factory.CreateDbContextAsync())
            await db.Incomes.IgnoreQueryFilters().Where(row => row.IncomeId == lineId).ExecuteDeleteAsync();
        var vm = await OpenAsync(app);

        await vm.LoadConflictsCommand.ExecuteAsync(null);
        vm.Conflicts.Single().IsSelected = true;
        await vm.ReviewHistoricalFinancialRecoveryCommand.ExecuteAsync(null);
        var review = vm.HistoricalFinancialRecoveryReview!;
        // A reason is filled in before the restore command runs.
        vm.HistoricalFinancialRecoveryReason = "Device restored from an older copy";
        await vm.RestoreHistoricalFinancialRecordsCommand.ExecuteAsync(null);

        // The review's guidance is passed to the assert, so a refusal explains why the restore
        // could not happen.
        Assert.True(review.CanRestore, review.Guidance);
        Assert.Equal(lineId, review.MissingRecords.Single().RecordId);
        Assert.StartsWith("Missing authenticated current server records were restored on this device.", vm.StatusMessage);
        await using (var db = await factory.CreateDbContextAsync())
            Assert.Equal(20m, (await db.Incomes.SingleAsync(row => row.IncomeId == lineId)).Amount);
    }
}
