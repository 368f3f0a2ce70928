/*
 * Asks a remote endpoint to create or update a member's sign-in identity, and can then trigger a
 * password-reset email for that identity. ReconcileAsync normalizes the inputs, checks that an
 * endpoint is configured and that the token provider yields a bearer token, then posts the member
 * ID and email. It turns a success reply into a FirebaseMemberIdentityResult, and a failure reply
 * into an InvalidOperationException with readable text built by FriendlyFailure.
 * RepairAndSendPasswordResetAsync runs ReconcileAsync first and only then asks the user session to
 * send the reset email.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Json = System.Text.Json;

namespace CharitySync.Services;

/// <summary>
/// ResetEmailRequested stays false on results from ReconcileAsync and is set true only by
/// RepairAndSendPasswordResetAsync.
/// </summary>
public sealed record FirebaseMemberIdentityResult(
    string MemberId,
    string Email,
    bool IdentityCreated,
    bool EmailChanged,
    bool RequiresPasswordSetup,
    bool ResetEmailRequested = false);

public sealed class FirebaseMemberIdentityService(
    HttpClient httpClient,
    IFirebaseIdTokenProvider tokenProvider,
    IFirebaseUserSession userSession,
    Microsoft.Extensions.Options.IOptions<FirebaseSyncOptions> options)
    : IFirebaseMemberIdentityService
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly IFirebaseIdTokenProvider _tokenProvider = tokenProvider;
    private readonly IFirebaseUserSession _userSession = userSession;
    /// <summary>
    /// The options value is read once here, so the endpoint is fixed for the life of this instance.
    /// </summary>
    private readonly FirebaseSyncOptions _options = options.Value;

    public async Task<FirebaseMemberIdentityResult> ReconcileAsync(
        string memberId,
        string email,
        CancellationToken cancellationToken = default)
    {
        memberId = (memberId ?? string.Empty).Trim();
        email = (email ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(memberId) || string.IsNullOrWhiteSpace(email))
        {
            throw new ArgumentException("A member ID and email address are required.");
        }

        // The endpoint check comes after the input check, so bad arguments are reported even when
        // nothing is configured.
        if (string.IsNullOrWhiteSpace(_options.MemberIdentityReconciliationEndpoint))
        {
            throw new InvalidOperationException(
                "Member sign-in management is not configured.");
        }

        var adminToken = await _tokenProvider.GetIdTokenAsync(
            cancellationToken).ConfigureAwait(false);
        // An empty token is treated as having no administrator session, and the call stops before
        // any request is built.
        if (string.IsNullOrWhiteSpace(adminToken))
        {
            throw new InvalidOperationException(
                "An authenticated administrator session is required to manage member sign-in.");
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            _options.MemberIdentityReconciliationEndpoint);
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", adminToken);
        request.Content = JsonContent.Create(new
        {
            memberId,
            email
        });

        using var response = await _httpClient.SendAsync(
            request,
            cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that a failure reply can pass its text to
        // FriendlyFailure.
        var responseBody = await response.Content.ReadAsStringAsync(
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                FriendlyFailure(response.StatusCode, responseBody));
        }

        // A body of literal JSON null deserializes to null and is reported as an empty response.
        var payload = Json.JsonSerializer.Deserialize<ReconciliationPayload>(responseBody)
            ?? throw new InvalidOperationException(
                "The member sign-in service returned an empty response.");

        // When the reply leaves out memberId or email, the normalized request values are used
        // instead.
        return new FirebaseMemberIdentityResult(
            payload.MemberId ?? memberId,
            payload.Email ?? email,
            payload.IdentityCreated,
            payload.EmailChanged,
            payload.RequiresPasswordSetup);
    }

    public async Task<FirebaseMemberIdentityResult> RepairAndSendPasswordResetAsync(
        string memberId,
        string email,
        CancellationToken cancellationToken = default)
    {
        // If reconciliation throws, no reset email is sent; when it succeeds, the email goes to
        // the address the server returned.
        var result = await ReconcileAsync(memberId, email, cancellationToken)
            .ConfigureAwait(false);
        await _userSession.SendPasswordResetEmailAsync(
            result.Email,
            cancellationToken).ConfigureAwait(false);
        // The with-expression returns a copy with the reset flag set and leaves the other fields
        // as reconciled.
        return result with { ResetEmailRequested = true };
    }

    /// <summary>
    /// Maps the server's "error" code to a message an administrator can act on, and falls back to
    /// the status and raw code.
    /// </summary>
    private static string FriendlyFailure(HttpStatusCode statusCode, string body)
    {
        string? error = null;
        // A body that is not JSON, including an empty body, raises JsonException, which leaves
        // error null.
        try
        {
            using var document = Json.JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var errorElement))
            {
                error = errorElement.GetString();
            }
        }
        catch (Json.JsonException)
        {
            // Fall through to generic status reporting.
        }

        // Unknown or missing codes reach the default arm; for example, a 500 reply with body
        // "oops" gives "(status InternalServerError, unknown_error)".
        return error switch
        {
            "member_email_mismatch" =>
                "The saved email does not uniquely belong to the selected member. " +
                "Synchronize the member directory and retry.",
            "member_email_not_found" =>
                "The saved email is not present in the published member directory.",
            "member_email_not_unique" =>
                "The email is assigned to more than one active member and must be made unique.",
            "approved_organization_required" =>
                "The member needs an approved organization before login can be created.",
            "member_identity_not_authorized" =>
                "Only the member, an Application Administrator, or an administrator in a " +
                "shared organization can manage this login. Application Administrator " +
                "accounts are protected from organization-level administrators.",
            "firebase_email_in_use" =>
                "That email is already linked to a different CharitySync member.",
            "multiple_member_identities" =>
                "More than one sign-in is linked to this member. Use Repair Login after an " +
                "administrator reviews the account.",
            _ =>
                $"Member sign-in management could not be completed " +
                $"(status {statusCode}, {error ?? "unknown_error"}).",
        };
    }

    /// <summary>
    /// Booleans missing from the reply keep their default of false.
    /// </summary>
    private sealed class ReconciliationPayload
    {
        [Json.Serialization.JsonPropertyName("memberId")]
        public string? MemberId { get; set; }

        [Json.Serialization.JsonPropertyName("email")]
        public string? Email { get; set; }

        [Json.Serialization.JsonPropertyName("identityCreated")]
        public bool IdentityCreated { get; set; }

        [Json.Serialization.JsonPropertyName("emailChanged")]
        public bool EmailChanged { get; set; }

        [Json.Serialization.JsonPropertyName("requiresPasswordSetup")]
        public bool RequiresPasswordSetup { get; set; }
    }
}
