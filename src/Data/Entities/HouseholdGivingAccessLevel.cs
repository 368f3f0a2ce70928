/*
 * Household giving visibility levels: own records only, a household summary, or household details.
 */
namespace CharitySync.Data.Entities;

public enum HouseholdGivingAccessLevel
{
    OwnOnly = 0,
    HouseholdSummary = 1,
    HouseholdDetails = 2,
}
