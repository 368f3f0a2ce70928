using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

/// <summary>
/// Reads purchase status (PurchaseSetupEndpoint), starts a checkout (CreatePaidCheckoutEndpoint)
/// and creates a licensed organization (CreateLicensedOrganizationEndpoint). A result is used only
/// when it answers the exact saved request of the same signed-in account; a refusal that names
/// that request is kept as proof that nothing was committed; anything else leaves the saved
/// request pending.
/// </summary>
public sealed class PaidOrganizationSetupGateway(HttpClient http, IFirebaseUserSession firebase, IOptions<FirebaseSyncOptions> options) : IPaidOrganizationSetupGateway
{
    private static readonly JsonSerializerOptions Json = OrganizationLicensingGateway.JsonOptions;
    public const int MaximumRequestBytes = 16 * 1024;
    public const int MaximumResponseBytes = 128 * 1024;
    private static readonly string[] Modules = ["people", "messaging", "finance", "operations"];

    public async Task<PaidSetupContext> GetContextAsync(string? orderId = null, bool reconcile = false, CancellationToken cancellationToken = default)
    {
        if (orderId is not null && !Key(orderId)) throw new PaidSetupException("invalid_request", "Choose a purchase from this account.");
        var uid = firebase.UserId;
        var body = JsonSerializer.Serialize(new { schemaVersion = 1, orderId, reconcile }, Json);
        var json = await SendAsync(options.Value.PurchaseSetupEndpoint, body, uid, firebase.SessionRevision, cancellationToken).ConfigureAwait(false);
        var context = Deserialize<PaidSetupContext>(json, true);
        ValidateContext(context);
        return context;
    }

    public async Task<PaidCheckoutResult> CreateCheckoutAsync(string payloadJson, string actorUid, long sessionRevision, CancellationToken cancellationToken = default)
    {
        var request = ParseCheckout(payloadJson);
        var json = await SendAsync(options.Value.CreatePaidCheckoutEndpoint, payloadJson, actorUid, sessionRevision, cancellationToken, "Checkout", request).ConfigureAwait(false);
        var result = Deserialize<PaidCheckoutResult>(json, true);
        ValidateCheckoutResult(result, request, actorUid);
        return result;
    }

    public async Task<LicensedOrganizationResult> CreateOrganizationAsync(string payloadJson, string actorUid, long sessionRevision, CancellationToken cancellationToken = default)
    {
        var request = ParseProvision(payloadJson);
        var json = await SendAsync(options.Value.CreateLicensedOrganizationEndpoint, payloadJson, actorUid, sessionRevision, cancellationToken, "Provision", request).ConfigureAwait(false);
        var result = Deserialize<LicensedOrganizationResult>(json, true);
        ValidateProvisionResult(result, request, actorUid);
        return result;
    }

    private async Task<string> SendAsync(string? endpoint, string body, string? actorUid, long sessionRevision, CancellationToken cancellationToken,
        string? kind = null, object? request = null)
    {
        Require(actorUid, sessionRevision);
        System.Net.HttpStatusCode status;
        string json;
        try
        {
            (status, json) = await AccountOnboardingGateway.SendAsync(http, firebase, endpoint, HttpMethod.Post, body, MaximumResponseBytes,
                "Purchasing and new organization setup are not enabled on this server. Your existing organization sign-in is still available.", cancellationToken).ConfigureAwait(false);
        }
        catch (AccountOnboardingException refused)
        {
            throw new PaidSetupException(refused.Code, refused.Message);
        }
        Require(actorUid, sessionRevision);
        // A body that refuses this exact request is proof that nothing was committed; it is
        // checked before the status, so such a refusal is kept as a result, not as uncertainty.
        if (kind is not null && AccountOnboardingGateway.ErrorCode(json) is { } code)
            using (var document = ParseDocument(json, MaximumResponseBytes))
                if (IsRejectionProof(document.RootElement, kind, request!, actorUid!))
                    throw new PaidSetupException(code, Refusal(code), json);
        if ((int)status is < 200 or > 299)
        {
            var refused = AccountOnboardingGateway.Refused(status, json);
            throw new PaidSetupException(refused.Code, refused.Message);
        }
        return json;
    }

    private void Require(string? actorUid, long sessionRevision)
    {
        if (!Key(actorUid) || firebase.UserId != actorUid || firebase.SessionRevision != sessionRevision)
            throw new PaidSetupException("access_changed", "Your sign-in changed. Return to the original purchase account to check its saved request.");
    }

    private static string Refusal(string? code) => code switch
    {
        "payment_not_available" or "payment_required" => "The server has not confirmed a usable payment. No subscription, licence or organization was created.",
        _ => "The server declined this exact request. Nothing was purchased or created."
    };

    public static string SerializeCheckout(PaidCheckoutRequest request) => Serialize(request, ParseCheckout);

    /// <summary>A validated server result, serialized as stored proof.</summary>
    public static string SerializeCheckout(PaidCheckoutResult result) => JsonSerializer.Serialize(result, Json);

    /// <summary>Round-trips through parse so nothing is saved that the gateway would refuse.</summary>
    internal static string Serialize<T>(T request, Func<string, T> parse)
    {
        var json = JsonSerializer.Serialize(request, Json);
        parse(json);
        return json;
    }

    public static PaidCheckoutRequest ParseCheckout(string json)
    {
        var request = ParseRequest<PaidCheckoutRequest>(json);
        if (request.SchemaVersion != 1 || !Key(request.CommandId) || !Key(request.CatalogVersion) || !Key(request.TierId)
            || !ValidModules(request.Modules) || request.PurchaseIntent is not ("Initial" or "Additional"))
            throw InvalidRequest();
        return request;
    }

    public static string SerializeProvision(LicensedOrganizationRequest request) => Serialize(request, ParseProvision);

    public static string SerializeProvision(LicensedOrganizationResult result) => JsonSerializer.Serialize(result, Json);

    public static LicensedOrganizationRequest ParseProvision(string json)
    {
        var request = ParseRequest<LicensedOrganizationRequest>(json);
        if (request.SchemaVersion != 1 || !Key(request.CommandId) || !Key(request.LicenseId)
            || request.Organization is null || request.Owner is null
            || !ShortText(request.Organization.Name, 200, true) || !ShortText(request.Organization.City, 120) || !ShortText(request.Organization.State, 64)
            || !ShortText(request.Owner.FirstName, 100, true) || !ShortText(request.Owner.LastName, 100, true))
            throw InvalidRequest();
        return request;
    }

    private static T ParseRequest<T>(string json) =>
        string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > MaximumRequestBytes ? throw InvalidRequest() : Deserialize<T>(json);

    /// <summary>
    /// A server response (response = true) that does not read as T leaves the outcome unknown;
    /// saved request payloads are refused as invalid requests.
    /// </summary>
    public static T Deserialize<T>(string? json, bool response = false)
    {
        try { return JsonSerializer.Deserialize<T>(json ?? string.Empty, Json) ?? throw Invalid(response); }
        catch (JsonException) { throw Invalid(response); }
    }

    /// <summary>The licensing gateway's bounded parse, failing with the purchase wording.</summary>
    public static JsonDocument ParseDocument(string json, int maximum)
    {
        try { return OrganizationLicensingGateway.ParseDocument(json, maximum); }
        catch (InvalidOperationException) { throw InvalidResponse(); }
    }

    /// <summary>
    /// Proof that the server did not commit this request: accepted is false, the command id is the
    /// saved request's own, and a short error code says why.
    /// </summary>
    public static bool IsRejectionProof(JsonElement root, string kind, object request, string uid)
    {
        var commandId = kind switch
        {
            "Checkout" => (request as PaidCheckoutRequest)?.CommandId,
            "Provision" => (request as LicensedOrganizationRequest)?.CommandId,
            _ => null
        };
        return commandId is not null && Key(uid) && root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("accepted", out var accepted) && accepted.ValueKind == JsonValueKind.False
            && Text(root, "commandId") == commandId && AccountOnboardingGateway.SafeIdentity(Text(root, "error"));
    }

    public static void ValidateCheckoutResult(PaidCheckoutResult? result, PaidCheckoutRequest request, string uid)
    {
        if (result is null || result.SchemaVersion != 1 || !result.Accepted || result.CommandId != request.CommandId
            || result.RequestHash != RequestHash(request, uid) || !Key(result.OrderId) || !Key(result.Status)
            || (result.CheckoutUrl is not null && !HostedUrl(result.CheckoutUrl))
            || (result.CheckoutExpiresAtUtc is { } expires && !Time(expires)))
            throw InvalidResponse();
    }

    public static void ValidateProvisionResult(LicensedOrganizationResult? result, LicensedOrganizationRequest request, string uid)
    {
        if (result is null || result.SchemaVersion != 1 || !result.Accepted || result.CommandId != request.CommandId
            || result.RequestHash != RequestHash(request, uid) || result.LicenseId != request.LicenseId
            || !Key(result.OrganizationId) || !Key(result.MemberId) || !Time(result.CommittedAtUtc)
            || result.AuthSetupStatus is not ("Pending" or "Ready"))
            throw InvalidResponse();
    }

    public static void ValidateContext(PaidSetupContext? context)
    {
        if (context is null || context.SchemaVersion != 1 || context.Mode is not ("live" or "test" or "disabled")
            || context.Capabilities is null || context.Catalog is null || context.Orders is null || context.Licenses is null
            || (context.CatalogVersion is not null && !Key(context.CatalogVersion))
            || context.Catalog.Count > 32 || context.Orders.Count > 256 || context.Licenses.Count > 256
            || context.Catalog.Any(tier => !ValidTier(tier)) || context.Licenses.Any(license => !AccountOnboardingGateway.ValidLicense(license))
            || context.Orders.Any(order => order is null || !Key(order.OrderId) || !Key(order.Status) || !Key(order.TierId) || !ValidModules(order.Modules)
                || order.AmountCents < 0 || !Key(order.Currency) || (order.CheckoutUrl is not null && !HostedUrl(order.CheckoutUrl))
                || (order.LicenseId is not null && !Key(order.LicenseId)) || (order.OrganizationId is not null && !Key(order.OrganizationId))
                || !Time(order.CreatedAtUtc) || order.UpdatedAtUtc < order.CreatedAtUtc))
            throw InvalidResponse();
    }

    internal static bool ValidTier(AccountOnboardingTier? tier) =>
        tier is not null && Key(tier.TierId) && tier.ActivePeopleLimit > 0 && tier.ManagingUserLimit > 0 && tier.OrganizationLimit > 0
        && tier.AttachmentLimitBytes >= 0 && tier.PeopleMonthlyCents >= 0 && tier.MessagingMonthlyCents >= 0 && tier.FinanceMonthlyCents >= 0
        && tier.OperationsMonthlyCents >= 0 && tier.IncludedEmailUnits >= 0 && Key(tier.Currency);

    /// <summary>Monthly price in cents: the people base plus each chosen optional module.</summary>
    public static long Price(AccountOnboardingTier tier, IReadOnlyList<string> modules) =>
        (long)tier.PeopleMonthlyCents
        + (modules.Contains("messaging") ? tier.MessagingMonthlyCents : 0)
        + (modules.Contains("finance") ? tier.FinanceMonthlyCents : 0)
        + (modules.Contains("operations") ? tier.OperationsMonthlyCents : 0);

    /// <summary>Only an absolute HTTPS address with no user info is opened as a checkout page.</summary>
    public static bool HostedUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var address) && address.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(address.UserInfo);

    /// <summary>Returns json unchanged when it fits the stored-proof limit.</summary>
    public static string JsonLimit(string json)
    {
        using var _ = ParseDocument(json, MaximumResponseBytes);
        return json;
    }

    public static bool Key(string? value) => AccountOnboardingGateway.SafeIdentity(value);

    /// <summary>Milliseconds must be positive and no later than the year 9999.</summary>
    public static bool Time(long value) => value > 0 && value <= 253402300799999;

    /// <summary>
    /// The uid is hashed with the request, so the same request sent by another account gives
    /// another hash.
    /// </summary>
    internal static string RequestHash(object request, string uid) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { uid, request }, Json)))).ToLowerInvariant();

    private static bool ValidModules(IReadOnlyList<string>? modules) =>
        modules is not null && modules.Contains("people") && modules.All(module => Modules.Contains(module)) && modules.Distinct().Count() == modules.Count;
    private static bool ShortText(string? value, int length, bool required = false) =>
        value is null ? !required : value.Length <= length && (!required || value.Length > 0) && value.Trim() == value && !value.Any(char.IsControl);
    private static string? Text(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    private static PaidSetupException Invalid(bool response) => response ? InvalidResponse() : InvalidRequest();
    private static PaidSetupException InvalidRequest() => new("invalid_request", "Review the plan, organization and owner details before continuing.");
    private static PaidSetupException InvalidResponse() => new("invalid_response", "The server returned incomplete or mismatched purchase details. Any saved request was kept; its result was not assumed.");
}
