/*
 * Holds summaries of invitations an organization received and sent, with Unix-millisecond
 * timestamps that the sent-invitation record renders as local-time display strings.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CharitySync.Services;

public sealed record OrganizationInvitationSummary(
    string InvitationId,
    string OrganizationId,
    string OrganizationName,
    long ExpiresAtUtc,
    string? InitialRoleName = null);

public sealed record OrganizationSentInvitationSummary(
    string InvitationId,
    string EmailHint,
    string Status,
    long CreatedAtUtc,
    long ExpiresAtUtc,
    string? InitialRoleName = null)
{
    public string DisplayText =>
        $"{EmailHint} — {Status} — sent {DateTimeOffset.FromUnixTimeMilliseconds(CreatedAtUtc).LocalDateTime:g}";

    /// <summary>
    /// Like DisplayText but with plain hyphens, and the role segment appears only when
    /// InitialRoleName has non-whitespace text.
    /// </summary>
    public string OnboardingDisplayText =>
        $"{EmailHint} - {Status}{(string.IsNullOrWhiteSpace(InitialRoleName) ? string.Empty : " - " + InitialRoleName)} - sent {DateTimeOffset.FromUnixTimeMilliseconds(CreatedAtUtc).LocalDateTime:g}";
}
