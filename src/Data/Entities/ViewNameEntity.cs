/*
 * A lookup row naming a view. It gets a new ULID id, and its name must be set when the object is
 * created.
 */
using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

public class ViewNameEntity : AuditableEntity
{
    public string ViewNameId { get; set; } = UlidGenerator.NewUlid();
    public required string ViewName { get; set; }
}
