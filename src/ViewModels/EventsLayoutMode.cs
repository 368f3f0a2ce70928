/*
 * Three events layouts; Split is zero and so the enum default.
 */
namespace CharitySync.ViewModels;

public enum EventsLayoutMode
{
    Split = 0,
    EventsOnly = 1,
    CalendarOnly = 2
}
