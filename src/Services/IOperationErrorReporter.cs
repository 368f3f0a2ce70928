/*
 * Reports an exception for a named operation along with a user-facing message, and returns a
 * string.
 */
namespace CharitySync.Services;

public interface IOperationErrorReporter
{
    string Report(Exception exception, string operation, string userMessage);
}
