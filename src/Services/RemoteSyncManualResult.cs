/*
 * Carries a manual sync's outcome: whether it succeeded, whether data changed, and a message.
 */
#nullable enable
namespace CharitySync.Services;

public sealed record RemoteSyncManualResult(
    bool Succeeded,
    bool DataChanged,
    string Message);
