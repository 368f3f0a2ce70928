using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents the mapping of a member to an organizational group via a cross-reference table.
/// </summary>
public class GroupToMemberXrefEntity : AuditableEntity
{
    /// <summary>
    /// Links a member to a group; the shown code does not stop the same pair from being stored
    /// twice.
    /// </summary>
    public string GroupToMemberXrefId { get; set; } = UlidGenerator.NewUlid();
    public string GroupId { get; set; } = string.Empty;
    public string MemberId { get; set; } = string.Empty;
}
