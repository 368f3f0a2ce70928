using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CharitySync.ViewModels;

/// <summary>
/// A synchronization conflict row the administrator can select for a bulk resolution.
/// </summary>
public sealed partial class SyncConflictQueueItem(SyncConflictReviewItem item, bool isSelected = false) : ObservableObject
{
    [ObservableProperty]
    public partial bool IsSelected { get; set; } = isSelected;

    public SyncConflictReviewItem Item { get; } = item;
    public string ConflictId => Item.ConflictId;
    public string CommandId => Item.CommandId;
    public string TableName => Item.TableName;
    public string RecordId => Item.RecordId;
    public string OrganizationId => Item.OrganizationId;
    public long DetectedUtc => Item.DetectedUtc;
    public string DetectedDisplay => Item.DetectedDisplay;
    public string DifferencesDisplay => Item.DifferencesDisplay;
    public string ResolutionGuidance => Item.ResolutionGuidance;
}

/// <summary>
/// An unprocessed outbox message row the administrator can select to retry.
/// </summary>
public sealed partial class SyncOutboxQueueItem(SyncOutboxDeadLetter item, bool isSelected = false) : ObservableObject
{
    [ObservableProperty]
    public partial bool IsSelected { get; set; } = isSelected;

    public SyncOutboxDeadLetter Item { get; } = item;
    public string MessageId => Item.MessageId;
    public string TableName => Item.TableName;
    public int AttemptCount => Item.AttemptCount;
    public string StatusDisplay => Item.StatusDisplay;
    public string OccurredDisplay => Item.OccurredDisplay;
    /// <summary>
    /// Five attempts make a dead letter, the limit the outbox service uses.
    /// </summary>
    public bool NeedsAttention => Item.AttemptCount >= 5;
    public bool IsVersionConflict => Item.IsVersionConflict;
}
