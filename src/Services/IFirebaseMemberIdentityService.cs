/*
 * Both operations take a member id and email and return the same result type. One reconciles the
 * member's Firebase identity; the other repairs it and also sends a password reset.
 */
namespace CharitySync.Services;

public interface IFirebaseMemberIdentityService
{
    Task<FirebaseMemberIdentityResult> ReconcileAsync(
        string memberId,
        string email,
        CancellationToken cancellationToken = default);

    Task<FirebaseMemberIdentityResult> RepairAndSendPasswordResetAsync(
        string memberId,
        string email,
        CancellationToken cancellationToken = default);
}
