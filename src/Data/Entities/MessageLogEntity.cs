/*
 * Logs one outgoing message or call: its sender, recipient, group, member, delivery channel,
 * success or failure reason, send time and organization.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CharitySync.Data.Entities;

/// <summary>
/// Maps to the table "MessageLogs" instead of the default name.
/// </summary>
[Table("MessageLogs")]
public class MessageLogEntity : AuditableEntity
{
    [Key]
    public string MessageLogId { get; set; } = Helpers.UlidGenerator.NewUlid();
    public string? FromPhoneNumber { get; set; }
    public string? GroupId { get; set; }
    public string? GroupName { get; set; }
    public string? ToPhoneNumber { get; set; }
    public string? MemberId { get; set; }
    public bool IsSuccess { get; set; }
    public string? FailureReason { get; set; }
    public bool IsCall { get; set; }
    public string? Subject { get; set; }
    /// <summary>
    /// Defaults to "sms"; the from and to addresses sit alongside the phone number fields for other
    /// channels.
    /// </summary>
    public string DeliveryChannel { get; set; } = "sms";
    public string? FromAddress { get; set; }
    public string? ToAddress { get; set; }
    public DateTime SentUtc { get; set; }
    public string OrganizationId { get; set; } = string.Empty;
}
