/*
 * Sets or clears, per member, the flag that requires a password reset.
 */
namespace CharitySync.Services;

public interface IFirebasePasswordResetPolicyService
{
    Task SetRequiredAsync(string memberId, bool required,
        CancellationToken cancellationToken = default);
}
