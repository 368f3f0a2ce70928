/*
 * Exposes the session's member id, uid, email and revision. It also offers a sign-in check and
 * reauthentication by password.
 */
namespace CharitySync.Services;

public interface IOrganizationLicensingSession
{
    string? MemberId { get; }
    string? Uid { get; }
    string? Email { get; }
    long Revision { get; }

    Task<bool> IsSignedInAsync();
    Task<bool> ReauthenticateAsync(string password, CancellationToken cancellationToken = default);
}
