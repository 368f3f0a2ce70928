using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents the XREF mapping of a member, a specific group, and an assigned role.
/// </summary>
public class GroupMemberRoleEntity : AuditableEntity
{
    /// <summary>
    /// One row for each member, group and role; a member with two roles in a group has two rows.
    /// </summary>
    public string GroupMemberRoleId { get; set; } = UlidGenerator.NewUlid();
    public string GroupId { get; set; } = string.Empty;
    public string MemberId { get; set; } = string.Empty;
    public string RoleId { get; set; } = string.Empty;
}
