/*
 * Links a role to a view name with an access level, holding both foreign-key ids and optional
 * navigation properties. A new link gets a fresh ULID id and defaults to Edit access.
 */
using CharitySync.Helpers;

namespace CharitySync.Data.Entities
{
    public class RoleToViewXrefEntity : AuditableEntity
    {
        public string RoleToViewXrefId { get; set; } = UlidGenerator.NewUlid();
        public string RoleId { get; set; } = string.Empty;
        public RoleEntity? Role { get; set; }

        public string ViewNameId { get; set; } = string.Empty;
        public ViewNameEntity? ViewName { get; set; }

        public ViewAccessLevel AccessLevel { get; set; } = ViewAccessLevel.Edit;
    }
}
