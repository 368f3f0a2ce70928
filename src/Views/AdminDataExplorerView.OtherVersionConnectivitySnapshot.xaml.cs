/*
 * Reads the per-table comparisons from the local mirror database, turns them into display rows,
 * and shows them as cards with a one-line summary. A tap on refresh runs the load; the load
 * replaces the row list and then calls ApplyFilter. ApplyFilter reads that shared list and the
 * discrepancy checkbox, so it can run again later without a reload. The constructor sets the mode
 * badge once.
 */
using CharitySync.Helpers;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    private readonly IAppDbContextFactory _dbFactory;
    private readonly ConnectivityService _connectivity;

    /// <summary>
    /// Starts empty so ApplyFilter before any load shows "0 table(s)" instead of failing; each load
    /// replaces it wholesale.
    /// </summary>
    private List<DataExplorerSnapshotRow> _allRows = new();

    public AdminDataExplorerView(IAppDbContextFactory dbFactory, ConnectivityService connectivity)
    {
        InitializeComponent();
        _dbFactory = dbFactory;
        _connectivity = connectivity;

        // "LAN Mode" needs both flags true; any other combination shows "Tunnel Mode".
        LanStatusBadge.Text = (_connectivity.IsTunnelReady && _connectivity.IsDirectLanOnly)
            ? "LAN Mode"
            : "Tunnel Mode";
    }

    private async void OnRefreshTapped(object? sender, EventArgs e)
    {
        try
        {
            await LoadAsync(force: true);
        }
        catch (Exception ex)
        {
            // The handler is async void, so catching here keeps a failed load from escaping the
            // event and shows its message instead.
            SummaryLabel.Text = $"Refresh failed: {ex.Message}";
        }
    }

    private async Task LoadAsync(bool force)
    {
        IsBusy = true;
        try
        {
            await using var db = await _dbFactory.CreateLocalMirrorDbContextAsync();
            // SortOrder ties fall back to TableName.
            var comparisons = await db.TableSyncComparisons
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.TableName)
                .ToListAsync();

            _allRows = comparisons
                .Select(x => new DataExplorerSnapshotRow
                {
                    TableName = x.TableName,
                    LocalCount = x.LocalCount,
                    ServerCount = x.ServerCount,
                    Status = x.Status,
                })
                .ToList();

            ApplyFilter();
        }
        finally
        {
            // In finally so the busy flag clears even when the query throws.
            IsBusy = false;
        }
    }

    private void ApplyFilter()
    {
        IEnumerable<DataExplorerSnapshotRow> filtered = _allRows;
        if (ChkDiscrepancies.IsChecked)
        {
            // Exact, case-sensitive ordinal match on "Mismatch".
            filtered = filtered.Where(r => string.Equals(r.Status, "Mismatch"));
        }

        List<DataExplorerSnapshotRow> rows = filtered.ToList();
        TableCards.ItemsSource = rows;

        // Totals use every row, not the filtered list, so ticking the checkbox changes the cards
        // but not the summary; local counts 5, 0 and 2 give "Local total: 7".
        int totalLocal = _allRows.Sum(r => r.LocalCount);
        int totalServer = _allRows.Sum(r => r.ServerCount);
        int mismatchCount = _allRows.Count(r => string.Equals(r.Status, "Mismatch"));

        SummaryLabel.Text = $"{_allRows.Count} table(s) · {mismatchCount} mismatch · Local total: {totalLocal} · Server total: {totalServer}";
    }
}
