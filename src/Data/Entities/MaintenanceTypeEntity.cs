using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities
{
    /// <summary>
    /// Issue category for maintenance tasks (for example: Building / Ground, Electrical, Plumbing).
    /// Exactly one type per task.
    /// </summary>
    public class MaintenanceTypeEntity : AuditableEntity
    {
        /// <summary>
        /// Names are scoped per organization through OrganizationId.
        /// </summary>
        public string MaintenanceTypeEntityId { get; set; } = Helpers.UlidGenerator.NewUlid();
        public string OrganizationId { get; set; } = string.Empty;
        public required string Name { get; set; }
    }
}
