/*
 * Saves one message log entity per call in its own short-lived context from the factory. The
 * context adds the entity, saves at once, and is disposed on return, so nothing stays tracked
 * between calls. The cancellation token is passed to both context creation and the save.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>Stores one self-contained audit snapshot for a sent message.</summary>
public sealed class MessageLogService : IMessageLogService
{
    private readonly IDbContextFactory<CharitySyncDbContext> factory;

    public MessageLogService(IDbContextFactory<CharitySyncDbContext> factory)
    {
        this.factory = factory;
    }

    public async Task LogAsync(
        MessageLogEntity message,
        CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        db.MessageLogs.Add(message);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
