/*
 * Authenticates with an email and password, either of which may be null, producing a login result.
 */
namespace CharitySync.Services;

public interface IFirebaseLoginWorkflow
{
    Task<FirebaseLoginResult> AuthenticateAsync(
        string? email,
        string? password,
        CancellationToken cancellationToken = default);
}
