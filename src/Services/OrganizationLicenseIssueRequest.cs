/*
 * Holds the data for issuing an organization license: a request record, a result record that
 * echoes the command and organization with the committed license revision, and an exception
 * carrying a rejection code and optional proof JSON.
 */
namespace CharitySync.Services
{
    public sealed record OrganizationLicenseIssueRequest(
        int SchemaVersion,
        string Action,
        string CommandId,
        string OrganizationId,
        string OwnerUid,
        string TierId,
        IReadOnlyList<string> Modules,
        string Source,
        long ValidUntilUtc,
        string EnforcementMode,
        string InventoryFingerprint,
        long ExpectedLicenseRevision,
        string Reason,
        string SourceReferences);

    /// <summary>
    /// Duplicate defaults to false, so a result built without it reports a non-duplicate issue.
    /// </summary>
    public sealed record OrganizationLicenseIssueResult(
        int SchemaVersion,
        bool Accepted,
        string CommandId,
        string RequestHash,
        string OrganizationId,
        string LicenseId,
        long LicenseRevision,
        long CommittedAtUtc,
        string EnforcementMode,
        bool Duplicate = false);

    /// <summary>
    /// License rejection carrying a reason code and optional proof JSON.
    /// </summary>
    public sealed class OrganizationLicenseRejectedException : InvalidOperationException
    {
        /// <summary>
        /// Code and ProofJson are assigned only here and have no setters, so they stay fixed after
        /// construction.
        /// </summary>
        public OrganizationLicenseRejectedException(string code, string message, string? proofJson = null)
            : base(message)
        {
            Code = code;
            ProofJson = proofJson;
        }

        public string Code { get; }
        public string? ProofJson { get; }
    }
}
