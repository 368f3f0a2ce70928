/*
 * Sends an empty JSON object to one of two configured endpoints, one that exports personal data
 * and one that requests account deletion, using the token provider's ID token as a bearer
 * credential. Both public methods go through SendAsync. It checks the endpoint and the token
 * before any network call and turns a non-success status into an InvalidOperationException with a
 * readable message. Export returns the raw response body, while deletion parses the body into an
 * accepted flag and a message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

/// <summary>
/// Calls the signed-in backend endpoints to export or delete backend-owned personal data.
/// </summary>
public sealed class AccountDataService : IAccountDataService
{
    private readonly HttpClient _httpClient;
    private readonly IFirebaseIdTokenProvider _tokenProvider;
    private readonly FirebaseSyncOptions _options;

    /// <summary>
    /// Initialises a new instance of the <see cref="AccountDataService"/> class.
    /// </summary>
    public AccountDataService(
        HttpClient httpClient,
        IFirebaseIdTokenProvider tokenProvider,
        IOptions<FirebaseSyncOptions> options)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        // The options value is read once here, so this instance keeps the endpoints it was built
        // with.
        _options = options.Value;
    }

    /// <inheritdoc />
    public async Task<string> ExportAsync(CancellationToken cancellationToken = default) =>
        await SendAsync(_options.PersonalDataExportEndpoint, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<AccountDeletionRequestResult> RequestDeletionAsync(
        CancellationToken cancellationToken = default)
    {
        using var document = JsonDocument.Parse(
            await SendAsync(_options.AccountDeletionRequestEndpoint, cancellationToken).ConfigureAwait(false));

        // Only the JSON literal true counts as accepted; a missing property, the string "true" or
        // the number 1 all give false.
        var accepted = document.RootElement.TryGetProperty("accepted", out var acceptedElement)
            && acceptedElement.ValueKind == JsonValueKind.True;
        var message = document.RootElement.TryGetProperty("message", out var messageElement)
            ? messageElement.GetString()
            : null;

        // A missing message or a JSON null message is replaced by the default acceptance text.
        return new AccountDeletionRequestResult(
            accepted,
            message ?? "Your deletion request was accepted.");
    }

    private async Task<string> SendAsync(string? endpoint, CancellationToken cancellationToken)
    {
        // This is checked before a token is requested, so a missing endpoint fails without calling
        // the token provider.
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new InvalidOperationException("The account-data endpoint is not configured.");

        var idToken = await _tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(idToken))
            throw new InvalidOperationException("Sign in again before managing account data.");

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", idToken);
        // The payload is just {}; the request is identified only by its URL and its bearer token.
        request.Content = JsonContent.Create(new { });

        using var response = await _httpClient.SendAsync(
            request,
            cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that a failure response can be searched for
        // an error code.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            try
            {
                using var document = JsonDocument.Parse(body);
                error = document.RootElement.TryGetProperty("error", out var errorElement)
                    ? errorElement.GetString()
                    : null;
            }
            catch (JsonException)
            {
                // The status communicates the failure when no structured code exists.
            }

            // For example, a body of {"error":"x"} gives "The account-data request failed (x)." A
            // 500 response with a non-JSON body gives "(InternalServerError)".
            var message = error switch
            {
                "final_application_administrator_transfer_required" =>
                    "Assign another application administrator before deleting this account.",
                "final_organization_administrator_transfer_required" =>
                    "Assign another organization administrator before deleting this account.",
                _ => $"The account-data request failed ({error ?? response.StatusCode.ToString()})."
            };

            throw new InvalidOperationException(message);
        }

        // The body is returned unparsed; RequestDeletionAsync then needs it to be valid JSON, or
        // JsonDocument.Parse throws.
        return body;
    }
}
