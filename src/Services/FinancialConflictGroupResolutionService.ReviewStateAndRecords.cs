/*
 * Classifies stored review-state JSON and holds shared configuration and data shapes for resolving
 * grouped financial sync conflicts. The check accepts any JSON except an object carrying the
 * review-required error with no current value. LocalState bundles records, outbox messages,
 * conflicts and baselines.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The default string comparer is case-sensitive, so lookups must match these spellings
    /// exactly.
    /// </summary>
    private static readonly HashSet<string> SupportedTables = new()
    {
        "Income", "IncomeSplitFundAllocation", "ExpenseTransactions", "BudgetExpenses"
    };

    private static readonly HashSet<string> Metadata = new()
    {
        "CreatedAtUtc", "UpdatedAtUtc", "ServerUpdatedAtUtc", "Version", "Lamport", "LastCommandId",
        "FinancialGroupCommandId", "LastModifiedByDeviceId", "LastModifiedByUserId", "DeletedAtUtc"
    };

    internal static bool IsAcceptedFixListReviewState(string? json)
    {
        // Blank or null input is rejected without parsing.
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                HasDuplicatePropertyNames(document.RootElement) ||
                Text(document.RootElement, "error") != "financial_group_review_required")
            {
                // Anything other than an object with exactly this error, including an object with
                // duplicated property names, counts as accepted.
                return true;
            }
            // With the review-required error, the result is true only if a current property is
            // present and not null.
            return Property(document.RootElement, "current") is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined };
        }
        catch (JsonException)
        {
            // Malformed JSON is accepted rather than thrown.
            return true;
        }
    }

    private sealed record ReviewSeed(string TableName, string RecordId, bool LocalOnly = false);

    private sealed partial record LocalState(
        IReadOnlyList<FinancialConflictGroupRecord> Records,
        IReadOnlyList<CharitySync.Data.Entities.SyncOutboxMessageEntity> Messages,
        IReadOnlyList<CharitySync.Data.Entities.SyncConflictEntity> Conflicts,
        IReadOnlyList<CharitySync.Data.Entities.SyncServerBaselineEntity> Baselines,
        bool HasExternalPending = false,
        IReadOnlyList<CharitySync.Data.Entities.ChangeHistoryEntity>? QueueProvenance = null);

    private sealed partial record LocalState
    {
        public IReadOnlyList<SyncServerBaselineEntity> Baselines { get; init; } = Baselines;

        public bool HasExternalPending { get; init; } = HasExternalPending;

        /// <summary>
        /// Passing null here yields an empty list, so readers never see null.
        /// </summary>
        public IReadOnlyList<ChangeHistoryEntity> QueueProvenance { get; init; } = QueueProvenance ?? [];
    }

    private sealed class EvidenceObservation
    {
        public FinancialConflictGroupSnapshot? Snapshot { get; set; }
        /// <summary>
        /// Keys compare ordinally, so keys differing only by case stay separate.
        /// </summary>
        public Dictionary<string, (string Status, string? MessageId)> Outcomes { get; } =
            new(StringComparer.Ordinal);
    }
}
