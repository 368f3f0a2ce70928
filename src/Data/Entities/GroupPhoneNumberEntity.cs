using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents a dedicated public phone number or SMS line associated with a specific group.
/// </summary>
public class GroupPhoneNumberEntity : AuditableEntity
{
    public string GroupPhoneNumberId { get; set; } = UlidGenerator.NewUlid();

    public string GroupId { get; set; } = string.Empty;

    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Required, so a number must be given when the object is created; the other IDs default to
    /// empty.
    /// </summary>
    public required string GroupPhoneNumber { get; set; }
}
