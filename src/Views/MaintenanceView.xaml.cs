/*
 * A MAUI page that lists, filters, adds, edits and deletes maintenance work orders, with data
 * loading and persistence done by MaintenanceViewModel. Each time the page appears it subscribes
 * to the shell's property changes, loads the view model for the shell's selected organization, and
 * rebinds the group, type and area pickers to the view model's collections. Selecting a task in
 * TasksList copies its fields into the editor controls, and saving writes them back through
 * BuildTaskFromEditor. The list selection and the _editorOpen flag together decide which toolbar
 * items UpdateToolbarVisibility shows, so the handlers call it after changing either.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Helpers;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;
using System.ComponentModel;
using System.Linq;

namespace CharitySync.Views;

public partial class MaintenanceView : ContentPage
{
    private readonly MaintenanceViewModel _vm;
    private AppShell? _appShell;
    /// <summary>
    /// Records whether the shell handler is attached, so repeated OnAppearing calls do not attach
    /// it twice and OnDisappearing only detaches a handler that was attached.
    /// </summary>
    private bool _appShellSubscribed;
    /// <summary>
    /// Set after the first InitializePickerDefaults run, so later appearances keep the user's
    /// filter date range instead of resetting it.
    /// </summary>
    private bool _pickersInitialized;
    /// <summary>
    /// True while a task is being added or edited; UpdateToolbarVisibility shows Save and Clear
    /// only while this is set.
    /// </summary>
    private bool _editorOpen;

    public MaintenanceView(MaintenanceViewModel vm, DatabaseContext db)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = _vm;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Shell.Current is null here when the shell is not an AppShell, and InitializeAsync then
        // gets a null organization id.
        _appShell = Shell.Current as AppShell;
        if (_appShell is not null && !_appShellSubscribed)
        {
            _appShell.PropertyChanged += OnAppShellPropertyChanged;
            _appShellSubscribed = true;
        }

        // Rebinding after the load points the pickers at the collections the view model holds once
        // loading has finished.
        InitializePickerDefaults();
        await _vm.InitializeAsync(_appShell?.SelectedOrganization?.OrganizationId);
        BindReferenceData();
        ClearInputs();
        _editorOpen = false;
        UpdateToolbarVisibility();
    }

    protected override void OnDisappearing()
    {
        // Detaching here stops shell organization changes from reloading data while the page is
        // hidden.
        if (_appShell is not null && _appShellSubscribed)
        {
            _appShell.PropertyChanged -= OnAppShellPropertyChanged;
            _appShellSubscribed = false;
        }

        base.OnDisappearing();
    }

    private void InitializePickerDefaults()
    {
        if (_pickersInitialized)
        {
            return;
        }

        var statuses = Enum.GetValues<MaintenanceTaskStatus>().ToList();
        TaskStatusPicker.ItemsSource = statuses;
        TaskStatusPicker.SelectedItem = MaintenanceTaskStatus.New;
        // Index 0 is the "All statuses" entry and each later entry is an enum name, so in
        // OnApplyFiltersClicked "All statuses" fails Enum.TryParse and the status filter stays
        // null.
        StatusFilterPicker.ItemsSource = new[] { "All statuses" }.Concat(statuses.Select(status => status.ToString())).ToList();
        StatusFilterPicker.SelectedIndex = 0;

        // The default filter range covers the last 30 days up to today.
        FromDate.Date = DateTime.Today.AddDays(-30);
        ToDate.Date = DateTime.Today;
        DueDate.Date = DateTime.Today;
        _pickersInitialized = true;
    }

    private void BindReferenceData()
    {
        FilterGroupPicker.ItemsSource = _vm.Groups;
        FilterGroupPicker.ItemDisplayBinding = new Binding(nameof(GroupEntity.GroupName));

        TaskGroupPicker.ItemsSource = _vm.Groups;
        TaskGroupPicker.ItemDisplayBinding = new Binding(nameof(GroupEntity.GroupName));

        TypePicker.ItemsSource = _vm.Types;
        TypePicker.ItemDisplayBinding = new Binding(nameof(MaintenanceTypeEntity.Name));

        AreaPicker.ItemsSource = _vm.Areas;
        AreaPicker.ItemDisplayBinding = new Binding(nameof(MaintenanceAreaEntity.Name));
    }

    /// <summary>
    /// Only an organization change matters here; the selection and editor are cleared before the
    /// reload so no task from the previous organization stays in the editor.
    /// </summary>
    private async void OnAppShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppShell.SelectedOrganization))
        {
            return;
        }

        TasksList.SelectedItem = null;
        FilterGroupPicker.SelectedItem = null;
        ClearInputs();
        await _vm.InitializeAsync(_appShell?.SelectedOrganization?.OrganizationId);
        BindReferenceData();
        UpdateToolbarVisibility();
    }

    private async void OnApplyFiltersClicked(object sender, EventArgs e)
    {
        var selectedGroup = FilterGroupPicker.SelectedItem as GroupEntity;
        _vm.GroupId = selectedGroup?.GroupId;

        MaintenanceTaskStatus? status = null;
        if (StatusFilterPicker.SelectedItem is string selectedStatus && Enum.TryParse<MaintenanceTaskStatus>(selectedStatus, out var parsedStatus))
        {
            status = parsedStatus;
        }

        var useDates = DateFilterCheck.IsChecked;
        // From starts at midnight of the chosen day, and To is moved to the last tick of its day
        // (next midnight minus one tick), so tasks at any time on the end day pass the filter;
        // with the checkbox off both are null.
        var from = useDates ? FromDate.Date?.Date : null;
        var to = useDates ? ToDate.Date?.Date.AddDays(1).AddTicks(-1) : null;
        await _vm.RefreshTasksAsync(from, to, status, FilterSearchEntry.Text);
        // The description is set from the same inputs that were passed to the refresh, so it
        // describes the list that is shown.
        _vm.SetFilterDescription(FilterSearchEntry.Text, selectedGroup?.GroupName, status, useDates);
        TasksList.SelectedItem = null;
        UpdateToolbarVisibility();
    }

    private async void OnResetFiltersClicked(object sender, EventArgs e)
    {
        FilterSearchEntry.Text = string.Empty;
        FilterGroupPicker.SelectedItem = null;
        // Index 0 selects "All statuses", matching the initial picker state.
        StatusFilterPicker.SelectedIndex = 0;
        DateFilterCheck.IsChecked = false;
        FromDate.Date = DateTime.Today.AddDays(-30);
        ToDate.Date = DateTime.Today;
        _vm.GroupId = null;
        _vm.SetFilterDescription(null, null, null, false);
        await _vm.RefreshTasksAsync();
        TasksList.SelectedItem = null;
        UpdateToolbarVisibility();
    }

    private void OnDateFilterChanged(object sender, CheckedChangedEventArgs e)
    {
        FromDate.IsEnabled = e.Value;
        ToDate.IsEnabled = e.Value;
    }

    private void OnDueDateChanged(object sender, CheckedChangedEventArgs e)
    {
        // The due date picker is editable only when the due date checkbox is ticked and the user
        // has edit access.
        DueDate.IsEnabled = e.Value && _vm.Access.CanEdit;
    }

    /// <summary>
    /// Without edit access, Add stays in the toolbar but disabled, Save and Delete are removed, and
    /// Clear appears only while the editor is open. With edit access, Add is always present and
    /// enabled only when no task is selected, Save and Clear follow _editorOpen, and Delete follows
    /// the selection. The Contains checks keep each item from being added twice.
    /// </summary>
    private void UpdateToolbarVisibility()
    {
        var isSelected = TasksList.SelectedItem is MaintenanceTaskEntity;
        AddToolbar.IsEnabled = _vm.Access.CanEdit && !isSelected;
        SaveToolbar.Text = isSelected ? "Update" : "Save";

        if (!_vm.Access.CanEdit)
        {
            if (!ToolbarItems.Contains(AddToolbar))
            {
                ToolbarItems.Add(AddToolbar);
            }

            ToolbarItems.Remove(SaveToolbar);
            ToolbarItems.Remove(DeleteToolbar);

            if (_editorOpen)
            {
                if (!ToolbarItems.Contains(ClearToolbar))
                {
                    ToolbarItems.Add(ClearToolbar);
                }
            }
            else
            {
                ToolbarItems.Remove(ClearToolbar);
            }

            return;
        }

        if (!ToolbarItems.Contains(AddToolbar))
        {
            ToolbarItems.Add(AddToolbar);
        }

        if (_editorOpen)
        {
            if (!ToolbarItems.Contains(SaveToolbar))
            {
                ToolbarItems.Add(SaveToolbar);
            }

            if (!ToolbarItems.Contains(ClearToolbar))
            {
                ToolbarItems.Add(ClearToolbar);
            }
        }
        else
        {
            if (ToolbarItems.Contains(SaveToolbar))
            {
                ToolbarItems.Remove(SaveToolbar);
            }

            if (ToolbarItems.Contains(ClearToolbar))
            {
                ToolbarItems.Remove(ClearToolbar);
            }
        }

        if (isSelected)
        {
            if (!ToolbarItems.Contains(DeleteToolbar))
            {
                ToolbarItems.Add(DeleteToolbar);
            }
        }
        else if (ToolbarItems.Contains(DeleteToolbar))
        {
            ToolbarItems.Remove(DeleteToolbar);
        }
    }

    private void OnAddClicked(object sender, EventArgs e)
    {
        // When RequireEdit returns false the handler returns before the selection or editor is
        // changed.
        if (!_vm.Access.RequireEdit(_vm.OperationStatus, "add a maintenance task"))
        {
            return;
        }

        TasksList.SelectedItem = null;
        ClearInputs();
        _editorOpen = true;
        _vm.OperationStatus.Clear();
        UpdateToolbarVisibility();
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (!_vm.Access.RequireEdit(_vm.OperationStatus, "save a maintenance task"))
        {
            return;
        }

        var selected = TasksList.SelectedItem as MaintenanceTaskEntity;
        if (selected is null)
        {
            // A blank task number becomes "WO-" plus the local time in yyyyMMdd-HHmmss form, and
            // BuildTaskFromEditor keeps that value because it leaves the number unchanged when the
            // entry is blank.
            var task = BuildTaskFromEditor(new MaintenanceTaskEntity
            {
                TaskNumber = string.IsNullOrWhiteSpace(TaskNumberEntry.Text)
                    ? $"WO-{DateTime.Now:yyyyMMdd-HHmmss}"
                    : TaskNumberEntry.Text.Trim()
            });
            var newId = await _vm.AddTaskAsync(task);
            // A blank id leaves nothing selected, and the editor keeps its input. Otherwise the
            // new item is selected, which lets the selection handler refill the editor from it.
            if (!string.IsNullOrWhiteSpace(newId))
            {
                TasksList.SelectedItem = _vm.Tasks.FirstOrDefault(item => item.MaintenanceTaskEntityId == newId);
            }
        }
        else
        {
            // The id is captured so the task can be reselected by id from whatever _vm.Tasks holds
            // after the update.
            var selectedId = selected.MaintenanceTaskEntityId;
            // BuildTaskFromEditor changes the selected entity in place, so its return value is not
            // needed.
            _ = BuildTaskFromEditor(selected);
            if (!await _vm.UpdateTaskAsync(selected))
            {
                return;
            }

            TasksList.SelectedItem = _vm.Tasks.FirstOrDefault(item => item.MaintenanceTaskEntityId == selectedId);
        }

        UpdateToolbarVisibility();
    }

    private void OnClearClicked(object sender, EventArgs e)
    {
        TasksList.SelectedItem = null;
        ClearInputs();
        _editorOpen = false;
        _vm.OperationStatus.Clear();
        UpdateToolbarVisibility();
    }

    private async void OnDeleteClicked(object sender, EventArgs e)
    {
        if (!_vm.Access.RequireEdit(_vm.OperationStatus, "delete a maintenance task"))
        {
            return;
        }

        if (TasksList.SelectedItem is not MaintenanceTaskEntity selected)
        {
            _vm.OperationStatus.ShowWarning("Select a work order before deleting it.");
            return;
        }

        var confirmed = await DisplayAlertAsync(
            "Delete work order?",
            $"Delete {selected.TaskNumber ?? "this work order"}? This action will synchronize to other devices.",
            "Delete",
            "Cancel");

        // Cancelling, or a delete that returns false, exits early and leaves the selection and
        // editor as they were.
        if (confirmed)
        {
            if (!await _vm.DeleteTaskAsync(selected.MaintenanceTaskEntityId))
            {
                return;
            }
        }
        else
        {
            return;
        }

        TasksList.SelectedItem = null;
        ClearInputs();
        _editorOpen = false;
        UpdateToolbarVisibility();
    }

    /// <summary>
    /// Clearing the selection only refreshes the toolbar; the editor contents and _editorOpen stay
    /// as they were.
    /// </summary>
    private void OnTaskSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var selected = e.CurrentSelection?.FirstOrDefault() as MaintenanceTaskEntity;
        if (selected is null)
        {
            UpdateToolbarVisibility();
            return;
        }

        _editorOpen = true;
        TaskNumberEntry.Text = selected.TaskNumber ?? string.Empty;
        ReasonEditor.Text = selected.Reason ?? string.Empty;
        Comments.Text = selected.Comments ?? string.Empty;
        ScheduledCheck.IsChecked = selected.Scheduled;
        PriorityEntry.Text = selected.Priority?.ToString() ?? string.Empty;
        TaskStatusPicker.SelectedItem = selected.Status;
        DueDateCheck.IsChecked = selected.DueDate.HasValue;
        // A task without a due date shows today's date, with the checkbox unticked so the date is
        // not saved.
        DueDate.Date = selected.DueDate?.Date ?? DateTime.Today;
        // Each picker is matched by id against the view model's lists, so an id that is not in a
        // list leaves that picker with no selection.
        TaskGroupPicker.SelectedItem = _vm.Groups.FirstOrDefault(group => group.GroupId == selected.GroupId);
        TypePicker.SelectedItem = _vm.Types.FirstOrDefault(type => type.MaintenanceTypeEntityId == selected.MaintenanceTypeEntityId);
        AreaPicker.SelectedItem = _vm.Areas.FirstOrDefault(area => area.MaintenanceAreaEntityId == selected.MaintenanceAreaEntityId);
        UpdateToolbarVisibility();
    }

    /// <summary>
    /// Writes the editor values onto the given task and returns the same instance, along with the
    /// type and area names next to their ids.
    /// </summary>
    private MaintenanceTaskEntity BuildTaskFromEditor(MaintenanceTaskEntity task)
    {
        task.TaskNumber = string.IsNullOrWhiteSpace(TaskNumberEntry.Text) ? task.TaskNumber : TaskNumberEntry.Text.Trim();
        task.GroupId = (TaskGroupPicker.SelectedItem as GroupEntity)?.GroupId;
        task.MaintenanceTypeEntityId = (TypePicker.SelectedItem as MaintenanceTypeEntity)?.MaintenanceTypeEntityId;
        task.MaintenanceAreaEntityId = (AreaPicker.SelectedItem as MaintenanceAreaEntity)?.MaintenanceAreaEntityId;
        task.MaintenanceTypeName = (TypePicker.SelectedItem as MaintenanceTypeEntity)?.Name;
        task.MaintenanceAreaName = (AreaPicker.SelectedItem as MaintenanceAreaEntity)?.Name;
        task.Reason = ReasonEditor.Text?.Trim();
        task.Comments = Comments.Text?.Trim();
        task.Scheduled = ScheduledCheck.IsChecked;
        // Text that does not parse as an int gives no priority: "3" gives 3, while "" or "high"
        // gives null.
        task.Priority = int.TryParse(PriorityEntry.Text, out var priority) ? priority : null;
        // A status picker with no enum value selected falls back to New.
        task.Status = TaskStatusPicker.SelectedItem is MaintenanceTaskStatus status ? status : MaintenanceTaskStatus.New;
        // The due date is saved only when the checkbox is ticked, with the time of day removed.
        task.DueDate = DueDateCheck.IsChecked ? DueDate.Date?.Date : null;
        return task;
    }

    /// <summary>
    /// Resets the editor to the values used for a new task, with status New and the due date
    /// unticked at today; the list selection and _editorOpen are left to the callers.
    /// </summary>
    private void ClearInputs()
    {
        TaskNumberEntry.Text = string.Empty;
        ReasonEditor.Text = string.Empty;
        Comments.Text = string.Empty;
        ScheduledCheck.IsChecked = false;
        PriorityEntry.Text = string.Empty;
        TaskGroupPicker.SelectedItem = null;
        TypePicker.SelectedItem = null;
        AreaPicker.SelectedItem = null;
        TaskStatusPicker.SelectedItem = MaintenanceTaskStatus.New;
        DueDateCheck.IsChecked = false;
        DueDate.Date = DateTime.Today;
    }
}
