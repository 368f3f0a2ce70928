using CommunityToolkit.Mvvm.ComponentModel;

namespace CharitySync.ViewModels;

/// <summary>
/// One roster row of the attendance sheet; ticking IsPresent marks the member present.
/// </summary>
public sealed partial class MemberAttendance : ObservableObject
{
    [ObservableProperty]
    private bool isPresent;

    public MemberAttendance(string memberId, string displayName, bool isPresent)
    {
        MemberId = memberId;
        DisplayName = displayName;
        this.isPresent = isPresent;
    }

    public string MemberId { get; }

    public string DisplayName { get; }
}

/// <summary>
/// A past meeting of the selected group with its attendance totals.
/// </summary>
public sealed class MeetingHistoryItem
{
    public string MeetingId { get; set; } = string.Empty;
    public DateTime MeetingDate { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public int Headcount { get; set; }
    public int PresentCount { get; set; }
    public int AbsentCount { get; set; }
}
