/*
 * Supplies an App Check token, which may be null, along with a readable status string.
 */
namespace CharitySync.Services;

public interface IFirebaseAppCheckTokenProvider
{
    string Status { get; }

    ValueTask<string?> GetTokenAsync(CancellationToken cancellationToken = default);
}
