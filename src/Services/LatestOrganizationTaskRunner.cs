/*
 * Runs organization-scoped async work so that only the latest request matters. Each Run cancels
 * the queued request and the one in progress, then queues its own in a single pending slot. One
 * background loop, started on demand under the lock, drains that slot until it is empty or the
 * runner is disposed. A failure goes to the optional reporter and to the request's status on the
 * main thread, unless it is a cancellation the runner itself requested. Dispose cancels pending
 * and active work without waiting for the loop.
 */
using Microsoft.Maui.ApplicationModel;

namespace CharitySync.Services;

public sealed class LatestOrganizationTaskRunner : IDisposable
{
    private readonly IOperationErrorReporter? _errors;
    private readonly object _stateLock;
    private OrganizationRequest? _pending;
    private CancellationTokenSource? _activeCancellation;
    private bool _processorRunning;
    private bool _disposed;

    public LatestOrganizationTaskRunner(IOperationErrorReporter? errors = null)
    {
        _errors = errors;
        _stateLock = new object();
    }

    public void Run(
        string organizationId,
        Func<string, CancellationToken, Task> operation,
        OperationStatus? status,
        string operationName,
        string userFailureMessage)
    {
        // Blank ids are ignored; this unlocked disposed check is only a fast path and is repeated
        // inside the lock.
        if (_disposed || string.IsNullOrWhiteSpace(organizationId)) return;

        bool startProcessor = false;
        lock (_stateLock)
        {
            if (_disposed) return;
            // An older queued request never reached the loop, so it is cancelled and disposed here
            // and never runs.
            _pending?.Cancellation.Cancel();
            _pending?.Cancellation.Dispose();
            // The running operation is only cancelled; the loop's finally block owns disposing its
            // source.
            _activeCancellation?.Cancel();
            _pending = new OrganizationRequest(
                organizationId,
                operation,
                status,
                operationName,
                userFailureMessage,
                new CancellationTokenSource());
            // The loop clears this flag under the same lock when it exits, so a request queued
            // just as it stops starts a new loop.
            if (!_processorRunning)
            {
                _processorRunning = true;
                startProcessor = true;
            }
        }

        if (startProcessor) _ = ProcessRequestsAsync();
    }

    private async Task ProcessRequestsAsync()
    {
        while (true)
        {
            OrganizationRequest request;
            lock (_stateLock)
            {
                if (_disposed || _pending is null)
                {
                    _processorRunning = false;
                    return;
                }
                request = _pending;
                _pending = null;
                _activeCancellation = request.Cancellation;
            }

            try
            {
                // A request cancelled between dequeue and start is skipped without calling the
                // operation.
                request.Cancellation.Token.ThrowIfCancellationRequested();
                await request.Operation(request.OrganizationId, request.Cancellation.Token);
            }
            catch (OperationCanceledException) when (request.Cancellation.IsCancellationRequested)
            {
                // A newer selection intentionally superseded this request.
            }
            catch (Exception exception)
            {
                // This also catches an OperationCanceledException whose own source was not
                // cancelled, such as a timeout inside the operation.
                ReportFailure(
                    exception,
                    request.Status,
                    request.OperationName,
                    request.UserFailureMessage);
            }
            finally
            {
                lock (_stateLock)
                {
                    // Clearing under the lock before disposing stops Run or Dispose from
                    // cancelling a source that is already disposed.
                    if (ReferenceEquals(_activeCancellation, request.Cancellation))
                        _activeCancellation = null;
                }
                request.Cancellation.Dispose();
            }
        }
    }

    public void ReportFailure(
        Exception exception,
        OperationStatus? status,
        string operationName,
        string userFailureMessage)
    {
        // The reporter may return the message to show; without a reporter or message, the user
        // message is used.
        string message = _errors?.Report(exception, operationName, userFailureMessage)
            ?? userFailureMessage;
        if (status is null) return;
        // Fail is marshalled to the main thread because the loop may continue on a pool thread
        // after an await.
        if (MainThread.IsMainThread) status.Fail(message);
        else MainThread.BeginInvokeOnMainThread(() => status.Fail(message));
    }

    public void Dispose()
    {
        lock (_stateLock)
        {
            // Repeated calls return at once, so the sources are cancelled and disposed only once.
            if (_disposed) return;
            _disposed = true;
            _activeCancellation?.Cancel();
            _pending?.Cancellation.Cancel();
            _pending?.Cancellation.Dispose();
            _pending = null;
        }
    }

    private sealed record OrganizationRequest(
        string OrganizationId,
        Func<string, CancellationToken, Task> Operation,
        OperationStatus? Status,
        string OperationName,
        string UserFailureMessage,
        CancellationTokenSource Cancellation);
}
