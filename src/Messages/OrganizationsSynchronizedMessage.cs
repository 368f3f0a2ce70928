/*
 * Record pairing a read-only set of organization ids with a completion time.
 */
namespace CharitySync.Messages;

public sealed record OrganizationsSynchronizedMessage(
    IReadOnlyCollection<string> OrganizationIds,
    DateTimeOffset CompletedAt);
