namespace CharitySync.Services;

/// <summary>One read-only finding surfaced before remote organization closure.</summary>
public sealed record OrganizationLifecycleFinding(
    OrganizationLifecycleFindingLevel Level,
    string Title,
    string Detail)
{
    /// <summary>Presentation label for the finding level.</summary>
    public string LevelText => Level switch
    {
        OrganizationLifecycleFindingLevel.Blocker => "Blocker",
        OrganizationLifecycleFindingLevel.Warning => "Review",
        _ => "Information"
    };
}

/// <summary>One local active administrator visible before a closure request.</summary>
public sealed record OrganizationLifecycleAdministrator(
    string MemberId,
    string DisplayName,
    string RoleNames)
{
    /// <summary>Display summary.</summary>
    public string Summary => $"{DisplayName} — {RoleNames}";
}

/// <summary>Selectable successor member.</summary>
public sealed record OrganizationLifecycleMemberOption(string MemberId, string DisplayName);

/// <summary>Selectable successor role.</summary>
public sealed record OrganizationLifecycleRoleOption(string RoleId, string RoleName);
