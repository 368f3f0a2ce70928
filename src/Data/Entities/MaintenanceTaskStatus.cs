/*
 * Lifecycle states of a maintenance task, including reopened and excluded values.
 */
namespace CharitySync.Data.Entities;

public enum MaintenanceTaskStatus
{
    New = 0,
    Pending = 1,
    Active = 2,
    Closed = 3,
    Reopened = 4,
    Excluded = 5,
}
