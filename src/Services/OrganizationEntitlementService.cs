using System.Text;
using System.Text.Json;
using CharitySync.Data.Entities;
using Microsoft.Extensions.Options;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace CharitySync.Services;

/// <summary>
/// Holds the signed-in member's plan entitlements, read from OrganizationEntitlementsEndpoint and
/// accepted only when their Ed25519 signature verifies under one of the configured public keys,
/// names the same member and account, and has not expired. Without such proof every view and
/// table is limited to None, so licensing can only lower local access.
/// </summary>
public sealed class OrganizationEntitlementService(
    IOptions<OrganizationEntitlementOptions> entitlementOptions,
    IOptions<FirebaseSyncOptions> options,
    HttpClient http,
    IFirebaseUserSession firebase) : IOrganizationEntitlementService
{
    /// <summary>
    /// 256 KiB, the cap on the response body passed to SendAsync.
    /// </summary>
    public const int MaximumResponseBytes = 256 * 1024;

    private readonly object _gate = new();
    private EntitlementDocument? _current;
    /// <summary>
    /// Starts true so the first check asks for a refresh before any document exists.
    /// </summary>
    private bool _requiresRefresh = true;

    public bool Enabled => entitlementOptions.Value.Enabled;

    /// <summary>
    /// A refresh is due when flagged, when nothing is verified yet, or when the held document has
    /// expired.
    /// </summary>
    public bool RequiresRefresh { get { lock (_gate) return _requiresRefresh || _current is null || Expired(_current); } }

    public async Task RefreshAsync(string? memberId, CancellationToken cancellationToken = default)
    {
        // When disabled, no request is made and Limit passes local levels through unchanged.
        if (!Enabled) return;
        var uid = firebase.UserId;
        if (!AccountOnboardingGateway.SafeIdentity(memberId) || !AccountOnboardingGateway.SafeIdentity(uid))
            throw new InvalidOperationException("Sign in before your organization plan can be verified.");
        var body = JsonSerializer.Serialize(new { schemaVersion = 1, memberId }, OrganizationLicensingGateway.JsonOptions);
        var (status, json) = await AccountOnboardingGateway.SendAsync(http, firebase, options.Value.OrganizationEntitlementsEndpoint, HttpMethod.Post, body,
            MaximumResponseBytes, "Organization plan verification is not configured in this build.", cancellationToken).ConfigureAwait(false);
        if ((int)status is < 200 or > 299) throw AccountOnboardingGateway.Refused(status, json);
        var document = Verify(json, memberId!, uid);
        // Verify checked the uid captured before the request. This compares it with the session
        // again, under the lock, before the document is stored.
        lock (_gate)
        {
            // A sign-out or another account while the call was in flight drops the result.
            if (firebase.UserId != uid) throw new OperationCanceledException("The account changed while the plan was verified.");
            _current = document;
            _requiresRefresh = false;
        }
    }

    public Task<IReadOnlyDictionary<string, ViewAccessLevel>> RestrictAsync(string? memberId, string organizationId,
        IReadOnlyDictionary<string, ViewAccessLevel> localGrants, CancellationToken cancellationToken = default)
    {
        // Keys become case-insensitive. Local grant names differing only by case make ToDictionary
        // throw.
        IReadOnlyDictionary<string, ViewAccessLevel> result = localGrants.ToDictionary(pair => pair.Key,
            pair => RestrictCached(memberId, organizationId, pair.Key, pair.Value), StringComparer.OrdinalIgnoreCase);
        return Task.FromResult(result);
    }

    public ViewAccessLevel RestrictCached(string? memberId, string organizationId, string viewName, ViewAccessLevel localLevel) =>
        Limit(memberId, organizationId, localLevel, organization => organization.Views, viewName);

    public Task<ViewAccessLevel> RestrictTableAsync(string? memberId, string organizationId, string tableName, ViewAccessLevel localLevel,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(RestrictTableCached(memberId, organizationId, tableName, localLevel));

    public ViewAccessLevel RestrictTableCached(string? memberId, string organizationId, string tableName, ViewAccessLevel localLevel) =>
        Limit(memberId, organizationId, localLevel, organization => organization.Tables, tableName);

    /// <summary>A newer licence revision than the verified one means the plan changed.</summary>
    public Task ObserveLicenseRevisionAsync(string? organizationId, long revision, CancellationToken cancellationToken = default)
    {
        // An organization missing from the document also forces a refresh. An equal revision does
        // not.
        lock (_gate)
            if (_current?.Organizations.FirstOrDefault(organization => organization.OrganizationId == organizationId) is not { } known || revision > known.LicenseRevision)
                _requiresRefresh = true;
        return Task.CompletedTask;
    }

    public Task ObserveAuthorizationRevisionAsync(long revision, CancellationToken cancellationToken = default)
    {
        lock (_gate)
            if (_current is null || revision > _current.AuthorizationRevision)
                _requiresRefresh = true;
        return Task.CompletedTask;
    }

    public void ClearSession()
    {
        lock (_gate)
        {
            _current = null;
            _requiresRefresh = true;
        }
    }

    private ViewAccessLevel Limit(string? memberId, string organizationId, ViewAccessLevel localLevel,
        Func<EntitlementOrganization, IReadOnlyDictionary<string, ViewAccessLevel>> grants, string name)
    {
        if (!Enabled) return localLevel;
        lock (_gate)
        {
            // Fails closed: no verified, current proof for this member and organization means None.
            if (_current is null || Expired(_current) || _current.MemberId != memberId || _current.Uid != firebase.UserId) return ViewAccessLevel.None;
            // Organization IDs match ordinally and case-sensitively, unlike view and table names.
            var organization = _current.Organizations.FirstOrDefault(candidate => candidate.OrganizationId == organizationId);
            if (organization is null) return ViewAccessLevel.None;
            // A name the plan omits yields the default ViewAccessLevel value.
            var entitled = grants(organization).FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            // Enum values compare by their numbers, and the lower one wins. For example, with
            // numbers 3 local and 1 entitled the result is 1, so the plan never raises local
            // access.
            return entitled < localLevel ? entitled : localLevel;
        }
    }

    /// <summary>
    /// The response is { keyId, payload, signature }: payload is the base64 of the UTF-8 JSON
    /// entitlement document, and signature the base64 Ed25519 signature of those bytes.
    /// </summary>
    private EntitlementDocument Verify(string json, string memberId, string? uid)
    {
        var envelope = OrganizationLicensingGateway.Deserialize<EntitlementEnvelope>(json);
        // The key is chosen by the envelope's keyId. An unlisted id is refused before anything is
        // decoded.
        if (!entitlementOptions.Value.PublicKeys.TryGetValue(envelope.KeyId ?? string.Empty, out var key))
            throw new InvalidOperationException("The organization plan is signed with a key this app does not trust.");
        byte[] payload, signature, publicKey;
        try
        {
            payload = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
            publicKey = Convert.FromBase64String(key);
        }
        catch (FormatException) { throw new InvalidOperationException("The organization plan proof is malformed."); }
        // Wrong lengths are reported as malformed instead of reaching the signer. Ed25519 public
        // keys are 32 bytes and signatures 64.
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize || signature.Length != 64)
            throw new InvalidOperationException("The organization plan proof is malformed.");
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(payload, 0, payload.Length);
        // The signature covers the raw payload bytes, so the document is parsed only after they
        // verify.
        if (!verifier.VerifySignature(signature))
            throw new InvalidOperationException("The organization plan signature could not be verified.");
        var document = OrganizationLicensingGateway.Deserialize<EntitlementDocument>(Encoding.UTF8.GetString(payload));
        // Null collections are rejected here so Limit can read Views and Tables without checks.
        if (document.SchemaVersion != 1 || document.MemberId != memberId || document.Uid != uid || Expired(document)
            || document.Organizations is null || document.Organizations.Any(organization => organization is null || organization.Views is null || organization.Tables is null))
            throw new InvalidOperationException("The organization plan proof does not belong to this sign-in or has expired.");
        return document;
    }

    /// <summary>
    /// ExpiresAtUtc is Unix milliseconds, and the instant itself already counts as expired. With
    /// ExpiresAtUtc 1000 and now 1000, the document is expired.
    /// </summary>
    private static bool Expired(EntitlementDocument document) => document.ExpiresAtUtc <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private sealed record EntitlementEnvelope(string KeyId, string Payload, string Signature);

    private sealed record EntitlementDocument(int SchemaVersion, string MemberId, string Uid, long AuthorizationRevision, long ExpiresAtUtc,
        IReadOnlyList<EntitlementOrganization> Organizations);

    private sealed record EntitlementOrganization(string OrganizationId, long LicenseRevision,
        IReadOnlyDictionary<string, ViewAccessLevel> Views, IReadOnlyDictionary<string, ViewAccessLevel> Tables);
}
