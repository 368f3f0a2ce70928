/*
 * Records carry a licensed-organization setup request and its result, and PaidSetupException
 * reports an error with a code and optional JSON text besides the message.
 */
using System;

namespace CharitySync.Services;

public sealed record LicensedOrganizationRequest(
    int SchemaVersion,
    string CommandId,
    string LicenseId,
    LicensedOrganizationDetails Organization,
    LicensedOrganizationOwner Owner);

public sealed record LicensedOrganizationResult(
    int SchemaVersion,
    bool Accepted,
    string CommandId,
    string RequestHash,
    string LicenseId,
    string OrganizationId,
    string MemberId,
    long CommittedAtUtc,
    string AuthSetupStatus);

public sealed class PaidSetupException : InvalidOperationException
{
    /// <summary>
    /// Code and proofJson are stored as given, with no checks, and only message is passed to the
    /// base exception.
    /// </summary>
    public PaidSetupException(string code, string message, string? proofJson = null)
        : base(message)
    {
        Code = code;
        ProofJson = proofJson;
    }

    public string Code { get; }
    public string? ProofJson { get; }
}
