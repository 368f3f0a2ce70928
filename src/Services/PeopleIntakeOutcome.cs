/*
 * Defines two immutable records keyed by a command id: one holds member and membership ids, the
 * other holds a draft with its server-acceptance status.
 */
namespace CharitySync.Services;

public sealed record PeopleIntakeOutcome(
    string CommandId,
    string MemberId,
    string MembershipId,
    bool AppliedLocally);

public sealed record PeopleIntakePending(
    string CommandId,
    string OrganizationId,
    PeopleIntakeDraft Draft,
    bool ServerAccepted,
    string StatusText);
