/*
 * Classifies three-way change results; Unchanged is zero, the enum default.
 */
namespace CharitySync.Services;

public enum SyncThreeWayChangeKind
{
    Unchanged = 0,
    LocalOnly = 1,
    ServerOnly = 2,
    SameChange = 3,
    BothChanged = 4,
    Unknown = 5
}
