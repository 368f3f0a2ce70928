using System.Security.Cryptography;
using System.Text.Json;
using CharitySync.Data;

namespace CharitySync.Services;

/// <summary>
/// Represents the immutable <c>FinancialProtectedHistoricalRepairReview</c> contract used by the financial historical recovery services.</summary>
/// <param name="OrganizationId">Identifies the affected organization so the recovery targets the exact tenant.</param>
/// <param name="MemberId">Identifies the member whose historical financial conflict is being reviewed from server evidence.</param>
/// <param name="ConflictId">Identifies the server conflict being recovered without guessing from device-local state.</param>
/// <param name="Kind">Supplies the recovery category used to build the additive correction command.</param>
/// <param name="GroupId">Supplies the server group identifier.</param>
/// <param name="SourceCommandId">Identifies the command that established the source transaction.</param>
/// <param name="SourceReferences">Preserves the authoritative source transaction references reported by the server.</param>
/// <param name="Reason">Explains why the financial historical review needs pastor attention.</param>
/// <param name="ReviewFingerprint">Binds the reviewed server evidence so changed plans cannot be submitted unknowingly.</param>
/// <param name="Guidance">Explains the next recovery action without exposing unrelated ledger context.</param>
/// <param name="ProtectionSummary">Summarizes the facts that will be preserved during recovery.</param>
/// <param name="Records">Lists protected transaction records associated with the exact reviewed conflict or group.</param>
/// <param name="RestoredTotal">Shows the total amount needed to restore the reviewed historical source.</param>
/// <param name="MissingRecordCount">Counts protected transactions that must be re-established.</param>
/// <param name="SourceStatementId">Identifies the immutable reviewed source batch.</param>
/// <param name="SourceRequestHash">Identifies the reviewed source batch hash.</param>
/// <param name="SourceFingerprint">Preserves the reviewed source identity without exposing a raw file path.</param>
/// <param name="ProtectedPeriods">Lists immutable financial periods that must not be rewritten by recovery.</param>
/// <param name="CanSubmit">Shows whether the pastor can submit a new corrective command.</param>
/// <param name="HasPendingCommand">Shows whether recovery work is already queued so duplicate commands are avoided.</param>
/// <param name="CommandId">Identifies the queued command represented by this review row.</param>
public sealed record FinancialProtectedHistoricalRepairReview(
    string OrganizationId,
    string MemberId,
    string ConflictId,
    string Kind,
    string GroupId,
    string SourceCommandId,
    string SourceReferences,
    string Reason,
    string ReviewFingerprint,
    string Guidance,
    string ProtectionSummary,
    IReadOnlyList<FinancialHistoricalRepairRecord> Records,
    decimal RestoredTotal,
    int MissingRecordCount,
    string SourceStatementId,
    string SourceRequestHash,
    string SourceFingerprint,
    IReadOnlyList<FinancialConflictGroupRecord> ProtectedPeriods,
    bool CanSubmit,
    bool HasPendingCommand,
    string? CommandId = null)
{
    /// <summary>Carries the local source snapshot privately so it is not part of the redaction-safe public contract.</summary>
    internal FinancialProtectedHistoricalSnapshot? Snapshot { get; init; }
    /// <summary>Stores the freshly computed device-local fingerprint privately for diagnostics that compare local evidence.</summary>
    internal string? LocalFingerprint { get; init; }
    /// <summary>Stores the exact outbound server payload privately so submission can reuse the reviewed command body.</summary>
    internal string? ExactSavedPayload { get; init; }
    /// <summary>Names the recovery boundary explicitly so views can distinguish server conflict grouping from financial batch lineage.</summary>
    public string RecoveryScope { get; init; } = "Group";
    /// <summary>Lists every server group in the recovery, including the exact primary group as the first element.</summary>
    public IReadOnlyList<FinancialProtectedHistoricalGroupReview> Groups { get; init; } =
        Array.Empty<FinancialProtectedHistoricalGroupReview>();
    /// <summary>Counts the server groups and exposes a list-backed value the MAUI XAML compiler can bind safely in dependent recovery views.</summary>
    public int GroupCount => Groups.Count;
    /// <summary>Carries complete sibling protected-source command identifiers when the review spans server groups.</summary>
    public IReadOnlyList<string> AdditionalSourceCommandIds { get; init; } = Array.Empty<string>();
    /// <summary>Lists immutable source statements whose protected facts may need to be restored.</summary>
    public IReadOnlyList<FinancialProtectedHistoricalSourceStatement> SourceStatements { get; init; } =
        Array.Empty<FinancialProtectedHistoricalSourceStatement>();
    /// <summary>Counts the source statements and exposes a list-backed value the MAUI XAML compiler can bind safely.</summary>
    public int SourceStatementCount => SourceStatements.Count;
}
