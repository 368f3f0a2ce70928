/*
 * Lists five sync review states with fixed numbers zero to four.
 */
namespace CharitySync.Services;

public enum OrganizationSyncReviewStatus
{
    Queued = 0,
    Retrying = 1,
    NeedsAttention = 2,
    Conflict = 3,
    Unsupported = 4
}
