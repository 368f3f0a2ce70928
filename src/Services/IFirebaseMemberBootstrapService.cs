/*
 * Hydrates the current member's data, taking only a cancellation token, and reports the outcome as
 * a result.
 */
namespace CharitySync.Services;

public interface IFirebaseMemberBootstrapService
{
    Task<FirebaseMemberBootstrapResult> HydrateCurrentMemberAsync(
        CancellationToken cancellationToken = default);
}
