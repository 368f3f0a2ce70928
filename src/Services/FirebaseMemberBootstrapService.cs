/*
 * Pulls the signed-in member's profile, organisations, memberships and role links from a remote
 * bootstrap endpoint and writes them into the local database. HydrateCurrentMemberAsync gets an ID
 * token and posts it through SendBootstrapRequestAsync, which retries transient failures, then
 * deserializes the JSON into a payload. Before storing anything, it soft-deletes organisations the
 * payload omits and rewrites payload membership and role-link IDs to match rows already stored
 * locally. It then deletes local memberships and role links the payload no longer lists.
 * UpsertAsync adds or updates each entity set, with separate saves so referenced rows are stored
 * before the rows that name them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

public sealed class FirebaseMemberBootstrapService : IFirebaseMemberBootstrapService
{
    /// <summary>
    /// Counts total sends, not retries: the first attempt plus at most two more.
    /// </summary>
    private const int MaximumRequestAttempts = 3;
    /// <summary>
    /// Web defaults match camelCase JSON property names case-insensitively to the PascalCase
    /// payload properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly IFirebaseIdTokenProvider _tokenProvider;
    private readonly IDbContextFactory<CharitySyncDbContext> _dbFactory;
    private readonly FirebaseSyncOptions _options;

    public FirebaseMemberBootstrapService(
        HttpClient httpClient,
        IFirebaseIdTokenProvider tokenProvider,
        IDbContextFactory<CharitySyncDbContext> dbFactory,
        IOptions<FirebaseSyncOptions> options)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
        _dbFactory = dbFactory;
        // The options value is captured once here and reused for every call.
        _options = options.Value;
    }

    /// <summary>
    /// Returns (false, false, null) when there is no token or the payload has no member, and throws
    /// when the endpoint is unset or the server answers with a non-success status. On success, the
    /// member's data is stored and the result carries the password-reset flag and member ID.
    /// </summary>
    public async Task<FirebaseMemberBootstrapResult> HydrateCurrentMemberAsync(
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_options.MemberBootstrapEndpoint))
            throw new InvalidOperationException("FirebaseSync:MemberBootstrapEndpoint is required for new-install login.");
        var idToken = await _tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(idToken))
            return new FirebaseMemberBootstrapResult(false, false, null);

        // The response is disposed when the method ends. SendBootstrapRequestAsync may hand back a
        // failed response after its last attempt, which the status check below turns into an
        // exception.
        using var response = await SendBootstrapRequestAsync(idToken, cancellationToken).ConfigureAwait(false);
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Firebase member bootstrap failed with status {response.StatusCode}.");
        // A body of JSON null, or one without a member, means nothing is stored and the result
        // reports no hydration.
        var payload = JsonSerializer.Deserialize<MemberBootstrapPayload>(responseJson, JsonOptions);
        if (payload?.Member == null)
            return new FirebaseMemberBootstrapResult(false, false, null);

        // Runs before any context is created, so if it throws, no local data has been touched.
        FirebaseSyncContract.EnsureReadable(payload.SchemaVersion, payload.MinimumClientVersion);

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        db.SuppressAuditInfo = true;
        // Only marks tracked rows. Their changes are written by the first SaveChangesAsync below,
        // together with the upserts.
        await DeactivateOrganizationsOutsideAuthorizationAsync(db, payload, cancellationToken)
            .ConfigureAwait(false);
        // The deactivated organisations are exactly those absent from the payload, so the tracked
        // instances never clash with the payload organisations that Update attaches.
        await UpsertAsync(db.Organizations, payload.Organizations, item => item.OrganizationId, cancellationToken);
        await UpsertAsync(db.Members, new[] { payload.Member }, item => item.MemberId, cancellationToken);
        await UpsertAsync(db.Roles, payload.Roles, item => item.RoleId, cancellationToken);
        await UpsertAsync(db.ViewNames, payload.ViewNames, item => item.ViewNameId, cancellationToken);
        await UpsertAsync(db.Households, payload.Households, item => item.HouseholdId, cancellationToken);
        // Organisations, the member, roles, view names and households are stored first, so
        // memberships and role links written later point at rows that already exist.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Must run before the removals. Payload memberships that match a local organisation and
        // member pair take the local ID, so the removal step sees those rows as still active
        // rather than revoked.
        await ReuseLocalMembershipIdsAsync(db, payload, cancellationToken).ConfigureAwait(false);
        // Runs after membership IDs are remapped, because its pair key uses the membership ID each
        // role row now holds.
        await ReuseLocalOrganizationMemberRoleIdsAsync(db, payload, cancellationToken).ConfigureAwait(false);
        await RemoveRevokedMembershipsAsync(db, payload, cancellationToken).ConfigureAwait(false);
        await RemoveRevokedRoleAssignmentsAsync(db, payload, cancellationToken).ConfigureAwait(false);

        await UpsertAsync(db.EmailAddresses, payload.EmailAddresses, item => item.EmailAddressId, cancellationToken);
        await UpsertAsync(db.OrganizationMemberships, payload.OrganizationMemberships, item => item.OrganizationMembershipId, cancellationToken);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await UpsertAsync(db.OrganizationMemberRoles, payload.OrganizationMemberRoles, item => item.OrganizationMemberRoleId, cancellationToken);
        await UpsertAsync(db.RoleToMemberXrefs, payload.RoleToMemberXrefs, item => item.RoleToMemberXrefId, cancellationToken);
        await UpsertAsync(db.RoleToViewXrefs, payload.RoleToViewXrefs, item => item.RoleToViewXrefId, cancellationToken);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return new FirebaseMemberBootstrapResult(
            true,
            payload.RequiresPasswordReset,
            payload.Member.MemberId);
    }

    private static async Task DeactivateOrganizationsOutsideAuthorizationAsync(
        CharitySyncDbContext db,
        MemberBootstrapPayload payload,
        CancellationToken cancellationToken)
    {
        // Blank organisation IDs are skipped. An empty organisation list therefore marks every
        // active local organisation as deleted.
        var authorizedIds = payload.Organizations
            .Where(organization => !string.IsNullOrWhiteSpace(organization.OrganizationId))
            .Select(organization => organization.OrganizationId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Ignoring query filters makes rows that a filter would hide also eligible, as long as
        // they are not already deleted.
        var localActive = await db.Organizations
            .IgnoreQueryFilters()
            .Where(organization => !organization.IsDeleted
                && !authorizedIds.Contains(organization.OrganizationId))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var organization in localActive)
            organization.IsDeleted = true;
    }

    private async Task<HttpResponseMessage> SendBootstrapRequestAsync(
        string token, CancellationToken cancellationToken)
    {
        // The loop has no exit condition of its own. It ends by returning a response, by an
        // exception escaping the filter below, or by cancellation of Task.Delay.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // A new request message is built on each attempt, because an HttpRequestMessage
                // cannot be sent twice. The using statement disposes it at the end of each pass.
                using var request = new HttpRequestMessage(
                    HttpMethod.Post, _options.MemberBootstrapEndpoint);
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);
                request.Content = JsonContent.Create(new { });

                var response = await _httpClient.SendAsync(request, cancellationToken)
                    .ConfigureAwait(false);
                // A non-transient status returns at once. On the third attempt, even a transient
                // status such as 503 is returned to the caller.
                if (!IsTransient(response.StatusCode) || attempt == MaximumRequestAttempts)
                    return response;

                // The discarded transient response is disposed before the delay so its connection
                // is released.
                response.Dispose();
            }
            catch (Exception exception) when (attempt < MaximumRequestAttempts
                && !cancellationToken.IsCancellationRequested
                && IsTransientNetworkFailure(exception))
            {
                // Retry below with backoff.
            }

            // Backoff grows linearly: 150 ms after the first attempt and 300 ms after the second.
            await Task.Delay(TimeSpan.FromMilliseconds(150 * attempt), cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Treats 408, 429 and every status from 500 upwards as retryable. For example, 503 retries and
    /// 404 does not.
    /// </summary>
    private static bool IsTransient(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests ||
        (int)statusCode >= 500;

    private static bool IsTransientNetworkFailure(Exception exception)
    {
        // Walks the inner-exception chain, so a wrapper whose inner exception is an IOException
        // still counts as a network failure.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is HttpRequestException or WebException or IOException)
                return true;

            if (current.InnerException == null)
                break;
        }

        return false;
    }

    /// <summary>
    /// Deletes this member's local memberships whose IDs, after remapping, are missing from the
    /// payload, together with the role rows attached to them. Rows hidden by query filters are
    /// included. Nothing is written when none are found.
    /// </summary>
    private static async Task RemoveRevokedMembershipsAsync(
        CharitySyncDbContext db,
        MemberBootstrapPayload payload,
        CancellationToken cancellationToken)
    {
        var memberId = payload.Member?.MemberId;
        if (string.IsNullOrWhiteSpace(memberId))
            return;

        // Built after ReuseLocalMembershipIdsAsync, so a local membership whose ID was copied into
        // the payload counts as active.
        var activeIds = payload.OrganizationMemberships
            .Select(item => item.OrganizationMembershipId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var revoked = await db.OrganizationMemberships
            .IgnoreQueryFilters()
            .Where(item => item.MemberId == memberId
                && !activeIds.Contains(item.OrganizationMembershipId))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (revoked.Count == 0)
            return;

        var revokedIds = revoked.Select(item => item.OrganizationMembershipId).ToList();
        var revokedRoles = await db.OrganizationMemberRoles
            .IgnoreQueryFilters()
            .Where(item => item.OrganizationMembershipId != null
                && revokedIds.Contains(item.OrganizationMembershipId))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // The role rows are removed in the same save as their memberships, so no role row is left
        // pointing at a deleted membership.
        db.OrganizationMemberRoles.RemoveRange(revokedRoles);
        db.OrganizationMemberships.RemoveRange(revoked);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes role links the payload no longer lists. These are membership roles under the
    /// payload's own memberships, and direct member-to-role links for this member. Roles of revoked
    /// memberships were already deleted by RemoveRevokedMembershipsAsync.
    /// </summary>
    private static async Task RemoveRevokedRoleAssignmentsAsync(
        CharitySyncDbContext db,
        MemberBootstrapPayload payload,
        CancellationToken cancellationToken)
    {
        var memberId = payload.Member?.MemberId;
        if (string.IsNullOrWhiteSpace(memberId))
            return;

        var membershipIds = payload.OrganizationMemberships
            .Select(item => item.OrganizationMembershipId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The desired IDs already reflect the local ID reuse and pair deduplication done in
        // ReuseLocalOrganizationMemberRoleIdsAsync.
        var desiredOrganizationRoleIds = payload.OrganizationMemberRoles
            .Select(item => item.OrganizationMemberRoleId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var staleOrganizationRoles = await db.OrganizationMemberRoles
            .IgnoreQueryFilters()
            .Where(item => item.OrganizationMembershipId != null
                && membershipIds.Contains(item.OrganizationMembershipId)
                && !desiredOrganizationRoleIds.Contains(item.OrganizationMemberRoleId))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var desiredDirectRoleIds = payload.RoleToMemberXrefs
            .Select(item => item.RoleToMemberXrefId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var staleDirectRoles = await db.RoleToMemberXrefs
            .IgnoreQueryFilters()
            .Where(item => item.MemberId == memberId
                && !desiredDirectRoleIds.Contains(item.RoleToMemberXrefId))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Skips the save when nothing is stale.
        if (staleOrganizationRoles.Count == 0 && staleDirectRoles.Count == 0)
            return;

        db.OrganizationMemberRoles.RemoveRange(staleOrganizationRoles);
        db.RoleToMemberXrefs.RemoveRange(staleDirectRoles);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps each payload membership to a local one with the same organisation and member pair, and
    /// adopts the local ID. Role rows that named the old remote ID are then pointed at the local
    /// one. For example, if remote membership R maps to local L, a role with membership R now holds
    /// L.
    /// </summary>
    private static async Task ReuseLocalMembershipIdsAsync(
        CharitySyncDbContext db,
        MemberBootstrapPayload payload,
        CancellationToken cancellationToken)
    {
        // Only live memberships are reused: a removed membership and the live one of a person who
        // rejoined share the organisation and member pair.
        var localMemberships = await db.OrganizationMemberships
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var localIdsByOrganizationAndMember = localMemberships
            .ToDictionary(item => (item.OrganizationId, item.MemberId), item => item.OrganizationMembershipId);
        var remoteToLocalMembershipIds = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var membership in payload.OrganizationMemberships)
        {
            if (!localIdsByOrganizationAndMember.TryGetValue(
                    (membership.OrganizationId, membership.MemberId), out var localId))
                continue;

            // The remote ID is recorded before it is overwritten on the next line, because the
            // role loop below looks roles up by the remote ID.
            remoteToLocalMembershipIds[membership.OrganizationMembershipId] = localId;
            membership.OrganizationMembershipId = localId;
        }

        foreach (var role in payload.OrganizationMemberRoles)
        {
            if (remoteToLocalMembershipIds.TryGetValue(
                    role.OrganizationMembershipId, out var localId))
                role.OrganizationMembershipId = localId;
        }
    }

    /// <summary>
    /// Gives each payload role row the ID of the existing local row with the same membership and
    /// role pair, choosing the first local row when several share a pair. It then keeps only one
    /// payload row per pair. For example, two payload rows for (m1, r2) with local row z both take
    /// ID z, and only the first is kept.
    /// </summary>
    private static async Task ReuseLocalOrganizationMemberRoleIdsAsync(
        CharitySyncDbContext db,
        MemberBootstrapPayload payload,
        CancellationToken cancellationToken)
    {
        // Unlike the membership lookup, this includes rows hidden by query filters, so a filtered
        // row's ID is reused rather than a duplicate pair being added.
        var localIdsByMembershipAndRole = (await db.OrganizationMemberRoles
            .IgnoreQueryFilters()
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false))
            .GroupBy(item => PairKey(item.OrganizationMembershipId, item.RoleId),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First().OrganizationMemberRoleId,
                StringComparer.OrdinalIgnoreCase);
        var representativeRows = new Dictionary<string, OrganizationMemberRoleEntity>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var role in payload.OrganizationMemberRoles)
        {
            var pairKey = PairKey(role.OrganizationMembershipId, role.RoleId);
            if (localIdsByMembershipAndRole.TryGetValue(pairKey, out var localId))
                role.OrganizationMemberRoleId = localId;
            // TryAdd keeps the first payload row seen for each pair and silently drops later ones.
            representativeRows.TryAdd(pairKey, role);
        }

        payload.OrganizationMemberRoles = representativeRows.Values.ToList();
    }

    /// <summary>
    /// Trims both parts and joins them with the unit-separator character, so (" m1", "r2 ") and
    /// ("m1", "r2") give the same key. A null part becomes an empty string.
    /// </summary>
    private static string PairKey(string? first, string? second) =>
        $"{first?.Trim()}\x1f{second?.Trim()}";

    /// <summary>
    /// Loads every existing key in the table, including rows hidden by query filters, then calls
    /// Update for entities whose key is found (compared case-sensitively) and Add for the rest.
    /// Nothing is saved here. For example, existing keys {a} and entities a and b give Update(a)
    /// and Add(b).
    /// </summary>
    private static async Task UpsertAsync<TEntity>(
        DbSet<TEntity> set,
        IEnumerable<TEntity> entities,
        System.Linq.Expressions.Expression<Func<TEntity, string>> keySelector,
        CancellationToken cancellationToken)
        where TEntity : class
    {
        var existingIds = (await set.IgnoreQueryFilters()
                .AsNoTracking()
                .Select(keySelector)
                .ToListAsync(cancellationToken).ConfigureAwait(false))
            .ToHashSet(StringComparer.Ordinal);
        // The expression form is needed for the database query above. The compiled delegate reads
        // the same key from in-memory entities.
        var readKey = keySelector.Compile();

        foreach (var entity in entities)
        {
            var key = readKey(entity);
            if (existingIds.Contains(key))
                set.Update(entity);
            else
                set.Add(entity);
        }
    }

    /// <summary>
    /// Mirrors the bootstrap response JSON. Each list defaults to empty, so an array missing from
    /// the response behaves like an empty one in the upserts and lookups.
    /// </summary>
    private sealed class MemberBootstrapPayload
    {
        /// <summary>
        /// Used when the response omits the schema version.
        /// </summary>
        public int SchemaVersion { get; set; } = 2;
        public string? MinimumClientVersion { get; set; }
        public MemberEntity? Member { get; set; }
        public bool RequiresPasswordReset { get; set; }
        public List<EmailAddressEntity> EmailAddresses { get; set; } = new();
        public List<OrganizationEntity> Organizations { get; set; } = new();
        public List<OrganizationMembershipEntity> OrganizationMemberships { get; set; } = new();
        public List<HouseholdEntity> Households { get; set; } = new();
        public List<OrganizationMemberRoleEntity> OrganizationMemberRoles { get; set; } = new();
        public List<RoleEntity> Roles { get; set; } = new();
        public List<RoleToMemberXrefEntity> RoleToMemberXrefs { get; set; } = new();
        public List<RoleToViewXrefEntity> RoleToViewXrefs { get; set; } = new();
        public List<ViewNameEntity> ViewNames { get; set; } = new();
    }
}
