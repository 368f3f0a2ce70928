namespace CharitySync.Services;

public sealed record FirebaseSyncScope(
    string? MemberId,
    IReadOnlyCollection<string> OrganizationIds,
    IReadOnlyCollection<string> MemberIds,
    IReadOnlyCollection<string> OrganizationMembershipIds,
    IReadOnlyCollection<string> GroupIds,
    IReadOnlyCollection<string> MeetingIds,
    IReadOnlyCollection<string> TrainingSessionIds,
    IReadOnlyCollection<string> MaintenanceTaskIds,
    IReadOnlyCollection<string> RoleIds)
{
    /// <summary>
    /// Shared instance with no member and empty collections; HasMember and HasApprovedOrganization
    /// are both false.
    /// </summary>
    public static FirebaseSyncScope Empty { get; } = new(
        MemberId: null,
        OrganizationIds: Array.Empty<string>(),
        MemberIds: Array.Empty<string>(),
        OrganizationMembershipIds: Array.Empty<string>(),
        GroupIds: Array.Empty<string>(),
        MeetingIds: Array.Empty<string>(),
        TrainingSessionIds: Array.Empty<string>(),
        MaintenanceTaskIds: Array.Empty<string>(),
        RoleIds: Array.Empty<string>());

    /// <summary>
    /// A record without an organization belongs to the global plane, which every scope may send.
    /// </summary>
    public bool AllowsOrganization(string? organizationId) =>
        string.IsNullOrWhiteSpace(organizationId) ||
        OrganizationIds.Contains(organizationId.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The organization a record is sent under: "__global__" for a record without one, the scope's
    /// own spelling of an approved organization, or null when the scope does not hold it.
    /// </summary>
    public string? ResolveOrganizationId(string? organizationId) =>
        string.IsNullOrWhiteSpace(organizationId)
            ? "__global__"
            : OrganizationIds.FirstOrDefault(id => string.Equals(id, organizationId.Trim(), StringComparison.OrdinalIgnoreCase));

    public bool HasMember => !string.IsNullOrWhiteSpace(MemberId);
    /// <summary>
    /// Counts only organisation IDs, so a scope with a member but no organisations reports false;
    /// it does not inspect the collection contents, so blank IDs still count.
    /// </summary>
    public bool HasApprovedOrganization => HasMember && OrganizationIds.Count > 0;
    /// <summary>
    /// Yields a one-element collection, or an empty one when the ID is null, empty or whitespace,
    /// matching HasMember.
    /// </summary>
    public IReadOnlyCollection<string> MemberIdOnly => string.IsNullOrWhiteSpace(MemberId)
        ? Array.Empty<string>()
        : new[] { MemberId! };
}
