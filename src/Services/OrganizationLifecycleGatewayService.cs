/*
 * Sends organization closure lifecycle actions to a remote gateway as authenticated JSON POSTs and
 * turns the replies into OrganizationLifecycleRemoteState values. Each public operation builds an
 * anonymous body with an action name and hands it to SendAsync. SendAsync gets a bearer token,
 * posts to the configured endpoint, and either parses the payload or throws with a readable
 * message. Only the status read may report the gateway as unavailable instead of failing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

/// <summary>Calls the Firebase-hosted organization lifecycle gateway.</summary>
public sealed class OrganizationLifecycleGatewayService : IOrganizationLifecycleGatewayService
{
    private readonly HttpClient _httpClient;
    private readonly IFirebaseIdTokenProvider _tokenProvider;
    private readonly string _endpoint;

    /// <summary>Creates the organization closure client.</summary>
    public OrganizationLifecycleGatewayService(HttpClient httpClient, IFirebaseIdTokenProvider tokenProvider, IOptions<FirebaseSyncOptions> options)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        // An empty or whitespace endpoint is kept as is; it is checked on every call, not here.
        _endpoint = options.Value.OrganizationLifecycleEndpoint;
    }

    /// <inheritdoc />
    public async Task<OrganizationLifecycleRemoteState> GetAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_endpoint))
        {
            // Without an endpoint, the status read returns an unavailable state without asking for
            // a token.
            return new OrganizationLifecycleRemoteState(null, 0, false, IsAvailable: false);
        }

        return await SendAsync(new { action = "status", organizationId }, allowUnavailable: true, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task<OrganizationLifecycleRemoteState> RequestClosureAsync(string organizationId, string backupSha256, string assessmentSha256, string reason, CancellationToken cancellationToken = default)
    {
        ValidateHash(backupSha256, nameof(backupSha256));
        ValidateHash(assessmentSha256, nameof(assessmentSha256));

        // Each call creates a new 32-character hex request id ("N" format), so a retried call
        // sends a different id. A null reason is sent as an empty string.
        return SendAsync(new
        {
            action = "request",
            organizationId,
            requestId = Guid.NewGuid().ToString("N"),
            backupSha256,
            assessmentSha256,
            reason = (reason ?? string.Empty).Trim()
        }, allowUnavailable: false, cancellationToken);
    }

    /// <inheritdoc />
    public Task<OrganizationLifecycleRemoteState> CancelAsync(string organizationId, string requestId, CancellationToken cancellationToken = default)
        => SendAsync(new { action = "cancel", organizationId, requestId }, false, cancellationToken);

    /// <inheritdoc />
    public Task<OrganizationLifecycleRemoteState> ReviewAsync(string organizationId, string requestId, bool approve, CancellationToken cancellationToken = default)
        => SendAsync(new { action = approve ? "approve" : "reject", organizationId, requestId }, false, cancellationToken);

    /// <inheritdoc />
    public Task<OrganizationLifecycleRemoteState> ArchiveAsync(string organizationId, string requestId, CancellationToken cancellationToken = default)
        => SendAsync(new { action = "archive", organizationId, requestId }, false, cancellationToken);

    /// <inheritdoc />
    public Task<OrganizationLifecycleRemoteState> RestoreAsync(string organizationId, string requestId, CancellationToken cancellationToken = default)
        => SendAsync(new { action = "restore", organizationId, requestId }, false, cancellationToken);

    /// <summary>
    /// allowUnavailable picks between returning an unavailable state and throwing, both when no
    /// endpoint is configured and when the gateway answers 404.
    /// </summary>
    private async Task<OrganizationLifecycleRemoteState> SendAsync(object body, bool allowUnavailable, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_endpoint))
        {
            if (allowUnavailable)
            {
                return new OrganizationLifecycleRemoteState(null, 0, false, IsAvailable: false);
            }

            throw new InvalidOperationException("The organization lifecycle service is not configured.");
        }

        var token = await _tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        // A null or blank token stops the call before any network request is made.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("An authenticated administrator session is required.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // JsonContent serializes the anonymous object using its property names, so the C# member
        // names become the JSON field names the gateway reads.
        request.Content = JsonContent.Create(body);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that failure responses can pass their error
        // code to FriendlyFailure.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A 404 counts as unavailable only for the status read; for every other action it
            // becomes an exception.
            if (allowUnavailable && response.StatusCode == HttpStatusCode.NotFound)
            {
                return new OrganizationLifecycleRemoteState(null, 0, false, IsAvailable: false);
            }

            throw new InvalidOperationException(FriendlyFailure(response.StatusCode, responseBody));
        }

        // A body of the JSON literal null deserializes to null and is turned into an exception.
        // Fields missing from the payload keep their defaults: null, 0 and false.
        var payload = JsonSerializer.Deserialize<LifecyclePayload>(responseBody)
            ?? throw new InvalidOperationException("The organization lifecycle service returned an empty response.");
        return new OrganizationLifecycleRemoteState(payload.Current, payload.HistoryCount, payload.ArchiveExecuted, IsAvailable: true);
    }

    private static void ValidateHash(string? value, string parameterName)
    {
        // The value must be exactly 64 hex digits in either case. A 63-character string fails, and
        // so does a 64-character string containing 'g'.
        if (string.IsNullOrWhiteSpace(value) || value.Length != 64 || value.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new ArgumentException("A SHA-256 proof is required.", parameterName);
        }
    }

    private static string FriendlyFailure(HttpStatusCode statusCode, string body)
    {
        string? error = null;
        try
        {
            // An empty or non-JSON body throws JsonException, which is caught so that error stays
            // null.
            using var document = JsonDocument.Parse(body);
            error = document.RootElement.TryGetProperty("error", out var property) ? property.GetString() : null;
        }
        catch (JsonException)
        {
        }

        // Known gateway error codes map to user-facing text. Anything else falls back to the
        // status and code; for example, a 403 with a body of {"error":"x"} gives "status
        // Forbidden, x", and an unparseable body gives "unknown_error".
        return error switch
        {
            "recent_authentication_required" => "Re-enter your current password immediately before changing the closure request.",
            "organization_closure_request_already_pending" => "This organization already has a closure request awaiting review.",
            "organization_closure_request_not_found" => "The closure request changed or is no longer available. Refresh and try again.",
            "application_administrator_required" => "Only an Application Admin can approve or reject a closure request.",
            "organization_lifecycle_not_authorized" => "You do not have permission to manage this organization's lifecycle.",
            _ => $"The organization lifecycle request failed (status {statusCode}, {error ?? "unknown_error"}).",
        };
    }

    /// <summary>
    /// This is the reply shape for every action; JsonPropertyName ties each property to its exact
    /// camelCase JSON name.
    /// </summary>
    private sealed class LifecyclePayload
    {
        [JsonPropertyName("current")]
        public OrganizationClosureRequest? Current { get; set; }

        [JsonPropertyName("historyCount")]
        public int HistoryCount { get; set; }

        [JsonPropertyName("archiveExecuted")]
        public bool ArchiveExecuted { get; set; }
    }
}
