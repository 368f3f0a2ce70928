/*
 * Opens the signal stream at a URI and returns the raw HTTP response. The cancellation token is
 * required here, not optional.
 */
namespace CharitySync.Services;

public interface IFirebaseSignalStreamTransport
{
    Task<HttpResponseMessage> OpenAsync(Uri uri, CancellationToken cancellationToken);
}
