/*
 * Admin health states: healthy, needs attention, critical or unavailable.
 */
namespace CharitySync.Services;

public enum AdminHealthState
{
    Healthy = 0,
    Attention = 1,
    Critical = 2,
    Unavailable = 3,
}
