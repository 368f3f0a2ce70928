/*
 * Treats an exception as expected cancellation if it is an OperationCanceledException, or a
 * non-empty AggregateException whose flattened inner exceptions all pass this same test.
 */
namespace CharitySync.Services;

internal static class ExpectedCancellationExceptionPolicy
{
    internal static bool ShouldHandle(Exception exception)
    {
        if (exception is OperationCanceledException)
        {
            return true;
        }

        return exception is AggregateException aggregate &&
            aggregate.Flatten().InnerExceptions is { Count: > 0 } innerExceptions &&
            innerExceptions.All(ShouldHandle);
    }
}
