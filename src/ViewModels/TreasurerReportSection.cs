/*
 * Wraps one report section as a detailed and a summary version and exposes whichever one
 * ShowDetails selects through DisplaySection. It also keeps an expand or collapse state for the
 * view to bind to. Both flags start true, so a new section shows expanded detailed data.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CharitySync.Services;

namespace CharitySync.ViewModels;

public partial class TreasurerReportSection : ObservableObject
{
    public TreasurerReportSection(string key, FinancialReportExportSection detailed, FinancialReportExportSection summary)
    {
        Key = key;
        Detailed = detailed;
        Summary = summary;
    }

    public string Key { get; }
    public string Title => Detailed.Name;
    public FinancialReportExportSection Detailed { get; private set; }
    public FinancialReportExportSection Summary { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplaySection))]
    public partial bool ShowDetails { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpandButtonText))]
    public partial bool IsExpanded { get; set; } = true;

    public string ExpandButtonText => IsExpanded ? "Collapse" : "Expand";

    /// <summary>
    /// The generated ShowDetails setter raises this change, so bindings switch versions when the
    /// flag flips.
    /// </summary>
    public FinancialReportExportSection DisplaySection => ShowDetails ? Detailed : Summary;

    /// <summary>
    /// The RelayCommand generator exposes this as ToggleExpandedCommand; ExpandButtonText follows
    /// through IsExpanded's notification.
    /// </summary>
    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;

    /// <summary>
    /// Detailed and Summary are plain properties with no generated notifications, so Title and
    /// DisplaySection are raised here by hand; Key and both flags stay as they were.
    /// </summary>
    public void Update(FinancialReportExportSection detailed, FinancialReportExportSection summary)
    {
        Detailed = detailed;
        Summary = summary;
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(DisplaySection));
    }
}
