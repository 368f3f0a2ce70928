/*
 * Holds one row of the administrator user directory and derives display text, status flags and a
 * search string from its stored fields, recomputing each derived property on every read.
 */
namespace CharitySync.Services;

public sealed record AdminUserDirectoryItem(
    string MemberId,
    string DisplayName,
    string PrimaryEmail,
    int ApprovedOrganizationCount,
    int PendingOrganizationCount,
    string Organizations,
    string GlobalRoles,
    string OrganizationRoles,
    long? LastLocalUpdateUtc)
{
    /// <summary>
    /// Matches "Application Admin" only as a whole entry of the comma-separated role list, ignoring
    /// case and surrounding spaces. So "viewer, application admin" matches but "Application Admin
    /// Assistant" does not.
    /// </summary>
    public bool IsApplicationAdmin => GlobalRoles.Split(
        ',',
        StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries
    ).Any(role => string.Equals(role, "Application Admin", StringComparison.OrdinalIgnoreCase));

    public bool HasEmail => !string.IsNullOrWhiteSpace(PrimaryEmail);

    public bool HasOrganization => ApprovedOrganizationCount + PendingOrganizationCount > 0;

    public bool NeedsAttention => !HasEmail || !HasOrganization || PendingOrganizationCount > 0;

    public string PrimaryEmailText => HasEmail ? PrimaryEmail : "No primary email";

    public string OrganizationsText => string.IsNullOrWhiteSpace(Organizations)
        ? "No organization"
        : Organizations;

    public string OrganizationRolesText => string.IsNullOrWhiteSpace(OrganizationRoles)
        ? "No assigned role"
        : OrganizationRoles;

    public string GlobalRolesText => string.IsNullOrWhiteSpace(GlobalRoles)
        ? "No global role"
        : GlobalRoles;

    /// <summary>
    /// A missing email outranks every organization state. With an email, 2 approved and 1 pending
    /// gives "Approved; pending access remains", and 0 approved with 1 pending gives "Pending
    /// access".
    /// </summary>
    public string AccessStatus => HasEmail
        ? ApprovedOrganizationCount > 0 && PendingOrganizationCount == 0
            ? "Approved access"
            : ApprovedOrganizationCount > 0
                ? "Approved; pending access remains"
                : PendingOrganizationCount > 0
                    ? "Pending access"
                    : "No organization access"
        : "Missing primary email";

    /// <summary>
    /// The value is read as Unix milliseconds; null, zero or negative values print "Not recorded".
    /// </summary>
    public string LastLocalUpdateText => LastLocalUpdateUtc is > 0
        ? DateTimeOffset.FromUnixTimeMilliseconds(LastLocalUpdateUtc.Value).ToLocalTime().ToString("g")
        : "Not recorded";

    /// <summary>
    /// Joins the raw fields rather than the *Text fallbacks, so placeholder text such as "No
    /// organization" is not searchable, while AccessStatus is.
    /// </summary>
    public string SearchText => string.Join(
        ' ',
        DisplayName,
        PrimaryEmail,
        Organizations,
        GlobalRoles,
        OrganizationRoles,
        AccessStatus);
}
