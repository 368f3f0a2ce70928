/*
 * Immutable records for paid setup: which of purchasing and creating an organization are
 * available, and the state of one setup order.
 */
using System.Collections.Generic;

namespace CharitySync.Services;

public sealed record PaidSetupCapabilities(bool Purchase, bool CreateOrganization);

public sealed record PaidSetupOrder(
    string OrderId,
    string Status,
    string TierId,
    IReadOnlyList<string> Modules,
    int AmountCents,
    string Currency,
    string? CheckoutUrl,
    long? CheckoutExpiresAtUtc,
    string? LicenseId,
    string? OrganizationId,
    long CreatedAtUtc,
    long UpdatedAtUtc,
    string? AuthSetupStatus);
