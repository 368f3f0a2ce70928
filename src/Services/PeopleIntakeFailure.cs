/*
 * Names eight people intake failures; explicit numbers stay fixed if reordered.
 */
namespace CharitySync.Services;

public enum PeopleIntakeFailure
{
    PendingRequest = 0,
    Capacity = 1,
    Rejected = 2,
    Uncertain = 3,
    AccessChanged = 4,
    LocalChangesPreserved = 5,
    Unavailable = 6,
    LicensedCapacity = 7
}
