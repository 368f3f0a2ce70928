namespace CharitySync.Services;

/// <summary>
/// Returns Firebase ID tokens for authenticated calls, refreshed without prompting the user.
/// </summary>
public interface IFirebaseIdTokenProvider
{
    /// <summary>
    /// Returns a silently refreshed token. Firebase rotates the token, while the
    /// refresh token kept by the provider remains the same reusable credential.
    /// </summary>
    Task<string> GetIdTokenAsync(CancellationToken cancellationToken = default);
}
