/*
 * Review states of an organization membership: pending, approved or rejected.
 */
namespace CharitySync.Data.Entities;

public enum OrganizationMembershipStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
}
