namespace CharitySync.Data.Entities;

/// <summary>
/// Keyless row of the AccessRequestDataView projection: a member's role and the view it grants.
/// </summary>
public class AccessRequestDataViewEntity
{
    public string MemberId { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string EmailAddress { get; set; } = string.Empty;
    public string RoleId { get; set; } = string.Empty;
    public string RoleName { get; set; } = string.Empty;
    public string ViewNameId { get; set; } = string.Empty;
    public string ViewName { get; set; } = string.Empty;
}
