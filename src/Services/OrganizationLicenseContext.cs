using System.Collections.Generic;

namespace CharitySync.Services;

/// <summary>
/// Immutable summary derived from the authenticated Firestore inventory.
/// Display identities are a separate read model and cannot affect this value.
/// </summary>
public sealed record OrganizationLicenseInventory(
    int SchemaVersion,
    string OrganizationId,
    string Fingerprint,
    int MemberCount,
    int SeatCount,
    int PendingSeatCount,
    IReadOnlyList<string> ActiveMemberIds,
    IReadOnlyList<string> OperatorMemberIds,
    IReadOnlyList<string> ReservedOperatorMemberIds,
    IReadOnlyList<string> Issues);

/// <summary>
/// Least-privilege binding read from the dedicated Admin SDK collection.
/// An absent document is represented by null at service boundaries.
/// </summary>
public sealed record OrganizationLicenseBinding(
    int SchemaVersion,
    string OrganizationId,
    string LicenseId,
    string EnforcementMode,
    long Revision);

/// <summary>
/// Grouped flags for the actions the current session may take on the license; they travel with the
/// aggregate so a stale context cannot grant actions from a newer one.
/// </summary>
public sealed record OrganizationLicenseCapabilities(
    bool CanIssue,
    bool CanEnableEnforcement);

/// <summary>
/// Immutable organization-scoped aggregate.
/// </summary>
public sealed record OrganizationLicenseContext(
    int SchemaVersion,
    string? OrganizationId,
    bool CanManage,
    OrganizationLicenseInventory? Inventory,
    OrganizationLicenseBinding? Binding,
    AccountOnboardingLicense? LicenseSummary,
    OrganizationLicenseCapabilities Capabilities,
    string? CatalogVersion,
    IReadOnlyList<AccountOnboardingTier> Catalog);
