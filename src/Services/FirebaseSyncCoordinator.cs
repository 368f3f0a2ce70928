/*
 * Runs sync operations one at a time through a single-slot semaphore. An async-local depth counter
 * lets an operation that calls back into the coordinator on its own flow run directly, instead of
 * waiting on the slot it already holds.
 */
namespace CharitySync.Services;

/// <summary>Serializes Firebase sync operations; nested calls on the same async flow run without waiting.</summary>
public sealed class FirebaseSyncCoordinator : IFirebaseSyncCoordinator
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly AsyncLocal<int> _depth = new();

    public Task ExecuteAsync(
        Func<Task> operation,
        CancellationToken cancellationToken = default)
        => ExecuteAsync(async () =>
        {
            await operation().ConfigureAwait(false);
            return true;
        }, cancellationToken);

    public async Task<T> ExecuteAsync<T>(
        Func<Task<T>> operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // SemaphoreSlim is not reentrant, so without this bypass a nested call would wait forever
        // on the outer call's slot.
        if (_depth.Value > 0)
        {
            return await operation().ConfigureAwait(false);
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Raised only after the slot is acquired, so a canceled wait leaves the depth untouched.
        _depth.Value++;
        try
        {
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            _depth.Value--;
            _gate.Release();
        }
    }
}
