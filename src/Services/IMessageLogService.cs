/*
 * Records one message log entity asynchronously, with optional cancellation.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public interface IMessageLogService
{
    Task LogAsync(MessageLogEntity message, CancellationToken cancellationToken = default);
}
