/*
 * Calendar display granularity: month, week or day, with Month as default.
 */
namespace CharitySync.ViewModels;

public enum CalendarViewMode
{
    Month = 0,
    Week = 1,
    Day = 2
}
