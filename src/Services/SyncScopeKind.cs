/*
 * Six sync scopes; zero, Global, is the default enum value.
 */
namespace CharitySync.Services;

public enum SyncScopeKind
{
    Global = 0,
    Organization = 1,
    MemberAndOrganization = 2,
    Member = 3,
    MeetingAndOrganization = 4,
    TrainingAndOrganization = 5
}
