using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities
{
    /// <summary>
    /// Service request or repair need submitted by a logged-in member. Tracks location, type,
    /// status, priority, and recurring grouping on refreshes with the same task number.
    /// </summary>
    public class MaintenanceTaskEntity : AuditableEntity
    {
        /// <summary>
        /// Row id for a single submission. Use GroupId to identify the logical task across
        /// resubmissions.
        /// </summary>
        public string MaintenanceTaskEntityId { get; set; } = Helpers.UlidGenerator.NewUlid();
        public string OrganizationId { get; set; } = string.Empty;
        /// <summary>
        /// Logical task id: first submission uses its own <see cref="MaintenanceTaskEntityId"/>; later
        /// submissions with the same task number point here so synced backlog rows stay deduplicated.
        /// </summary>
        public string? GroupId { get; set; }
        /// <summary>
        /// Matching task numbers link resubmissions into the same group.
        /// </summary>
        public string? TaskNumber { get; set; }
        public string? MaintenanceTypeEntityId { get; set; }
        /// <summary>
        /// Display names are not stored in the database and must be filled in by a join when the
        /// task is loaded.
        /// </summary>
        [NotMapped]
        public string? MaintenanceTypeName { get; set; }
        public string? MaintenanceAreaEntityId { get; set; }
        [NotMapped]
        public string? MaintenanceAreaName { get; set; }
        public string? Reason { get; set; }
        public string? Comments { get; set; }
        public DateTime? DueDate { get; set; }
        public bool Scheduled { get; set; }
        /// <summary>
        /// Defaults to UTC creation time, set when the object is constructed rather than when it is
        /// saved.
        /// </summary>
        public DateTime Created { get; set; } = DateTime.UtcNow;
        public string? SubmittedByMemberId { get; set; }
        /// <summary>
        /// Priority is not range-checked here. Values outside 1–5 must be rejected by callers.
        /// </summary>
        public MaintenanceTaskStatus Status { get; set; }
        /// <summary>Optional 1–5 from the submitter; backlog stars and mini-dashboard are derived.</summary>
        public int? Priority { get; set; }
    }
}
