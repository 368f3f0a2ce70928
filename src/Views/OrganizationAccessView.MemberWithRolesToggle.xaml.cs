/*
 * Carries a member's id and display name plus string-keyed boolean flags, all empty by default.
 */
namespace CharitySync.Views;

public class MemberWithRolesToggle
{
    public string MemberId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public Dictionary<string, bool> RoleFlags { get; set; } = new();
}
