/*
 * Role of a member within a household, with Unspecified as the zero default.
 */
namespace CharitySync.Data.Entities;

public enum HouseholdRelationshipType
{
    Unspecified = 0,
    HeadOfHousehold = 1,
    SpouseOrPartner = 2,
    ParentOrGuardian = 3,
    Child = 4,
    Dependent = 5,
    Other = 6,
}
