/*
 * Shows the saved record tables for one organization and pages through the rows of the selected
 * table. Both the tables and the rows are filtered by cached view and table access. LoadAsync
 * resets state through Deactivate, fetches the tables, selects the first allowed one and then
 * calls ReloadAsync. The Reload and Next commands both go through ReadAsync, with no cursor or
 * with the stored one. After every await, a generation counter, the organization id and a captured
 * access scope are checked, so results from a superseded request, another organization or an
 * expired sign-in are dropped.
 */
using System.Collections.ObjectModel;
using CharitySync.Services;
using CharitySync.Data.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.ViewModels;

public partial class OrganizationRecordsViewModel : ObservableObject
{
    private readonly IOrganizationRecordsService records;
    private readonly AuthService auth;
    /// <summary>
    /// Cancellation source for the load or read in flight. Each new read, and Deactivate, cancels
    /// and disposes it before replacing it.
    /// </summary>
    private CancellationTokenSource? _work;
    /// <summary>
    /// Bumped by Deactivate and by every ReadAsync. An awaited result is applied only while the
    /// number it captured still matches.
    /// </summary>
    private long _generation;
    private string? _organizationId;
    /// <summary>
    /// Cursor returned with the last page. Null means there is no further page, which disables Next
    /// through CanNext.
    /// </summary>
    private OrganizationRecordCursor? _next;
    /// <summary>
    /// Set while LoadAsync fills Tables, so the selection change it causes does not start a second
    /// reload.
    /// </summary>
    private bool _loadingTables;

    public OrganizationRecordsViewModel(IOrganizationRecordsService records, AuthService auth)
    {
        this.records = records;
        this.auth = auth;
        Tables = [];
        Rows = [];
    }

    public ObservableCollection<OrganizationRecordTable> Tables { get; }
    public ObservableCollection<OrganizationRecordRow> Rows { get; }
    [ObservableProperty]
    public partial OrganizationRecordTable? SelectedTable { get; set; }
    [ObservableProperty]
    public partial string OrganizationName { get; set; } = string.Empty;
    [ObservableProperty]
    public partial string Status { get; set; } = string.Empty;
    [ObservableProperty]
    public partial bool IsBusy { get; set; }
    /// <summary>
    /// Computed from other state, so it raises no change notice of its own; NotifyCommands
    /// announces it.
    /// </summary>
    public bool CanLoad => !IsBusy && _organizationId is not null && SelectedTable is not null;
    public bool CanNext => CanLoad && _next is not null;

    public async Task LoadAsync(string organizationId, string? organizationName)
    {
        Deactivate();
        _organizationId = organizationId;
        OrganizationName = organizationName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            Status = "Select an organization to review its saved records.";
            return;
        }

        // Captured after Deactivate has bumped the counter, so any later ReadAsync or Deactivate
        // makes this load stale.
        var generation = _generation;
        // Captured before any await so that Current can tell whether sign-in changed while the
        // request ran.
        var actor = auth.CaptureAccessScope();
        if (actor is null)
        {
            Status = "Sign in again to review organization records. Saved work has been kept.";
            return;
        }
        var cancellation = _work = new();
        IsBusy = true;
        try
        {
            var tables = await records.GetTablesAsync(organizationId, cancellation.Token);
            if (!Current(generation, organizationId, actor)) return;
            _loadingTables = true;
            try
            {
                // Tables not allowed at Read level are left out, so an empty list can mean no
                // access rather than no data.
                foreach (var table in tables.Where(table => Allowed(organizationId, table.TableName))) Tables.Add(table);
                SelectedTable = Tables.FirstOrDefault();
            }
            finally
            {
                _loadingTables = false;
            }
            Status = Tables.Count == 0 ? "No saved record tables are available with the current plan and role. Use Sync now to refresh access." : "Choose a table to review saved records.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            if (Current(generation, organizationId, actor)) Status = "Records could not be opened. Use Sync now to refresh access, then retry. Saved work has been kept.";
        }
        finally
        {
            if (Current(generation, organizationId, actor)) IsBusy = false;
        }
        // Runs after the finally has cleared IsBusy. It calls ReloadAsync directly, so the
        // command's CanExecute is not consulted.
        if (Current(generation, organizationId, actor) && SelectedTable is not null) await ReloadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private Task ReloadAsync() => ReadAsync(null);

    [RelayCommand(CanExecute = nameof(CanNext))]
    private Task NextAsync() => ReadAsync(_next);

    private async Task ReadAsync(OrganizationRecordCursor? cursor)
    {
        var organizationId = _organizationId;
        var table = SelectedTable;
        if (organizationId is null || table is null) return;
        // Cancelling the earlier request and incrementing the generation makes any load or read
        // still awaiting fail Current when it resumes.
        _work?.Cancel(); _work?.Dispose(); var cancellation = _work = new(); var generation = ++_generation;
        var actor = auth.CaptureAccessScope();
        // Rows and the cursor are cleared before the request, so a failed or stale read leaves an
        // empty list rather than rows from another page.
        Rows.Clear(); _next = null; IsBusy = true;
        // With no access scope captured, Current would always be false, so the read stops here
        // with no page request.
        if (actor is null)
        {
            IsBusy = false;
            Status = "Sign in again to review organization records. Saved work has been kept.";
            return;
        }
        try
        {
            var page = await records.ReadPageAsync(organizationId, table.TableName, cursor, cancellation.Token);
            // A changed selection also discards the page, because its rows belong to a different
            // table.
            if (!Current(generation, organizationId, actor) || SelectedTable != table) return;
            // Access is checked again because cached permissions can change while the page is
            // awaited.
            if (!Allowed(organizationId, table.TableName))
            {
                Status = "Access changed while records were loading. Use Sync now to refresh access. Saved work has been kept.";
                return;
            }
            foreach (var row in page.Rows) Rows.Add(row);
            _next = page.Next;
            // For example, 25 rows with a next cursor give "Showing 25 saved records. More records
            // are available."
            Status = page.Rows.Count == 0 ? "No active records are saved on this device for this table." : $"Showing {page.Rows.Count} saved records.{(page.Next is not null ? " More records are available." : string.Empty)}";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // The finally that follows clears IsBusy and refreshes commands only if no newer read
            // or organization change has taken over.
            if (Current(generation, organizationId, actor) && SelectedTable == table) Status = "Records could not be loaded with the current access. Refresh access and retry. Saved work has been kept.";
        }
        finally { if (generation == _generation && _organizationId == organizationId) { IsBusy = false; NotifyCommands(); } }
    }

    /// <summary>
    /// True only while no newer operation has started, the organization is unchanged and the
    /// captured scope is still the current one.
    /// </summary>
    private bool Current(long generation, string organizationId, AuthAccessScope? actor) => generation == _generation && _organizationId == organizationId && actor is not null && auth.IsCurrentAccessScope(actor);
    /// <summary>
    /// Both the data explorer view and the specific table must allow at least Read for the
    /// organization.
    /// </summary>
    private bool Allowed(string organizationId, string table) => auth.LimitCachedViewAccess("AdminDataExplorerView", organizationId, ViewAccessLevel.Read) >= ViewAccessLevel.Read
        && auth.LimitCachedTableAccess(table, organizationId, ViewAccessLevel.Read) >= ViewAccessLevel.Read;

    public void Deactivate()
    {
        _generation++;
        _work?.Cancel();
        _work?.Dispose();
        _work = null;
        _organizationId = null;
        _next = null;
        Tables.Clear();
        SelectedTable = null;
        Rows.Clear();
        IsBusy = false;
        OrganizationName = string.Empty;
        Status = string.Empty;
    }

    /// <summary>
    /// CanLoad and CanNext are plain getters, so their bindings and the enabled state of both
    /// commands are refreshed here by hand.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanLoad));
        OnPropertyChanged(nameof(CanNext));
        ReloadCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A new selection drops the old table's rows and cursor at once. It then reads the first page,
    /// unless LoadAsync is filling the list or the selection was cleared.
    /// </summary>
    partial void OnSelectedTableChanged(OrganizationRecordTable? value)
    {
        _next = null;
        Rows.Clear();
        NotifyCommands();
        if (!_loadingTables && value is not null) _ = ReloadAsync();
    }

    partial void OnIsBusyChanged(bool value) => NotifyCommands();
}
