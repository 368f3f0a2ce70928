/*
 * Processes financial group outbox work for an organization and member, either from one seed
 * message or across pending groups, up to maximumGroups (4 by default).
 */
namespace CharitySync.Services;

public interface IFinancialGroupOutboxProcessor
{
    Task<FinancialGroupOutboxProcessResult> ProcessAsync(string organizationId, string memberId, string seedMessageId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FinancialGroupOutboxProcessResult>> ProcessPendingAsync(string organizationId, string memberId, int maximumGroups = 4, CancellationToken cancellationToken = default);
}
