/*
 * Runs a caller-supplied asynchronous operation through the coordinator, with or without a result,
 * under an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CharitySync.Services;

public interface IFirebaseSyncCoordinator
{
    Task ExecuteAsync(Func<Task> operation, CancellationToken cancellationToken = default);
    Task<T> ExecuteAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken = default);
}
