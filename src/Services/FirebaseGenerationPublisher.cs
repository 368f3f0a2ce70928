/*
 * Builds a whole production generation publish and sends it as JSON in one authenticated POST to a
 * configured endpoint. PublishAsync checks the endpoint setting, gets an ID token, posts the
 * payload with a bearer header, and on a non-success status builds its exception message from an
 * optional error code and table name in the response body. An identity audit record turns raw
 * status, timestamps and change counts into display text through computed properties.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;

namespace CharitySync.Services
{
    /// <summary>
    /// A complete database publish for a production generation. Only global lookup data and organization-scoped
    /// business tables are carried here; device, synchronization, and local runtime tables intentionally have no
    /// representation in this contract.
    /// </summary>
    public sealed record FirebaseGenerationPublishRequest(
        IReadOnlyDictionary<string, Dictionary<string, object?>> GlobalTables,
        IReadOnlyDictionary<string, FirebaseOrganizationTablePublish> Organizations,
        int SchemaVersion,
        string ClientVersion,
        string MinimumClientVersion)
    {
        /// <summary>
        /// Callers that pass only the tables get schema version 3, the contract's current client
        /// version and a minimum client version of "1.0.0".
        /// </summary>
        public FirebaseGenerationPublishRequest(
            IReadOnlyDictionary<string, Dictionary<string, object?>> globalTables,
            IReadOnlyDictionary<string, FirebaseOrganizationTablePublish> organizations)
            : this(globalTables, organizations, 3, FirebaseSyncContract.CurrentClientVersion, "1.0.0")
        {
        }
    }

    /// <summary>Organization-scoped Firebase child nodes keyed by table name, then by LocalId.</summary>
    public sealed record FirebaseOrganizationTablePublish(
        IReadOnlyDictionary<string, Dictionary<string, object?>> Tables);

    /// <summary>
    /// Publishes complete manifest-backed snapshots through a server-side Cloud Function, which re-validates
    /// organization identity from the authenticated user's custom claims before applying the writes atomically.
    /// </summary>
    public sealed class FirebaseGenerationPublisher(
        HttpClient httpClient,
        IFirebaseIdTokenProvider tokenProvider,
        IOptions<FirebaseSyncOptions> options) : IFirebaseGenerationPublisher
    {
        private readonly HttpClient _httpClient = httpClient;
        private readonly IFirebaseIdTokenProvider _tokenProvider = tokenProvider;
        /// <summary>
        /// The options value is read once at construction, and every publish by this instance uses
        /// the endpoint it held then.
        /// </summary>
        private readonly FirebaseSyncOptions _options = options.Value;

        public async Task PublishAsync(FirebaseGenerationPublishRequest payload, CancellationToken cancellationToken = default)
        {
            // The endpoint is checked before any token is requested, so a missing setting fails
            // without token work.
            if (string.IsNullOrWhiteSpace(_options.GenerationPublishEndpoint))
                throw new InvalidOperationException("FirebaseSync:GenerationPublishEndpoint is required for secure generation publishing.");

            var idToken = await _tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
            // A null, empty or whitespace token is rejected here instead of being sent as an empty
            // bearer credential.
            if (string.IsNullOrWhiteSpace(idToken))
                throw new InvalidOperationException("Secure Firebase generation publishing requires a linked end-user ID token.");

            using var request = new HttpRequestMessage(HttpMethod.Post, _options.GenerationPublishEndpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
            // JsonContent.Create serializes with the web defaults of System.Text.Json, so property
            // names go out in camelCase.
            request.Content = JsonContent.Create(payload);

            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check because only the failure path uses it; a
            // successful body is ignored.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // For example, a Forbidden response with body
                // {"error":"forbidden","table":"Donations"} yields "failed with status Forbidden
                // (forbidden) for table 'Donations'."; a body with neither field yields
                // "(unknown_error)" and no table suffix.
                var (error, table) = TryReadError(body);
                var reason = error ?? "unknown_error";
                var tableSuffix = string.IsNullOrWhiteSpace(table) ? string.Empty : $" for table '{table}'";
                throw new InvalidOperationException($"Firebase generation publishing failed with status {response.StatusCode} ({reason}){tableSuffix}.");
            }
        }

        /// <summary>
        /// Reads the optional top-level "error" and "table" string properties from a failure body,
        /// leaving each null when its property is absent.
        /// </summary>
        private static (string? Error, string? Table) TryReadError(string body)
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(body);
                var error = document.RootElement.TryGetProperty("error", out var errorElement)
                    ? errorElement.GetString()
                    : null;
                var table = document.RootElement.TryGetProperty("table", out var tableElement)
                    ? tableElement.GetString()
                    : null;
                return (error, table);
            }
            catch (System.Text.Json.JsonException)
            {
                // A body that is not JSON, such as a plain text or HTML error page, gives two
                // nulls, so the caller falls back to its generic reason.
                return (null, null);
            }
        }
    }

    /// <summary>Console-recoverable identity state returned by the authenticated administration endpoint.</summary>
    public sealed record FirebaseIdentityAuditItem(
        string Uid,
        string Email,
        string MemberId,
        string Status,
        bool Disabled,
        string Detail,
        string? DisplayName = null,
        string? LastSignInAtUtc = null,
        string? CreatedAtUtc = null,
        int RecordedChangesLast30Days = 0,
        long? LastRecordedChangeAtUtc = null,
        string RecordedChangeBreakdown = "No recorded changes",
        bool IsRecordedActivityAvailable = true)
    {
        /// <summary>
        /// Only an account whose status matches "orphaned_member" in any letter case and is not
        /// already disabled can be disabled.
        /// </summary>
        public bool CanDisable => string.Equals(Status, "orphaned_member", StringComparison.OrdinalIgnoreCase) && !Disabled;
        public string AccountName => string.IsNullOrWhiteSpace(DisplayName) ? Email : DisplayName;
        /// <summary>
        /// Underscores become spaces, so "orphaned_member" shows as "orphaned member".
        /// </summary>
        public string StatusText => Status.Replace('_', ' ');
        public string LastSignInText => FormatTimestamp(LastSignInAtUtc, "Never");
        public string CreatedText => FormatTimestamp(CreatedAtUtc, "Unknown");

        public string RecordedChangesText => IsRecordedActivityAvailable
            ? RecordedChangesLast30Days.ToString("N0")
            : "Unavailable";

        /// <summary>
        /// The value is Unix milliseconds; null or zero shows "None recorded", and an unavailable
        /// activity flag shows "Unavailable" whatever the timestamp.
        /// </summary>
        public string LastRecordedChangeText => IsRecordedActivityAvailable &&
                                               LastRecordedChangeAtUtc is > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(LastRecordedChangeAtUtc.Value).ToLocalTime().ToString("g")
            : IsRecordedActivityAvailable ? "None recorded" : "Unavailable";

        /// <summary>
        /// A null or unparseable value gives the fallback; otherwise the time is shifted to local
        /// time and shown in the current culture's short date and time pattern.
        /// </summary>
        private static string FormatTimestamp(string? value, string fallback) =>
            DateTimeOffset.TryParse(value, out var parsed)
                ? parsed.ToLocalTime().ToString("g")
                : fallback;
    }
}
