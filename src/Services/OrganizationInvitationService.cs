/*
 * Manages organization invitations by posting small JSON command bodies, each naming an
 * "operation", to one configured endpoint. Each public method first trims its arguments and
 * rejects blank ones with ArgumentException. It then sends through SendAsync, which attaches the
 * signed-in user's ID token as a bearer header. A non-success status becomes an
 * InvalidOperationException built by FriendlyFailureAsync from the server's "error" code. The list
 * methods skip entries missing required IDs and cap how many they return.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

/// <summary>
/// Requests, cancels, lists, accepts, and declines organization invitations through
/// the configured member directory endpoint, authorized with the signed-in user's
/// Firebase ID token.
/// </summary>
public sealed class OrganizationInvitationService : IOrganizationInvitationService
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so an "invitations" array in
    /// a response binds to the payload classes' Invitations property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IFirebaseIdTokenProvider _tokenProvider;
    private readonly FirebaseSyncOptions _options;

    public OrganizationInvitationService(
        HttpClient httpClient,
        IFirebaseIdTokenProvider tokenProvider,
        IOptions<FirebaseSyncOptions> options)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        // The options value is read once here, so this instance keeps using this snapshot of the
        // endpoint.
        _options = options.Value;
    }

    public async Task RequestAsync(
        string email,
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        // A null role is sent as a JSON null, the same as a blank role passed to the other
        // overload.
        await RequestAsync(email, organizationId, null, cancellationToken).ConfigureAwait(false);
    }

    public async Task RequestAsync(
        string email,
        string organizationId,
        string? initialRoleId,
        CancellationToken cancellationToken = default)
    {
        // Trimming and lower-casing make emails that differ only in case or surrounding spaces
        // produce the same request.
        email = (email ?? string.Empty).Trim().ToLowerInvariant();
        organizationId = (organizationId ?? string.Empty).Trim();
        initialRoleId = string.IsNullOrWhiteSpace(initialRoleId) ? null : initialRoleId.Trim();
        // This check runs after normalization, so whitespace-only input is rejected too.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(organizationId))
        {
            throw new ArgumentException("An email address and organization are required.");
        }

        // Property names of the anonymous object become the JSON field names of the request body.
        using var response = await SendAsync(new
        {
            operation = "create",
            email,
            organizationId,
            initialRoleId,
        }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The failure is built and then thrown here, and the using declaration still disposes
            // the response.
            throw await FriendlyFailureAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<IReadOnlyList<OrganizationInvitationSummary>> GetPendingAsync(
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(new { operation = "list" }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await FriendlyFailureAsync(response, cancellationToken).ConfigureAwait(false);
        }

        // If the body is a JSON null, payload is null and the method returns an empty list.
        var payload = await response.Content.ReadFromJsonAsync<InvitationListPayload>(JsonOptions, cancellationToken).ConfigureAwait(false);
        // Entries lacking either ID are dropped before the cap is applied. For example, 12 usable
        // invitations from the server give the first 10.
        return payload?.Invitations.Where(item =>
                !string.IsNullOrWhiteSpace(item.InvitationId) &&
                !string.IsNullOrWhiteSpace(item.OrganizationId))
            .Take(10)
            .ToList() ?? [];
    }

    public async Task<IReadOnlyList<OrganizationSentInvitationSummary>> GetSentAsync(
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        organizationId = (organizationId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            throw new ArgumentException("An organization is required.", nameof(organizationId));
        }

        using var response = await SendAsync(new
        {
            operation = "listSent",
            organizationId,
        }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await FriendlyFailureAsync(response, cancellationToken).ConfigureAwait(false);
        }

        var payload = await response.Content.ReadFromJsonAsync<SentInvitationListPayload>(JsonOptions, cancellationToken).ConfigureAwait(false);
        // Only the invitation ID is required here, and up to 20 entries are kept.
        return payload?.Invitations.Where(item => !string.IsNullOrWhiteSpace(item.InvitationId))
            .Take(20)
            .ToList() ?? [];
    }

    public async Task CancelAsync(
        string organizationId,
        string invitationId,
        CancellationToken cancellationToken = default)
    {
        organizationId = (organizationId ?? string.Empty).Trim();
        invitationId = (invitationId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(invitationId))
        {
            throw new ArgumentException("An organization and invitation are required.");
        }

        using var response = await SendAsync(new
        {
            operation = "cancel",
            organizationId,
            invitationId,
        }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await FriendlyFailureAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<bool> RespondAsync(
        string invitationId,
        bool accept,
        CancellationToken cancellationToken = default)
    {
        invitationId = (invitationId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(invitationId))
        {
            throw new ArgumentException("An invitation is required.", nameof(invitationId));
        }

        // Accepting and declining use the same request shape and differ only in the operation
        // name.
        using var response = await SendAsync(new
        {
            operation = accept ? "accept" : "decline",
            invitationId,
        }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await FriendlyFailureAsync(response, cancellationToken).ConfigureAwait(false);
        }

        // Echoing the flag means a successful decline returns false; failures surface only as
        // exceptions.
        return accept;
    }

    private async Task<HttpResponseMessage> SendAsync(
        object body,
        CancellationToken cancellationToken)
    {
        // The configuration is checked before any token is requested, so a missing endpoint never
        // triggers a token fetch.
        if (string.IsNullOrWhiteSpace(_options.MemberDirectoryLinkEndpoint))
        {
            throw new InvalidOperationException("The organization invitation endpoint is not configured.");
        }

        var token = await _tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        // A blank token stops the call before anything is sent.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Sign in while connected to manage organization invitations.");
        }

        // The request is disposed after sending. The response is returned to the caller, and every
        // public method disposes it with using.
        using var request = new HttpRequestMessage(HttpMethod.Post, _options.MemberDirectoryLinkEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(body);
        return await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<InvalidOperationException> FriendlyFailureAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        string? serverError = null;
        // A body that is not JSON, including an empty one, raises JsonException and leaves
        // serverError null.
        try
        {
            using var document = JsonDocument.Parse(body);
            serverError = document.RootElement.TryGetProperty("error", out var error)
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
        }

        // The exception is returned rather than thrown, so each caller writes the throw. For
        // example, a 500 with an empty body yields "status InternalServerError, unknown_error".
        return new InvalidOperationException(serverError switch
        {
            "organization_administrator_required" =>
                "Organization administrator access is required to invite an existing CharitySync member.",
            "organization_invitation_expired" =>
                "This organization invitation has expired.",
            "organization_invitation_not_found" =>
                "This organization invitation is no longer available.",
            "invalid_organization_invitation_request" =>
                "The email address or selected organization is not valid.",
            _ => $"The organization invitation could not be completed (status {response.StatusCode}, {serverError ?? "unknown_error"}).",
        });
    }

    /// <summary>
    /// The list starts empty, so a response without an "invitations" field deserializes to no
    /// items.
    /// </summary>
    private sealed class InvitationListPayload
    {
        public List<OrganizationInvitationSummary> Invitations { get; set; } = [];
    }

    private sealed class SentInvitationListPayload
    {
        public List<OrganizationSentInvitationSummary> Invitations { get; set; } = [];
    }
}
