/*
 * Lists the record tables a signed-in user may read for one organization, then shows saved sync
 * items for the chosen table one page at a time, as either queued and failed changes or version
 * conflicts. Each load remembers a generation number, the organization id and the sign-in access
 * scope, and it applies its results only if all three still match, so results from stale or
 * cancelled loads are dropped. Changing the table or the view clears the page and reads again from
 * the start, except while the table list is being filled. Refresh and Next stay disabled until
 * LoadAsync has set an organization, and Deactivate resets everything and makes any load still
 * running stale.
 */
using CharitySync.Data.Entities;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;

namespace CharitySync.ViewModels;

public sealed record OrganizationSyncReviewSourceOption(OrganizationSyncReviewSource Source, string Title);
public sealed record OrganizationSyncReviewDisplayItem(string ItemId, string OccurredDisplay, string StatusDisplay, string AttemptsDisplay);

public partial class OrganizationSyncReviewViewModel : ObservableObject
{
    private readonly IOrganizationSyncReviewService _review;
    private readonly AuthService _auth;
    /// <summary>
    /// Token source for the request now running; the next ReadAsync or Deactivate cancels and
    /// disposes it.
    /// </summary>
    private CancellationTokenSource? _work;
    /// <summary>
    /// Raised by every ReadAsync and Deactivate; a request whose saved value no longer matches is
    /// stale and must not change state.
    /// </summary>
    private long _generation;
    private string? _organizationId;
    /// <summary>
    /// Cursor for the page after the one shown; it is cleared on every selection change and new
    /// read, which disables Next.
    /// </summary>
    private OrganizationSyncReviewCursor? _next;
    /// <summary>
    /// True while code changes Tables or SelectedTable, so the selection handlers don't start a
    /// read of their own.
    /// </summary>
    private bool _loadingTables;
    private static readonly OrganizationSyncReviewSourceOption[] SourceChoices =
    [
        new(OrganizationSyncReviewSource.PendingChanges, "Queued and failed changes"),
        new(OrganizationSyncReviewSource.Conflicts, "Version conflicts")
    ];

    public OrganizationSyncReviewViewModel(
        IOrganizationSyncReviewService review,
        AuthService auth)
    {
        _review = review;
        _auth = auth;
        Tables = [];
        Items = [];
        _selectedSource = SourceChoices[0];
        _organizationName = string.Empty;
        _status = string.Empty;
    }

    public ObservableCollection<OrganizationRecordTable> Tables { get; }
    public ObservableCollection<OrganizationSyncReviewDisplayItem> Items { get; }
    public IReadOnlyList<OrganizationSyncReviewSourceOption> Sources => SourceChoices;
    [ObservableProperty]
    private OrganizationRecordTable? _selectedTable;
    [ObservableProperty]
    private OrganizationSyncReviewSourceOption? _selectedSource;
    [ObservableProperty] private string _organizationName;
    [ObservableProperty] private string _status;
    [ObservableProperty]
    private bool _isBusy;
    public bool CanChoose => !IsBusy;
    /// <summary>
    /// Refresh needs an idle view, a loaded organization, a table and a view; Next also needs a
    /// cursor for a further page.
    /// </summary>
    public bool CanRefresh => !IsBusy && _organizationId is not null && SelectedTable is not null && SelectedSource is not null;
    public bool CanNext => CanRefresh && _next is not null;

    partial void OnSelectedTableChanged(OrganizationRecordTable? value) => SelectionChanged();
    partial void OnSelectedSourceChanged(OrganizationSyncReviewSourceOption? value) => SelectionChanged();
    partial void OnIsBusyChanged(bool value) => NotifyCommands();
    /// <summary>
    /// Any change to the table or the view drops the current page and cursor, so the read starts
    /// again at the first page.
    /// </summary>
    private void SelectionChanged()
    {
        _next = null;
        Items.Clear();
        NotifyCommands();
        if (!_loadingTables && SelectedTable is not null && SelectedSource is not null)
        {
            _ = ReadAsync(null);
        }
    }

    public async Task LoadAsync(string? organizationId, string? organizationName)
    {
        // Deactivate raises the generation and cancels earlier work, so a load still running for
        // an earlier organization drops its results.
        Deactivate();
        _organizationId = organizationId;
        OrganizationName = organizationName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            Status = "Select an organization to review its saved sync items.";
            return;
        }
        var actor = _auth.CaptureAccessScope();
        if (actor is null)
        {
            Status = "Sign in again to review saved sync items. Saved work has been kept.";
            return;
        }
        // This is not raised here: the value Deactivate just set marks this load, and any
        // ReadAsync started later raises it and makes this load stale.
        var generation = _generation;
        var cancellation = _work = new CancellationTokenSource();
        IsBusy = true;
        // This keeps setting SelectedTable below from starting a read; the first page is read
        // once, at the end, after the busy flag is cleared.
        _loadingTables = true;
        try
        {
            var loaded = await _review.GetTablesAsync(organizationId, cancellation.Token);
            if (!Current(generation, organizationId, actor)) return;
            // A table is listed only if the cached access gives at least read rights to both the
            // data explorer view and that table.
            foreach (var table in loaded.Where(table => Allowed(organizationId, table.TableName))) Tables.Add(table);
            SelectedTable = Tables.FirstOrDefault();
            Status = Tables.Count == 0
                ? "No record types are available with your current plan and role. Use Sync now to refresh access."
                : "Choose a record type and the saved items to review.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception)
        {
            if (Current(generation, organizationId, actor))
            {
                Status = "Sync review could not be opened. Refresh access and try again. Saved work has been kept.";
            }
        }
        finally
        {
            // Only the newest request for this organization clears the busy and loading flags; a
            // stale request leaves them to the newer one.
            if (CurrentRequest(generation, organizationId))
            {
                _loadingTables = false;
                IsBusy = false;
                ActorChanged(actor);
            }
        }

        // The first page is read only if this load is still current and found at least one table.
        if (Current(generation, organizationId, actor) && SelectedTable is not null)
        {
            await ReadAsync(null);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRefresh))] private Task RefreshAsync() => ReadAsync(null);
    [RelayCommand(CanExecute = nameof(CanNext))] private Task NextAsync() => ReadAsync(_next);

    private async Task ReadAsync(OrganizationSyncReviewCursor? cursor)
    {
        var organizationId = _organizationId;
        var table = SelectedTable;
        var source = SelectedSource;
        if (organizationId is null || table is null || source is null) return;
        // Cancelling the earlier read means quick selection changes or repeated Refresh leave only
        // the latest read running.
        _work?.Cancel();
        _work?.Dispose();
        var cancellation = _work = new CancellationTokenSource();
        var generation = ++_generation;
        var actor = _auth.CaptureAccessScope();
        Items.Clear();
        _next = null;
        IsBusy = true;
        Status = "Loading saved sync items…";
        // With no sign-in scope, the page stays cleared and the busy flag is dropped straight
        // away.
        if (actor is null)
        {
            IsBusy = false;
            Status = "Sign in again to review saved sync items. Saved work has been kept.";
            return;
        }
        try
        {
            var page = await _review.ReadPageAsync(organizationId, table.TableName, source.Source, cursor, cancellation.Token);
            // The page is also dropped if the user changed the table or the view during the await.
            if (!Current(generation, organizationId, actor) || SelectedTable != table || SelectedSource != source) return;
            // Access is checked again after the await because cached rights may have changed while
            // the page loaded.
            if (!Allowed(organizationId, table.TableName))
            {
                Status = "Access changed while sync items were loading. Use Sync now to refresh access. Saved work has been kept.";
                return;
            }
            // A page of more than 25 items, or a cursor for another organization, table, view or
            // sign-in, is refused; the exception lands in the catch below and shows the load
            // error.
            if (page.Items.Count > 25 || page.Next is { } next && (next.OrganizationId != organizationId
                || next.TableName != table.TableName
                || next.Source != source.Source || next.Actor != actor))
            {
                throw new InvalidOperationException("The saved sync page does not match this review.");
            }
            foreach (var item in page.Items)
            {
                // If an item has an attempt count, it is shown in the current culture, for example
                // 3 becomes "Attempts: 3"; otherwise the item shows the version review message.
                Items.Add(new OrganizationSyncReviewDisplayItem(
                    item.ItemId,
                    item.OccurredDisplay,
                    item.StatusDisplay,
                    item.AttemptCount is { } attempts
                        ? "Attempts: " + attempts.ToString(CultureInfo.CurrentCulture)
                        : "Saved versions need review."));
            }
            // The cursor is kept only after a page has been accepted, so a failed read leaves Next
            // disabled.
            _next = page.Next;
            Status = page.Items.Count == 0
                ? "No saved items were found for this record type and view. This is not the organization's overall sync status."
                : $"Showing {page.Items.Count} saved items." +
                  $"{(page.Next is null ? string.Empty : " More items are available; select Next items.")} " +
                  "This is a page, not the organization's overall sync status.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception)
        {
            if (Current(generation, organizationId, actor) && SelectedTable == table && SelectedSource == source)
            {
                Status = "Saved sync items could not be loaded. Refresh access and try again. Saved work has been kept.";
            }
        }
        finally
        {
            if (CurrentRequest(generation, organizationId))
            {
                IsBusy = false;
                ActorChanged(actor);
                // ActorChanged may have cleared the cursor and the table after the busy flag
                // changed, so command states are raised again here.
                NotifyCommands();
            }
        }
    }

    /// <summary>
    /// This does not check the sign-in; it only decides which request owns the busy flag.
    /// </summary>
    private bool CurrentRequest(long generation, string organizationId) =>
        generation == _generation && _organizationId == organizationId;
    private bool Current(long generation, string organizationId, AuthAccessScope actor) =>
        CurrentRequest(generation, organizationId) && _auth.IsCurrentAccessScope(actor);
    private bool Allowed(string organizationId, string table) =>
        _auth.LimitCachedViewAccess(nameof(Views.AdminDataExplorerView), organizationId, ViewAccessLevel.Read) != ViewAccessLevel.None &&
        _auth.LimitCachedTableAccess(table, organizationId, ViewAccessLevel.Read) != ViewAccessLevel.None;
    /// <summary>
    /// If the sign-in scope differs from the one saved by the request, the tables, items and cursor
    /// are cleared; the loading flag keeps clearing SelectedTable from starting a read.
    /// </summary>
    private void ActorChanged(AuthAccessScope actor)
    {
        if (_auth.IsCurrentAccessScope(actor)) return;
        Items.Clear();
        _next = null;
        _loadingTables = true;
        Tables.Clear();
        SelectedTable = null;
        _loadingTables = false;
        Status = "Your sign-in changed. Reopen this organization to review its saved sync items. Saved work has been kept.";
    }

    public void Deactivate()
    {
        // The generation is raised first so that requests still awaiting see that they are stale.
        _generation++;
        _work?.Cancel();
        _work?.Dispose();
        _work = null;
        _organizationId = null;
        _next = null;
        _loadingTables = true;
        Tables.Clear();
        SelectedTable = null;
        // The view choice goes back to its first option while the loading flag stops any read.
        SelectedSource = SourceChoices[0];
        Items.Clear();
        _loadingTables = false;
        IsBusy = false;
        OrganizationName = string.Empty;
        Status = string.Empty;
        NotifyCommands();
    }

    /// <summary>
    /// The Can properties are computed and don't raise change events themselves, so this raises
    /// them and asks both commands to check again.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanChoose));
        OnPropertyChanged(nameof(CanRefresh));
        OnPropertyChanged(nameof(CanNext));
        RefreshCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
    }
}
