/*
 * Fetches recent audit activity for an organization from a configured HTTP endpoint, sending an ID
 * token as a bearer header, and keeps the last successful result in a single-entry in-memory
 * cache. GetRecentAsync only unwraps GetRecentResultAsync. That method reports IsAvailable false
 * when the endpoint or organization is blank, no token is obtained, or the response is not
 * successful. A semaphore lets one caller at a time read or write the cache fields. A cached
 * result is reused only for the same organization (ordinal comparison), within five minutes, and
 * when the limit asked for is no larger than the one last fetched.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

public sealed record BackendAuditActivity(
    string AuditId,
    string? OrganizationId,
    string TableName,
    string? RecordId,
    string Operation,
    int Version,
    long ChangedAtUtc,
    string? ChangedByMemberId,
    string? SourceView);

/// <summary>
/// IsAvailable separates an unconfigured or failed backend from a reachable one with no activity,
/// since both can carry an empty list.
/// </summary>
public sealed record BackendAuditActivityResult(
    IReadOnlyList<BackendAuditActivity> Activity,
    bool IsAvailable);

public sealed class FirebaseBackendAuditActivityService : IBackendAuditActivityService
{
    private readonly HttpClient httpClient;
    private readonly IFirebaseIdTokenProvider tokenProvider;
    private readonly string _endpoint;
    /// <summary>
    /// A semaphore with a count of one guards the four cache fields below, so concurrent callers
    /// wait and a later one can be served from the cache an earlier one filled.
    /// </summary>
    private readonly SemaphoreSlim _cacheLock;
    private string? _cachedOrganizationId;
    private DateTimeOffset _cachedAtUtc;
    /// <summary>
    /// The bounded limit of the request that filled the cache; a later call can reuse the cache
    /// only if it asks for no more rows than this.
    /// </summary>
    private int _cachedRequestedLimit;
    private IReadOnlyList<BackendAuditActivity> _cachedActivity;

    public FirebaseBackendAuditActivityService(
        HttpClient httpClient,
        IFirebaseIdTokenProvider tokenProvider,
        IOptions<FirebaseSyncOptions> options)
    {
        this.httpClient = httpClient;
        this.tokenProvider = tokenProvider;
        _endpoint = options.Value.AuditActivityEndpoint;
        _cacheLock = new SemaphoreSlim(1, 1);
        // _cachedOrganizationId starts null, so the first call can never hit the cache.
        _cachedActivity = [];
    }

    public async Task<IReadOnlyList<BackendAuditActivity>> GetRecentAsync(
        string organizationId,
        int limit = 200,
        CancellationToken cancellationToken = default)
    {
        return (await GetRecentResultAsync(organizationId, limit, cancellationToken).ConfigureAwait(false))
            .Activity;
    }

    public async Task<BackendAuditActivityResult> GetRecentResultAsync(
        string organizationId,
        int limit = 200,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_endpoint) || string.IsNullOrWhiteSpace(organizationId))
        {
            return new BackendAuditActivityResult(
                Array.Empty<BackendAuditActivity>(),
                IsAvailable: false);
        }

        // Example: a limit of 0 becomes 1 and 500 becomes 200, so no request asks for more than
        // 200 rows.
        int boundedLimit = Math.Clamp(limit, 1, 200);
        // WaitAsync sits outside the try, so if it is cancelled the lock was never taken and the
        // finally does not release it.
        await _cacheLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Example: after a fetch at limit 200 for one organization, a call within five minutes
            // with limit 50 returns the first 50 cached rows, while a limit-200 call after a
            // limit-50 fetch goes back to the endpoint.
            if (string.Equals(_cachedOrganizationId, organizationId, StringComparison.Ordinal)
                && DateTimeOffset.UtcNow - _cachedAtUtc < TimeSpan.FromMinutes(5)
                && boundedLimit <= _cachedRequestedLimit)
            {
                return new BackendAuditActivityResult(_cachedActivity.Take(boundedLimit).ToList(), true);
            }

            // The token is requested only after the cache check, so a cache hit needs no token.
            string? idToken = await tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(idToken))
            {
                // Failure returns leave the cache fields untouched.
                return new BackendAuditActivityResult(
                    Array.Empty<BackendAuditActivity>(),
                    IsAvailable: false);
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
            // The body is a JSON object with organizationId and limit properties.
            request.Content = JsonContent.Create(new
            {
                organizationId,
                limit = boundedLimit
            });

            using HttpResponseMessage response = await httpClient
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new BackendAuditActivityResult(
                    Array.Empty<BackendAuditActivity>(),
                    IsAvailable: false);
            }

            // A null payload becomes an empty list that is still cached and reported as available.
            AuditPayload? payload = await response.Content
                .ReadFromJsonAsync<AuditPayload>(cancellationToken)
                .ConfigureAwait(false);

            _cachedOrganizationId = organizationId;
            _cachedAtUtc = DateTimeOffset.UtcNow;
            _cachedRequestedLimit = boundedLimit;
            _cachedActivity = payload?.Activity ?? [];
            return new BackendAuditActivityResult(
                _cachedActivity.Take(boundedLimit).ToList(),
                true);
        }
        finally
        {
            // Released in finally so every return path and any exception free the lock.
            _cacheLock.Release();
        }
    }

    /// <summary>
    /// Matches a response shaped as an object with an "activity" array.
    /// </summary>
    private sealed class AuditPayload
    {
        [JsonPropertyName("activity")]
        public List<BackendAuditActivity> Activity { get; set; } = [];
    }
}
