/*
 * Holds the bindable state for the admin explorer's sync usage, data integrity, backup catalog and
 * diagnostics sections. The CommunityToolkit MVVM source generator writes the body of each
 * [ObservableProperty] partial property, storing the value and raising PropertyChanged when it
 * changes. Collections are nullable ObservableCollection instances, so a view can react both to a
 * replaced collection and to items added or removed within it. The string properties carry display
 * text and status messages for each section.
 */
using System.Collections.ObjectModel;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CharitySync.ViewModels;

public partial class AdminDataExplorerViewModel : ObservableObject
{
    [ObservableProperty] public partial FirebaseSyncUsageUser? SelectedSyncUsageUser { get; set; }
    [ObservableProperty] public partial string SyncUsageStatus { get; set; }
    [ObservableProperty] public partial string SyncUsageUserCountText { get; set; }
    [ObservableProperty] public partial string SyncUsageRequestCountText { get; set; }
    [ObservableProperty] public partial string SyncUsageDownloadedText { get; set; }
    [ObservableProperty] public partial string SyncUsageAttentionText { get; set; }
    [ObservableProperty] public partial ObservableCollection<FirebaseSyncUsageRequestDetail>? SyncUsageRequestDetails { get; set; }
    [ObservableProperty] public partial string SyncUsageDetailsStatus { get; set; }
    /// <summary>
    /// Limits are kept as strings, so whatever the user types is held here without parsing or range
    /// checks.
    /// </summary>
    [ObservableProperty] public partial string SelectedSyncDailyRequestLimitText { get; set; }
    [ObservableProperty] public partial string SelectedSyncDailyDownloadLimitMiBText { get; set; }
    [ObservableProperty] public partial string SyncUsageLimitStatus { get; set; }

    /// <summary>
    /// True only when edit access is granted and a user is selected. As a plain computed getter it
    /// raises no PropertyChanged of its own, so a binding refreshes only when a change notification
    /// names this property.
    /// </summary>
    public bool CanManageSelectedSyncUsage
    {
        get { return Access.CanEdit && SelectedSyncUsageUser != null; }
    }

    /// <summary>
    /// The integrity and backup sections each pair a nullable collection with a selected item and
    /// text summaries.
    /// </summary>
    [ObservableProperty] public partial ObservableCollection<AdminDataIntegrityIssue>? IntegrityIssues { get; set; }
    [ObservableProperty] public partial AdminDataIntegrityIssue? SelectedIntegrityIssue { get; set; }
    [ObservableProperty] public partial string IntegrityStatus { get; set; }
    [ObservableProperty] public partial string IntegrityOverallText { get; set; }
    [ObservableProperty] public partial string IntegrityCriticalText { get; set; }
    [ObservableProperty] public partial string IntegrityWarningText { get; set; }
    [ObservableProperty] public partial string IntegrityCapturedText { get; set; }

    [ObservableProperty] public partial ObservableCollection<AdminBackupCatalogItem>? BackupCatalog { get; set; }
    [ObservableProperty] public partial AdminBackupCatalogItem? SelectedBackup { get; set; }
    [ObservableProperty] public partial string BackupCatalogStatus { get; set; }
    [ObservableProperty] public partial string BackupDirectoryText { get; set; }
    [ObservableProperty] public partial string BackupTotalText { get; set; }
    [ObservableProperty] public partial string BackupVerifiedText { get; set; }
    [ObservableProperty] public partial string BackupAttentionText { get; set; }
    [ObservableProperty] public partial string BackupRetentionText { get; set; }
    [ObservableProperty] public partial string BackupRecoveryStatus { get; set; }
    [ObservableProperty] public partial string ManualBackupReason { get; set; }

    [ObservableProperty] public partial ObservableCollection<ApplicationDiagnosticEntry>? DiagnosticEntries { get; set; }
}
