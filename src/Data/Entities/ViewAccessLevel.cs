/*
 * View permission levels: None as zero, then Read, then Edit.
 */
namespace CharitySync.Data.Entities;

public enum ViewAccessLevel
{
    None = 0,
    Read = 1,
    Edit = 2,
}
