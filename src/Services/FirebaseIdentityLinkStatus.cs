/*
 * Outcomes of linking a Firebase identity, including follow-up steps still required.
 */
namespace CharitySync.Services;

public enum FirebaseIdentityLinkStatus
{
    Skipped = 0,
    Linked = 1,
    EmailVerificationRequired = 2,
    MemberMappingRequired = 3,
}
