/*
 * Sends a saved new-person request to a configured HTTPS endpoint, or to a loopback HTTP endpoint,
 * for a signed-in actor. It accepts a reply only when the reply proves that this exact request was
 * committed, was rejected, or is still unknown. SendAsync validates the request JSON through
 * ParseRequest, rechecks the actor's session through Require before and after the awaits, and
 * streams the body under a 64 KiB cap. It then classifies the reply as a matching rejection, a
 * non-success status, an inspect-only Unknown outcome, or an accepted result. Acceptance is
 * checked field by field by ValidateAccepted and ValidateRow, which recompute the request hash and
 * record ids locally from the user id and command id.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

public sealed class PeopleIntakeGateway : IPeopleIntakeGateway
{
    /// <summary>
    /// Shared by request parsing, reply parsing and the hash inputs of RequestHash and DerivedId.
    /// Changing the naming policy therefore changes every hash and derived id compared against the
    /// server. Unknown JSON members fail deserialization instead of being dropped.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 16
    };

    internal static readonly JsonSerializerOptions CanonicalEntityJson = new() { MaxDepth = 16 };

    /// <summary>
    /// Bookkeeping columns allowed on every record row in addition to each table's own columns.
    /// ValidateRow demands fixed values for most of them.
    /// </summary>
    private static readonly string[] AuditFields =
    [
        "CreatedAtUtc", "UpdatedAtUtc", "ServerUpdatedAtUtc", "Version", "Lamport", "IsDeleted",
        "DeletedAtUtc", "LastModifiedByDeviceId", "LastModifiedByUserId", "LastCommandId"
    ];

    private readonly HttpClient _http;
    private readonly IFirebaseUserSession _firebase;
    private readonly AuthService _auth;
    private readonly IOptions<FirebaseSyncOptions> _options;
    private readonly IFirebaseDailyUsageGuard? _usageGuard;

    /// <summary>
    /// Both limits are UTF-8 byte counts, enforced by ParseDocument. The response limit is also
    /// enforced while streaming the body.
    /// </summary>
    public const int MaximumRequestBytes = 16 * 1024;
    public const int MaximumResponseBytes = 64 * 1024;

    public PeopleIntakeGateway(
        HttpClient http, IFirebaseUserSession firebase, AuthService auth,
        IOptions<FirebaseSyncOptions> options, IFirebaseDailyUsageGuard? usageGuard = null)
    {
        _http = http; _firebase = firebase; _auth = auth;
        _options = options; _usageGuard = usageGuard;
    }

    /// <summary>
    /// A PUT (inspectOnly) asks about a request already sent, and may return an Unknown reply with
    /// a null result. A POST must end in a fully validated acceptance or an exception.
    /// </summary>
    public async Task<PeopleIntakeServerReply> SendAsync(
        string requestJson, AuthAccessScope actor, bool inspectOnly,
        CancellationToken token = default)
    {
        // Parsing comes first, so a malformed saved request fails before any token fetch or
        // network call.
        var request = ParseRequest(requestJson);
        Require(actor);
        // The endpoint rules are HTTPS anywhere, or plain HTTP only when the host is loopback,
        // with no user info and no fragment. Any other endpoint, or disabled sync, reports
        // Unavailable.
        if (!_options.Value.Enabled ||
            !Uri.TryCreate(_options.Value.PersonIntakeEndpoint, UriKind.Absolute, out var endpoint) ||
            (endpoint.Scheme != Uri.UriSchemeHttps &&
             (endpoint.Scheme != Uri.UriSchemeHttp || !endpoint.IsLoopback)) ||
            !string.IsNullOrEmpty(endpoint.UserInfo) || !string.IsNullOrEmpty(endpoint.Fragment))
            throw new PeopleIntakeException(
                PeopleIntakeFailure.Unavailable,
                "New-person admission is not available in this build. Your saved request has been kept.",
                true);
        // One 60-second budget covers the token fetch, the send and the whole body read, and the
        // caller's token can still cancel early.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        var idToken = await _firebase.GetIdTokenAsync(timeout.Token).ConfigureAwait(false);
        // The sign-in may have switched during the token await, so the actor is checked again
        // before its token is used.
        Require(actor);
        if (string.IsNullOrWhiteSpace(idToken))
            throw new PeopleIntakeException(
                PeopleIntakeFailure.Uncertain,
                "Sign in again to check the original saved person request.", true);
        using var message = new HttpRequestMessage(inspectOnly ? HttpMethod.Put : HttpMethod.Post, endpoint);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        message.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true, NoCache = true };
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        message.Headers.Add("X-CharitySync-Client-Version", FirebaseSyncContract.CurrentClientVersion);
        message.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
        // The reservation happens before the send, so a request that then fails still counts
        // against the daily guard.
        _usageGuard?.ReserveRequest();
        using var response = await _http.SendAsync(
            message, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        _usageGuard?.CheckDeclaredResponseSize(response.Content.Headers.ContentLength);
        // A missing Content-Length compares as false here, so unsized bodies pass this check and
        // are capped by the read loop below.
        if (response.Content.Headers.ContentLength > MaximumResponseBytes)
            throw InvalidResponse();
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(chunk, timeout.Token).ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so the buffer never exceeds the cap. With 63,000
            // bytes buffered and a full 4,096-byte chunk, 67,096 exceeds 65,536 and the read
            // fails.
            if (memory.Length + read > MaximumResponseBytes)
                throw InvalidResponse();
            await memory.WriteAsync(chunk.AsMemory(0, read), timeout.Token).ConfigureAwait(false);
        }
        _usageGuard?.RecordResponse(memory.Length);
        Require(actor);
        // A timeout has already thrown inside the reads, so this only catches a caller
        // cancellation that landed after the last read.
        token.ThrowIfCancellationRequested();
        var responseJson = Encoding.UTF8.GetString(memory.ToArray());
        // ParseDocument rechecks the size and demands an object root whose keys are unique at
        // every depth, ignoring case.
        using var document = ParseDocument(responseJson, MaximumResponseBytes);
        // The rejection test runs before the status check, so a non-2xx reply carrying a rejection
        // bound to this request still becomes Rejected or LicensedCapacity with its raw JSON kept.
        // Both limit errors map to LicensedCapacity, but only the member-limit error gets the
        // capacity message.
        if (IsRejection(document.RootElement, request, actor))
            throw new PeopleIntakeException(
                Text(document.RootElement, "error") is "licensed_member_limit_reached"
                    or "licensed_user_seat_limit_reached"
                    ? PeopleIntakeFailure.LicensedCapacity
                    : PeopleIntakeFailure.Rejected,
                Text(document.RootElement, "error") == "licensed_member_limit_reached"
                    ? "The active-person limit has been reached. Your entry is still saved. Review capacity or use Historical only for a historical record, then submit a revised entry."
                    : "The server declined this exact person request without saving a person. Your entry and the confirmed result have been kept; review the selected organization and references before trying a revised entry.",
                true,
                responseJson);
        // A failing status without a matching rejection document leaves the outcome open, so it is
        // reported as Uncertain rather than as a rejection.
        if (!response.IsSuccessStatusCode)
            throw new PeopleIntakeException(
                PeopleIntakeFailure.Uncertain,
                "The server could not confirm the person request. Check the original saved request before adding another person.", true);
        // An Unknown outcome is honoured only on the inspect PUT. On a POST the same body goes
        // through acceptance parsing and validation.
        if (inspectOnly && IsUnknown(document.RootElement, request, actor))
            return new PeopleIntakeServerReply(null, true, responseJson);
        var result = Deserialize<PeopleIntakeAccepted>(responseJson);
        ValidateAccepted(result, request, actor);
        // The stored proof is reserialized with Duplicate forced to false, so a first commit and a
        // server replay of it yield the same proof text.
        return new PeopleIntakeServerReply(result, false, NormalizeProof(result));
    }

    /// <summary>
    /// Four conditions must all hold. The auth service still treats the scope as current, the
    /// Firebase user id and session revision both match the actor, and the actor's user id is a
    /// well-formed key. Any change raises AccessChanged.
    /// </summary>
    private void Require(AuthAccessScope actor)
    {
        if (!_auth.IsCurrentAccessScope(actor) || _firebase.UserId != actor.UserId ||
            _firebase.SessionRevision != actor.SessionRevision || !Key(actor.UserId))
            throw new PeopleIntakeException(
                PeopleIntakeFailure.AccessChanged,
                "Your sign-in changed. Return to the original account to check its saved person request.", true);
    }

    /// <summary>
    /// Round-tripping through ParseRequest means a request that SendAsync would later refuse can
    /// never be serialized for saving.
    /// </summary>
    public static string SerializeRequest(PeopleIntakeRequest request)
    {
        var json = JsonSerializer.Serialize(request, Json);
        ParseRequest(json);
        return json;
    }

    /// <summary>
    /// Document checks run first (size, object root, no duplicate keys), then typed deserialization
    /// with unknown members refused. After that come the field rules. Without a HouseholdId, both
    /// HouseholdRelationship and HouseholdGivingAccess must be 0. A DateOfBirth must be exactly
    /// yyyy-MM-dd and not later than today's UTC date.
    /// </summary>
    public static PeopleIntakeRequest ParseRequest(string json)
    {
        using var _ = ParseDocument(json, MaximumRequestBytes);
        var request = Deserialize<PeopleIntakeRequest>(json);
        if (request.SchemaVersion != 1 || !Key(request.CommandId) ||
            !Key(request.OrganizationId) || request.SourceView != "MemberView" ||
            !ShortText(request.ClientVersion, 64, true) ||
            !Regex.IsMatch(request.ClientVersion,
                "^[0-9]+\\.[0-9]+\\.[0-9]+(?:[-+][A-Za-z0-9.-]+)?$",
                RegexOptions.CultureInvariant) ||
            request.Person is null || request.Membership is null ||
            !ShortText(request.Person.FirstName, 100, true) ||
            !ShortText(request.Person.LastName, 100, true) ||
            !OptionalKey(request.Person.MembershipDefinitionId) ||
            !OptionalKey(request.Membership.HouseholdId) ||
            request.Membership.DirectoryActivityStatus is not ("Active" or "Archived" or "HistoricalOnly") ||
            request.Membership.HouseholdRelationship is < 0 or > 6 ||
            request.Membership.HouseholdGivingAccess is < 0 or > 2 ||
            (request.Membership.DateOfBirth is not null &&
             (!DateOnly.TryParseExact(
                  request.Membership.DateOfBirth, "yyyy-MM-dd",
                  CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ||
              date > DateOnly.FromDateTime(DateTime.UtcNow))) ||
            (request.Membership.HouseholdId is null &&
             (request.Membership.HouseholdRelationship != 0 ||
              request.Membership.HouseholdGivingAccess != 0)))
            throw InvalidRequest();
        // When an address is present, all five parts must be non-null strings. Each part may be
        // empty, but it must be trimmed and free of control characters and the byte-order mark.
        var address = request.Person.Address;
        if (address is not null &&
            (address.Address1 is null || address.Address2 is null || address.City is null ||
             address.State is null || address.Zip is null ||
             !ShortText(address.Address1, 200) || !ShortText(address.Address2, 200) ||
             !ShortText(address.City, 120) || !ShortText(address.State, 64) ||
             !ShortText(address.Zip, 32)))
            throw InvalidRequest();
        var email = request.Email;
        // The pattern requires one at-sign with non-whitespace, at-sign-free text on both sides.
        // For example, "a@b" passes, while "a@@b" and "a b@c" fail.
        if (email is not null && (!ShortText(email.Email, 254, true) || !EmailValid(email.Email)))
            throw InvalidRequest();
        var phone = request.Phone;
        // The phone number must be 1 to 32 ASCII digits only, so "+15551234" fails on the plus
        // sign.
        if (phone is not null &&
            (phone.Number is null || phone.Number.Length is < 1 or > 32 ||
             phone.Number.Any(value => value is < '0' or > '9') ||
             !OptionalKey(phone.TypeOfPhoneLineId) || !OptionalKey(phone.PhoneCarrierId)))
            throw InvalidRequest();
        return request;
    }

    /// <summary>
    /// The uid is hashed together with the request, so the same request sent by another user gets a
    /// different hash. The result is the lowercase hex SHA-256 of the canonical JSON, which is 64
    /// characters.
    /// </summary>
    internal static string RequestHash(PeopleIntakeRequest request, string uid)
    {
        using var document = JsonDocument.Parse(
            JsonSerializer.Serialize(new { uid, request }, Json));
        return Digest(FinancialConflictGroupGateway.ProtectedCanonicalJson(document.RootElement));
    }

    /// <summary>
    /// The id is the kind, a hyphen, and the first 40 hex characters of the digest. For kind
    /// "person" that gives 47 characters, and the same uid and commandId always give the same id.
    /// </summary>
    internal static string DerivedId(string uid, string commandId, string kind)
    {
        using var document = JsonDocument.Parse(
            JsonSerializer.Serialize(new { uid, commandId, kind }, Json));
        return kind + "-" + Digest(FinancialConflictGroupGateway.ProtectedCanonicalJson(document.RootElement))[..40];
    }

    internal static string NormalizeProof(PeopleIntakeAccepted accepted) =>
        JsonSerializer.Serialize(accepted with { Duplicate = false }, Json);

    internal static PeopleIntakeAccepted ParseAccepted(string json, PeopleIntakeRequest request, AuthAccessScope actor)
    {
        using var _ = ParseDocument(json, MaximumResponseBytes);
        var result = Deserialize<PeopleIntakeAccepted>(json);
        ValidateAccepted(result, request, actor);
        return result;
    }

    /// <summary>
    /// The expected record count is two plus one each for email and phone. For example, a request
    /// with an email but no phone must return exactly 3 rows.
    /// </summary>
    internal static void ValidateAccepted(PeopleIntakeAccepted result, PeopleIntakeRequest request, AuthAccessScope actor)
    {
        if (result.SchemaVersion != 1 ||
            !result.Accepted || result.CommandId != request.CommandId ||
            result.OrganizationId != request.OrganizationId || result.ActorUid != actor.UserId ||
            result.ActorMemberId != actor.MemberId || result.RequestHash != RequestHash(request, actor.UserId) ||
            result.MemberId != DerivedId(actor.UserId, request.CommandId, "person") ||
            result.MembershipId != DerivedId(actor.UserId, request.CommandId, "membership") ||
            !Time(result.CommittedAtUtc) ||
            result.Records is null ||
            result.Records.Count != 2 + (request.Email is null ? 0 : 1) + (request.Phone is null ? 0 : 1))
            throw InvalidResponse();
        // Maps each allowed table to the only record id it may carry. The count check above,
        // together with the unique-name check below, means each expected table appears exactly
        // once.
        var identities = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Members"] = result.MemberId,
            ["OrganizationMemberships"] = result.MembershipId
        };
        if (request.Email is not null) identities["EmailAddresses"] = DerivedId(actor.UserId, request.CommandId, "email");
        if (request.Phone is not null) identities["PhoneNumbers"] = DerivedId(actor.UserId, request.CommandId, "phone");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in result.Records)
        {
            // A row fails if it is null, unnamed, repeats a table, names a table not in the map,
            // carries a different id, or has a non-object record.
            if (row is null || row.TableName is null || !names.Add(row.TableName) ||
                !identities.TryGetValue(row.TableName, out var identity) ||
                row.RecordId != identity || row.Record.ValueKind != JsonValueKind.Object)
                throw InvalidResponse();
            ValidateRow(row, request, result, actor);
        }
    }

    private static void ValidateRow(
        PeopleIntakeRecord row, PeopleIntakeRequest request,
        PeopleIntakeAccepted accepted, AuthAccessScope actor)
    {
        var v = row.Record;
        // CommittedAtUtc is in milliseconds (SameInstant compares it with Unix milliseconds). The
        // audit timestamps must equal it truncated to whole seconds, so a commit at 5,250 ms
        // requires 5.
        var ms = accepted.CommittedAtUtc / 1000;
        // A fresh set per row, so one table's columns never leak into another table's allowance.
        var allowed = new HashSet<string>(AuditFields, StringComparer.Ordinal);
        var names = row.TableName switch
        {
            "Members" => new[] { "MemberId", "FirstName", "LastName", "PhoneNumber", "Address", "MembershipDefinitionId", "DateCreated" },
            "OrganizationMemberships" => new[] { "OrganizationMembershipId", "OrganizationId", "MemberId", "Status", "DirectoryActivityStatus", "HouseholdId", "HouseholdRelationship", "DateOfBirth", "HouseholdGivingAccess", "CanCheckInHouseholdMembers" },
            "EmailAddresses" => new[] { "EmailAddressId", "MemberId", "Email", "IsPrimary", "SendNotification" },
            "PhoneNumbers" => new[] { "PhoneNumberId", "MemberId", "Number", "IsPrimary", "SendNotification", "NotificationType", "PhoneCarrierId", "TypeOfPhoneLineId", "DateCreated" },
            _ => throw InvalidResponse()
        };
        allowed.UnionWith(names);
        // Every row must be a first version (Version and Lamport 1), with all three timestamps
        // equal, IsDeleted the literal false, and DeletedAtUtc null or absent. It must also carry
        // this command id, and LastModifiedByUserId must equal the actor's MemberId.
        if (v.EnumerateObject().Any(property => !allowed.Contains(property.Name)) ||
            Number(v, "Version") != 1 || Number(v, "Lamport") != 1 ||
            Number(v, "CreatedAtUtc") != ms || Number(v, "UpdatedAtUtc") != ms ||
            Number(v, "ServerUpdatedAtUtc") != ms ||
            !v.TryGetProperty("IsDeleted", out var deleted) || deleted.ValueKind != JsonValueKind.False ||
            Text(v, "LastCommandId") != request.CommandId ||
            Text(v, "LastModifiedByUserId") != actor.MemberId ||
            !NullOrMissing(v, "DeletedAtUtc"))
            throw InvalidResponse();
        // These columns may be absent, but when present they must be a string or null. Text
        // returns null for an absent or non-string value, so the later equality checks alone would
        // not catch a number here.
        foreach (var optional in new[] { "PhoneNumber", "MembershipDefinitionId", "HouseholdId", "PhoneCarrierId", "NotificationType", "LastModifiedByDeviceId" })
            if (v.TryGetProperty(optional, out var value) &&
                value.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                throw InvalidResponse();
        // The default arm can only be PhoneNumbers, because the column switch above already threw
        // for any other table name.
        var key = row.TableName switch
        {
            "Members" => "MemberId",
            "OrganizationMemberships" => "OrganizationMembershipId",
            "EmailAddresses" => "EmailAddressId",
            _ => "PhoneNumberId"
        };
        // The row's own key column must repeat the record id. Every non-member row must point at
        // the member created by this same acceptance.
        if (Text(v, key) != row.RecordId || (row.TableName != "Members" && Text(v, "MemberId") != accepted.MemberId))
            throw InvalidResponse();
        switch (row.TableName)
        {
            case "Members":
                // When no phone was sent, PhoneNumber must be null or absent. DateCreated must
                // parse to exactly the commit millisecond.
                if (Text(v, "FirstName") != request.Person.FirstName ||
                    Text(v, "LastName") != request.Person.LastName ||
                    Text(v, "PhoneNumber") != request.Phone?.Number ||
                    Text(v, "MembershipDefinitionId") != request.Person.MembershipDefinitionId ||
                    !SameInstant(v, "DateCreated", accepted.CommittedAtUtc))
                    throw InvalidResponse();
                var expectedAddress = request.Person.Address;
                // Without a requested address, the Address value must be null or absent. With one,
                // it must be an object holding PresenceFlag 1 and only the five address parts,
                // each equal to the request.
                if (expectedAddress is null
                        ? !NullOrMissing(v, "Address")
                        : !v.TryGetProperty("Address", out var address) || address.ValueKind != JsonValueKind.Object ||
                          Number(address, "PresenceFlag") != 1 || address.EnumerateObject().Any(property =>
                              property.Name is not ("PresenceFlag" or "Address1" or "Address2" or "City" or "State" or "Zip")) ||
                          Text(address, "Address1") != expectedAddress.Address1 ||
                          Text(address, "Address2") != expectedAddress.Address2 ||
                          Text(address, "City") != expectedAddress.City ||
                          Text(address, "State") != expectedAddress.State ||
                          Text(address, "Zip") != expectedAddress.Zip)
                    throw InvalidResponse();
                break;
            case "OrganizationMemberships":
                var membership = request.Membership;
                // Status must be 1. CanCheckInHouseholdMembers must be true exactly when a
                // HouseholdId was requested, and a requested DateOfBirth must come back as that
                // date at midnight.
                if (Text(v, "OrganizationId") != request.OrganizationId ||
                    Number(v, "Status") != 1 || Text(v, "DirectoryActivityStatus") != membership.DirectoryActivityStatus ||
                    Text(v, "HouseholdId") != membership.HouseholdId ||
                    Number(v, "HouseholdRelationship") != membership.HouseholdRelationship ||
                    Number(v, "HouseholdGivingAccess") != membership.HouseholdGivingAccess ||
                    Boolean(v, "CanCheckInHouseholdMembers") != (membership.HouseholdId is not null) ||
                    !SameDate(v, membership.DateOfBirth)) throw InvalidResponse();
                break;
            case "EmailAddresses":
                // The null-forgiving operator holds because an EmailAddresses row is only admitted
                // into identities when request.Email is set. The same applies to PhoneNumbers
                // below.
                if (Text(v, "Email") != request.Email!.Email || Boolean(v, "IsPrimary") != true ||
                    Boolean(v, "SendNotification") != request.Email.SendNotification)
                    throw InvalidResponse();
                break;
            case "PhoneNumbers":
                if (Text(v, "Number") != request.Phone!.Number || Boolean(v, "IsPrimary") != true ||
                    Boolean(v, "SendNotification") != request.Phone.SendNotification ||
                    Text(v, "PhoneCarrierId") != request.Phone.PhoneCarrierId ||
                    Text(v, "TypeOfPhoneLineId") != (request.Phone.TypeOfPhoneLineId ?? string.Empty) ||
                    Text(v, "NotificationType") is not null ||
                    !SameInstant(v, "DateCreated", accepted.CommittedAtUtc))
                    throw InvalidResponse();
                break;
        }
    }

    /// <summary>
    /// A rejection counts only when notCommitted is the literal true and every binding field
    /// matches this request and actor. The error must also be non-empty, trimmed and at most 200
    /// characters. A rejection for another command fails this test and falls through to the status
    /// check.
    /// </summary>
    internal static bool IsRejection(JsonElement root, PeopleIntakeRequest request, AuthAccessScope actor) =>
        root.TryGetProperty("notCommitted", out var flag) && flag.ValueKind == JsonValueKind.True &&
        Number(root, "schemaVersion") == 1 &&
        Text(root, "commandId") == request.CommandId && Text(root, "organizationId") == request.OrganizationId &&
        Text(root, "requestHash") == RequestHash(request, actor.UserId) && Text(root, "actorUid") == actor.UserId &&
        Text(root, "actorMemberId") == actor.MemberId && Text(root, "outcome") == "Rejected" &&
        ShortText(Text(root, "error"), 200, true);

    /// <summary>
    /// Uses the same binding fields as IsRejection, but needs no notCommitted flag and no error
    /// text.
    /// </summary>
    private static bool IsUnknown(JsonElement root, PeopleIntakeRequest request, AuthAccessScope actor) =>
        Number(root, "schemaVersion") == 1 &&
        Text(root, "outcome") == "Unknown" && Text(root, "commandId") == request.CommandId &&
        Text(root, "organizationId") == request.OrganizationId && Text(root, "requestHash") == RequestHash(request, actor.UserId) &&
        Text(root, "actorUid") == actor.UserId && Text(root, "actorMemberId") == actor.MemberId;

    /// <summary>
    /// The caller owns and must dispose the returned document. On a failed check the document is
    /// disposed here before throwing.
    /// </summary>
    internal static JsonDocument ParseDocument(string json, int maximum)
    {
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > maximum)
            throw InvalidResponse();
        try
        {
            var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
            if (document.RootElement.ValueKind != JsonValueKind.Object || !Unique(document.RootElement))
            {
                document.Dispose();
                throw InvalidResponse();
            }
            return document;
        }
        catch (JsonException) { throw InvalidResponse(); }
    }

    /// <summary>
    /// Walks arrays and objects recursively and compares names ignoring case, so {"a":1,"A":2} is
    /// refused even when nested.
    /// </summary>
    private static bool Unique(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array) return root.EnumerateArray().All(Unique);
        if (root.ValueKind != JsonValueKind.Object) return true;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return root.EnumerateObject().All(property => names.Add(property.Name) && Unique(property.Value));
    }

    /// <summary>
    /// A JSON null literal deserializes to null and is turned into the same InvalidResponse as a
    /// JsonException. Other exception types pass through.
    /// </summary>
    internal static T Deserialize<T>(string json)
    {
        try { return JsonSerializer.Deserialize<T>(json, Json) ?? throw InvalidResponse(); }
        catch (JsonException) { throw InvalidResponse(); }
    }

    /// <summary>
    /// Adds a byte-order-mark ban on top of OrganizationLicensingGateway.ValidIdentity.
    /// </summary>
    internal static bool Key(string? value) => OrganizationLicensingGateway.ValidIdentity(value) && !value!.Contains('\uFEFF');
    /// <summary>
    /// The upper bound is the largest Unix millisecond value that DateTimeOffset accepts.
    /// </summary>
    internal static bool Time(long value) => value > 0 && value <= 253402300799999;
    private static bool OptionalKey(string? value) => value is null || Key(value);
    /// <summary>
    /// A null value passes only when not required, and a required value must also be non-empty. For
    /// example, " Ann" fails on the trim check.
    /// </summary>
    private static bool ShortText(string? value, int length, bool required = false) =>
        value is null ? !required : value.Length <= length && (!required || value.Length > 0) &&
            value.Trim() == value && !value.Any(char.IsControl) && !value.Contains('\uFEFF');
    private static bool EmailValid(string email) => Regex.IsMatch(email, "^[^\\s@]+@[^\\s@]+$", RegexOptions.CultureInvariant);
    private static string Digest(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    private static string? Text(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Returns null for an absent property, a non-number, or a number outside Int64 or with a
    /// fraction, such as 1.5. Null never equals an expected value like 1.
    /// </summary>
    private static long? Number(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result) ? result : null;
    private static bool? Boolean(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
    /// <summary>
    /// AssumeUniversal treats timestamps without an offset as UTC before comparing milliseconds.
    /// </summary>
    private static bool SameInstant(JsonElement root, string name, long ms) => DateTimeOffset.TryParse(Text(root, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) && value.ToUnixTimeMilliseconds() == ms;
    private static bool NullOrMissing(JsonElement root, string name) => !root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null;
    /// <summary>
    /// A requested date must parse with a zero time of day and format back to exactly the requested
    /// yyyy-MM-dd text.
    /// </summary>
    private static bool SameDate(JsonElement root, string? expected) => expected is null ? NullOrMissing(root, "DateOfBirth") : DateTime.TryParse(Text(root, "DateOfBirth"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) && value.TimeOfDay == TimeSpan.Zero && value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == expected;
    private static PeopleIntakeException InvalidRequest() => new(PeopleIntakeFailure.Rejected, "Review the person, contact and organization membership fields before saving.", false);
    private static PeopleIntakeException InvalidResponse() => new(PeopleIntakeFailure.Uncertain, "The person server returned incomplete or incompatible proof. The exact request remains saved; its result was not assumed.", true);
}
