/*
 * Posts a member ID and a required flag to a configured endpoint, authorized with a bearer token
 * from the token provider, to turn a password-reset requirement on or off. The configuration is
 * checked first, then the member ID, then the token, so a missing endpoint is reported even when
 * the arguments are bad. Nothing is returned on success, and the response body is read only to be
 * quoted in the failure message.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace CharitySync.Services;

public sealed class FirebasePasswordResetPolicyService(
    HttpClient httpClient,
    IFirebaseIdTokenProvider tokenProvider,
    Microsoft.Extensions.Options.IOptions<FirebaseSyncOptions> options)
    : IFirebasePasswordResetPolicyService
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly IFirebaseIdTokenProvider _tokenProvider = tokenProvider;
    private readonly FirebaseSyncOptions _options = options.Value;

    public async Task SetRequiredAsync(
        string memberId,
        bool required,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.PasswordResetPolicyEndpoint))
        {
            throw new InvalidOperationException(
                "Password-reset management is not configured.");
        }

        // Unlike identity reconciliation, the member ID is not trimmed here, so surrounding spaces
        // are sent as given.
        if (string.IsNullOrWhiteSpace(memberId))
        {
            throw new ArgumentException("A member ID is required.", nameof(memberId));
        }

        var idToken = await _tokenProvider.GetIdTokenAsync(cancellationToken)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(idToken))
        {
            throw new InvalidOperationException(
                "An authenticated administrator session is required to update password-reset policy.");
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            _options.PasswordResetPolicyEndpoint);
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", idToken);
        request.Content = JsonContent.Create(new
        {
            memberId,
            required
        });

        using var response = await _httpClient.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        // Failure text includes the status name and the raw body, for example "status Forbidden:
        // {...}".
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"The password-reset policy update failed with status {response.StatusCode}: {responseBody}");
        }
    }
}
