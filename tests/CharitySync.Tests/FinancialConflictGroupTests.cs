/*
 * Exercises FinancialConflictGroupResolutionService and the sync monitor end to end against a
 * per-test backend. A receipt is synchronized, changed on the server through an administrator
 * syncCommand and changed again on the device, so the next sync leaves an unresolved SyncConflict.
 * The tests drive the service's accept-local, evidence, repair and archived-reference paths, each
 * as a preview or review call whose result is handed to a matching submit call. They check the
 * server copy read through IFinancialConflictGroupGateway and the local rows, change history and
 * FinancialGroupCommands. The theory covers a whole payment save held in the outbox and finished
 * by a sync, with or without an earlier stored server answer.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own backend and disposes it
/// afterwards.
/// </summary>
public sealed class FinancialConflictGroupTests : IDisposable
{
    /// <summary>
    /// Backend passed to each test's signed-in install and to ChangeElsewhereAsync, which writes to
    /// it as another install would.
    /// </summary>
    private readonly StandInBackend _backend = new();

    public void Dispose() => _backend.Dispose();

    /// <summary>Another install changes (or deletes) a record the server holds.</summary>
    private static async Task ChangeElsewhereAsync(StandInBackend backend, ServiceProvider app, string commandId, string table, string recordId, Action<JsonObject> change, string operation = "UpsertTable")
    {
        // Reads the server's current copy of the record so the change starts from what the server
        // holds, not from this device's copy.
        var server = await app.GetRequiredService<IFinancialConflictGroupGateway>().GetAsync(StandInApp.FirstCharity, table, recordId);
        // Single throws unless exactly one returned row has this id. The raw JSON is re-parsed
        // into a mutable JsonObject so the change callback can edit it in place.
        var record = JsonNode.Parse(server.Records.Single(row => row.RecordId == recordId).Record.GetRawText())!.AsObject();
        change(record);
        // ExpectedVersion is read from the record after the change ran, so a callback that edited
        // Version would also move the version the command expects.
        await backend.CallAsAdministratorAsync("syncCommand", new
        {
            CommandId = commandId, OrganizationId = StandInApp.FirstCharity, Table = table, SourceView = "MemberView",
            RecordId = recordId, Operation = operation, ExpectedVersion = (int)record["Version"]!, Record = record
        });
    }

    /// <summary>
    /// A receipt of 120 synchronized, corrected to 150 on the server by another install and to 130
    /// on this device meanwhile: this device's upload meets the server's change and is kept as a
    /// conflict. Returns the income and the conflict.
    /// </summary>
    internal static async Task<(string IncomeId, string ConflictId)> ReceiptInConflictAsync(StandInBackend backend, ServiceProvider app, string? fundId = null)
    {
        // Each step opens its own short-lived context from the factory, so later reads see what
        // the sync wrote rather than a cached entity.
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        var sync = app.GetRequiredService<IRemoteSyncMonitorService>();
        // Created outside the save block so its IncomeId stays usable after the context is
        // disposed and can be returned.
        var income = new IncomeEntity { OrganizationId = StandInApp.FirstCharity, Amount = 120m, DonationDate = new DateTime(2026, 3, 1), FundId = fundId };
        await using (var db = await factory.CreateDbContextAsync())
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
        {
            // The account, donor type and payment method are saved together with the income, and
            // their keys are read before SaveChangesAsync. This relies on the entities holding
            // their ids as soon as they are built.
            var account = new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = StandInApp.FirstCharity };
            var donorType = new DonorTypeEntity { Name = "Individual", OrganizationId = StandInApp.FirstCharity };
            var method = new PaymentMethodEntity { Name = "Cash", OrganizationId = StandInApp.FirstCharity };
            (income.BankAccountId, income.DonorTypeId, income.PaymentMethodId) = (account.BankAccountId, donorType.DonorTypeId, method.PaymentMethodId);
            db.AddRange(account, donorType, method, income);
            await db.SaveChangesAsync();
        }
        // The first sync must succeed so the server holds 120 at a known version before it is
        // changed elsewhere.
        Assert.True((await sync.SynchronizeNowAsync()).Succeeded);
        // The server now holds 150 at a newer version than this device last saw.
        await ChangeElsewhereAsync(backend, app, "elsewhere-1", "Income", income.IncomeId, record => record["Amount"] = 150m);
        // The local edit to 130 is based on the older version, so its upload meets the server's
        // 150.
        await using (var db = await factory.CreateDbContextAsync())
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
        {
            (await db.Incomes.SingleAsync(row => row.IncomeId == income.IncomeId)).Amount = 130m;
            await db.SaveChangesAsync();
        }
        // The result is not checked here; what matters is the unresolved conflict row this sync
        // leaves.
        await sync.SynchronizeNowAsync();
        // SingleAsync throws if the sync left no unresolved conflict for this income, or more than
        // one.
        await using (var db = await factory.CreateDbContextAsync())
            return (income.IncomeId, (await db.SyncConflicts.SingleAsync(row => row.TableName == "Income" && row.RecordId == income.IncomeId && row.ResolvedUtc == null)).SyncConflictId);
    }

    [Fact]
    public async Task ReceiptChangedOnTheServerAndOnThisDeviceIsResolvedToThisDevicesVersion()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var (incomeId, conflictId) = await ReceiptInConflictAsync(_backend, app);

        // ActivatorUtilities resolves the service's constructor arguments from the app's
        // container, so it sees the same database and gateway as the test.
        var resolution = ActivatorUtilities.CreateInstance<FinancialConflictGroupResolutionService>(app);
        var review = await resolution.ReviewAsync(conflictId);
        // The guidance text becomes the assertion message, so a refusal shows the service's own
        // reason.
        Assert.True(review.CanUseLocal, review.LocalChoiceGuidance);
        await resolution.AcceptLocalAsync(review);

        var server = (await app.GetRequiredService<IFinancialConflictGroupGateway>().GetAsync(StandInApp.FirstCharity, "Income", incomeId)).Records.Single().Record;
        await using var db = await app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>().CreateDbContextAsync();
        var income = await db.Incomes.SingleAsync(row => row.IncomeId == incomeId);
        // Server amount, local amount and local version must match: both sides hold 130, and the
        // local row took the version the server committed for it.
        Assert.Equal((130m, 130m, server.GetProperty("Version").GetInt32()), (server.GetProperty("Amount").GetDecimal(), income.Amount, income.Version));
        // The conflict is closed, nothing for this income is left unsent in the outbox, and the
        // group command recorded for this conflict is completed.
        Assert.NotNull((await db.SyncConflicts.SingleAsync(row => row.SyncConflictId == conflictId)).ResolvedUtc);
        Assert.False(await db.SyncOutboxMessages.AnyAsync(row => row.RecordId == incomeId && row.ProcessedUtc == null));
        Assert.NotNull((await db.FinancialGroupCommands.SingleAsync(row => row.ConflictId == conflictId)).CompletedUtc);
    }

    [Fact]
    public async Task UseLocalIsRefusedWhenTheServerGroupChangedAfterReviewAndNothingLocalChanges()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var (incomeId, conflictId) = await ReceiptInConflictAsync(_backend, app);
        var resolution = ActivatorUtilities.CreateInstance<FinancialConflictGroupResolutionService>(app);
        var review = await resolution.ReviewAsync(conflictId);
        var gateway = app.GetRequiredService<IFinancialConflictGroupGateway>();
        // The server moves to 160 after the review was taken, so the review's picture of the
        // server group is stale.
        await ChangeElsewhereAsync(_backend, app, "elsewhere-2", "Income", incomeId, record => record["Amount"] = 160m);

        // Accepting the stale review must fail with a rejection rather than overwrite 160.
        await Assert.ThrowsAsync<FinancialGroupCommandRejectedException>(() => resolution.AcceptLocalAsync(review));

        // Neither side changes: the server keeps 160, the device keeps 130, and the conflict stays
        // open for a fresh review.
        Assert.Equal(160m, (await gateway.GetAsync(StandInApp.FirstCharity, "Income", incomeId)).Records.Single().Record.GetProperty("Amount").GetDecimal());
        await using var db = await app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>().CreateDbContextAsync();
        Assert.Equal(130m, (await db.Incomes.SingleAsync(row => row.IncomeId == incomeId)).Amount);
        Assert.Null((await db.SyncConflicts.SingleAsync(row => row.SyncConflictId == conflictId)).ResolvedUtc);
        // The rejected command is still marked completed, so it does not stay pending after the
        // refusal.
        Assert.NotNull((await db.FinancialGroupCommands.SingleAsync(row => row.ConflictId == conflictId)).CompletedUtc);
    }

    [Fact]
    public async Task FundLabelTheServerNeverHeldIsRestoredThereAsAnArchivedReference()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        // The fund is saved without a SyncMutationContext, and its outbox messages are deleted
        // next. The fund therefore exists only on this device and never reaches the server.
        var fund = new FundEntity { OrganizationId = StandInApp.FirstCharity, Name = "Building fund" };
        await using (var db = await factory.CreateDbContextAsync())
        {
            db.Funds.Add(fund);
            await db.SaveChangesAsync();
            await db.SyncOutboxMessages.Where(row => row.RecordId == fund.FundId).ExecuteDeleteAsync();
        }
        // The receipt in conflict points at the fund the server never held.
        var (incomeId, conflictId) = await ReceiptInConflictAsync(_backend, app, fund.FundId);
        // The proposal names the group (kind Receipt, keyed by the income id) and lists the fund
        // under references, with the record to restore.
        var proposal = new JsonObject
        {
            ["groupKind"] = "Receipt", ["groupId"] = incomeId,
            ["references"] = new JsonArray(new JsonObject
            {
                ["tableName"] = "Funds", ["recordId"] = fund.FundId,
                ["record"] = new JsonObject { ["FundId"] = fund.FundId, ["OrganizationId"] = StandInApp.FirstCharity, ["Name"] = "Building fund" }
            })
        }.ToJsonString();

        var resolution = ActivatorUtilities.CreateInstance<FinancialConflictGroupResolutionService>(app);
        // Besides the conflict and proposal, the preview takes a source reference and a reason,
        // both free text.
        var review = await resolution.PreviewHistoricalReferenceRestoreAsync(conflictId, proposal, "Fund register page 3", "The fund label never reached the server");
        Assert.True(review.CanSubmit, review.Guidance);
        await resolution.SubmitHistoricalReferenceRestoreAsync(review);

        // Reads the restored fund through the historical-references query, keyed by table and
        // record id within this receipt group.
        var server = await app.GetRequiredService<IFinancialConflictGroupGateway>().GetHistoricalReferencesAsync(
            StandInApp.FirstCharity, "Income", incomeId, "Receipt", incomeId, [new FinancialHistoricalRepairKey("Funds", fund.FundId)]);
        var label = server.ReferenceRecords.Single().Record;
        // The fund comes back under its name but flagged deleted and HistoricalReferenceOnly, so
        // it is kept only as an archived reference.
        Assert.Equal(("Building fund", true, true), (label.GetProperty("Name").GetString(), label.GetProperty("IsDeleted").GetBoolean(), label.GetProperty("HistoricalReferenceOnly").GetBoolean()));
        await using (var db = await factory.CreateDbContextAsync())
        {
            // Exactly one history entry is written, and no group command is left without
            // CompletedUtc.
            Assert.Single(await db.ChangeHistory.Where(row => row.Action == "HistoricalArchivedReferencesRestored").ToListAsync());
            Assert.False(await db.FinancialGroupCommands.AnyAsync(row => row.CompletedUtc == null));
        }
    }

    [Fact]
    public async Task AllocationDeletedOnTheServerAfterItsStatementWasFinalisedIsRestoredFromThatStatement()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        // The cast to the concrete posting service throws if the container registers another
        // implementation.
        var posting = (FinancialPostingService)app.GetRequiredService<IFinancialPostingService>();
        // A cleared receipt of 100 + 20, synchronized, and its March statement finalised.
        var account = new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = StandInApp.FirstCharity };
        var donorType = new DonorTypeEntity { Name = "Individual", OrganizationId = StandInApp.FirstCharity };
        var method = new PaymentMethodEntity { Name = "Cash", OrganizationId = StandInApp.FirstCharity };
        // Both lines share a group total of 120, which is 100 + 20, and an allocation count of 2.
        // They are created cleared so the statement can reconcile them.
        IncomeEntity Line(decimal amount) => new() { OrganizationId = StandInApp.FirstCharity, Amount = amount, DonationDate = new DateTime(2026, 3, 2), Cleared = true,
            BankAccountId = account.BankAccountId, DonorTypeId = donorType.DonorTypeId, PaymentMethodId = method.PaymentMethodId, IncomeGroupTotal = 120m, IncomeGroupAllocationCount = 2 };
        var (first, second) = (Line(100m), Line(20m));
        (first.IncomeGroupId, second.IncomeGroupId) = (first.IncomeId, first.IncomeId);
        await using (var db = await factory.CreateDbContextAsync())
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
        {
            db.AddRange(account, donorType, method, first, second);
            await db.SaveChangesAsync();
        }
        var sync = app.GetRequiredService<IRemoteSyncMonitorService>();
        Assert.True((await sync.SynchronizeNowAsync()).Succeeded);
        var cycle = new BankStatementCycleEntity { OrganizationId = StandInApp.FirstCharity, BankAccountId = account.BankAccountId, StatementStartDate = new DateTime(2026, 3, 1), CycleDate = new DateTime(2026, 3, 31), StatementTotal = 120m };
        // Saving and then finalising the statement of 120 reconciles both lines to this cycle.
        await posting.SaveStatementAsync(StandInApp.FirstCharity, cycle);
        await posting.FinalizeStatementAsync(StandInApp.FirstCharity, cycle.BankStatementCycleId);
        string sourceCommandId;
        // The finalisation's group command is found by its group id and the "FinalizeStatement"
        // text in its payload. Its CommandId is the source the repair restores from.
        await using (var db = await factory.CreateDbContextAsync())
            sourceCommandId = (await db.FinancialGroupCommands.SingleAsync(row => row.GroupId == cycle.BankStatementCycleId && row.PayloadJson.Contains("\"FinalizeStatement\""))).CommandId;
        // Another install deletes the 20 and edits the 100 while this device edits the 100 too.
        await ChangeElsewhereAsync(_backend, app, "elsewhere-3", "Income", second.IncomeId, _ => { }, "Delete");
        // The server's edit to the 100 line, then this device's own edit to it, make the conflict
        // the repair is attached to.
        await ChangeElsewhereAsync(_backend, app, "elsewhere-4", "Income", first.IncomeId, record => record["Notes"] = "Corrected elsewhere");
        await using (var db = await factory.CreateDbContextAsync())
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
        {
            (await db.Incomes.SingleAsync(row => row.IncomeId == first.IncomeId)).Notes = "Corrected here";
            await db.SaveChangesAsync();
        }
        await sync.SynchronizeNowAsync();
        string conflictId;
        await using (var db = await factory.CreateDbContextAsync())
            conflictId = (await db.SyncConflicts.SingleAsync(row => row.RecordId == first.IncomeId && row.ResolvedUtc == null)).SyncConflictId;

        var resolution = ActivatorUtilities.CreateInstance<FinancialConflictGroupResolutionService>(app);
        // The preview compares the finalised statement's command with the server group.
        var review = await resolution.PreviewProtectedHistoricalRepairAsync(conflictId, sourceCommandId, "March statement, line 2", "The 20 was deleted after the statement was finalised");
        // Here it finds one missing line, restoring a total of 20.
        Assert.Equal((true, 1, 20m), (review.CanSubmit, review.MissingRecordCount, review.RestoredTotal));
        await resolution.SubmitProtectedHistoricalRepairAsync(review);

        // The repaired group, read through the 100 line's id, contains the 20 line again.
        var restored = (await app.GetRequiredService<IFinancialConflictGroupGateway>().GetAsync(StandInApp.FirstCharity, "Income", first.IncomeId)).Records.Single(row => row.RecordId == second.IncomeId).Record;
        // The 20 line is back undeleted and still reconciled to the finalised cycle.
        Assert.Equal((20m, false, cycle.BankStatementCycleId), (restored.GetProperty("Amount").GetDecimal(), restored.GetProperty("IsDeleted").GetBoolean(), restored.GetProperty("ReconciledBankStatementCycleId").GetString()));
        await using (var db = await factory.CreateDbContextAsync())
        {
            Assert.Single(await db.ChangeHistory.Where(row => row.Action == "ProtectedHistoricalRecordsRestored").ToListAsync());
            Assert.False(await db.FinancialGroupCommands.AnyAsync(row => row.CompletedUtc == null));
        }
    }

    [Fact]
    public async Task ConflictEvidenceIsReviewedAndRecordedWithoutResolvingIt()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var (incomeId, conflictId) = await ReceiptInConflictAsync(_backend, app);
        var resolution = ActivatorUtilities.CreateInstance<FinancialConflictGroupResolutionService>(app);

        // The evidence review gathers what is known about the conflict without changing it.
        var review = await resolution.ReviewEvidenceAsync(conflictId);
        // It reports the whole server group, one pending queued upload (the local 130) and one
        // conflict.
        Assert.True(review.HasCompleteServerGroup);
        Assert.Equal((1, 1), (review.PendingQueueCount, review.ConflictCount));
        // One entry with Source "Firebase" carries the server's amount of 150.
        Assert.Contains(review.Entries, entry => entry.Source == "Firebase" && entry.EvidenceJson.Contains("\"Amount\":150"));
        // Recording takes the review plus a source reference and a note.
        await resolution.RecordEvidenceReviewAsync(review, "Deposit slip 14", "Checked against the slip");

        await using var db = await app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>().CreateDbContextAsync();
        // Recording writes one history entry keyed by the conflict, but the conflict stays open
        // and the local 130 is untouched.
        Assert.Single(await db.ChangeHistory.Where(row => row.EntityId == conflictId && row.Action == "HistoricalFinancialEvidenceReviewRecorded").ToListAsync());
        Assert.Null((await db.SyncConflicts.SingleAsync(row => row.SyncConflictId == conflictId)).ResolvedUtc);
        Assert.Equal(130m, (await db.Incomes.SingleAsync(row => row.IncomeId == incomeId)).Amount);
    }

    [Fact]
    public async Task MissingAllocationOfAReceiptIsRestoredOnTheServerFromASourceBackedRepair()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        var (incomeId, conflictId) = await ReceiptInConflictAsync(_backend, app);
        var gateway = app.GetRequiredService<IFinancialConflictGroupGateway>();
        // Single holds because the server group so far contains only the receipt itself.
        var server = (await gateway.GetAsync(StandInApp.FirstCharity, "Income", incomeId)).Records.Single();
        // The reviewer's source: the receipt's persisted fields (not the server's command stamp) and
        // a second allocation of it that never reached the server.
        var original = JsonNode.Parse(server.Record.GetRawText())!.AsObject();
        // LastCommandId is the server's command stamp, not a persisted field of the receipt, so it
        // is dropped from the reviewer's copy.
        original.Remove("LastCommandId");
        // The missing line starts as a deep copy of the receipt, so it shares every field not
        // overwritten below.
        var missing = original.DeepClone().AsObject();
        await using (var db = await factory.CreateDbContextAsync())
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
        {
            var first = await db.Incomes.AsNoTracking().SingleAsync(row => row.IncomeId == incomeId);
            // The group total of 170 is the server's 150 plus this 20, over an allocation count of
            // 2.
            var line = new IncomeEntity { OrganizationId = StandInApp.FirstCharity, Amount = 20m, DonationDate = first.DonationDate, BankAccountId = first.BankAccountId,
                DonorTypeId = first.DonorTypeId, PaymentMethodId = first.PaymentMethodId, IncomeGroupId = incomeId, IncomeGroupTotal = 170m, IncomeGroupAllocationCount = 2 };
            // The 20 line is saved only on this device, and its outbox messages are left in place.
            db.Incomes.Add(line);
            await db.SaveChangesAsync();
            (missing["IncomeId"], missing["Amount"], missing["IncomeGroupId"], missing["IncomeGroupTotal"], missing["IncomeGroupAllocationCount"]) = (line.IncomeId, 20m, incomeId, 170m, 2);
        }
        // The proposal lists the receipt as the server holds it plus the missing line, both under
        // the Income table.
        var proposal = new JsonObject
        {
            ["groupKind"] = "Receipt", ["groupId"] = incomeId,
            ["records"] = new JsonArray(
                new JsonObject { ["tableName"] = "Income", ["recordId"] = incomeId, ["record"] = original },
                new JsonObject { ["tableName"] = "Income", ["recordId"] = (string)missing["IncomeId"]!, ["record"] = missing })
        }.ToJsonString();

        var resolution = ActivatorUtilities.CreateInstance<FinancialConflictGroupResolutionService>(app);
        var review = await resolution.PreviewHistoricalRepairAsync(conflictId, proposal, "Deposit slip 14", "Second line never synchronized");
        // The preview counts the one record the server already has and the one it lacks, and
        // allows the submit.
        Assert.Equal((1, 1, true), (review.CurrentServerRecordCount, review.MissingRecordCount, review.CanSubmit));
        await resolution.SubmitHistoricalRepairAsync(review);

        var repaired = await gateway.GetAsync(StandInApp.FirstCharity, "Income", incomeId);
        // After the submit, the server holds the 20 line under its own id.
        Assert.Equal(20m, repaired.Records.Single(row => row.RecordId == (string)missing["IncomeId"]!).Record.GetProperty("Amount").GetDecimal());
        await using (var db = await factory.CreateDbContextAsync())
        {
            Assert.Single(await db.ChangeHistory.Where(row => row.Action == "HistoricalFinancialSourceRepairAccepted").ToListAsync());
            Assert.False(await db.FinancialGroupCommands.AnyAsync(row => row.CompletedUtc == null));
        }
    }

    /// <summary>
    /// Cases, with defaults filling omitted values: a first send by sync; an earlier attempt whose
    /// answer was kept; a command keyed by a line's message; an earlier answer that was lost; a
    /// deleted payment with a kept answer.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    [InlineData(false, "BudgetExpenses")]
    [InlineData(true, "ExpenseTransactions", false)]
    [InlineData(true, "ExpenseTransactions", true, true)]
    public async Task PaymentSavedWholeInTheOutboxIsSentBySyncAndItsCommittedVersionKept(bool answeredBeforeTheAppStopped, string keyedBy = "ExpenseTransactions", bool answerKept = true, bool deleted = false)
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        // Or a payment deleted whole, header and lines, as deleting it on the Expenses page leaves it.
        var header = new ExpenseTransactionEntity { OrganizationId = StandInApp.FirstCharity, Vendor = "Hardware store", TotalAmount = 80m, IsDeleted = deleted };
        await using (var db = await factory.CreateDbContextAsync())
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
        {
            // The lines take the header's key before it is saved, so the two lines belong to this
            // header.
            db.AddRange(header, new BudgetExpenseEntity { OrganizationId = StandInApp.FirstCharity, ExpenseTransactionId = header.ExpenseTransactionId, Amount = 50m, IsDeleted = deleted },
                new BudgetExpenseEntity { OrganizationId = StandInApp.FirstCharity, ExpenseTransactionId = header.ExpenseTransactionId, Amount = 30m, IsDeleted = deleted });
            await db.SaveChangesAsync();
        }
        // The whole-payment save the outbox holds: the payment's records as this device holds them
        // and a capture of the queued messages it stands for, keyed by the header's message or a line's.
        string commandId;
        await using (var db = await factory.CreateDbContextAsync())
        {
            // SHA-256 of the value's JSON serialization, written as upper-case hex.
            static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
            // Builds a group record from every property the EF model maps for the entity, read by
            // reflection into a name-to-value map.
            FinancialConflictGroupRecord Record(object row, string table, string id) => new(table, id,
                JsonSerializer.SerializeToElement(db.Model.FindEntityType(row.GetType())!.GetProperties().ToDictionary(p => p.Name, p => p.PropertyInfo!.GetValue(row))));
            // IgnoreQueryFilters keeps the deleted rows of the deleted case visible. SingleAsync
            // assumes this header is the only one in the test's database.
            var records = new[] { Record(await db.ExpenseTransactions.IgnoreQueryFilters().AsNoTracking().SingleAsync(), "ExpenseTransactions", header.ExpenseTransactionId) }
                .Concat((await db.BudgetExpenses.IgnoreQueryFilters().AsNoTracking().ToListAsync()).Select(line => Record(line, "BudgetExpenses", line.BudgetExpenseId))).ToArray();
            // Only unprocessed messages for the payment's two tables are captured.
            var messages = await db.SyncOutboxMessages.Where(row => row.ProcessedUtc == null && (row.TableName == "ExpenseTransactions" || row.TableName == "BudgetExpenses")).ToListAsync();
            // The command reuses the id of the first queued message for the chosen table; First
            // throws if that table has none.
            commandId = messages.First(row => row.TableName == keyedBy).SyncOutboxMessageId;
            // Every record is expected at version 0, matching rows that never reached the server.
            var payload = JsonSerializer.Serialize(new
            {
                commandId, organizationId = StandInApp.FirstCharity, groupKind = "Payment", groupId = header.ExpenseTransactionId, operation = "Save",
                tableName = "ExpenseTransactions", recordId = header.ExpenseTransactionId,
                expectedVersions = records.Select(row => new { tableName = row.TableName, recordId = row.RecordId, version = 0 }),
                records = records.Select(row => new { tableName = row.TableName, recordId = row.RecordId, record = row.Record })
            });
            // Records are sorted ordinally by table and id before hashing, so the fingerprint does
            // not depend on query order. Each message is hashed over its id, organization, table,
            // record, operation, payload, expected version and time.
            var capture = new
            {
                FormatVersion = 1, RecordsFingerprint = Hash(records.OrderBy(row => row.TableName + "/" + row.RecordId, StringComparer.Ordinal)),
                Messages = messages.Select(row => new { Id = row.SyncOutboxMessageId, Table = row.TableName, row.RecordId,
                    Hash = Hash(new { row.SyncOutboxMessageId, row.OrganizationId, row.TableName, row.RecordId, row.Operation, row.PayloadJson, row.ExpectedVersion, row.OccurredUtc }) })
            };
            // The conflict id is "outbox:" plus the command id, and the capture is kept as the
            // local fingerprint.
            db.FinancialGroupCommands.Add(new FinancialGroupCommandEntity
            {
                CommandId = commandId, OrganizationId = StandInApp.FirstCharity, MemberId = app.GetRequiredService<ICurrentMemberContext>().MemberId!, ConflictId = "outbox:" + commandId,
                Kind = "Payment", GroupId = header.ExpenseTransactionId, PayloadJson = payload, LocalFingerprint = JsonSerializer.Serialize(capture)
            });
            await db.SaveChangesAsync();
        }
        // Or an earlier attempt sent it and kept the server's answer (or lost it), and the app
        // stopped before applying it.
        if (answeredBeforeTheAppStopped)
        {
            // The payload is sent straight through the gateway, as a sync would, and the attempt
            // time is stored as Unix seconds.
            await using var db = await factory.CreateDbContextAsync();
            var command = await db.FinancialGroupCommands.SingleAsync();
            using var request = JsonDocument.Parse(command.PayloadJson);
            var answer = await app.GetRequiredService<IFinancialConflictGroupGateway>().SaveAsync(StandInApp.FirstCharity,
                new FinancialConflictGroupSaveRequest(StandInApp.FirstCharity, commandId, "Payment", header.ExpenseTransactionId, request.RootElement));
            (command.CommitAttemptUtc, command.ServerResponseJson) = (DateTimeOffset.UtcNow.ToUnixTimeSeconds(), answerKept ? JsonSerializer.Serialize(answer) : null);
            await db.SaveChangesAsync();
        }

        // The sync must succeed in every case, whether it sends the save or finds it already sent.
        Assert.True((await app.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync()).Succeeded);

        var server = await app.GetRequiredService<IFinancialConflictGroupGateway>().GetAsync(StandInApp.FirstCharity, "ExpenseTransactions", header.ExpenseTransactionId);
        // The header and both lines carry this command id as their LastCommandId on the server.
        Assert.Equal(3, server.Records.Count(row => row.Record.GetProperty("LastCommandId").GetString() == commandId));
        await using (var db = await factory.CreateDbContextAsync())
        {
            var command = await db.FinancialGroupCommands.SingleAsync(row => row.CommandId == commandId);
            Assert.NotNull(command.CompletedUtc);
            // CommitAttemptUtc is set even in cases with no earlier attempt, so the sync records
            // its own send.
            Assert.NotNull(command.CommitAttemptUtc);
            // With no answer to apply, the payment is kept for review and its save closed.
            if (!answerKept) { Assert.Equal("OperatorReviewPreserved", command.ResultKind); return; }
            // The header moves from the expected version 0 to the server's committed version 1,
            // with no conflict and one FinancialGroupSaved history entry.
            Assert.Equal(1, (await db.ExpenseTransactions.IgnoreQueryFilters().SingleAsync()).Version);
            Assert.False(await db.SyncConflicts.AnyAsync());
            Assert.Single(await db.ChangeHistory.Where(row => row.Action == "FinancialGroupSaved").ToListAsync());
        }
    }
}
