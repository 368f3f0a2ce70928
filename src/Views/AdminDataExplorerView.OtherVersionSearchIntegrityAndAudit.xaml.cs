/*
 * Drives an admin page that lists members from the local database, filters them in memory, and
 * shows read-only integrity issues and recent admin audit records. The constructor binds two
 * observable collections to their views. On appearing, the page applies its responsive layout,
 * then reloads the member search and then the audit history. The integrity scan runs only when its
 * button is pressed. Each refresh runs inside a timed operation from the performance service. Each
 * button handler shows an alert once its refresh has finished.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using CharitySync.Services;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    /// <summary>
    /// Caps how many filtered members are bound to the results view, while LoadedCountLabel still
    /// reports every loaded member; for example, 900 matches show only the first 250 in sorted
    /// order.
    /// </summary>
    private const int ResultLimit = 250;

    private readonly ObservableCollection<AdminDataIntegrityIssue> _issues = new();
    private readonly ObservableCollection<AdminDataAuditRecord> _auditRecords = new();
    private readonly CharityDbContext _database;
    private readonly IOperationalLogService _operationalLogService;
    private readonly IPerformanceService _performanceService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IDataImportService _dataImportService;

    /// <summary>
    /// Holds the full sorted member list from the last search refresh; each refresh replaces it
    /// rather than filtering it in place.
    /// </summary>
    private List<Member> _loadedMembers = new();

    public AdminDataExplorerView(CharityDbContext? database = null, IOperationalLogService? operationalLogService = null, IPerformanceService? performanceService = null, ICurrentUserService? currentUserService = null, IDataImportService? dataImportService = null)
    {
        InitializeComponent();
        // Each of these five services comes first from the parameter, then from the running app's
        // service provider, and otherwise from a newly created default instance.
        _database = database ?? IPlatformApplication.Current?.Services.GetService<CharityDbContext>() ?? new CharityDbContext();
        _operationalLogService = operationalLogService ?? IPlatformApplication.Current?.Services.GetService<IOperationalLogService>() ?? new OperationalLogService();
        _performanceService = performanceService ?? IPlatformApplication.Current?.Services.GetService<IPerformanceService>() ?? new PerformanceService();
        _currentUserService = currentUserService ?? IPlatformApplication.Current?.Services.GetService<ICurrentUserService>() ?? new CurrentUserService();
        _dataImportService = dataImportService ?? IPlatformApplication.Current?.Services.GetService<IDataImportService>() ?? new DataImportService();
        IntegrityIssuesCollectionView.ItemsSource = _issues;
        IntegrityIssuesCollectionView.ItemTemplate = CreateIntegrityIssueTemplate();
        AuditRecordsCollectionView.ItemsSource = _auditRecords;
        // Index 0 of each picker counts as "no filter" in MatchesFilters and in the search status
        // text, so starting there gives unfiltered results.
        MembershipTypePicker.SelectedIndex = 0;
        MemberStatusPicker.SelectedIndex = 0;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await ApplyResponsiveSearchLayoutAsync();
        // The refreshes are awaited one after another: the member search completes before the
        // audit history is loaded.
        await RefreshSearchAsync();
        await RefreshAuditLogsAsync();
    }

    protected override async void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // This runs on every size allocation, so the layout is reapplied each time the page is
        // resized.
        await ApplyResponsiveSearchLayoutAsync();
    }

    private static DataTemplate CreateIntegrityIssueTemplate()
    {
        // The template builds four labels per item, each bound through a typed lambda to one issue
        // property, stacked vertically.
        return new DataTemplate(() =>
        {
            var severityLabel = new Label();
            severityLabel.SetBinding(Label.TextProperty, static (AdminDataIntegrityIssue issue) => issue.SeverityText);

            var areaLabel = new Label();
            areaLabel.SetBinding(Label.TextProperty, static (AdminDataIntegrityIssue issue) => issue.Area);

            var titleLabel = new Label();
            titleLabel.SetBinding(Label.TextProperty, static (AdminDataIntegrityIssue issue) => issue.Title);

            var summaryLabel = new Label();
            summaryLabel.SetBinding(Label.TextProperty, static (AdminDataIntegrityIssue issue) => issue.Summary);

            return new VerticalStackLayout
            {
                Children = { severityLabel, areaLabel, titleLabel, summaryLabel }
            };
        });
    }

    private async void OnSearchClicked(object sender, EventArgs e)
    {
        await RefreshSearchAsync();
        await CharitySync.Services.UiDialogService.ShowAlertAsync(this, "Admin explorer", "Admin search refreshed with the current filters.");
    }

    private async void OnRefreshIntegrityClicked(object sender, EventArgs e)
    {
        await RefreshIntegrityAsync();
        await CharitySync.Services.UiDialogService.ShowAlertAsync(this, "Data integrity", "Read-only data integrity checks refreshed.");
    }

    private async void OnRefreshAuditClicked(object sender, EventArgs e)
    {
        await RefreshAuditLogsAsync();
        await CharitySync.Services.UiDialogService.ShowAlertAsync(this, "Audit history", "Recent admin audit events refreshed.");
    }

    private async Task RefreshSearchAsync(CancellationToken cancellationToken = default)
    {
        await _performanceService.TimeForegroundOperationAsync("AdminDataExplorer.Search", async token =>
        {
            await _database.InitializeAsync(token);
            // Members are sorted by surname, then first names, ignoring case, so "adams" comes
            // before "Baker".
            _loadedMembers = (await _database.GetMembersAsync(token))
                .OrderBy(member => member.Surname, StringComparer.OrdinalIgnoreCase)
                .ThenBy(member => member.FirstNames, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Take comes after Where, so the limit counts matching members rather than the first
            // 250 loaded ones.
            var filtered = _loadedMembers.Where(MatchesFilters).Take(ResultLimit).ToList();

            ResultsCollectionView.ItemsSource = filtered;
            ResultCountLabel.Text = $"{filtered.Count} result(s)";
            LoadedCountLabel.Text = $"{_loadedMembers.Count} loaded";
            // Only the search text and the two pickers decide this message; the deleted checkbox
            // does not.
            SearchStatusLabel.Text = SearchTextBox.Text.HasContent() || MembershipTypePicker.SelectedIndex > 0 || MemberStatusPicker.SelectedIndex > 0
                ? "Showing filtered results"
                : $"Showing first {ResultLimit} members";
        }, cancellationToken);
    }

    private async Task RefreshIntegrityAsync(CancellationToken cancellationToken = default)
    {
        await _performanceService.TimeBackgroundOperationAsync("AdminDataExplorer.Integrity", async token =>
        {
            // The list is cleared before the scan is awaited, so it stays empty until the new
            // results arrive.
            _issues.Clear();
            var issues = await _database.ScanDataIntegrityAsync(token);
            foreach (var issue in issues)
            {
                _issues.Add(issue);
            }

            // The message uses the count of the returned list, which matches what was just added
            // to the bound collection.
            IntegrityStatusLabel.Text = issues.Count == 0
                ? "No integrity issues found by the current read-only checks."
                : $"{issues.Count} issue(s) found. No records changed.";
        }, cancellationToken);
    }

    private async Task RefreshAuditLogsAsync(CancellationToken cancellationToken = default)
    {
        await _performanceService.TimeBackgroundOperationAsync("AdminDataExplorer.AuditLogs", async token =>
        {
            // Access is checked before the records are cleared, and a user without access still
            // sees an emptied list alongside the access message.
            var hasAdminAccess = await _currentUserService.CanUseAdminViewsAsync(token);
            _auditRecords.Clear();

            if (!hasAdminAccess)
            {
                AuditStatusLabel.Text = await _currentUserService.GetAdminAccessMessageAsync(token);
                return;
            }

            // The 250 passed here is a separate literal from ResultLimit.
            var records = await _operationalLogService.GetAdminAuditRecordsAsync(250, token);
            foreach (var record in records)
            {
                _auditRecords.Add(record);
            }

            AuditStatusLabel.Text = records.Count == 0
                ? "No admin audit events have been written yet."
                : $"Showing {records.Count} local admin audit event(s), newest first.";
        }, cancellationToken);
    }

    private bool MatchesFilters(Member member)
    {
        // Controls are re-read for every member tested. Blank or whitespace search text and index
        // 0 on a picker become null, which turns that filter off.
        var searchText = SearchTextBox.Text.HasContent() ? SearchTextBox.Text.Trim() : null;
        var membershipType = MembershipTypePicker.SelectedIndex > 0 ? MembershipTypePicker.SelectedItem as string : null;
        var status = MemberStatusPicker.SelectedIndex > 0 ? MemberStatusPicker.SelectedItem as string : null;
        var includeDeleted = IncludeDeletedCheckBox.IsChecked;

        // Deleted members are rejected here unless the checkbox is ticked, so choosing the
        // "Deleted" status with the box unticked matches no member.
        if (!includeDeleted && member.IsDeleted)
        {
            return false;
        }

        if (membershipType.HasContent() && !string.Equals(member.MembershipType, membershipType, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // "Active" is judged by IsActive at the current UTC time, whereas "Expired" and "Inactive"
        // compare the stored Status text, ignoring case.
        if (status == "Active" && !member.IsActive(DateTime.UtcNow))
        {
            return false;
        }

        if (status == "Expired" && !string.Equals(member.Status, "Expired", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (status == "Inactive" && !string.Equals(member.Status, "Inactive", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (status == "Deleted" && !member.IsDeleted)
        {
            return false;
        }

        // A member passes if any non-empty field contains the trimmed text, ignoring case; for
        // example, "ford" matches surname "Stanford" or city "Oxford".
        if (searchText.HasContent() && !GetSearchFields(member).Any(field => field.HasContent() && field.Contains(searchText, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fields are yielded lazily, so the Any call in MatchesFilters stops at the first matching
    /// field. Null fields are yielded and skipped by the caller's HasContent check.
    /// </summary>
    private static IEnumerable<string?> GetSearchFields(Member member)
    {
        yield return member.MemberNumber;
        yield return member.FirstNames;
        yield return member.Surname;
        yield return member.Nickname;
        yield return member.ContactPerson;
        yield return member.EmailAddress;
        yield return member.PhoneNumber;
        yield return member.AddressLine1;
        yield return member.AddressLine2;
        yield return member.City;
        yield return member.PostCode;
        yield return member.RegistrationNumber;
        yield return member.MembershipType;
        yield return member.Status;
    }
}
