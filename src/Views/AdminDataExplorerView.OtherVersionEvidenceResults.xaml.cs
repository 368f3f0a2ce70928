/*
 * Admin page that loads the records of one entity type, picked by EntitySelector's index, into the
 * shared Results collection, then writes a count summary to ResultsStatusLabel. Showing the page
 * and pressing Refresh both run LoadAsync, which checks access, clears Results, refills it and
 * then calls ApplyFilterAsync. A change in FilterBar runs only ApplyFilterAsync, so it recomputes
 * the status text from rows already loaded.
 */
using System.Collections.ObjectModel;
using CharitySync.Data;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    private readonly AppDbContext _db;
    private readonly DuplicateMergeService _duplicates;

    /// <summary>
    /// Builds a stacked view of three labels bound to the Source, TableName and RecordId of each
    /// bound item.
    /// </summary>
    private static readonly DataTemplate EvidenceEntryTemplate = new(() =>
    {
        var source = new Label();
        source.SetBinding(Label.TextProperty, nameof(FinancialRecoveryEvidenceEntry.Source));
        var tableName = new Label();
        tableName.SetBinding(Label.TextProperty, nameof(FinancialRecoveryEvidenceEntry.TableName));
        var recordId = new Label();
        recordId.SetBinding(Label.TextProperty, nameof(FinancialRecoveryEvidenceEntry.RecordId));
        return new VerticalStackLayout { Children = { source, tableName, recordId } };
    });

    public ObservableCollection<object> Results { get; } = [];

    public AdminDataExplorerView(AppDbContext db, DuplicateMergeService duplicates)
    {
        _db = db;
        _duplicates = duplicates;
        InitializeComponent();
        // Binding to the page itself lets the XAML bind directly to Results.
        BindingContext = this;
        FilterBar.FilterChanged += async (_, _) => await ApplyFilterAsync();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Access is checked before Results is cleared or any query runs.
        await AdminAccessGuard.EnsurePageAccessAsync(this, AdminPermissionCatalog.AdvancedTools);
        Results.Clear();
        // Indexes 0 to 11 each map to one data set; any other index, such as -1 with nothing
        // selected, matches no case, so Results stays empty and the status reads "No records
        // found".
        switch (EntitySelector.SelectedIndex)
        {
            case 0:
                foreach (var item in await _db.Users.OrderBy(x => x.LastName).ThenBy(x => x.FirstName).ToListAsync())
                    Results.Add(item);
                break;
            case 1:
                foreach (var item in await _db.Roles.OrderBy(x => x.Name).ToListAsync())
                    Results.Add(item);
                break;
            case 2:
                // Large, time-ordered sets load only their newest 200 rows, while the smaller
                // lookup sets above load in full.
                foreach (var item in await _db.Donations.OrderByDescending(x => x.DateCreated).Take(200).ToListAsync())
                    Results.Add(item);
                break;
            case 3:
                foreach (var item in await _db.DonorBadges.OrderBy(x => x.BadgeName).ToListAsync())
                    Results.Add(item);
                break;
            case 4:
                foreach (var item in await _db.Donors.OrderBy(x => x.Name).ToListAsync())
                    Results.Add(item);
                break;
            case 5:
                // Unresolved duplicate candidates come from the merge service rather than from a
                // direct query.
                foreach (var item in await _duplicates.GetUnresolvedCandidatesAsync())
                    Results.Add(item);
                break;
            case 6:
                foreach (var item in await _db.AppNotifications.OrderByDescending(x => x.SentAt).Take(200).ToListAsync())
                    Results.Add(item);
                break;
            case 7:
                foreach (var item in await _db.AppEmails.OrderByDescending(x => x.QueuedAt).Take(200).ToListAsync())
                    Results.Add(item);
                break;
            case 8:
                foreach (var item in await _db.ExportJobs.OrderByDescending(x => x.CreatedAt).Take(200).ToListAsync())
                    Results.Add(item);
                break;
            case 9:
                foreach (var item in await _db.ImportJobs.OrderByDescending(x => x.CreatedAt).Take(200).ToListAsync())
                    Results.Add(item);
                break;
            case 10:
                foreach (var item in await _db.SchemaVersions.OrderByDescending(x => x.AppliedAtUtc).Take(200).ToListAsync())
                    Results.Add(item);
                break;
            case 11:
                foreach (var item in await _db.AppErrorLogs.OrderByDescending(x => x.CreatedAt).Take(200).ToListAsync())
                    Results.Add(item);
                break;
        }

        await ApplyFilterAsync();
    }

    private async Task ApplyFilterAsync()
    {
        // A count of exactly 200 is reported as capped: 200 donations gives "Showing the newest
        // 200 … records", while 150 gives "Showing 150 … records".
        ResultsStatusLabel.Text = Results.Count == 0
            ? "No records found for the selected entity."
            : Results.Count == 200
                ? $"Showing the newest 200 {EntitySelector.SelectedItem} records."
                : $"Showing {Results.Count} {EntitySelector.SelectedItem} records.";
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Any failure in access checking or loading replaces the status text with the
            // exception message, and Results keeps whatever was added before the failure.
            ResultsStatusLabel.Text = $"Refresh failed: {ex.Message}";
        }
    }
}
