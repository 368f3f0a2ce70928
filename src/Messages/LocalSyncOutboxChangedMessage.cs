/*
 * Record carrying one timestamp; equal timestamps make equal instances.
 */
namespace CharitySync.Messages;

public sealed record LocalSyncOutboxChangedMessage(DateTimeOffset OccurredAt);
