/*
 * Holds the review that callers read before resolving a financial group conflict, together with
 * the service contract that consumes it. Reviews have an internal constructor, so only this
 * assembly builds them. Callers hand a review back to AcceptServerAsync, and its internal
 * ConflictId, MemberId, LocalFingerprint and Snapshot travel with it. Local totals and counts are
 * fixed when the review is built, while server totals and counts are recomputed from the snapshot
 * records on each read. Every other interface member has a default body that throws
 * NotSupportedException. An implementation only has to supply ReviewAsync and AcceptServerAsync,
 * and callers must be ready for that exception elsewhere.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

/// <summary>
/// Pairs one snapshot record, identified by table and id, with its three-way comparison result.
/// BaselineSummary aggregates these.
/// </summary>
public sealed record FinancialConflictGroupComparison(
    string TableName,
    string RecordId,
    SyncThreeWayComparisonResult Comparison);

/// <summary>
/// Immutable review of a complete financial group conflict.
/// </summary>
public sealed class FinancialConflictGroupReview
{
    /// <summary>
    /// Defaults to an empty string, and only this assembly can set it during initialization.
    /// </summary>
    public string MembershipGuidance { get; internal init; } = string.Empty;

    /// <summary>
    /// A null comparisons argument becomes an empty array, so Comparisons is never null and Count
    /// is safe in BaselineSummary. A null localChoiceGuidance gets a default refresh prompt.
    /// </summary>
    internal FinancialConflictGroupReview(
        string conflictId,
        string memberId,
        string localFingerprint,
        FinancialConflictGroupSnapshot snapshot,
        decimal localTotal,
        int localCount,
        string differences,
        IReadOnlyList<FinancialConflictGroupComparison>? comparisons = null,
        bool canUseLocal = false,
        string? localChoiceGuidance = null,
        bool hasPendingLocalCommand = false)
    {
        ConflictId = conflictId;
        MemberId = memberId;
        LocalFingerprint = localFingerprint;
        Snapshot = snapshot;
        LocalTotal = localTotal;
        LocalAllocationCount = localCount;
        DifferencesDisplay = differences;
        Comparisons = comparisons ?? Array.Empty<FinancialConflictGroupComparison>();
        CanUseLocal = canUseLocal;
        LocalChoiceGuidance = localChoiceGuidance
            ?? "Refresh the complete transaction before choosing the local version.";
        HasPendingLocalCommand = hasPendingLocalCommand;
    }

    /// <summary>
    /// These three properties forward to Snapshot, so a review built with a null snapshot would
    /// throw when they are read.
    /// </summary>
    public string OrganizationId => Snapshot.OrganizationId;
    public string Kind => Snapshot.Kind;
    public string GroupId => Snapshot.GroupId;
    public decimal LocalTotal { get; }
    /// <summary>
    /// Recomputed from the snapshot on every read by the service's static Total. LocalTotal keeps
    /// the value passed in, so comparing the two shows the local/server gap.
    /// </summary>
    public decimal ServerTotal => FinancialConflictGroupResolutionService.Total(Snapshot.Records);
    public int LocalAllocationCount { get; }
    /// <summary>
    /// Counted from the snapshot records by the service's AllocationCount. It pairs with
    /// LocalAllocationCount, which was captured at construction.
    /// </summary>
    public int ServerAllocationCount => FinancialConflictGroupResolutionService.AllocationCount(Snapshot.Records);
    public string DifferencesDisplay { get; }
    public IReadOnlyList<FinancialConflictGroupComparison> Comparisons { get; }
    public bool CanUseLocal { get; }
    public string LocalChoiceGuidance { get; }
    public bool HasPendingLocalCommand { get; }
    /// <summary>
    /// A pending local command takes precedence over any comparisons. Otherwise, take three
    /// comparisons where two have HasTrustedBaseline and their BothChanged field counts are 0, 1
    /// and 2. The text then reads "available for 2 of 3 records. 3 competing field change(s)."
    /// </summary>
    public string BaselineSummary
    {
        get
        {
            if (HasPendingLocalCommand)
            {
                return "Saved request recovery only. This is not a fresh original/local/Firebase " +
                    "comparison; no baseline or current Firebase balance is inferred.";
            }

            return Comparisons.Count == 0
                ? "Original-server baseline unavailable; manual comparison is required."
                : $"Original-server baseline available for {Comparisons.Count(row => row.Comparison.HasTrustedBaseline)} of " +
                    $"{Comparisons.Count} records. {Comparisons.Sum(row => row.Comparison.Fields.Count(change => change.Kind == SyncThreeWayChangeKind.BothChanged))} " +
                    "competing field change(s). Missing originals are not reconstructed. " +
                    "Independent fields still require complete-transaction review; no automatic merge is performed.";
        }
    }
    /// <summary>
    /// These internal values let the service tie an accepted review back to its conflict, member
    /// and local state.
    /// </summary>
    internal string ConflictId { get; }
    internal string MemberId { get; }
    internal string LocalFingerprint { get; }
    internal FinancialConflictGroupSnapshot Snapshot { get; }
    /// <summary>
    /// Init-only and false unless set by an initializer inside this assembly.
    /// </summary>
    internal bool UsesLocalOnlyConflictSeed { get; init; }
}

/// <summary>
/// Contract for reviewing and resolving a whole financial group conflict. ReviewAsync and
/// AcceptServerAsync are the only members without a default body.
/// </summary>
public interface IFinancialConflictGroupResolutionService
{
    Task<FinancialConflictGroupReview> ReviewAsync(string conflictId,
        CancellationToken cancellationToken = default);
    Task AcceptServerAsync(FinancialConflictGroupReview review,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Default interface bodies throw NotSupportedException. These operations stay unavailable for
    /// any implementation that does not declare its own version.
    /// </summary>
    public Task<FinancialProtectedHistoricalRepairReview> PreviewProtectedHistoricalRepairAsync(
        string conflictId,
        string sourceCommandId,
        string sourceReferences,
        string reason,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Protected-history source recovery is unavailable. Original evidence remains saved.");
    public Task<FinancialProtectedHistoricalRepairReview> PreviewProtectedHistoricalStatementRepairAsync(
        string conflictId,
        string sourceCommandId,
        string sourceReferences,
        string reason,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Protected statement-batch source recovery is unavailable. Original evidence remains saved.");
    public Task<FinancialProtectedHistoricalRepairReview> PreviewProtectedHistoricalMultiStatementRepairAsync(
        string conflictId,
        string sourceCommandId,
        string sourceReferences,
        string reason,
        IReadOnlyList<string> additionalSourceCommandIds,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Protected multi-statement source recovery is unavailable. Original evidence remains saved.");
    /// <summary>
    /// Throws by default, so a review obtained elsewhere cannot be submitted unless the
    /// implementing class provides this member.
    /// </summary>
    public Task SubmitProtectedHistoricalRepairAsync(
        FinancialProtectedHistoricalRepairReview review,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Protected-history source recovery is unavailable. Nothing was submitted.");

    public Task ConfirmProtectedHistoricalRepairAsync(
        FinancialProtectedHistoricalRepairReview review,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Protected-history confirmation is unavailable. Keep its exact original request.");

    /// <summary>
    /// Throws by default whatever CanUseLocal on the review says. Local resolution works only if
    /// the implementing class declares this method.
    /// </summary>
    public Task AcceptLocalAsync(
        FinancialConflictGroupReview review,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Whole-transaction local resolution is unavailable.");

    /// <summary>
    /// The recovery, evidence and repair members below follow the same pattern. Each default throws
    /// NotSupportedException, and its message states that nothing was changed or submitted.
    /// </summary>
    public Task<FinancialHistoricalRecoveryReview> ReviewHistoricalRecoveryAsync(
        string conflictId,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Guided historical recovery is unavailable in this installation. " +
                "All original evidence remains saved.");

    public Task RestoreHistoricalRecordsAsync(FinancialHistoricalRecoveryReview review,
        string reason,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Guided historical recovery is unavailable in this installation. " +
                "No historical records were changed.");

    public Task<FinancialRecoveryEvidenceReview> ReviewEvidenceAsync(
        string conflictId,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Financial evidence review is unavailable in this installation.");

    public Task RecordEvidenceReviewAsync(
        FinancialRecoveryEvidenceReview review,
        string sourceReferences,
        string reason,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Financial evidence review is unavailable. Nothing was resolved.");

    public Task<FinancialHistoricalRepairReview> PreviewHistoricalRepairAsync(
        string conflictId,
        string completeProposalJson,
        string sourceReferences,
        string reason,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Source-backed historical repair is unavailable. Original evidence remains saved.");

    public Task SubmitHistoricalRepairAsync(
        FinancialHistoricalRepairReview review,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Source-backed historical repair is unavailable. Nothing was submitted.");

    public Task ConfirmHistoricalRepairAsync(
        FinancialHistoricalRepairReview review,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Saved historical repair confirmation is unavailable. Keep its exact original request.");

    public Task<FinancialHistoricalReferenceReview> PreviewHistoricalReferenceRestoreAsync(
        string conflictId,
        string completeReferenceJson,
        string sourceReferences,
        string reason,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Archived historical-reference restoration is unavailable.");

    public Task SubmitHistoricalReferenceRestoreAsync(
        FinancialHistoricalReferenceReview review,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Archived historical-reference restoration is unavailable. Nothing was submitted.");

    public Task ConfirmHistoricalReferenceRestoreAsync(
        FinancialHistoricalReferenceReview review,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException(
                "Saved archived-reference confirmation is unavailable. Keep the exact original request.");
}

/// <summary>
/// Derives from InvalidOperationException, so a handler for that base type also catches it. Place a
/// catch for this type first to tell it apart.
/// </summary>
public sealed class FinancialGroupLocalChangesPreservedException(string message) : InvalidOperationException(message);

internal static class FinancialConflictReviewSeed
{
    /// <summary>
    /// Sorts records ordinally by table name, then record id, and returns the first as "Table/Id".
    /// For example, records (Income, b), (Fund, z) and (Income, a) yield "Fund/z". First throws
    /// InvalidOperationException when the snapshot has no records.
    /// </summary>
    internal static string SeedKey(this FinancialConflictGroupReview review)
    {
        return review.Snapshot.Records
            .OrderBy(row => row.TableName, StringComparer.Ordinal)
            .ThenBy(row => row.RecordId, StringComparer.Ordinal)
            .Select(row => row.TableName + "/" + row.RecordId)
            .First();
    }
}
