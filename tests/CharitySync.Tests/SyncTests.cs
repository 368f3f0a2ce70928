/*
 * Checks synchronization between separate app installs that share one backend object held by the
 * test class. Each test builds one or two signed-in installs with StandInApp and writes data
 * through the app's own services. It then calls a sync entry point and checks the result in a
 * local database or in a service's output. In the tests with two installs, the first is disposed
 * before the second is created, so the second can only learn of the data through the backend.
 * Other tests cover the status text, the daily delete limit stopping a batch, automatic polling
 * and conflict review.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using System.Net.Http.Json;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Tests;

public sealed class SyncTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own backend, which
    /// Dispose releases afterwards.
    /// </summary>
    private readonly StandInBackend _backend = new();

    public void Dispose() => _backend.Dispose();

    [Fact]
    public async Task PersonAddedOnOneInstallAppearsOnAnotherAfterSyncNow()
    {
        // The block disposes the first install before the second one starts, so nothing can reach
        // the second install except through the backend.
        await using (var first = await StandInApp.SignedInInstallAsync(_backend))
        {
            // The add runs inside a SyncMutationContext scope for the "MemberView" source and the
            // first charity, and the scope ends right after the add.
            using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
                await first.GetRequiredService<DatabaseContext>().AddMemberAsync(
                    new MemberEntity { FirstName = "Ada", LastName = "Lovelace" }, null,
                    new EmailAddressEntity { Email = "ada@charitysync.test", IsPrimary = true }, StandInApp.FirstCharity);
            // The push result's Message is passed to Assert.True so that a failed sync reports its
            // reason.
            var pushed = await first.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync();
            Assert.True(pushed.Succeeded, pushed.Message);
        }

        await using var second = await StandInApp.SignedInInstallAsync(_backend);
        // A successful pull alone does not prove the row arrived, so the test then reads Members
        // through a new context from the factory.
        var pulled = await second.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync();

        Assert.True(pulled.Succeeded, pulled.Message);
        await using var db = await second.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>().CreateDbContextAsync();
        Assert.Contains(await db.Members.ToListAsync(), member => member.FirstName == "Ada" && member.LastName == "Lovelace");
    }

    [Fact]
    public async Task GroupMembersAddedOnOneInstallAreListedOnAnother()
    {
        // Both ids are captured inside the first install's block because they are needed after
        // that install is disposed.
        string groupId, zedId;
        await using (var first = await StandInApp.SignedInInstallAsync(_backend))
        {
            var people = first.GetRequiredService<DatabaseContext>();
            using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
                zedId = (await people.AddMemberAsync(new MemberEntity { FirstName = "Zed", LastName = "Singer" }, null,
                    new EmailAddressEntity { Email = "zed.singer@example.org", IsPrimary = true }, StandInApp.FirstCharity)).MemberId;
            groupId = await people.AddGroupAsync(new GroupEntity { GroupName = "Choir", GroupDescription = "", GroupAddress1 = "", GroupCity = "", GroupState = "", GroupZip = "", OrganizationId = StandInApp.FirstCharity });
            // The group gets two members, the signed-in user (asserted non-null with !) and Zed.
            // Only Zed is checked on the second install.
            await people.SaveGroupMembersAsync(groupId, [first.GetRequiredService<AuthService>().GetCurrentMemberId()!, zedId]);
            Assert.True((await first.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync()).Succeeded);
        }

        await using var second = await StandInApp.SignedInInstallAsync(_backend);
        Assert.True((await second.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync()).Succeeded);
        Assert.Contains(zedId, await second.GetRequiredService<DatabaseContext>().GetMemberIdsForGroupAsync(groupId));
    }

    [Fact]
    public async Task TrainingAttendeesSavedOnOneInstallAreListedOnAnother()
    {
        // The session object outlives the first install. Its TrainingSessionId is read again on
        // the second install to look up the attendances.
        var session = new TrainingSessionEntity { Course = "Safeguarding basics" };
        await using (var first = await StandInApp.SignedInInstallAsync(_backend))
        {
            var attendee = new TrainingAttendanceEntity { MemberId = first.GetRequiredService<AuthService>().GetCurrentMemberId()! };
            // TrainingApplicationService is built directly from the context factory rather than
            // resolved from the container, both here and on the second install.
            await new TrainingApplicationService(first.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>()).SaveAsync(session, [attendee], StandInApp.FirstCharity);
            Assert.True((await first.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync()).Succeeded);
        }

        await using var second = await StandInApp.SignedInInstallAsync(_backend);
        Assert.True((await second.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync()).Succeeded);
        var training = new TrainingApplicationService(second.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>());
        // Assert.Single requires exactly one attendance, matching the one attendee saved on the
        // first install.
        Assert.Single(await training.LoadAttendancesAsync(session.TrainingSessionId, StandInApp.FirstCharity));
    }

    [Fact]
    public async Task FlyoutStatusWaitsForAQueuedSaveAndIsUpToDateOnceTheSyncSendsIt()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var status = app.GetRequiredService<IGlobalSyncStatusService>();
        // Start is called before polling. Eventually then waits until the text settles on "Up to
        // date" with nothing queued.
        status.Start();
        await ScreensTests.Eventually(() => status.StatusText == "Up to date");

        await app.GetRequiredService<DatabaseContext>().AddGroupAsync(new GroupEntity { GroupName = "Choir", GroupDescription = "", GroupAddress1 = "", GroupCity = "", GroupState = "", GroupZip = "", OrganizationId = StandInApp.FirstCharity });
        // Adding one group queues one change, so the count shown in the status text is 1.
        await ScreensTests.Eventually(() => status.StatusText == "Waiting (1)");

        // The sync goes straight through the incremental sync service, not the monitor, and the
        // status must still return to "Up to date".
        await app.GetRequiredService<IFirebaseIncrementalSyncService>().SynchronizeActiveOrganizationAsync(includeGlobal: true);
        await ScreensTests.Eventually(() => status.StatusText == "Up to date");
    }

    [Fact]
    public async Task ChangeRefusedEarlierInTheBatchKeepsItsErrorWhenTheDailyDeleteLimitStopsTheBatch()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var groupId = await app.GetRequiredService<DatabaseContext>().AddGroupAsync(new GroupEntity { GroupName = "Choir", GroupDescription = "", GroupAddress1 = "", GroupCity = "", GroupState = "", GroupZip = "", OrganizationId = StandInApp.FirstCharity });
        // The group is created and synced first, so that deleting it later produces a delete for
        // the server.
        Assert.True((await app.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync()).Succeeded);
        var guard = app.GetRequiredService<IFirebaseDailyUsageGuard>();
        // Reserves MaximumDeletes delete operations for "Groups" under distinct ids, which uses up
        // today's allowance before the real delete.
        for (var used = 0; used < FirebaseDailyUsageGuard.MaximumDeletes; used++)
            await guard.ReserveDeleteOperationAsync(StandInApp.FirstCharity, "Groups", "earlier-" + used);

        // A queued change with no payload, refused before the group's delete meets today's limit.
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        await using (var db = await factory.CreateDbContextAsync())
        using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
        {
            // The fixed id "broken" lets the check below find this message again. It has no
            // PayloadJson.
            db.SyncOutboxMessages.Add(new SyncOutboxMessageEntity { SyncOutboxMessageId = "broken", OrganizationId = StandInApp.FirstCharity, TableName = "Groups", OccurredUtc = 1 });
            // The group delete is saved in the same SaveChanges as the broken message, inside a
            // SyncMutationContext scope.
            db.Groups.Remove(await db.Groups.SingleAsync(group => group.GroupId == groupId));
            await db.SaveChangesAsync();
        }
        // The result is not asserted, because the batch is expected to stop at the delete limit.
        await app.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync();

        await using var check = await factory.CreateDbContextAsync();
        var broken = await check.SyncOutboxMessages.SingleAsync(message => message.SyncOutboxMessageId == "broken");
        // The broken message must keep its own error text and show exactly one attempt, rather
        // than being overwritten or retried by the limit stop.
        Assert.Equal(("Invalid local synchronization payload.", 1), (broken.LastError, broken.AttemptCount));
    }

    [Fact]
    public async Task AutomaticSyncPullsAChangeMadeElsewhere()
    {
        await using var app = await StandInApp.SignedInInstallAsync(_backend);
        var monitor = app.GetRequiredService<IRemoteSyncMonitorService>();
        monitor.SetAppActive(true);
        monitor.SetSessionReady(true);
        // The monitor is marked active and session-ready, and the first charity's poll interval is
        // set to 30, so syncing runs without any explicit call.
        monitor.UpdateOrganizationPollInterval(StandInApp.FirstCharity, 30);
        // The app's own ID token authorizes the raw HTTP request that plays the part of another
        // client's upload.
        var token = await app.GetRequiredService<IFirebaseIdTokenProvider>().GetIdTokenAsync();

        // Another client's upload, sent straight to the backend.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        (await http.PostAsJsonAsync(_backend.BaseUrl + "/functions/syncCommand", new
        {
            CommandId = "elsewhere-1", OrganizationId = StandInApp.FirstCharity, Table = "Members", SourceView = "MemberView",
            RecordId = "01J9ZQ3T5C8M0R6G2V4XK7E000", Operation = "UpsertTable", ExpectedVersion = 0,
            Record = new { MemberId = "01J9ZQ3T5C8M0R6G2V4XK7E000", FirstName = "Grace", LastName = "Hopper", DateCreated = "2026-12-13T00:00:00" }
        })).EnsureSuccessStatusCode();

        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        // Checks up to 60 times with a one-second delay between checks, and stops early once Grace
        // appears.
        for (var waited = 0; waited < 60 && !await HasGraceAsync(); waited++)
            await Task.Delay(1000);
        // The final check repeats the query. If it fails, the monitor's diagnostics snapshot
        // becomes the assertion message.
        Assert.True(await HasGraceAsync(), monitor.GetDiagnosticsSnapshot().ToString());

        // Opens a fresh context on each call, so every check reads the rows the sync has written
        // since the last one.
        async Task<bool> HasGraceAsync()
        {
            await using var db = await factory.CreateDbContextAsync();
            return await db.Members.AnyAsync(member => member.FirstName == "Grace");
        }
    }

    [Fact]
    public async Task ConflictKeptForReviewIsSettledByTheServerCopyOrRequeuedAgainstIt()
    {
        // Unlike the other tests, this one uses a new data folder and StartAsync instead of
        // SignedInInstallAsync. Its members are added with null organization and contact
        // arguments.
        TestPlatform.NewDataFolder();
        await using var app = await StandInApp.StartAsync(_backend);
        var factory = app.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>();
        var conflicts = app.GetRequiredService<ISyncConflictResolutionService>();
        var people = app.GetRequiredService<DatabaseContext>();
        var ada = await people.AddMemberAsync(new MemberEntity { FirstName = "Ada", LastName = "Local" }, null, null, null);
        var bob = await people.AddMemberAsync(new MemberEntity { FirstName = "Bob", LastName = "Local" }, null, null, null);
        // Each outbox message from the two adds becomes a conflict row holding its local payload.
        // The server copy has LastName "Server" and Version 3.
        await using (var db = await factory.CreateDbContextAsync())
        {
            // As the push keeps a rejected command: the local payload and the server's current copy.
            foreach (var message in await db.SyncOutboxMessages.ToListAsync())
                db.SyncConflicts.Add(new SyncConflictEntity
                {
                    CommandId = message.SyncOutboxMessageId, TableName = "Members", RecordId = message.RecordId!, LocalRecordJson = message.PayloadJson!,
                    ServerRecordJson = $$$"""{"error":"version_conflict","current":{"MemberId":"{{{message.RecordId}}}","FirstName":"Server","LastName":"Server","Version":3}}"""
                });
            await db.SaveChangesAsync();
        }

        // Ada's conflict is settled by accepting the server copy, and Bob's by retrying the local
        // change.
        var review = await conflicts.GetUnresolvedAsync();
        Assert.True(await conflicts.AcceptServerAsync(review.Single(item => item.RecordId == ada.MemberId).ConflictId));
        Assert.True(await conflicts.RetryLocalAsync(review.Single(item => item.RecordId == bob.MemberId).ConflictId));

        await using var check = await factory.CreateDbContextAsync();
        // Accepting the server copy replaces Ada's local LastName "Local" with "Server".
        Assert.Equal("Server", (await check.Members.SingleAsync(member => member.MemberId == ada.MemberId)).LastName);
        Assert.Equal("Local", (await check.Members.SingleAsync(member => member.MemberId == bob.MemberId)).LastName);
        // Both conflicts are settled, so none remain for review.
        Assert.Empty(await conflicts.GetUnresolvedAsync());
        var pending = await check.SyncOutboxMessages.Where(message => message.ProcessedUtc == null).ToListAsync();
        // Exactly one unprocessed outbox message is left, and it belongs to Bob.
        Assert.Equal(bob.MemberId, Assert.Single(pending).RecordId);
        // The requeued write expects version 3, taken from the Version in the server copy.
        Assert.Equal(3, pending[0].ExpectedVersion);
    }
}
