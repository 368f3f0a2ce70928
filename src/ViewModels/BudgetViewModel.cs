/*
 * Drives the budget page: it loads the selected organization's budget items for a calendar or
 * fiscal year, lets the user edit one item, and spreads its annual amount over twelve month
 * buckets by payment frequency and start month. Changing the organization, the year or the fiscal
 * settings triggers LoadAsync, which is serialized by a one-slot gate. Save, delete and
 * carry-forward each check edit access, run inside ExecuteAsync, reload the list, announce
 * category changes and then start an incremental sync. A shared suppression flag stops the amount,
 * frequency and start-month setters from rebuilding the month buckets while several of them are
 * assigned together.
 */
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CharitySync.ViewModels;

public partial class BudgetViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    // Services
    private readonly IBudgetApplicationService _budgetService;
    /// <summary>
    /// Runs the loads triggered by organization changes and is also the single place that failures
    /// from every operation in this class are reported to; when none is injected, one is built with
    /// null.
    /// </summary>
    private readonly LatestOrganizationTaskRunner _organizationLoads;
    private readonly IFirebaseSyncService? _firebaseSyncService;
    private readonly IFirebaseIncrementalSyncService? _incrementalSyncService;
    /// <summary>
    /// While true, the AnnualAmount, SelectedFrequency and SelectedStartMonth setters only store
    /// their value and skip RecalculateMonthly, so copying a stored item's values into them does
    /// not overwrite that item's month amounts.
    /// </summary>
    private bool _suppressRecalc = false;

    // Data source
    [ObservableProperty] private string categoryError = string.Empty;
    /// <summary>
    /// Null until an organization is known; new items then get "1" as their organization, and
    /// SaveAsync only overwrites an item's organization when this is not blank.
    /// </summary>
    private string? _currentOrgId;
    /// <summary>
    /// Makes the phone-only collapse in LoadAsync happen on the first completed load and never
    /// again.
    /// </summary>
    private bool _hasInitialized = false;
    public PageAccessState Access { get; }
    public OperationStatus OperationStatus { get; } = new();
    public string EditingCategory
    {
        get => _editingCategory;
        set => SetProperty(ref _editingCategory, value);
    }

    /// <summary>
    /// These texts must match the exact, case-sensitive cases in ApplyBudgetSchedule; any other
    /// frequency text gets no scheduled months and a zero annual amount.
    /// </summary>
    public IReadOnlyList<string> FrequencyOptions { get; } =
    [
        "Monthly",
        "Twice a month",
        "Every other month",
        "Quarterly",
        "Twice a Year",
        "Yearly"
    ];

    public IReadOnlyList<int> FiscalStartMonthOptions { get; } = Enumerable.Range(1, 12).ToArray();
    public IReadOnlyList<int> StartMonthOptions { get; } = Enumerable.Range(1, 12).ToArray();
    /// <summary>
    /// Calendar month numbers in the order the columns are shown, rebuilt together with MonthLabels
    /// by UpdateMonthHeader.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<int> monthOrder = Enumerable.Range(1, 12).ToArray();
    [ObservableProperty]
    private IReadOnlyList<string> monthLabels = Array.Empty<string>();

    [ObservableProperty]
    private int year;

    [ObservableProperty]
    private bool useFiscalYear;

    [ObservableProperty]
    private int fiscalYearStartMonth;

    [ObservableProperty]
    private bool showCarryForward;

    [ObservableProperty]
    private string searchQuery = string.Empty;
    
    /// <summary>
    /// One slot, so a second LoadAsync waits until the running one releases it.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    /// <summary>
    /// Column and direction reused by ApplySort whenever the filtered list is rebuilt; a null
    /// column leaves the list in filter order.
    /// </summary>
    private string? _currentSortColumn;
    private bool _currentSortAscending = true;

    private int _selectedStartMonth = 1;

    private string? _selectedFrequency;
    /// <summary>
    /// Items holds every loaded row; FilteredItems is replaced by a new collection on each filter
    /// or sort instead of being changed in place.
    /// </summary>
    private ObservableCollection<BudgetItemEntity> _items = new();
    private ObservableCollection<BudgetItemEntity> _filteredItems = new();
    private BudgetItemEntity? _selectedItem;
    private decimal _annualAmount;
    private bool _useOverrides;
    private bool _isBusy;
    private string _busyText = "Processing...";
    private string _editingCategory = string.Empty;
    /// <summary>
    /// Created on first access to DeleteCommand, so that the SelectedItem setter's null-conditional
    /// notify does nothing before then.
    /// </summary>
    private IAsyncRelayCommand? deleteCommand;

    public BudgetViewModel(
        IBudgetApplicationService budgetService,
        IFirebaseSyncService? firebaseSyncService = null,
        IFirebaseIncrementalSyncService? incrementalSyncService = null,
        AuthService? authService = null,
        LatestOrganizationTaskRunner? organizationLoads = null)
    {
        _budgetService = budgetService;
        _organizationLoads = organizationLoads ?? new LatestOrganizationTaskRunner(null);
        _firebaseSyncService = firebaseSyncService;
        _incrementalSyncService = incrementalSyncService;
        Access = new PageAccessState(authService, "BudgetView", "Budget");

        // These generated property setters run their change handlers, so each of these assignments
        // can rebuild the month header and start a load before any organization is known.
        Year = DateTime.Now.Year;
        UseFiscalYear = Preferences.Default.Get("Budget.UseFiscalYear", false);
        // A stored value outside 1-12 is clamped, for example 0 becomes 1 and 14 becomes 12.
        FiscalYearStartMonth = Math.Clamp(Preferences.Default.Get("Budget.FiscalStartMonth", 1), 1, 12);
        UpdateMonthHeader();

        // The weak-reference messenger does not keep this view model alive just because it is
        // registered.
        WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this);

        try
        {
            // When the shell already has an organization selected, its budget is loaded now rather
            // than waiting for the next change message.
            if (AppPage.Current is AppShell shell && shell.SelectedOrganization is not null)
            {
                _currentOrgId = shell.SelectedOrganization.OrganizationId;
                Receive(new SelectedOrganizationChangedMessage(_currentOrgId));
            }
        }
        catch (Exception ex)
        {
            // No OperationStatus exists on the page to show this failure, so null is passed.
            _organizationLoads.ReportFailure(ex, null, "detecting the selected organization for the budget", "The selected organization could not be detected.");
        }
    }

    public string? SelectedFrequency
    {
        get => _selectedFrequency;
        set
        {
            // SetProperty returns false for an unchanged value, so nothing below runs and no
            // recalculation happens.
            if (SetProperty(ref _selectedFrequency, value))
            {
                // Writing the choice back into the item keeps its stored frequency in step with
                // the picker; ShowStartMonth depends on it too.
                if (SelectedItem is not null)
                    SelectedItem.FrequencyPaid = value;
                OnPropertyChanged(nameof(ShowStartMonth));
                if (!_suppressRecalc)
                    RecalculateMonthly();
            }
        }
    }

    public int SelectedStartMonth
    {
        get => _selectedStartMonth;
        set
        {
            // Out-of-range input is clamped before comparing, for example 13 becomes 12, so the
            // stored month and the item's StartMonth are always 1-12.
            var normalized = Math.Clamp(value, 1, 12);
            if (!SetProperty(ref _selectedStartMonth, normalized))
                return;

            if (SelectedItem is not null)
                SelectedItem.StartMonth = normalized;

            if (!_suppressRecalc)
                RecalculateMonthly();
        }
    }

    /// <summary>
    /// Hidden for the two frequencies that fill all twelve months, where the start month changes
    /// nothing; the comparison ignores case.
    /// </summary>
    public bool ShowStartMonth =>
        SelectedFrequency is not null
        && !string.Equals(SelectedFrequency, "Monthly", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(SelectedFrequency, "Twice a month", StringComparison.OrdinalIgnoreCase);

    public ObservableCollection<BudgetItemEntity> Items
    {
        get => _items;
        set => SetProperty(ref _items, value);
    }

    public ObservableCollection<BudgetItemEntity> FilteredItems
    {
        get => _filteredItems;
        set => SetProperty(ref _filteredItems, value);
    }

    public BudgetItemEntity? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value))
            {
                // Every assignment below copies stored values, so recalculation is suppressed
                // until the flag is cleared after them.
                _suppressRecalc = true;
                if (_selectedItem is not null)
                {
                    AnnualAmount = _selectedItem.BudgetAnnualAmount;
                    SelectedFrequency = _selectedItem.FrequencyPaid;
                    var selectedStartMonth = _selectedItem.StartMonth;
                    // Rows without a valid start month get one inferred from their amounts; the
                    // setter then writes it back into the item.
                    SelectedStartMonth = selectedStartMonth is >= 1 and <= 12
                        ? _selectedItem.StartMonth
                        : InferLegacyStartMonth(_selectedItem, _selectedItem.FrequencyPaid);
                    EditingCategory = _selectedItem.Category ?? string.Empty; // sync edit field
                }
                else
                {
                    AnnualAmount = 0;
                    SelectedFrequency = null;
                    // With no selection, the start month shown falls back to the default for the
                    // current fiscal setting.
                    SelectedStartMonth = DefaultStartMonth;
                }
                _suppressRecalc = false;
                // Whether delete is allowed depends on the selected item's id.
                DeleteCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public decimal AnnualAmount
    {
        get => _annualAmount;
        set
        {
            if (SetProperty(ref _annualAmount, value))
            {
                if (!_suppressRecalc)
                    RecalculateMonthly();
            }
        }
    }

    public bool UseOverrides
    {
        get => _useOverrides;
        set
        {
            // Only switching overrides on changes the total: AnnualAmount becomes the sum of the
            // current month buckets without rebuilding them; switching off leaves the total as it
            // is.
            if (SetProperty(ref _useOverrides, value) && _useOverrides)
            {
                _suppressRecalc = true;
                AnnualAmount = SumMonths(SelectedItem);
                _suppressRecalc = false;
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public string BusyText
    {
        get => _busyText;
        set => SetProperty(ref _busyText, value);
    }

    // Commands
    public IAsyncRelayCommand DeleteCommand
    {
        // CanDelete is evaluated again whenever the SelectedItem setter raises
        // NotifyCanExecuteChanged.
        get => deleteCommand ??= new AsyncRelayCommand(DeleteAsync, CanDelete);
    }

    [ObservableProperty]
    private bool isExpanded = true;

    // image file names must match files under Resources/Images/
    [ObservableProperty]
    private string buttonImage = "chevron_down.png";

    /// <summary>
    /// Default month used for new budget items when fiscal-year display is enabled.
    /// </summary>
    private int DefaultStartMonth
    {
        get
        {
            // Calendar display starts new items in January; fiscal display starts them in the
            // fiscal start month, for example 7 for a July fiscal year.
            if (!UseFiscalYear)
                return 1;

            return Math.Clamp(FiscalYearStartMonth, 1, 12);
        }
    }
    
    

    // Commands
    [RelayCommand]
    private void ClearForNew()
    {
        // Without edit access the method returns before any state changes.
        if (!Access.RequireEdit(OperationStatus, "add a budget item"))
        {
            return;
        }

        // Assigning a new item runs the SelectedItem setter, which copies the item's own values
        // under suppression.
        SelectedItem = new BudgetItemEntity
        {
            Category = string.Empty,
            Year = Year,
            OrganizationId = _currentOrgId ?? "1"
        };

        // These repeat values the setter already applied; unchanged values are left alone by
        // SetProperty, and ResetMonths then zeros the buckets directly.
        AnnualAmount = 0;
        SelectedFrequency = null;
        SelectedStartMonth = DefaultStartMonth;
        UseOverrides = false;
        ResetMonths(SelectedItem);

        EditingCategory = string.Empty; // clear category field
        // Refreshes bindings for the new item and opens the edit panel if it was collapsed.
        NotifySelectedItemChanged();
    }

    [RelayCommand]
    private void ClearEntry()
    {
        // Unlike ClearForNew, this leaves no item selected and collapses the edit panel.
        SelectedItem = null;
        EditingCategory = string.Empty; // clear category field
        AnnualAmount = 0;
        IsExpanded = false;
        ButtonImage = "chevron_up.png";
    }

    [RelayCommand]
    private void PrevYear()
    {
        // Changing Year runs OnYearChanged, which rebuilds the month header and reloads.
        Year--;
    }

    [RelayCommand]
    private void NextYear()
    {
        Year++;
    }

    [RelayCommand]
    public async Task CarryForwardAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "carry a budget forward"))
        {
            return;
        }

        // The mutation scope is disposed when the method ends, so it covers the reload and the
        // sync as well.
        using var mutation = Access.BeginMutation();
        // Copies the previous year's budget into the displayed year for the current organization;
        // when it fails, ExecuteAsync reports it and the reload and sync are skipped.
        if (!await ExecuteAsync(() => _budgetService.CarryForwardAsync(Year - 1, Year, _currentOrgId), "Carrying Budget Forward..."))
        {
            return;
        }
        await LoadAsync();
        await SyncFirebaseAsync();
    }

    [RelayCommand]
    public void ToggleVisibility()
    {
        IsExpanded = !IsExpanded;
        ButtonImage = IsExpanded ? "chevron_down.png" : "chevron_up.png";
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // A load already in progress makes this call wait for it to finish, so overlapping
        // triggers such as year and organization changes run only one load at a time.
        await _loadGate.WaitAsync();

        try
        {
            // Access is refreshed for the current organization before each load, and this sits
            // outside ExecuteAsync, so its failures are not reported there.
            await Access.RefreshAsync(_currentOrgId);
            await ExecuteAsync(async () =>
            {
                // Clearing the selection before Items is emptied keeps the edit fields from
                // pointing at a row that is no longer listed.
                SelectedItem = null;
                EditingCategory = string.Empty; // reset category field on load
                AnnualAmount = 0;

                Items.Clear();
                // The date range follows the fiscal setting; see GetYearRange.
                var (start, end) = GetYearRange();

                foreach (var item in await _budgetService.LoadAsync(Year, start, end, _currentOrgId))
                {
                    Items.Add(item);
                }

                // The carry-forward option is offered only when the year has no items.
                ShowCarryForward = Items.Count == 0;

                // ApplyFilter already sorts by the previous column; the sort is then reset to
                // Category ascending, so every load ends sorted that way whatever the user chose
                // before.
                ApplyFilter();
                _currentSortColumn = "Category";
                _currentSortAscending = true;
                ApplySort();

                // Collapse budget items when first loaded (on phones)
                if (!_hasInitialized)
                {
                    if (Microsoft.Maui.Devices.DeviceInfo.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Phone)
                    {
                        IsExpanded = false;
                        ButtonImage = IsExpanded ? "chevron_down.png" : "chevron_up.png";
                    }
                    _hasInitialized = true;
                }
            }, $"Loading Budget {Year}...");
        }
        finally
        {
            // Released in finally so an exception from the access refresh cannot block every later
            // load.
            _loadGate.Release();
        }
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "save budget changes"))
        {
            return;
        }

        // Saving with nothing selected builds a fresh item from the current year and organization.
        var item = SelectedItem ?? new BudgetItemEntity
        {
            Category = string.Empty,
            Year = Year,
            OrganizationId = _currentOrgId ?? "1"
        };

        // The category comes from the edit field, not from the item, and is trimmed before it is
        // checked.
        item.Category = (EditingCategory ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(item.Category))
        {
            CategoryError = "Category is required.";
            OperationStatus.ShowWarning("Correct the highlighted budget field before saving.");
            return;
        }

        CategoryError = string.Empty;

        item.Year = Year; // Always save with the currently selected year

        // The stored annual amount is always the sum of the month buckets, not the AnnualAmount
        // field; with no frequency chosen, all buckets are zero and so is the total.
        item.BudgetAnnualAmount = SumMonths(item);

        // Safety check: if overrides are provided, ensure totals match or propose override
        if (UseOverrides)
        {
            var sum = item.BudgetAnnualAmount;
            // Totals are compared after rounding to two decimals; for example, an AnnualAmount of
            // 1200 against overridden months summing to 1150 triggers the prompt.
            if (Math.Round(AnnualAmount, 2) != Math.Round(sum, 2))
            {
                // Propose to set AnnualAmount to overrides (non-blocking UI decision)
                var autoUpdate = false;
                // With no current page, autoUpdate stays false and the save ends below without
                // storing anything.
                if (AppPage.Current is not null)
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        autoUpdate = await AppPage.Current.DisplayAlertAsync(
                            "Mismatch",
                            "Annual total does not match the sum of override month amounts. Auto-update total to match overrides?",
                            "Auto-update",
                            "Cancel");
                    });
                }
                if (!autoUpdate)
                    return;
                // Suppression keeps this new total from rebuilding the months, which would wipe
                // the overridden amounts.
                _suppressRecalc = true;
                AnnualAmount = sum;
                _suppressRecalc = false;
            }
        }

        if (!string.IsNullOrWhiteSpace(_currentOrgId))
        {
            item.OrganizationId = _currentOrgId;
        }

        // An item with no id has not been stored yet; this decides the progress texts and what is
        // selected after saving.
        var wasNew = string.IsNullOrWhiteSpace(item.BudgetItemId);
        OperationStatus.Begin(wasNew ? "Adding budget item…" : "Saving budget changes…");
        using var mutation = Access.BeginMutation();
        // LoadAsync clears the selection, so an updated item is selected again by its id, while
        // after an insert ClearForNew starts another blank entry.
        if (!await ExecuteAsync(async () =>
        {
            await _budgetService.SaveAsync(item);
            await LoadAsync();
            if (!wasNew)
            {
                var persisted = Items.FirstOrDefault(b => b.BudgetItemId == item.BudgetItemId);
                if (persisted is not null)
                {
                    SelectedItem = persisted;
                    EditingCategory = SelectedItem.Category ?? string.Empty;
                }
            }
            else
            {
                ClearForNew();
            }
        }, wasNew ? "Adding Budget..." : "Updating Budget..."))
        {
            return;
        }

        // Other listeners are told that categories may have changed only after the save succeeded.
        WeakReferenceMessenger.Default.Send(new BudgetCategoriesChangedMessage());
        await SyncFirebaseAsync();
        OperationStatus.Complete("Budget saved on this device. Synchronization is queued.");
    }

    public async Task DeleteAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "delete a budget item"))
        {
            return;
        }

        var item = SelectedItem;
        // Items without an id have never been stored, so there is nothing to delete; CanDelete
        // applies the same rule.
        if (item is null || string.IsNullOrWhiteSpace(item.BudgetItemId))
            return;

        using var mutation = Access.BeginMutation();
        if (!await ExecuteAsync(async () =>
        {
            await _budgetService.DeleteAsync(item.BudgetItemId);
            await LoadAsync();
            ClearForNew();
        }, "Deleting Budget..."))
        {
            return;
        }
        WeakReferenceMessenger.Default.Send(new BudgetCategoriesChangedMessage());
        await SyncFirebaseAsync();
    }

    private bool CanDelete() => !string.IsNullOrWhiteSpace(SelectedItem?.BudgetItemId);

    // Recalculate the 12 month buckets based on selected frequency and annual amount
    private void RecalculateMonthly()
    {
        // The item is changed in place and its reference stays the same, so the explicit
        // notification is what makes bindings reread its month values.
        var item = SelectedItem;
        if (item is null)
            return;

        ApplyBudgetSchedule(item, AnnualAmount, SelectedFrequency, SelectedStartMonth);
        OnPropertyChanged(nameof(SelectedItem));
    }

    /// <summary>
    /// Applies a deterministic month schedule to a budget item.
    /// </summary>
    /// <remarks>
    /// Recurring schedules start in <paramref name="startMonth"/> (1-12) and preserve the exact annual
    /// amount by assigning any final decimal remainder to the last scheduled month. The frequency is
    /// stored as given, so "Twice a month" is kept apart from "Monthly" although both fill all 12 months.
    /// Yearly budgets use the requested month.
    /// </remarks>
    internal static void ApplyBudgetSchedule(
        BudgetItemEntity item,
        decimal annualAmount,
        string? frequency,
        int startMonth)
    {
        // A null frequency becomes empty text and falls through to the default case below.
        var normalizedFrequency = (frequency ?? string.Empty).Trim();
        var normalizedStartMonth = Math.Clamp(startMonth, 1, 12);

        // Every bucket is zeroed first, so months outside the schedule, and all months on the
        // early returns, end at zero.
        ResetMonths(item);
        item.FrequencyPaid = normalizedFrequency;
        item.StartMonth = normalizedStartMonth;

        // A zero or negative annual amount leaves all buckets at zero and a zero total.
        if (annualAmount <= 0)
        {
            item.BudgetAnnualAmount = 0m;
            return;
        }

        var startIndex = normalizedStartMonth - 1;
        // Indexes are zero-based months; the match is exact and case-sensitive after trimming.
        var scheduledMonthIndexes = normalizedFrequency switch
        {
            "Monthly" => Enumerable.Range(0, 12).ToArray(),
            // Twice a month fills the same 12 months; the frequency text is kept as entered.
            "Twice a month" => Enumerable.Range(0, 12).ToArray(),
            "Every other month" => BuildScheduledMonths(startIndex, 2, 6),
            "Quarterly" => BuildScheduledMonths(startIndex, 3, 4),
            "Twice a Year" => BuildScheduledMonths(startIndex, 6, 2),
            "Yearly" => [startIndex],
            _ => Array.Empty<int>()
        };

        if (scheduledMonthIndexes.Length == 0)
        {
            item.BudgetAnnualAmount = 0m;
            return;
        }

        // Example: 100 Monthly gives 100 / 12 rounded to 8.33; 8.33 × 12 = 99.96, so the remainder
        // is 0.04.
        var evenAmount = decimal.Round(annualAmount / scheduledMonthIndexes.Length, 2);
        var remainder = annualAmount - (evenAmount * scheduledMonthIndexes.Length);

        for (int index = 0; index < scheduledMonthIndexes.Length; index++)
        {
            var monthIndex = scheduledMonthIndexes[index];
            // The remainder goes to the last month in schedule order, not in calendar order: in
            // the example above Dec gets 8.37, but Every other month starting in November yields
            // indexes 10, 0, 2, 4, 6, 8, so September takes it.
            var value = index == scheduledMonthIndexes.Length - 1
                ? evenAmount + remainder
                : evenAmount;

            SetMonthValue(item, monthIndex, value);
        }

        // Because the remainder absorbs the rounding, this sum equals annualAmount exactly.
        item.BudgetAnnualAmount = SumMonths(item);
    }

    public void NotifySelectedItemChanged()
    {
        // Needed after in-place edits, because the reference has not changed and SetProperty would
        // not raise it.
        OnPropertyChanged(nameof(SelectedItem));
        
        // Also update edit field if new item was created
        if (SelectedItem is not null)
        {
            EditingCategory = SelectedItem.Category ?? string.Empty;
        }
        
        // Expand edit panel when an item is selected to show it's editable
        if (!IsExpanded)
        {
            // Opening the panel also switches the chevron image to match.
            IsExpanded = true;
            ButtonImage = IsExpanded ? "chevron_down.png" : "chevron_up.png";
        }
    }

    private static void ResetMonths(BudgetItemEntity item)
    {
        item.Jan = item.Feb = item.Mar = item.Apr = item.May = item.Jun = item.Jul = item.Aug = item.Sep = item.Oct = item.Nov = item.Dec = 0.0m;
    }

    private static int[] BuildScheduledMonths(int startIndex, int interval, int count)
    {
        // Indexes wrap past December; Quarterly starting in month 11 gives startIndex 10 and
        // indexes 10, 1, 4, 7, which are Nov, Feb, May and Aug.
        return Enumerable.Range(0, count)
            .Select(index => (startIndex + (index * interval)) % 12)
            .ToArray();
    }

    /// <summary>
    /// Infers a stable start month for historical rows created before
    /// <see cref="BudgetItemEntity.StartMonth"/> existed.
    /// </summary>
    private int InferLegacyStartMonth(BudgetItemEntity item, string? frequency)
    {
        // Monthly schedules fill every month, so their amounts reveal no start and the default is
        // used.
        if (string.Equals(frequency, "Monthly", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(frequency, "Twice a month", StringComparison.OrdinalIgnoreCase))
        {
            return DefaultStartMonth;
        }

        var orderedMonths = new[]
        {
            item.Jan, item.Feb, item.Mar, item.Apr, item.May, item.Jun,
            item.Jul, item.Aug, item.Sep, item.Oct, item.Nov, item.Dec
        };

        // The first month with a non-zero amount is taken as the start; for example, Jan 0 and Feb
        // 250 give 2. An all-zero row falls back to the default.
        var firstNonZero = Array.FindIndex(orderedMonths, amount => amount != 0m);
        return firstNonZero >= 0 ? firstNonZero + 1 : DefaultStartMonth;
    }

    private static void SetMonthValue(BudgetItemEntity item, int index, decimal value)
    {
        // An index outside 0-11 matches no case and leaves the item unchanged.
        switch (index)
        {
            case 0: item.Jan = value; break;
            case 1: item.Feb = value; break;
            case 2: item.Mar = value; break;
            case 3: item.Apr = value; break;
            case 4: item.May = value; break;
            case 5: item.Jun = value; break;
            case 6: item.Jul = value; break;
            case 7: item.Aug = value; break;
            case 8: item.Sep = value; break;
            case 9: item.Oct = value; break;
            case 10: item.Nov = value; break;
            case 11: item.Dec = value; break;
        }
    }

    private static decimal SumMonths(BudgetItemEntity? item)
    {
        // A missing item counts as a zero total.
        if (item is null)
            return 0m;

        return item.Jan + item.Feb + item.Mar + item.Apr + item.May + item.Jun + item.Jul + item.Aug
            + item.Sep + item.Oct + item.Nov + item.Dec;
    }

    private (DateTime start, DateTime end) GetYearRange()
    {
        // The range ends one tick before the next January 1, which covers the whole last day of
        // the year.
        if (!UseFiscalYear)
        {
            var start = new DateTime(Year, 1, 1);
            var end = start.AddYears(1).AddTicks(-1);
            return (start, end);
        }

        // With a fiscal start month of 7, the range runs from July 1 of Year to the last tick of
        // June 30 of Year + 1.
        var fiscalStart = new DateTime(Year, Math.Clamp(FiscalYearStartMonth, 1, 12), 1);
        var fiscalEnd = fiscalStart.AddYears(1).AddTicks(-1);
        return (fiscalStart, fiscalEnd);
    }

    private void UpdateMonthHeader()
    {
        var start = UseFiscalYear
            ? Math.Clamp(FiscalYearStartMonth, 1, 12)
            : 1;

        // Example: start 7 gives 7, 8, 9, 10, 11, 12, 1, 2, 3, 4, 5, 6.
        var order = Enumerable.Range(0, 12)
            .Select(i => ((start - 1 + i) % 12) + 1)
            .ToArray();

        MonthOrder = order;

        var labels = new string[12];
        for (var i = 0; i < 12; i++)
        {
            var month = order[i];
            // The year offset becomes 1 once the months wrap: with start 7, i = 6 gives (6 + 6) /
            // 12 = 1, so January is labelled with Year + 1.
            var offset = UseFiscalYear ? (start - 1 + i) / 12 : 0;
            var year = Year + offset;
            // The doubled quote is a literal apostrophe, so labels are the culture's abbreviated
            // month followed by an apostrophe and the two-digit year.
            labels[i] = new DateTime(year, month, 1)
                .ToString("MMM ''yy", System.Globalization.CultureInfo.CurrentCulture);
        }

        MonthLabels = labels;
    }

    private async Task<bool> ExecuteAsync(Func<Task> op, string text)
    {
        // IsBusy and BusyText are reset in finally; an exception is reported and turns into false,
        // which callers use to skip their follow-up steps.
        IsBusy = true;
        BusyText = text;
        try
        {
            await op();
            return true;
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(ex, OperationStatus, "saving budget data", "The budget operation did not complete. Review the entry and try again.");
            return false;
        }
        finally
        {
            IsBusy = false;
            BusyText = "Processing...";
        }
    }

    public void Receive(SelectedOrganizationChangedMessage message)
    {
        // The organization id is set inside the delegate the runner invokes, just before the load
        // that uses it.
        _organizationLoads.Run(message.OrganizationId, async (organizationId, _) =>
        {
            _currentOrgId = organizationId;
            await LoadAsync();
        }, OperationStatus, "loading the budget after an organization change", "The budget could not be loaded for the selected organization.");
    }

    public void SetCurrentOrganization(string? organizationId)
    {
        // This changes the organization without loading; the next load uses it.
        _currentOrgId = organizationId;
    }

    private void ApplyFilter()
    {
        try
        {
            // An empty query shows every item, still sorted by the current column.
            if (string.IsNullOrWhiteSpace(SearchQuery))
            {
                FilteredItems = new ObservableCollection<BudgetItemEntity>(Items);
                ApplySort();
                return;
            }
            // Matching ignores case by lowercasing both sides, and the year is matched as text, so
            // "202" matches every item whose year contains those digits.
            var q = SearchQuery.Trim().ToLowerInvariant();
            var filtered = Items.Where(i =>
                (!string.IsNullOrWhiteSpace(i.Category) && i.Category.ToLowerInvariant().Contains(q)) ||
                (!string.IsNullOrWhiteSpace(i.FrequencyPaid) && i.FrequencyPaid.ToLowerInvariant().Contains(q)) ||
                i.Year.ToString().Contains(q)
            ).ToList();
            FilteredItems = new ObservableCollection<BudgetItemEntity>(filtered);
            ApplySort(); // ensure sorted order
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(ex, OperationStatus, "filtering the budget", "The budget could not be filtered.");
        }
    }

    private void ApplySort()
    {
        if (string.IsNullOrWhiteSpace(_currentSortColumn))
            return;
        // Unknown column names sort by item id.
        Func<BudgetItemEntity, object?> keySelector = _currentSortColumn switch
        {
            "Category" => i => i.Category,
            "Year" => i => i.Year,
            "FrequencyPaid" => i => i.FrequencyPaid,
            "BudgetAnnualAmount" => i => i.BudgetAnnualAmount,
            "ExpenseYTD" => i => i.ExpenseYTD,
            "UnderOver" => i => i.UnderOver,
            _ => i => i.BudgetItemId
        };
        // The sorted result replaces the collection, which raises the change for FilteredItems.
        var sorted = _currentSortAscending ? FilteredItems.OrderBy(keySelector).ToList() : FilteredItems.OrderByDescending(keySelector).ToList();
        FilteredItems = new ObservableCollection<BudgetItemEntity>(sorted);
    }

    [RelayCommand]
    public void Sort(string column)
    {
        if (string.IsNullOrWhiteSpace(column))
            return;
        // Choosing the current column again reverses the direction; a new column always starts
        // ascending.
        if (_currentSortColumn == column)
        {
            _currentSortAscending = !_currentSortAscending;
        }
        else
        {
            _currentSortColumn = column;
            _currentSortAscending = true;
        }
        ApplySort();
    }

    public void FilterNow()
    {
        ApplyFilter();
    }

    private async Task SyncFirebaseAsync()
    {
        // Without an incremental sync service, the local change stays as it is and no sync is
        // attempted.
        if (_incrementalSyncService is null)
            return;

        try
        {
            // ConfigureAwait(false) lets the continuation resume off the calling thread; only the
            // failure report runs after it.
            await _incrementalSyncService.SynchronizeActiveOrganizationAsync()
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A sync failure is reported but does not undo the save, which has already been stored
            // on the device.
            _organizationLoads.ReportFailure(ex, OperationStatus, "synchronizing budget data", "The budget was saved on this device, but synchronization needs attention.");
        }
    }

    partial void OnYearChanged(int value)
    {
        // LoadAsync is started but not awaited here; the load gate keeps it from overlapping other
        // loads.
        UpdateMonthHeader();
        LoadAsync();
    }

    partial void OnUseFiscalYearChanged(bool value)
    {
        // The choice is stored so the constructor reads it back next time.
        Preferences.Default.Set("Budget.UseFiscalYear", value);
        UpdateMonthHeader();
        LoadAsync();
    }

    partial void OnFiscalYearStartMonthChanged(int value)
    {
        var normalized = Math.Clamp(value, 1, 12);
        // Reassigning the clamped value runs this handler again with it, so that nested run
        // stores, rebuilds and reloads before this one continues.
        if (normalized != FiscalYearStartMonth)
        {
            FiscalYearStartMonth = normalized;
        }

        Preferences.Default.Set("Budget.FiscalStartMonth", FiscalYearStartMonth);
        UpdateMonthHeader();

        if (SelectedItem is null)
        {
            // Without a selection, the start month offered for a new entry follows the new fiscal
            // start.
            SelectedStartMonth = DefaultStartMonth;
        }

        // In calendar mode the fiscal start does not affect the date range, so no reload is
        // needed.
        if (UseFiscalYear)
        {
            LoadAsync();
        }
    }

    partial void OnSearchQueryChanged(string value)
    {
        // Each change to the query refilters and re-sorts the loaded items; no reload happens.
        ApplyFilter();
    }
}
