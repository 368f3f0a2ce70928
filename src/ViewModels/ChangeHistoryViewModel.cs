/*
 * Lists an organization's recent audit records, filtered by a search query, and restores the ones
 * that can be restored. Each search edit starts a 300 ms debounced reload that cancels any reload
 * still pending. Organization-change messages replace the cached organization id and reuse the
 * same debounce path. Progress, empty results and errors are all reported through the shared
 * Status object.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace CharitySync.ViewModels;

/// <summary>Presentation state for one persisted audit record.</summary>
public sealed record ChangeHistoryRow(ChangeHistoryEntity Entity)
{
    public string Summary => Entity.Summary;
    public string Action => Entity.Action;
    /// <summary>
    /// Falls back from the display name to the member id, then to "System" when both are blank.
    /// </summary>
    public string ChangedBy => string.IsNullOrWhiteSpace(Entity.ChangedByDisplayName) ? (string.IsNullOrWhiteSpace(Entity.ChangedByMemberId) ? "System" : Entity.ChangedByMemberId!) : Entity.ChangedByDisplayName!;
    public string ChangedAt => DateTimeOffset.FromUnixTimeSeconds(Entity.ChangedAtUtc).ToLocalTime().ToString("g");
    public bool CanRestore => Entity.IsRestorable && !Entity.RestoredAtUtc.HasValue;
    /// <summary>
    /// "Restored" wins over availability, and a record that is neither restored nor restorable
    /// shows an empty string.
    /// </summary>
    public string RestoreState => Entity.RestoredAtUtc.HasValue ? "Restored" : CanRestore ? "Restore available" : string.Empty;
}

/// <summary>Workflow for listing and restoring change history.</summary>
public partial class ChangeHistoryViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    private readonly IChangeHistoryService _history;
    private readonly AuthService _auth;
    private readonly IOperationErrorReporter _errors;
    private string? _organizationId;
    /// <summary>
    /// Token source of the pending debounced load, replaced on every query change.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;

    public OperationStatus Status { get; } = new();

    public ChangeHistoryViewModel(IChangeHistoryService history, AuthService auth, IOperationErrorReporter errors)
    {
        _history = history;
        _auth = auth;
        _errors = errors;
        // Registers this instance for organization-change messages, which Receive handles.
        WeakReferenceMessenger.Default.Register(this);
    }

    [ObservableProperty] private ObservableCollection<ChangeHistoryRow> items = new();
    [ObservableProperty] private string searchQuery = string.Empty;
    [ObservableProperty] private ChangeHistoryRow? selectedItem;

    partial void OnSearchQueryChanged(string value)
    {
        // Cancelling the previous source stops its delay or load, so only the most recent query
        // reaches the service.
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _searchCancellation = new();
        // The task is discarded; cancellation is swallowed in DebouncedLoadAsync and other errors
        // are reported inside LoadAsync.
        _ = DebouncedLoadAsync(_searchCancellation.Token);
    }

    private async Task DebouncedLoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Typing three characters less than 300 ms apart cancels the first two delays, so only
            // one load runs.
            await Task.Delay(300, cancellationToken);
            await LoadAsync(cancellationToken);
        }
        catch (OperationCanceledException) { }
    }

    [RelayCommand]
    public Task LoadAsync()
        => LoadAsync(CancellationToken.None);

    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // The shell selection is read only while no id is cached, so an id received from a message
        // takes precedence.
        _organizationId ??= (Shell.Current as AppShell)?.SelectedOrganization?.OrganizationId;
        var memberId = _auth.GetCurrentMemberId();
        if (string.IsNullOrWhiteSpace(_organizationId) || string.IsNullOrWhiteSpace(memberId))
        {
            Status.ShowWarning("Select an organization and log in again if the problem continues.");
            return;
        }
        try
        {
            Status.Begin("Loading activity history...");
            var records = await _history.GetRecentAsync(_organizationId, memberId, SearchQuery, cancellationToken);
            // A new collection is assigned instead of clearing the old one, so the view gets a
            // single property-change notification.
            Items = new(records.Select(item => new ChangeHistoryRow(item)));
            if (Items.Count == 0) Status.ShowEmpty("No matching changes have been recorded yet.");
            else Status.Clear();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Status.Fail(_errors.Report(exception, "Load change history", "Activity history could not be loaded.")); }
    }

    public async Task RestoreAsync(ChangeHistoryRow row)
    {
        // This throw happens outside the try block, so a missing session reaches the caller rather
        // than Status.
        var memberId = _auth.GetCurrentMemberId() ?? throw new InvalidOperationException("Your session is unavailable.");
        try
        {
            Status.Begin("Restoring the selected change...");
            await _history.RestoreAsync(row.Entity.ChangeHistoryId, memberId);
            Status.Complete("The earlier version was restored. Related screens will refresh when reopened.");
            // Reloading after the restore lets the restored row show its "Restored" state.
            await LoadAsync();
        }
        catch (Exception exception) { Status.Fail(_errors.Report(exception, "Restore history", "The selected change could not be restored.")); }
    }

    public void Receive(SelectedOrganizationChangedMessage message)
    {
        _organizationId = message.OrganizationId;
        // Routing through the debounce path reloads the new organization with the current query
        // after the 300 ms delay.
        OnSearchQueryChanged(SearchQuery);
    }
}
