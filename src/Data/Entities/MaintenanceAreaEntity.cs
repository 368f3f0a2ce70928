using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities
{
    /// <summary>
    /// Location or area of the church where the issue exists (for example: Narthex Lobby,
    /// Building 1 - Room 1).
    /// Exactly one area per task.
    /// </summary>
    public class MaintenanceAreaEntity : AuditableEntity
    {
        /// <summary>
        /// Names are scoped per organization through OrganizationId.
        /// </summary>
        public string MaintenanceAreaEntityId { get; set; } = Helpers.UlidGenerator.NewUlid();
        public string OrganizationId { get; set; } = string.Empty;
        public required string Name { get; set; }
    }
}
