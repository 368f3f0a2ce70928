/*
 * Sends authenticated JSON GET and PUT requests to a Firebase Realtime Database REST endpoint.
 * Each public call first builds the target URI, fetching an ID token and appending it, with the
 * configured namespace, as query parameters. It then passes a request factory to
 * SendWithRetryAsync, which builds a fresh request on every attempt and retries transient failures
 * up to the attempt limit. A non-success response left after retrying becomes an
 * InvalidOperationException carrying the status and the response body.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

public sealed class FirebaseRestClient : IFirebaseRestClient
{
    /// <summary>
    /// Counts the first try as well, so at most two retries follow it.
    /// </summary>
    private const int MaximumAttempts = 3;

    private readonly HttpClient _httpClient;
    private readonly IFirebaseIdTokenProvider _tokenProvider;
    private readonly ILogger<FirebaseRestClient> _logger;
    private readonly string _baseUrl;
    private readonly string _databaseNamespace;

    public FirebaseRestClient(
        HttpClient httpClient,
        IFirebaseIdTokenProvider tokenProvider,
        IOptions<FirebaseSyncOptions> options,
        ILogger<FirebaseRestClient> logger)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
        // Trailing slashes are removed because BuildAuthenticatedTargetAsync always appends one
        // before the node path; a base ending in "/" would otherwise produce "//".
        _baseUrl = options.Value.BaseUrl.TrimEnd('/');
        // A value that is blank after trimming is treated later as no namespace, and no ns
        // parameter is sent.
        _databaseNamespace = options.Value.DatabaseNamespace.Trim();
    }

    public async Task PutJsonAsync(string nodeName, string json, bool silent, CancellationToken cancellationToken = default)
    {
        // The token and URI are resolved once, so every retry reuses the same token; print=silent
        // is added only when silent is true.
        var target = await BuildAuthenticatedTargetAsync(nodeName, silent ? "print=silent" : null, cancellationToken).ConfigureAwait(false);
        // A new StringContent is created per attempt because each attempt's request, and its
        // content, is disposed after sending.
        using var response = await SendWithRetryAsync(
            () => CreateAuthenticatedRequest(
                HttpMethod.Put,
                target,
                new StringContent(json, Encoding.UTF8, "application/json")),
            cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // The whole error body goes into the message here; GetJsonAsync cuts it to 1000
            // characters.
            var details = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException(
                $"Firebase PUT for node {nodeName} failed with status {response.StatusCode}: {details}");
        }
    }

    public async Task<string> GetJsonAsync(string nodeName, CancellationToken cancellationToken = default)
    {
        var target = await BuildAuthenticatedTargetAsync(nodeName, null, cancellationToken).ConfigureAwait(false);
        using var response = await SendWithRetryAsync(
            () => CreateAuthenticatedRequest(HttpMethod.Get, target),
            cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var details = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Keeps at most the first 1000 characters, so a large error reply does not bloat the
            // exception message.
            if (details.Length > 1000)
                details = details[..1000];

            throw new InvalidOperationException(
                $"Firebase GET for node {nodeName} failed with status {response.StatusCode}: {details}");
        }

        // The body is returned unparsed; callers decide how to interpret it.
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendWithRetryAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken)
    {
        // Attempts are numbered from 1 up to MaximumAttempts. On a transient status the response
        // is disposed and the loop waits 100 ms times the attempt number: 100 ms after attempt 1
        // and 200 ms after attempt 2. Attempt 3 returns whatever it receives, success or not, and
        // the caller must dispose the returned response.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The factory builds a new message each time because an HttpRequestMessage cannot
                // be sent twice; the using disposes the request and its content after the send.
                using var request = requestFactory();
                var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!IsTransient(response.StatusCode) || attempt == MaximumAttempts)
                    return response;

                response.Dispose();
            }
            catch (HttpRequestException ex) when (attempt < MaximumAttempts)
            {
                // HttpRequestException on attempts 1 and 2 is logged and retried; on the last
                // attempt the filter is false, so the exception propagates. Other exception types,
                // including cancellation, are not caught here.
                _logger.LogWarning(ex, "Firebase request attempt {Attempt} failed transiently.", attempt);
            }

            // The delay observes the cancellation token, so cancelling during a back-off throws
            // instead of retrying.
            await Task.Delay(TimeSpan.FromMilliseconds(100 * attempt), cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<AuthenticatedTarget> BuildAuthenticatedTargetAsync(
        string nodeName,
        string? extraQuery,
        CancellationToken cancellationToken)
    {
        // A token is requested on every call; a null or blank one stops the request before any
        // network traffic.
        var idToken = await _tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(idToken))
        {
            throw new InvalidOperationException(
                "Firebase sync requires a short-lived end-user ID token.");
        }

        // Example: nodeName " orgs / a b/" splits into "orgs" and "a b", which are escaped and
        // joined as "orgs/a%20b", giving base + "/orgs/a%20b.json". Empty segments are dropped, so
        // repeated or trailing slashes add no empty path parts.
        var segments = nodeName
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Uri.EscapeDataString);
        var uriBuilder = new StringBuilder(_baseUrl)
            .Append('/')
            .Append(string.Join('/', segments))
            .Append(".json");

        // Query order is ns, then the extra query, then auth last; with namespace "n" and silent
        // set, the suffix is "?ns=n&print=silent&auth=<token>".
        var queryParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(_databaseNamespace))
            queryParts.Add("ns=" + Uri.EscapeDataString(_databaseNamespace));
        if (!string.IsNullOrWhiteSpace(extraQuery))
            queryParts.Add(extraQuery);

        if (queryParts.Count > 0)
            uriBuilder.Append('?').Append(string.Join('&', queryParts));

        // With no other parameters, auth opens the query string with '?'; otherwise it is joined
        // with '&'.
        uriBuilder.Append(queryParts.Count == 0 ? '?' : '&')
            .Append("auth=")
            .Append(Uri.EscapeDataString(idToken));

        // The Uri constructor throws if the built string is not absolute, for example when BaseUrl
        // has no scheme.
        return new AuthenticatedTarget(new Uri(uriBuilder.ToString(), UriKind.Absolute));
    }

    private static HttpRequestMessage CreateAuthenticatedRequest(
        HttpMethod method,
        AuthenticatedTarget target,
        HttpContent? content = null)
    {
        return new HttpRequestMessage(method, target.Uri)
        {
            Content = content
        };
    }

    /// <summary>
    /// Treats 408, 429 and every status of 500 or above as retryable; every other status is
    /// returned at once without a retry.
    /// </summary>
    private static bool IsTransient(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests ||
        (int)statusCode >= 500;

    /// <summary>
    /// Wraps the finished URI so CreateAuthenticatedRequest receives a target that already carries
    /// the token.
    /// </summary>
    private sealed record AuthenticatedTarget(Uri Uri);
}
