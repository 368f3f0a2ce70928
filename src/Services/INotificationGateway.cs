/*
 * Sends SMS, voice calls and email, each optionally tied to an organization id and a recipient
 * member id.
 */
namespace CharitySync.Services;

/// <summary>
/// Abstraction around provider-backed notification delivery.
/// </summary>
public interface INotificationGateway
{
    bool IsConfigured { get; }

    Task SendSmsAsync(string? organizationId, string? recipientMemberId, string from, string to, string message, CancellationToken cancellationToken = default);

    Task PlaceCallAsync(string? organizationId, string? recipientMemberId, string from, string to, string message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike SMS and calls, email takes a recipient and a subject, with no sender argument.
    /// </summary>
    Task SendEmailAsync(string? organizationId, string? recipientMemberId, string to, string subject, string message, CancellationToken cancellationToken = default);
}
