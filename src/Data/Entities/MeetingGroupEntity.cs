/*
 * Holds a named meeting group in an organization; its GroupId defaults to a newly generated ULID.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities
{
    public class MeetingGroupEntity : AuditableEntity
    {
        public string GroupId { get; set; } = Helpers.UlidGenerator.NewUlid();
        public string OrganizationId { get; set; } = string.Empty;
        public required string Name { get; set; }
    }
}
