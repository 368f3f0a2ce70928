/*
 * Three choices for handling a remote refresh, numbered zero to two.
 */
namespace CharitySync.Services;

public enum RemoteRefreshBehavior
{
    Ignore = 0,
    RefreshImmediately = 1,
    PreserveSelectedRecordAndDraft = 2
}
