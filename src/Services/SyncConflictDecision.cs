/*
 * Three conflict outcomes: keep local, use remote, or treat as equivalent.
 */
namespace CharitySync.Services;

public enum SyncConflictDecision
{
    KeepLocal = 0,
    UseRemote = 1,
    Equivalent = 2
}
