/*
 * Retires a member, which requires the current password, and reports a retirement result.
 */
namespace CharitySync.Services;

public interface IMemberRetirementService
{
    Task<MemberRetirementResult> RetireAsync(
        string memberId,
        string currentPassword,
        CancellationToken cancellationToken = default);
}
