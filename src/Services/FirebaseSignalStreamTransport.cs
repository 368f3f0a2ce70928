using System.Net.Http.Headers;

namespace CharitySync.Services;

/// <summary>
/// Opens a Realtime Database event stream: a GET that asks for text/event-stream and returns as
/// soon as the headers arrive, so the body can be read as events come.
/// </summary>
public sealed class FirebaseSignalStreamTransport(HttpClient httpClient) : IFirebaseSignalStreamTransport
{
    public async Task<HttpResponseMessage> OpenAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return response;
    }
}
