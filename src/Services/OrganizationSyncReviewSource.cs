/*
 * Distinguishes sync review entries drawn from pending changes versus conflicts.
 */
namespace CharitySync.Services;

public enum OrganizationSyncReviewSource
{
    PendingChanges = 0,
    Conflicts = 1
}
