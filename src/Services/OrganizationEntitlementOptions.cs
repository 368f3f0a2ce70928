namespace CharitySync.Services;

/// <summary>
/// Runtime entitlement configuration.  Entitlement values are Ed25519 public keys
/// encoded as base64.  No private keys or administrator contact information belong
/// in this application or committed to the repository.
/// </summary>
public sealed class OrganizationEntitlementOptions
{
    public const string SectionName = "OrganizationEntitlements";

    /// <summary>
    /// Turns entitlement checks on or off.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Maps key IDs to base64 Ed25519 public keys.
    /// </summary>
    public Dictionary<string, string> PublicKeys { get; set; } = new(StringComparer.Ordinal);
}
