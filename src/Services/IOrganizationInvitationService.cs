/*
 * Handles organization invitations from both sides. It sends a request by email and lists pending
 * invitations without arguments. It also lists the invitations an organization has sent, cancels
 * one of those, and responds to an invitation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CharitySync.Services;

public interface IOrganizationInvitationService
{
    Task RequestAsync(
        string? email,
        string organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same request as the overload above, with an initial role id added.
    /// </summary>
    Task RequestAsync(
        string? email,
        string organizationId,
        string initialRoleId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OrganizationInvitationSummary>> GetPendingAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OrganizationSentInvitationSummary>> GetSentAsync(string organizationId,
        CancellationToken cancellationToken = default);

    Task CancelAsync(string organizationId,
        string invitationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The invitation id is nullable, the accept flag picks accept or decline, and the outcome
    /// comes back as a bool.
    /// </summary>
    Task<bool> RespondAsync(
        string? invitationId,
        bool accept,
        CancellationToken cancellationToken = default);
}
