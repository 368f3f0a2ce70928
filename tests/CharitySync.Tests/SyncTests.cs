using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Tests;

public sealed class SyncTests : IDisposable
{
    private readonly StandInBackend _backend = new();

    public void Dispose() => _backend.Dispose();

    [Fact]
    public async Task PersonAddedOnOneInstallAppearsOnAnotherAfterSyncNow()
    {
        await using (var first = await StandInApp.SignedInInstallAsync(_backend))
        {
            using (SyncMutationContext.Begin("MemberView", StandInApp.FirstCharity))
                await first.GetRequiredService<DatabaseContext>().AddMemberAsync(
                    new MemberEntity { FirstName = "Ada", LastName = "Lovelace" }, null,
                    new EmailAddressEntity { Email = "ada@charitysync.test", IsPrimary = true }, StandInApp.FirstCharity);
            var pushed = await first.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync();
            Assert.True(pushed.Succeeded, pushed.Message);
        }

        await using var second = await StandInApp.SignedInInstallAsync(_backend);
        var pulled = await second.GetRequiredService<IRemoteSyncMonitorService>().SynchronizeNowAsync();

        Assert.True(pulled.Succeeded, pulled.Message);
        await using var db = await second.GetRequiredService<IDbContextFactory<CharitySyncDbContext>>().CreateDbContextAsync();
        Assert.Contains(await db.Members.ToListAsync(), member => member.FirstName == "Ada" && member.LastName == "Lovelace");
    }
}
