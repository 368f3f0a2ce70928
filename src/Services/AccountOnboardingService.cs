/*
 * Defines immutable records for an account's onboarding data: a license entry, and a context
 * bundling version fields, enforcement mode, identity, capabilities, tier catalog and licenses.
 * Also defines an exception that carries a code alongside its message.
 */
namespace CharitySync.Services;

public sealed record AccountOnboardingLicense(
    string LicenseId,
    string TierId,
    IReadOnlyList<string> Modules,
    string Source,
    string Status,
    string AssignedOrganizationId,
    long ValidFromUtc,
    long ValidUntilUtc,
    long? GraceUntilUtc,
    bool IsCurrent,
    long Revision);

public sealed record AccountOnboardingContext(
    int SchemaVersion,
    string CatalogVersion,
    string EnforcementMode,
    AccountOnboardingIdentity Identity,
    AccountOnboardingCapabilities Capabilities,
    IReadOnlyList<AccountOnboardingTier> Catalog,
    IReadOnlyList<AccountOnboardingLicense> Licenses);

/// <summary>
/// Because it derives from InvalidOperationException, any existing handler for that base type also
/// catches it.
/// </summary>
public sealed class AccountOnboardingException : InvalidOperationException
{
    public AccountOnboardingException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
