/*
 * Sends SMS, voice call and email requests as authenticated JSON POSTs to a single configured
 * gateway endpoint. The SMS and call methods go through SendPhoneAsync, which rewrites both
 * numbers into +-prefixed form, while email goes straight to SendAsync with no sender. SendAsync
 * checks the configuration, validates the arguments, fetches a Firebase ID token, and posts one
 * request carrying a fresh dispatch identifier. Any non-success response becomes an
 * InvalidOperationException that carries the status code and at most 500 characters of the
 * response body.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

/// <summary>
/// Sends notification commands to a deployed, isolated Firebase gateway.  The
/// gateway owns any social integration; this client only sends authenticated,
/// organization-scoped commands and never contains a third-party message token.
/// </summary>
public sealed class FirebaseNotificationGateway : INotificationGateway
{
    private readonly HttpClient _httpClient;
    private readonly IFirebaseIdTokenProvider _tokenProvider;
    private readonly NotificationGatewayOptions _options;

    public FirebaseNotificationGateway(
        HttpClient httpClient,
        IFirebaseIdTokenProvider tokenProvider,
        IOptions<NotificationGatewayOptions> options)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        // The options value is read once here, so IsConfigured and SendAsync both use the settings
        // captured when this instance was built.
        _options = options.Value;
    }

    public Task SendSmsAsync(
        string organizationId,
        string recipientMemberId,
        string from,
        string to,
        string message,
        CancellationToken cancellationToken = default)
        => SendPhoneAsync("sms", organizationId, recipientMemberId, from, to, message, cancellationToken);

    public Task PlaceCallAsync(
        string organizationId,
        string recipientMemberId,
        string from,
        string to,
        string message,
        CancellationToken cancellationToken = default)
        => SendPhoneAsync("call", organizationId, recipientMemberId, from, to, message, cancellationToken);

    public Task SendEmailAsync(
        string organizationId,
        string recipientMemberId,
        string to,
        string subject,
        string message,
        CancellationToken cancellationToken = default)
        => SendAsync("email", organizationId, recipientMemberId, null, to, subject, message, cancellationToken);

    /// <summary>
    /// Both conditions must hold: with Enabled true but Endpoint set to a relative path such as
    /// "notify", this is false and every send throws.
    /// </summary>
    public bool IsConfigured =>
        _options.Enabled && Uri.TryCreate(_options.Endpoint, UriKind.Absolute, out _);

    private Task SendPhoneAsync(
        string kind,
        string organizationId,
        string recipientMemberId,
        string from,
        string to,
        string message,
        CancellationToken cancellationToken)
    {
        // The provider endpoints require E.164.  A ten- or eleven-digit NANP number is
        // inferred as a US/Canada number so common entry formatting remains
        // practical while an explicitly international number is preserved.
        from = NormalizeNorthAmericanNumber(from);
        // Normalization runs before SendAsync validates its arguments, so a whitespace-only number
        // trims to "" and then fails the ThrowIfNullOrWhiteSpace check on to.
        to = NormalizeNorthAmericanNumber(to);
        return SendAsync(kind, organizationId, recipientMemberId, from, to, null, message, cancellationToken);
    }

    private async Task SendAsync(
        string kind,
        string organizationId,
        string recipientMemberId,
        string? from,
        string to,
        string? subject,
        string message,
        CancellationToken cancellationToken)
    {
        // The endpoint is parsed a second time to get the Uri. The configuration check comes
        // before argument validation, so an unconfigured gateway reports that problem even when
        // the arguments are also bad.
        if (!IsConfigured || !Uri.TryCreate(_options.Endpoint, UriKind.Absolute, out Uri? endpoint))
        {
            throw new InvalidOperationException("The notification gateway is not configured. Set NotificationGateway:Enabled and NotificationGateway:Endpoint.");
        }

        // from and subject are not validated, because email passes a null sender and phone kinds
        // pass a null subject; both are sent as JSON nulls.
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(recipientMemberId);
        ArgumentException.ThrowIfNullOrWhiteSpace(to);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        // The token is fetched for each request, and only after validation passes, so invalid
        // arguments never trigger a token request.
        string? token = await _tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("The notification gateway requires a signed-in Firebase user token.");
        }

        using HttpRequestMessage request = new(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new
            {
                // A fresh identifier for each dispatch request.
                dispatchId = Guid.NewGuid().ToString("N"),
                organizationId,
                recipientMemberId,
                kind,
                from,
                to,
                subject,
                message
            })
        };

        // The bearer header is set on this request rather than on the shared HttpClient's default
        // headers, so concurrent sends do not overwrite each other's tokens.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The trimmed body is capped at 500 characters, so a 1200-character error page keeps
            // only its first 500. A blank body ends the message with "." instead of ": detail".
            string detail = (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
            if (detail.Length > 500)
            {
                detail = detail[..500];
            }

            throw new InvalidOperationException(
                $"Notification gateway request failed with status {(int)response.StatusCode} ({response.StatusCode})" +
                (string.IsNullOrWhiteSpace(detail) ? "." : ": " + detail));
        }
    }

    /// <summary>
    /// A number that starts with + is returned trimmed but otherwise untouched. Otherwise only the
    /// digits are counted: "(555) 123-4567" gives ten digits and becomes "+15551234567", and
    /// "1-555-123-4567" gives eleven digits starting with 1 and also becomes "+15551234567". Any
    /// other count, such as "12345", returns the trimmed input with its formatting kept.
    /// </summary>
    private static string NormalizeNorthAmericanNumber(string value)
    {
        string trimmed = value.Trim();
        if (trimmed.StartsWith('+'))
        {
            return trimmed;
        }

        string digits = new string(trimmed.Where(char.IsDigit).ToArray());
        return digits.Length switch
        {
            10 => "+1" + digits,
            11 when digits[0] == '1' => "+" + digits,
            _ => trimmed
        };
    }
}
