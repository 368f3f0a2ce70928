/*
 * Immutable records carrying paid-setup data: a snapshot of catalog, capabilities, orders and
 * licenses, a checkout request and its result, and an organization's name, location and owner
 * fields.
 */
namespace CharitySync.Services;

public sealed record PaidSetupContext(
    int SchemaVersion,
    string? Mode,
    string? CatalogVersion,
    IReadOnlyList<AccountOnboardingTier> Catalog,
    PaidSetupCapabilities Capabilities,
    IReadOnlyList<PaidSetupOrder> Orders,
    IReadOnlyList<AccountOnboardingLicense> Licenses);

/// <summary>
/// Modules is nullable, so a request can leave it out entirely, which differs from sending an empty
/// list.
/// </summary>
public sealed record PaidCheckoutRequest(
    int SchemaVersion,
    string CommandId,
    string? CatalogVersion,
    string? TierId,
    IReadOnlyList<string>? Modules,
    string? PurchaseIntent);

public sealed record PaidCheckoutResult(
    int SchemaVersion,
    bool Accepted,
    string? CommandId,
    string? RequestHash,
    string? OrderId,
    string? Status,
    string? CheckoutUrl,
    long? CheckoutExpiresAtUtc);

public sealed record LicensedOrganizationDetails(string? Name, string? City, string? State);

public sealed record LicensedOrganizationOwner(string? FirstName, string? LastName);
