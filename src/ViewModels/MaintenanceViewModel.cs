/*
 * Loads and edits maintenance work orders for one organization, and optionally one group, through
 * the database context, and exposes them as bindable collections with summary counts.
 * InitializeAsync refreshes page access, then loads the maintenance types, areas and groups before
 * any tasks. Tasks are loaded only after that because RefreshTasksAsync builds its type and area
 * names from those collections. The add, update and delete methods check edit rights and hold a
 * mutation scope on Access. After a successful write they reload the task list. Any exception is
 * sent to the shared error reporter, which writes into OperationStatus.
 */
namespace CharitySync.ViewModels;
public partial class MaintenanceViewModel: CommunityToolkit.Mvvm.ComponentModel.ObservableObject {
    private readonly CharitySync.Data.DatabaseContext _db;
    /// <summary>
    /// Receives every caught exception together with OperationStatus and a user message. When none
    /// is injected, one is built with new(null).
    /// </summary>
    private readonly CharitySync.Services.LatestOrganizationTaskRunner _taskErrors;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string organizationId;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string groupId;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private int totalTaskCount;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private int openTaskCount;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private int scheduledTaskCount;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private int prioritizedTaskCount;
    /// <summary>
    /// Starts true so the empty state shows before anything has loaded.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool hasNoTasks = true;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string currentFilterDescription = "Showing all work orders";

    public CharitySync.Services.OperationStatus OperationStatus { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<CharitySync.Data.Entities.MaintenanceTaskEntity> Tasks { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<CharitySync.Data.Entities.MaintenanceTypeEntity> Types { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<CharitySync.Data.Entities.MaintenanceAreaEntity> Areas { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<CharitySync.Data.Entities.GroupEntity> Groups { get; } = [];

    /// <summary>
    /// Both services are optional. Access is created even when authService is null, with fixed view
    /// and page keys.
    /// </summary>
    public MaintenanceViewModel(CharitySync.Data.DatabaseContext db, CharitySync.Services.AuthService? authService = null, CharitySync.Services.LatestOrganizationTaskRunner? taskErrors = null) { this._db = db; this._taskErrors = taskErrors ?? new(null); this.Access = new(authService, "MaintenanceView", "Maintenance"); }
    public CharitySync.Services.PageAccessState Access { get; }

    public async System.Threading.Tasks.Task InitializeAsync(string? orgId, string? groupId = null) {
        // Access is refreshed before the organization check, so rights follow the new organization
        // even when it is blank.
        this.OrganizationId = orgId; this.GroupId = groupId; await this.Access.RefreshAsync(this.OrganizationId);
        if (string.IsNullOrWhiteSpace(this.OrganizationId)) {
            this.OperationStatus.ShowWarning("Select an organization before reviewing maintenance work.");
            // The bound collections are cleared on the main thread, and UpdateTaskSummary then
            // resets every count to zero and HasNoTasks to true.
            await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() => { this.Types.Clear(); this.Areas.Clear(); this.Groups.Clear(); this.Tasks.Clear(); this.UpdateTaskSummary(); });
            return;
        }
        try {
            // Types and Areas must be filled before RefreshTasksAsync runs, because the task names
            // are looked up from them. The groups result is materialized with ToList before it is
            // marshalled to the UI thread.
            var types = await this._db.GetMaintenanceTypesAsync(this.OrganizationId); var areas = await this._db.GetMaintenanceAreasAsync(this.OrganizationId); var groups = (await this._db.GetGroupsForOrganizationAsync_Filtered(this.OrganizationId)).ToList();
            await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() => { ReplaceCollection(this.Types, types); ReplaceCollection(this.Areas, areas); ReplaceCollection(this.Groups, groups); });
            // Clear removes any earlier warning. RefreshTasksAsync catches and reports its own
            // failures, so this catch only sees lookup failures.
            this.OperationStatus.Clear(); await this.RefreshTasksAsync();
        } catch (System.Exception exception) { this._taskErrors.ReportFailure(exception, this.OperationStatus, "loading maintenance work", "Maintenance work could not be loaded. Try again."); }
    }
    /// <summary>
    /// Passes the filters straight to the database and returns silently when no organization is
    /// set.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshTasksAsync(System.DateTime? from = null, System.DateTime? to = null, CharitySync.Data.Entities.MaintenanceTaskStatus? status = null, string? quickSearch = null) {
        if (string.IsNullOrWhiteSpace(this.OrganizationId)) return;
        try {
            var items = await this._db.GetMaintenanceTasksAsync(this.OrganizationId, this.GroupId, from, to, status, quickSearch);
            // ToDictionary throws on a duplicate id. The catch below turns that into a refresh
            // failure message.
            var typeNames = this.Types.ToDictionary(type => type.MaintenanceTypeEntityId, type => type.Name);
            var areaNames = this.Areas.ToDictionary(area => area.MaintenanceAreaEntityId, area => area.Name);
            foreach (var item in items) {
                // A task whose type id is null, or is not in Types, gets "Not specified". For
                // example, a task with a type id that was deleted locally shows "Not specified"
                // instead of failing.
                item.MaintenanceTypeName = item.MaintenanceTypeEntityId is not null && typeNames.TryGetValue(item.MaintenanceTypeEntityId, out var typeName) ? typeName : "Not specified";
                item.MaintenanceAreaName = item.MaintenanceAreaEntityId is not null && areaNames.TryGetValue(item.MaintenanceAreaEntityId, out var areaName) ? areaName : "Not specified";
            }
            await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() => { ReplaceCollection(this.Tasks, items); this.UpdateTaskSummary(); });
        } catch (System.Exception exception) { this._taskErrors.ReportFailure(exception, this.OperationStatus, "refreshing maintenance work", "Maintenance work could not be refreshed. Try again."); }
    }
    public async System.Threading.Tasks.Task<string?> AddTaskAsync(CharitySync.Data.Entities.MaintenanceTaskEntity task, System.Collections.Generic.IEnumerable<string>? assignedMemberIds = null) {
        // Refusal returns an empty string rather than null, so callers can treat both as failure
        // with IsNullOrWhiteSpace.
        if (!this.Access.RequireEdit(this.OperationStatus, "add a maintenance task")) return string.Empty;
        if (string.IsNullOrWhiteSpace(this.OrganizationId)) { this.OperationStatus.ShowWarning("Select an organization before adding a work order."); return string.Empty; }
        // The mutation scope stays open until the method returns, which covers the save, the
        // assignments and the reload.
        this.OperationStatus.Begin("Creating work order..."); using var mutation = this.Access.BeginMutation();
        // The task is always stamped with the current organization, while ??= keeps a group
        // already set on the task. Assignments are written only for a non-empty id and a non-null
        // list, so an empty list clears them but null leaves them unchanged. The reload runs even
        // when the id came back empty.
        try { task.OrganizationId = this.OrganizationId; task.GroupId ??= this.GroupId; var id = await this._db.AddOrUpdateMaintenanceTaskAsync(task); if (!string.IsNullOrWhiteSpace(id) && assignedMemberIds is not null) await this._db.SetMaintenanceTaskAssignmentsAsync(id, assignedMemberIds); await this.RefreshTasksAsync(); if (!string.IsNullOrWhiteSpace(id)) this.OperationStatus.Complete("Work order created on this device. Synchronization is queued."); else this.OperationStatus.ShowWarning("The work order could not be created. Review the entry and try again."); return id; } catch (System.Exception exception) { this._taskErrors.ReportFailure(exception, this.OperationStatus, "creating a maintenance work order", "The work order could not be created. Review the entry and try again."); return string.Empty; }
    }
    public async System.Threading.Tasks.Task<bool> UpdateTaskAsync(CharitySync.Data.Entities.MaintenanceTaskEntity task, System.Collections.Generic.IEnumerable<string>? assignedMemberIds = null) {
        if (!this.Access.RequireEdit(this.OperationStatus, "save a maintenance task")) return false;
        this.OperationStatus.Begin("Saving work order..."); using var mutation = this.Access.BeginMutation();
        // The view model's organization overrides the task's own only when it is set. Assignments
        // use the task's own id, not the returned one.
        try { task.OrganizationId = string.IsNullOrWhiteSpace(this.OrganizationId) ? task.OrganizationId : this.OrganizationId; var id = await this._db.AddOrUpdateMaintenanceTaskAsync(task); var saved = !string.IsNullOrWhiteSpace(id); if (saved && assignedMemberIds is not null) await this._db.SetMaintenanceTaskAssignmentsAsync(task.MaintenanceTaskEntityId, assignedMemberIds); await this.RefreshTasksAsync(); if (saved) this.OperationStatus.Complete("Work order saved on this device. Synchronization is queued."); return saved; } catch (System.Exception exception) { this._taskErrors.ReportFailure(exception, this.OperationStatus, "saving a maintenance work order", "The work order could not be saved. Review the entry and try again."); return false; }
    }
    public async System.Threading.Tasks.Task<bool> DeleteTaskAsync(string taskId) {
        if (!this.Access.RequireEdit(this.OperationStatus, "delete a maintenance task")) return false;
        this.OperationStatus.Begin("Deleting work order..."); using var mutation = this.Access.BeginMutation();
        // The reload happens only on success. A false result means the row was not found, and the
        // list is left as it is.
        try { var deleted = await this._db.DeleteMaintenanceTaskAsync(taskId); if (deleted) { await this.RefreshTasksAsync(); this.OperationStatus.Complete("Work order deleted. Synchronization is queued."); } else this.OperationStatus.ShowWarning("The selected work order no longer exists."); return deleted; } catch (System.Exception exception) { this._taskErrors.ReportFailure(exception, this.OperationStatus, "deleting a maintenance work order", "The work order could not be deleted. Try again."); return false; }
    }
    /// <summary>
    /// Builds display text only and does not filter anything. For example, search " pump ", status
    /// Closed and a date range give "Showing work orders matching ‘pump’ with Closed status within
    /// the selected dates".
    /// </summary>
    public void SetFilterDescription(string? search, string? groupName, CharitySync.Data.Entities.MaintenanceTaskStatus? status, bool includesDateRange) {
        var parts = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(search)) parts.Add($"matching ‘{search.Trim()}’");
        if (!string.IsNullOrWhiteSpace(groupName)) parts.Add($"for {groupName}");
        if (status.HasValue) parts.Add($"with {status.Value} status");
        if (includesDateRange) parts.Add("within the selected dates");
        this.CurrentFilterDescription = parts.Count == 0 ? "Showing all work orders" : "Showing work orders " + string.Join(" ", parts);
    }
    /// <summary>
    /// Open means any status other than Closed or Excluded. Prioritized counts every task that has
    /// a Priority value, zero included. This runs inside the main-thread callbacks because it reads
    /// the bound Tasks collection.
    /// </summary>
    private void UpdateTaskSummary() { this.TotalTaskCount = this.Tasks.Count; this.OpenTaskCount = this.Tasks.Count(task => task.Status is not (CharitySync.Data.Entities.MaintenanceTaskStatus.Closed or CharitySync.Data.Entities.MaintenanceTaskStatus.Excluded)); this.ScheduledTaskCount = this.Tasks.Count(task => task.Scheduled); this.PrioritizedTaskCount = this.Tasks.Count(task => task.Priority.HasValue); this.HasNoTasks = this.Tasks.Count == 0; }
    /// <summary>
    /// Clearing and then re-adding raises a reset followed by one add notification per item,
    /// instead of replacing the collection instance that the view is bound to.
    /// </summary>
    private static void ReplaceCollection<T>(System.Collections.ObjectModel.ObservableCollection<T> target, System.Collections.Generic.IEnumerable<T> source) { target.Clear(); foreach (var item in source) target.Add(item); }
}
/// <summary>
/// Describes one member list column, whose key, label, bound property name and width weight are
/// fixed at construction. Only IsVisible can change. SetProperty raises a change notification only
/// when the new value differs, so the column toggles live in the UI.
/// </summary>
public sealed class MemberListColumnOption(string key, string label, string propertyName, double widthWeight, bool isVisible): CommunityToolkit.Mvvm.ComponentModel.ObservableObject {
    private bool _isVisible = isVisible;
    public string Key { get; } = key; public string Label { get; } = label; public string PropertyName { get; } = propertyName; public double WidthWeight { get; } = widthWeight;
    public bool IsVisible { get => this._isVisible; set => this.SetProperty(ref this._isVisible, value); }
}
