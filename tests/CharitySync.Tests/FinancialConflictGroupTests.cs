using System.Net.Http.Json;
using System.Text.Json.Nodes;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Tests;

public sealed class FinancialConflictGroupTests : IDisposable
{
    private readonly StandInBackend _backend = new();

    public void Dispose() => _backend.Dispose();

    /// <summary>
    /// A receipt of 120 synchronized, corrected to 150 on the server by another install and to 130
    /// on this device meanwhile: this device's upload meets the server's change and is kept as a
    /// conflict. Returns the income and the conflict.
    /// </summary>
    internal static async Task<(string IncomeId, string ConflictId)> ReceiptInConflictAsync(StandInBackend backend, ServiceProvider app)
    {
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        var sync = app.GetRequiredService<IRemoteSyncMonitorService>();
        var income = new IncomeEntity { OrganizationId = StandInApp.FirstCharity, Amount = 120m, DonationDate = new DateTime(2026, 3, 1) };
        await using (var db = await factory.CreateDbContextAsync())
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
        {
            var account = new BankAccountEntity { AccountName = "Operating", AccountType = "Checking", BankName = "First Bank", OrganizationId = StandInApp.FirstCharity };
            var donorType = new DonorTypeEntity { Name = "Individual", OrganizationId = StandInApp.FirstCharity };
            var method = new PaymentMethodEntity { Name = "Cash", OrganizationId = StandInApp.FirstCharity };
            (income.BankAccountId, income.DonorTypeId, income.PaymentMethodId) = (account.BankAccountId, donorType.DonorTypeId, method.PaymentMethodId);
            db.AddRange(account, donorType, method, income);
            await db.SaveChangesAsync();
        }
        Assert.True((await sync.SynchronizeNowAsync()).Succeeded);

        var server = await app.GetRequiredService<IFinancialConflictGroupGateway>().GetAsync(StandInApp.FirstCharity, "Income", income.IncomeId);
        var record = JsonNode.Parse(server.Records.Single(row => row.RecordId == income.IncomeId).Record.GetRawText())!.AsObject();
        record["Amount"] = 150m;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", await app.GetRequiredService<IFirebaseIdTokenProvider>().GetIdTokenAsync());
        (await http.PostAsJsonAsync(backend.BaseUrl + "/functions/syncCommand", new
        {
            CommandId = "elsewhere-1", OrganizationId = StandInApp.FirstCharity, Table = "Income", SourceView = "MemberView",
            RecordId = income.IncomeId, Operation = "UpsertTable", ExpectedVersion = (int)record["Version"]!, Record = record
        })).EnsureSuccessStatusCode();
        await using (var db = await factory.CreateDbContextAsync())
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
        {
            (await db.Incomes.SingleAsync(row => row.IncomeId == income.IncomeId)).Amount = 130m;
            await db.SaveChangesAsync();
        }
        await sync.SynchronizeNowAsync();
        await using (var db = await factory.CreateDbContextAsync())
            return (income.IncomeId, (await db.SyncConflicts.SingleAsync(row => row.TableName == "Income" && row.RecordId == income.IncomeId && row.ResolvedUtc == null)).SyncConflictId);
    }

    [Fact]
    public async Task ReceiptChangedOnTheServerAndOnThisDeviceIsResolvedToTheServerVersion()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        var (incomeId, conflictId) = await ReceiptInConflictAsync(_backend, app);

        var resolution = ActivatorUtilities.CreateInstance<FinancialConflictGroupResolutionService>(app);
        var review = await resolution.ReviewAsync(conflictId);
        Assert.Equal((130m, 150m), (review.LocalTotal, review.ServerTotal));
        await resolution.AcceptServerAsync(review);

        await using (var db = await factory.CreateDbContextAsync())
        {
            Assert.Equal(150m, (await db.Incomes.SingleAsync(row => row.IncomeId == incomeId)).Amount);
            Assert.NotNull((await db.SyncConflicts.SingleAsync(row => row.SyncConflictId == conflictId)).ResolvedUtc);
            Assert.False(await db.SyncOutboxMessages.AnyAsync(row => row.RecordId == incomeId && row.ProcessedUtc == null));
        }
        await Assert.ThrowsAsync<InvalidOperationException>(() => resolution.ReviewAsync(conflictId));
    }

    [Fact]
    public async Task ConflictEvidenceIsReviewedAndRecordedWithoutResolvingIt()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var (incomeId, conflictId) = await ReceiptInConflictAsync(_backend, app);
        var resolution = ActivatorUtilities.CreateInstance<FinancialConflictGroupResolutionService>(app);

        var review = await resolution.ReviewEvidenceAsync(conflictId);
        Assert.True(review.HasCompleteServerGroup);
        Assert.Equal((1, 1), (review.PendingQueueCount, review.ConflictCount));
        Assert.Contains(review.Entries, entry => entry.Source == "Firebase" && entry.EvidenceJson.Contains("\"Amount\":150"));
        await resolution.RecordEvidenceReviewAsync(review, "Deposit slip 14", "Checked against the slip");

        await using var db = await app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>().CreateDbContextAsync();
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
        var server = (await gateway.GetAsync(StandInApp.FirstCharity, "Income", incomeId)).Records.Single();
        // The reviewer's source: the receipt's persisted fields (not the server's command stamp) and
        // a second allocation of it that never reached the server.
        var original = JsonNode.Parse(server.Record.GetRawText())!.AsObject();
        original.Remove("LastCommandId");
        var missing = original.DeepClone().AsObject();
        await using (var db = await factory.CreateDbContextAsync())
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
        {
            var first = await db.Incomes.AsNoTracking().SingleAsync(row => row.IncomeId == incomeId);
            var line = new IncomeEntity { OrganizationId = StandInApp.FirstCharity, Amount = 20m, DonationDate = first.DonationDate, BankAccountId = first.BankAccountId,
                DonorTypeId = first.DonorTypeId, PaymentMethodId = first.PaymentMethodId, IncomeGroupId = incomeId, IncomeGroupTotal = 170m, IncomeGroupAllocationCount = 2 };
            db.Incomes.Add(line);
            await db.SaveChangesAsync();
            (missing["IncomeId"], missing["Amount"], missing["IncomeGroupId"], missing["IncomeGroupTotal"], missing["IncomeGroupAllocationCount"]) = (line.IncomeId, 20m, incomeId, 170m, 2);
        }
        var proposal = new JsonObject
        {
            ["groupKind"] = "Receipt", ["groupId"] = incomeId,
            ["records"] = new JsonArray(
                new JsonObject { ["tableName"] = "Income", ["recordId"] = incomeId, ["record"] = original },
                new JsonObject { ["tableName"] = "Income", ["recordId"] = (string)missing["IncomeId"]!, ["record"] = missing })
        }.ToJsonString();

        var resolution = ActivatorUtilities.CreateInstance<FinancialConflictGroupResolutionService>(app);
        var review = await resolution.PreviewHistoricalRepairAsync(conflictId, proposal, "Deposit slip 14", "Second line never synchronized");
        Assert.Equal((1, 1, true), (review.CurrentServerRecordCount, review.MissingRecordCount, review.CanSubmit));
        await resolution.SubmitHistoricalRepairAsync(review);

        var repaired = await gateway.GetAsync(StandInApp.FirstCharity, "Income", incomeId);
        Assert.Equal(20m, repaired.Records.Single(row => row.RecordId == (string)missing["IncomeId"]!).Record.GetProperty("Amount").GetDecimal());
        await using (var db = await factory.CreateDbContextAsync())
        {
            Assert.Single(await db.ChangeHistory.Where(row => row.Action == "HistoricalFinancialSourceRepairAccepted").ToListAsync());
            Assert.False(await db.FinancialGroupCommands.AnyAsync(row => row.CompletedUtc == null));
        }
    }
}
