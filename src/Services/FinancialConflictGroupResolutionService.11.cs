using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    private sealed partial record LocalState
    {
        public IReadOnlyList<SyncServerBaselineEntity> Baselines { get; init; }

        public bool HasExternalPending { get; init; }

        public IReadOnlyList<ChangeHistoryEntity> QueueProvenance { get; init; }
    }

    private sealed class EvidenceObservation
    {
        /// <summary>
        /// Null until a snapshot has been observed for this review.
        /// </summary>
        public FinancialConflictGroupSnapshot? Snapshot { get; set; }
        /// <summary>
        /// Keys compare ordinally, so ids differing only in case or culture stay as separate
        /// outcome entries.
        /// </summary>
        public Dictionary<string, (string Status, string? MessageId)> Outcomes { get; } =
            new(StringComparer.Ordinal);
    }
}
