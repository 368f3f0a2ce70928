/*
 * Closes a financial period between two dates, or reopens a closure by its close id, each with a
 * reason and member, returning a posting result.
 */
namespace CharitySync.Services;

public interface IFinancialPeriodService
{
    Task<FinancialPostingResult> ClosePeriodAsync(string organizationId, DateTime periodStart, DateTime periodEnd, string reason, string memberId, CancellationToken cancellationToken = default);
    Task<FinancialPostingResult> ReopenPeriodAsync(string organizationId, string closeId, string reason, string memberId, CancellationToken cancellationToken = default);
}
