/*
 * Lists synchronization issues for one organization from one of three sources, page by page, and
 * lets the user retry or ignore an item. LoadAsync and Deactivate cancel the current read and
 * clear the list. ReplaceAsync and a change of source restart from the first page, while
 * LoadMoreAsync appends using the cursor kept in last. No read is made while the organization has
 * attachment uploads pending. A generation counter and the chosen source decide whether a finished
 * page is still wanted.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.ViewModels;

public partial class OrganizationSyncIssuesViewModel : ObservableObject
{
    private readonly ISynchronizationReviewService review;
    private string? _organization;
    private CancellationTokenSource? _page;
    private long _generation;

    public OrganizationSyncIssuesViewModel(ISynchronizationReviewService review)
    {
        this.review = review;
        Items = [];
        SelectedItem = Sources[0];
    }

    /// <summary>
    /// The constructor selects the first entry, so the sync queue is the starting source.
    /// </summary>
    public static IReadOnlyList<OrganizationSyncReviewSourceOption> Sources { get; } =
    [
        new(OrganizationSyncReviewSource.SyncQueue, "Sync queue"),
        new(OrganizationSyncReviewSource.FileSyncResult, "File results"),
        new(OrganizationSyncReviewSource.Deletion, "Deletion issues")
    ];

    public ObservableCollection<OrganizationSyncReviewDisplayItem> Items { get; }
    [ObservableProperty]
    public partial OrganizationSyncReviewSourceOption SelectedItem { get; set; }
    [ObservableProperty]
    public partial string Status { get; set; } = string.Empty;
    [ObservableProperty]
    public partial bool IsBusy { get; set; }
    [ObservableProperty]
    public partial bool CanLoadMore { get; set; }

    public async Task LoadAsync(string? organizationId)
    {
        Cancel();
        _organization = organizationId;
        Clear();
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            Status = "Select an organization to review queued synchronization issues.";
            return;
        }
        await ReplaceAsync();
    }
    [RelayCommand]
    private Task ReplaceAsync() => ReadAsync(true);
    [RelayCommand]
    private Task LoadMoreAsync() => ReadAsync(false);
    [RelayCommand]
    private async Task RetryAsync(string itemId)
    {
        // If the service does not acknowledge the item, the list stays as it is. Otherwise the
        // first page is read again so the list reflects the change.
        if (_organization is null || !review.TryAckItem(SelectedItem.Source, itemId)) return;
        await ReplaceAsync();
    }
    [RelayCommand]
    private async Task IgnoreAsync(string itemId)
    {
        if (_organization is null || !review.TryIgnoreItem(SelectedItem.Source, itemId)) return;
        await ReplaceAsync();
    }
    public void Deactivate() { _organization = null; Cancel(); Clear(); }
    partial void OnSelectedItemChanged(OrganizationSyncReviewSourceOption value) => _ = ReplaceAsync();
    private async Task ReadAsync(bool replace)
    {
        var organization = _organization;
        // A missing organization takes the same path as pending uploads and shows the waiting
        // message.
        if (organization is null || await review.HasPendingUploadFilesAsync(organization))
        {
            Status = "Waiting for attachment upload results before recovery can be changed.";
            return;
        }
        ReviewPage page;
        var source = SelectedItem;
        // Only a replace starts a new generation. Loading more keeps the current one, so its page
        // is discarded if a replace or Clear happens meanwhile.
        var generation = replace ? ++_generation : _generation;
        // A replace gets a fresh cancellation source and clears eligible, so the pending-upload
        // check below runs only for load-more reads that follow a finished read.
        if (replace) { _page?.Cancel(); _page?.Dispose(); _page = new(); Items.Clear(); CanLoadMore = false; eligible = false; }
        var token = _page!.Token;
        IsBusy = true;
        try
        {
            if (eligible && await review.HasPendingUploadFilesAsync(organization, token))
            {
                Status = "Waiting for attachment upload results before recovery can be changed.";
                CanLoadMore = false;
                return;
            }
            // The first page asks for 10 items with no cursor; each further page asks for 20,
            // starting at last.
            page = source.Source switch
            {
                OrganizationSyncReviewSource.SyncQueue => await review.ReadQueueAsync(organization, replace ? 10 : 20, replace ? null : last, token),
                OrganizationSyncReviewSource.FileSyncResult => await review.ReadFileResultsAsync(organization, replace ? 10 : 20, replace ? null : last, token),
                OrganizationSyncReviewSource.Deletion => await review.ReadDeletionsAsync(organization, replace ? 10 : 20, replace ? null : last, token),
                _ => throw new InvalidOperationException()
            };
            // A page for an older generation, or for a source the user has since left, is dropped.
            if (generation != _generation || source != SelectedItem) return;
            last = page.NextCursor;
            foreach (var item in page.Items)
                Items.Add(new(item.ItemId, item.OccurredUtc.LocalDateTime.ToString("g", CultureInfo.CurrentCulture), item.Status + (item.LastError is null ? string.Empty : ": " + item.LastError), "Attempts: " + item.Attempts + ", syncs: " + item.SyncCount));
            CanLoadMore = page.HasMore;
            // For example, one item gives "1 queued issue is shown." and three give "3 queued
            // issues are shown.", each followed by the shared guidance.
            Status = Items.Count == 0 ? "No synchronization issues are queued." : Items.Count + " queued issue" + (Items.Count == 1 ? " is" : "s are") + " shown. Retry keeps them queued, and Ignore hides one with an audit note.";
            // Pruning is started without being awaited, so its completion and any error are not
            // observed here.
            _ = review.PruneCompletedItemsAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            Status = "Queued issues could not be opened. Saved data remains unchanged.";
        }
        finally
        {
            // Set even after a cancelled or failed read, so the next load-more repeats the
            // pending-upload check.
            eligible = true;
            IsBusy = false;
        }
    }
    private void Cancel() { _page?.Cancel(); _page?.Dispose(); _page = null; }
    /// <summary>
    /// Bumping the generation makes any read still in flight discard its page when it returns.
    /// </summary>
    private void Clear() { Items.Clear(); CanLoadMore = false; Status = string.Empty; IsBusy = false; _generation++; last = null; eligible = false; }
    /// <summary>
    /// Cursor from the last page read. It is null before the first page and after Clear.
    /// </summary>
    private string? last;
    private bool eligible;
}
