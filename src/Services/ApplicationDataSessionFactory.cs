/*
 * Opens a new CharitySyncDbContext from the injected factory on each call; the caller owns the
 * returned context and disposes it.
 */
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed class ApplicationDataSessionFactory(IDbContextFactory<CharitySyncDbContext> factory)
    : IApplicationDataSessionFactory
{
    public Task<CharitySyncDbContext> OpenAsync(CancellationToken cancellationToken = default)
        => factory.CreateDbContextAsync(cancellationToken);
}
