/*
 * Names three severity levels, numbered upward from Information to Blocker.
 */
namespace CharitySync.Services;

public enum OrganizationLifecycleFindingLevel
{
    Information = 0,
    Warning = 1,
    Blocker = 2
}
