/*
 * States of a local cleanup job: pending, completed or failed.
 */
namespace CharitySync.Data.Entities;

public enum LocalCleanupJobStatus
{
    Pending = 0,
    Completed = 1,
    Failed = 2,
}
