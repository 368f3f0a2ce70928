/*
 * Holds one phone number for a member, with its primary flag, line type, notification settings and
 * carrier.
 */
namespace CharitySync.Data.Entities;

public class PhoneNumberEntity : AuditableEntity
{
    public string PhoneNumberId { get; set; } = Helpers.UlidGenerator.NewUlid();
    public required string Number { get; set; }
    public bool IsPrimary { get; set; }
    public string TypeOfPhoneLineId { get; set; } = string.Empty;
    public bool SendNotification { get; set; }
    public string? NotificationType { get; set; }
    public string? PhoneCarrierId { get; set; }
    public string MemberId { get; set; } = string.Empty;
    /// <summary>
    /// Member is a non-nullable navigation with no initializer, so it stays null until it is loaded
    /// or assigned.
    /// </summary>
    public MemberEntity Member { get; set; }
    public DateTime DateCreated { get; set; }
}
