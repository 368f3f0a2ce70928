/*
 * Links the current user to a Firebase identity and reports the resulting link status.
 */
namespace CharitySync.Services;

public interface IFirebaseIdentityLinkService
{
    Task<FirebaseIdentityLinkStatus> LinkCurrentUserAsync(CancellationToken cancellationToken = default);
}
