using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities
{
    /// <summary>
    /// Links a logged-in member to a maintenance task for assignment visibility and completion credit.
    /// </summary>
    public class MaintenanceTaskAssignmentEntity : AuditableEntity
    {
        public string MaintenanceTaskAssignmentEntityId { get; set; } = Helpers.UlidGenerator.NewUlid();
        /// <summary>
        /// One row per member per task, so a task with several assignees has several rows.
        /// </summary>
        public string MaintenanceTaskEntityId { get; set; } = string.Empty;
        public string MemberId { get; set; } = string.Empty;
    }
}
