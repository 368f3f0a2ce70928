/*
 * Wraps a context factory so that each data method creates and disposes its own
 * CharitySyncDbContext, and shares small helpers between the partial files.
 */
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

public partial class DatabaseContext : IAsyncDisposable
{
    private readonly IDbContextFactory<CharitySyncDbContext> _factory;

    public DatabaseContext(IDbContextFactory<CharitySyncDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Nothing is held here, since each method disposes the contexts it creates.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Task.CompletedTask;
    }

    public IDbContextFactory<CharitySyncDbContext> GetFactory()
    {
        return _factory;
    }

    /// <summary>
    /// Shorthand for AsNoTracking, used by the member selection queries.
    /// </summary>
    private static IQueryable<T> AsReadOnly<T>(IQueryable<T> q) where T : class => q.AsNoTracking();
}
