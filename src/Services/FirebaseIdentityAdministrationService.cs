/*
 * Posts JSON requests to two configured endpoints: one audits an organization's sign-in identities
 * and the other disables an orphan identity. Both calls go through SendAsync, which checks that
 * the endpoint is set, gets an ID token, sends it as a Bearer header and deserializes the reply. A
 * response without a success status becomes an InvalidOperationException carrying the status and
 * any "error" string from the body. Endpoint URLs come from FirebaseSyncOptions, captured once
 * when the service is constructed.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

public sealed class FirebaseIdentityAdministrationService : IFirebaseIdentityAdministrationService
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching when reading
    /// replies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private HttpClient _httpClient;
    private IFirebaseIdTokenProvider _tokenProvider;
    private readonly FirebaseSyncOptions _options;

    public FirebaseIdentityAdministrationService(
        HttpClient httpClient,
        IFirebaseIdTokenProvider tokenProvider,
        IOptions<FirebaseSyncOptions> options)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        // An empty endpoint in these options is only rejected when a call uses it.
        _options = options.Value;
    }

    /// <summary>
    /// If the reply has no "identities" property, the initializer's empty list is returned.
    /// </summary>
    public async Task<IReadOnlyList<FirebaseIdentityAuditItem>> AuditAsync(string organizationId, CancellationToken cancellationToken = default)
        => (await SendAsync<AuditPayload>(_options.IdentityAuditEndpoint, new { organizationId }, cancellationToken)
            .ConfigureAwait(false)).Identities;

    /// <summary>
    /// A blank uid is rejected before any token or network call; the Disabled flag in the reply is
    /// read but discarded, so success only means a success status and a non-null JSON body.
    /// </summary>
    public async Task DisableOrphanAsync(string uid, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(uid))
            throw new ArgumentException("A sign-in identity ID is required.", nameof(uid));

        _ = await SendAsync<DisablePayload>(
                _options.OrphanIdentityDisableEndpoint,
                new { uid },
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<T> SendAsync<T>(string endpoint, object body, CancellationToken cancellationToken)
    {
        // This check runs first, so an unconfigured endpoint fails without asking the token
        // provider for a token.
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new InvalidOperationException("Sign-in identity administration is not configured.");

        var token = await _tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("An authenticated application-administrator session is required.");

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.Authorization = new("Bearer", token);
        request.Content = JsonContent.Create(body);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that an error code can be taken from a
        // failed reply.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A failure body that isn't valid JSON, including an empty one, is ignored and
            // reported as unknown_error.
            string? error = null;
            try
            {
                using var document = JsonDocument.Parse(responseBody);
                error = document.RootElement.TryGetProperty("error", out var value) ? value.GetString() : null;
            }
            catch (JsonException)
            {
            }

            throw new InvalidOperationException(
                $"Sign-in identity administration failed with status {response.StatusCode} ({error ?? "unknown_error"}).");
        }

        // A JSON null literal deserializes to null and is reported as an empty response.
        return JsonSerializer.Deserialize<T>(responseBody, JsonOptions)
            ?? throw new InvalidOperationException("The sign-in identity service returned an empty response.");
    }

    private sealed class AuditPayload
    {
        [JsonPropertyName("identities")]
        public List<FirebaseIdentityAuditItem> Identities { get; set; } = [];
    }

    private sealed class DisablePayload
    {
        [JsonPropertyName("disabled")]
        public bool Disabled { get; set; }
    }
}
