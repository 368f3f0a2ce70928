namespace CharitySync.Views;

/// <summary>
/// Selection item for one member; only IsSelected changes after construction, so identity and label
/// stay fixed.
/// </summary>
public class MemberToggle
{
    public string MemberId { get; }

    public string DisplayName { get; }

    public bool IsSelected { get; set; }

    public MemberToggle(string memberId, string displayName, bool isSelected)
    {
        MemberId = memberId;
        DisplayName = displayName;
        IsSelected = isSelected;
    }
}

/// <summary>
/// Member item whose RoleFlags maps a role key to whether that role is on.
/// </summary>
public class MemberWithRolesToggle
{
    public string MemberId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public Dictionary<string, bool> RoleFlags { get; set; } = new();
}
