/*
 * Links the signed-in user's identity to a configured server endpoint and turns the outcome into a
 * status. A request is sent only when both an endpoint and a current ID token exist. A successful
 * link forces the session to refresh its token. Two error codes map to statuses the caller can act
 * on, and every other failure throws.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CharitySync.Services;

public sealed class FirebaseIdentityLinkService : IFirebaseIdentityLinkService
{
    readonly HttpClient _httpClient;
    readonly IFirebaseUserSession _userSession;
    readonly FirebaseSyncOptions _options;

    public FirebaseIdentityLinkService(
        HttpClient httpClient,
        IFirebaseUserSession userSession,
        Microsoft.Extensions.Options.IOptions<FirebaseSyncOptions> options)
    {
        _httpClient = httpClient;
        _userSession = userSession;
        _options = options.Value;
    }

    /// <summary>
    /// A blank endpoint or a missing token gives Skipped without any network call. Any other
    /// non-success response that matches no known case throws.
    /// </summary>
    public async Task<FirebaseIdentityLinkStatus> LinkCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.IdentityLinkEndpoint))
            return FirebaseIdentityLinkStatus.Skipped;
        var idToken = await _userSession
            .GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(idToken)) return FirebaseIdentityLinkStatus.Skipped;

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            _options.IdentityLinkEndpoint);
        // The endpoint identifies the user from the bearer ID token, so the body is only an empty
        // JSON object.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        request.Content = JsonContent.Create(new { });
        using var response = await _httpClient.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            // After a successful link, the next token is fetched from the refresh endpoint rather
            // than served from the cached one issued before linking.
            await _userSession.ForceRefreshAsync(cancellationToken).ConfigureAwait(false);
            return FirebaseIdentityLinkStatus.Linked;
        }

        // The status code and the error string must both match; for example, a 403 with any other
        // code falls through to the exception.
        var error = GetIdentityLinkErrorCode(body);
        if (response.StatusCode == HttpStatusCode.Forbidden && error == "verified_email_required")
            return FirebaseIdentityLinkStatus.EmailVerificationRequired;
        if (response.StatusCode == HttpStatusCode.Conflict &&
            error is "member_email_not_found" or "member_email_not_unique")
            return FirebaseIdentityLinkStatus.MemberMappingRequired;
        throw new InvalidOperationException(
            $"Firebase identity linking failed with status {response.StatusCode} ({error ?? "unknown_error"}).");
    }

    /// <summary>
    /// Returns null when the body is empty or not JSON, has no top-level "error", or when "error"
    /// is not a string or the root is not an object.
    /// </summary>
    static string? GetIdentityLinkErrorCode(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.GetProperty("error").GetString();
        }
        catch (Exception ex) when (
            ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}
