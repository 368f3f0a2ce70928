/*
 * Sends each administration command as an authenticated JSON POST to one configured endpoint and
 * turns the JSON reply into a typed result. The three public methods differ only in the action
 * name, the extra fields and the result type. All of them go through SendAsync. SendAsync checks
 * the endpoint and the ID token before any network call, attaches the token as a bearer
 * credential, and maps known server error codes to messages an administrator can act on.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

/// <summary>
/// Reports aggregate synchronization usage and updates per-user limits through an authenticated administration endpoint.
/// </summary>
public sealed class FirebaseSyncUsageAdministrationService : IFirebaseSyncUsageAdministrationService
{
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase, so reply fields such
    /// as generatedAtUtc bind to the record's PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IFirebaseIdTokenProvider _tokenProvider;
    private readonly string _endpoint;

    public FirebaseSyncUsageAdministrationService(
        HttpClient httpClient,
        IFirebaseIdTokenProvider tokenProvider,
        IOptions<FirebaseSyncOptions> options)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        // The endpoint is read once, at construction. An empty or blank value is not rejected
        // here; instead, every later call fails in SendAsync before any token is requested.
        _endpoint = options.Value.SyncUsageAdministrationEndpoint;
    }

    public Task<FirebaseSyncUsageReport> LoadAsync(CancellationToken cancellationToken = default) =>
        SendAsync<FirebaseSyncUsageReport>(new { action = "report" }, cancellationToken);

    public Task<FirebaseSyncUsageRequestDetails> LoadDetailsAsync(string uid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uid);
        return SendAsync<FirebaseSyncUsageRequestDetails>(new { action = "details", uid }, cancellationToken);
    }

    public async Task SetLimitAsync(
        string uid,
        int dailyRequestLimit,
        long dailyResponseByteLimit,
        bool useDefault,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uid);
        // The SaveResult value is discarded, but deserializing it still makes a literal JSON null
        // reply throw instead of passing silently.
        await SendAsync<SaveResult>(
            new { action = "set_limit", uid, dailyRequestLimit, dailyResponseByteLimit, useDefault },
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<T> SendAsync<T>(object body, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_endpoint))
        {
            throw new InvalidOperationException("Central synchronization usage reporting is not configured.");
        }

        // The token is requested again on every call; this class keeps no token of its own.
        var accessToken = await _tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new InvalidOperationException("An authenticated Application Administrator session is required.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(body);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that an error reply's JSON can be inspected.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = TryReadError(responseBody);
            // For example, a 403 reply with error "quota_locked" becomes "failed with status 403
            // (quota_locked)". A 500 reply whose body is not JSON reports "unknown_error" instead.
            var message = error switch
            {
                "application_administrator_required" => "Only an Application Administrator can review or change synchronization limits.",
                "recent_authentication_required" => "Confirm your current password again before changing a synchronization limit.",
                "invalid_sync_usage_limit" => "The selected limit is outside the supported administrator range.",
                _ => $"Synchronization usage administration failed with status {(int)response.StatusCode} ({error ?? "unknown_error"})."
            };
            throw new InvalidOperationException(message);
        }

        var result = JsonSerializer.Deserialize<T>(responseBody, JsonOptions);
        // A reply of literal null deserializes to null, which is reported as an empty response.
        return result ?? throw new InvalidOperationException("The synchronization usage service returned an empty response.");
    }

    private static string? TryReadError(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            // A body that is not valid JSON, or that lacks an error property, gives null, so the
            // caller falls back to its generic message.
            return document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Serves only as the reply shape for the set_limit action.
    /// </summary>
    private sealed record SaveResult(bool Saved);
}
