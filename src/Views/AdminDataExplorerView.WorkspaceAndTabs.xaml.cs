/*
 * Builds the data administration page's tabs and a reflection-driven record grid with a details
 * editor for whichever entity type the view model has loaded. The constructor places code-built
 * sections into the XAML hosts, subscribes to the view model's rebuild event and listens for
 * organization changes. BuildWorkspace clears the hosts, works out the entity type, takes its
 * cached property list and draws the grid and the editor; each editor control sends edits back to
 * the view model as text. Tab handlers switch which root is visible, and most load their data only
 * on the first visit. OnAppearing either swaps in organization administration when licensed access
 * blocks this workspace or resets the selection and reloads; OnDisappearing detaches the handlers
 * again.
 */
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    /// <summary>
    /// Shared view model that holds the loaded items, the selected record and the commands each tab
    /// runs.
    /// </summary>
    private readonly AdminDataExplorerViewModel _vm;
    /// <summary>
    /// The null-forgiving assignment keeps a null argument, so every use below goes through a null
    /// check.
    /// </summary>
    private readonly OrganizationAdministrationView _organizationAdministration;
    /// <summary>
    /// True only while organization administration replaces the page content; organization changes
    /// reload that view only when this is set.
    /// </summary>
    private bool _organizationAdministrationActive;
    /// <summary>
    /// One-time load flags for each tab: each is set after the first visit and nothing in this
    /// class clears it, so later visits only switch visibility.
    /// </summary>
    private bool _tablesInitialized;
    private bool _usersInitialized;
    private bool _syncUsageInitialized;
    private bool _integrityInitialized;
    private bool _backupsInitialized;
    /// <summary>
    /// Static, so property lists are reflected once per entity type and shared by every instance of
    /// this page.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> PropertyCache = new();

    public AdminDataExplorerView(AdminDataExplorerViewModel vm,
        OrganizationAdministrationView? organizationAdministration = null)
    {
        // Must run before any named XAML element such as GridHost or AdminTablesRoot is touched
        // below.
        InitializeComponent();
        _vm = vm;
        _organizationAdministration = organizationAdministration!;
        BindingContext = vm;
        // OnAppearing removes and re-adds this handler, so exactly one subscription remains after
        // each appearance.
        vm.EditorRebuildRequested += OnEditorRebuildRequested;
        // The sections the builder pieces make are hosted in the tabs of the XAML.
        AdminSyncUsageRoot.Content = BuildSyncUsageSection();
        // Insert at index 0 puts the recovery section above the children declared in XAML; the
        // sections below are appended after them.
        AdminTablesRoot.Children.Insert(0, BuildRecoveryAndQueueSection());
        foreach (var section in new[] { CreateFinancialGroupReviewSection(), CreateHistoricalFinancialRecoverySection(), BuildFinancialEvidenceReviewSection(), BuildHistoricalSourceRepairSection(), CreateHistoricalReferenceRestoreSection(), CreateProtectedHistoricalRepairSection() })
            AdminTablesRoot.Children.Add(section);
        AdminSettingsRoot.Children.Add(CreateDebugFirebaseTestingSection());
        BackupCatalogList.ItemTemplate = CreateBackupCatalogItemTemplate();
        ConflictList.ItemTemplate = CreateConflictItemTemplate();
        // The handler reaches the page through the recipient argument rather than capturing this,
        // which suits the messenger's weak references.
        WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this, (recipient, _) =>
            ((AdminDataExplorerView)recipient).InvalidateFinancialRecoveryForOrganizationChange());
    }

    /// <summary>
    /// The message may arrive off the UI thread, so both the reload and the invalidation are
    /// marshalled through the Dispatcher when needed.
    /// </summary>
    private void InvalidateFinancialRecoveryForOrganizationChange()
    {
        if (_organizationAdministrationActive)
            Dispatcher.Dispatch(async () => await LoadOrganizationAdministrationAsync());
        // Runs the invalidation inline when already on the UI thread, avoiding a queued callback.
        if (Dispatcher.IsDispatchRequired) Dispatcher.Dispatch(_vm.InvalidateFinancialRecoveryReviews);
        else _vm.InvalidateFinancialRecoveryReviews();
    }

    /// <summary>
    /// Async void event handler, so a failed setting change is turned into an alert instead of
    /// escaping the handler.
    /// </summary>
    private async void OnDebugFirebaseTestingToggled(object? sender, ToggledEventArgs e)
    {
        try
        {
            await _vm.SetDebugFirebaseTestingAsync(e.Value);
        }
        catch (Exception ex)
        {
            // GetBaseException reports the innermost cause when the failure is wrapped in other
            // exceptions.
            await DisplayAlertAsync(
                "Debug Firebase testing",
                "The setting could not be changed: " + ex.GetBaseException().Message,
                "OK");
        }
    }

    private void OnEditorRebuildRequested(object? sender, EventArgs e) => BuildWorkspace();

    /// <summary>
    /// Name and type rule for in-place editing: key-like properties and non-simple types stay
    /// read-only.
    /// </summary>
    private static bool IsEditableProperty(PropertyInfo property)
    {
        if (string.Equals(property.Name, "Id", StringComparison.OrdinalIgnoreCase) ||
            property.Name.EndsWith("Id", StringComparison.OrdinalIgnoreCase)) return false;
        // Unwraps Nullable so int? or DateTime? are judged like int and DateTime.
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        return type.IsPrimitive || type == typeof(string) || type == typeof(decimal) ||
               type == typeof(DateTime) || type.IsEnum;
    }

    /// <summary>
    /// Public instance properties with both getter and setter and a simple type; because
    /// OrderByDescending puts true first, editable ones lead, each group alphabetical. Example:
    /// DonorId, Name, Amount becomes Amount, Name, DonorId.
    /// </summary>
    private static PropertyInfo[] GetProperties(Type type) => PropertyCache.GetOrAdd(type,
        key => key.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(property => property.CanRead && property.CanWrite)
            .Where(property =>
            {
                // Same type test as IsEditableProperty, which keeps collections and navigation
                // properties out of the grid entirely.
                var t = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                return t.IsPrimitive || t == typeof(string) || t == typeof(decimal) ||
                       t == typeof(DateTime) || t.IsEnum;
            })
            .OrderByDescending(IsEditableProperty)
            .ThenBy(property => property.Name)
            .ToArray());

    /// <summary>
    /// A dynamic resource rather than a fixed colour, so theme switches recolour elements that
    /// already exist.
    /// </summary>
    private static void UseColor(Element target, BindableProperty property, string resourceKey)
        => target.SetDynamicResource(property, resourceKey);

    private static Label MakeLabel(string text, string colorKey = "ThemeTextPrimary")
    {
        // Tail truncation keeps long values on one line inside the fixed 150-wide grid columns.
        var label = new Label
        {
            Text = text,
            Padding = new Thickness(10, 8),
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalTextAlignment = TextAlignment.Center
        };
        UseColor(label, Label.TextColorProperty, colorKey);
        return label;
    }

    private void BuildWorkspace()
    {
        // The whole workspace is rebuilt from scratch each time; row and column definitions must
        // be cleared too, or they would pile up across rebuilds.
        GridHost.Children.Clear();
        GridHost.RowDefinitions.Clear();
        GridHost.ColumnDefinitions.Clear();
        EditorHost.Children.Clear();

        // A null Items collection is treated as an empty list.
        var items = _vm.Items?.ToList() ??
                    new List<AdminDataExplorerViewModel.EntityWrapper>();
        // The first item's runtime type is preferred, so a derived entity shows its own
        // properties; with no items the selected table type is used.
        var type = items.Count > 0 ? items[0].Instance.GetType() : _vm.SelectedTableType;
        if (type is null)
        {
            EditorHost.Children.Add(MakeLabel(
                "Choose a data set to begin.",
                "ThemeTextSecondary"));
            return;
        }

        var properties = GetProperties(type);
        BuildRecordGrid(items, properties);
        BuildDetailsEditor(properties);
    }

    /// <summary>
    /// Row 0 holds the headers and record i sits in row i + 1, with one column per property.
    /// </summary>
    private void BuildRecordGrid(
        IReadOnlyList<AdminDataExplorerViewModel.EntityWrapper> items,
        IReadOnlyList<PropertyInfo> properties)
    {
        GridHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // Each property gets a fixed 150-unit column.
        foreach (var _ in properties)
            GridHost.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(150)));

        for (var column = 0; column < properties.Count; column++)
        {
            var header = MakeLabel(SplitPropertyName(properties[column].Name));
            header.FontAttributes = FontAttributes.Bold;
            header.Padding = new Thickness(10, 9);
            UseColor(header, VisualElement.BackgroundColorProperty,
                "ThemeSurfaceSubtle");
            Grid.SetColumn(header, column);
            GridHost.Children.Add(header);
        }

        for (var row = 0; row < items.Count; row++)
        {
            GridHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var instance = items[row].Instance;
            // Reference comparison on the underlying entity decides which row is drawn with the
            // highlighted background.
            var selected = _vm.SelectedItem?.Instance == instance;
            for (var column = 0; column < properties.Count; column++)
            {
                // Values are read by reflection on every rebuild, so the grid shows whatever the
                // instance holds at that moment.
                var value = properties[column].GetValue(instance);
                // Read-only columns use the secondary text colour so they stand apart from
                // editable ones.
                var cell = MakeLabel(FormatValue(value),
                    IsEditableProperty(properties[column])
                        ? "ThemeTextPrimary"
                        : "ThemeTextSecondary");
                UseColor(cell, VisualElement.BackgroundColorProperty,
                    selected ? "ThemeSurfaceSubtle" : "ThemeSurface");
                // A tap on any cell of a row selects that row's entity through a fresh wrapper.
                var tap = new TapGestureRecognizer();
                tap.Tapped += (_, _) =>
                    _vm.SelectedItem = AdminDataExplorerViewModel.EntityWrapper.From(instance, true);
                cell.GestureRecognizers.Add(tap);
                // Offset by one to skip the header row.
                Grid.SetRow(cell, row + 1);
                Grid.SetColumn(cell, column);
                GridHost.Children.Add(cell);
            }
        }

        if (items.Count == 0)
        {
            GridHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var empty = MakeLabel(
                "No records found in this data set.",
                "ThemeTextSecondary");
            empty.Padding = new Thickness(16);
            Grid.SetRow(empty, 1);
            // Spans every column, and at least one, since a span of zero is not allowed when the
            // type has no displayable properties.
            Grid.SetColumnSpan(empty, Math.Max(1, properties.Count));
            GridHost.Children.Add(empty);
        }
    }

    private void BuildDetailsEditor(IReadOnlyList<PropertyInfo> properties)
    {
        var selected = _vm.SelectedItem?.Instance;
        // With no selection the hint depends on whether the data set permits editing at all.
        if (selected is null)
        {
            EditorHost.Children.Add(MakeLabel(
                _vm.CanEditSelected
                    ? "Select a record to inspect it, or choose New record."
                    : "This data set is available for viewing only.",
                "ThemeTextSecondary"));
            return;
        }

        foreach (var property in properties)
        {
            var group = new VerticalStackLayout { Spacing = 4 };
            var label = MakeLabel(SplitPropertyName(property.Name));
            label.Padding = Thickness.Zero;
            label.FontAttributes = FontAttributes.Bold;
            label.FontSize = 13;
            group.Children.Add(label);

            // A field is editable only when the page allows editing the selection and the property
            // passes the name and type rule.
            var editable = _vm.CanEditSelected && IsEditableProperty(property);
            group.Children.Add(CreatePropertyEditor(property, selected, editable));
            EditorHost.Children.Add(group);
        }
    }

    /// <summary>
    /// Picks a control by the property's underlying type; every control reports changes through
    /// SetPropertyValue as a string, leaving parsing to the view model.
    /// </summary>
    private View CreatePropertyEditor(PropertyInfo property, object instance,
        bool editable)
    {
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        var value = property.GetValue(instance);
        // Non-editable fields show the formatted value on a subtle background instead of an input.
        if (!editable)
        {
            var readOnly = MakeLabel(FormatValue(value), "ThemeTextSecondary");
            UseColor(readOnly, VisualElement.BackgroundColorProperty,
                "ThemeSurfaceSubtle");
            return readOnly;
        }

        if (type == typeof(bool))
        {
            // The pattern test treats a null bool? as off.
            var toggle = new Switch { IsToggled = value is true, HorizontalOptions = LayoutOptions.Start };
            // bool.ToString gives "True" or "False".
            toggle.Toggled += (_, e) => _vm.SetPropertyValue(property, e.Value.ToString());
            return toggle;
        }

        if (type.IsEnum)
        {
            var picker = new Picker
            {
                ItemsSource = Enum.GetNames(type).ToList(),
                SelectedItem = value?.ToString()
            };
            picker.SelectedIndexChanged += (_, _) =>
            {
                // Guards against a cleared selection, where SelectedItem is not a string.
                if (picker.SelectedItem is string text)
                    _vm.SetPropertyValue(property, text);
            };
            return picker;
        }

        if (type == typeof(DateTime))
        {
            // A null date displays today's date but is not written back until the user picks one.
            var datePicker = new DatePicker { Date = value is DateTime date ? date : DateTime.Today };
            datePicker.DateSelected += (_, e) =>
                _vm.SetPropertyValue(property, e.NewDate?.ToString("O") ?? string.Empty);
            return datePicker;
        }

        // Fallback for strings and the remaining primitive types.
        var entry = new Entry
        {
            AutomationId = property.Name,
            Text = value?.ToString() ?? string.Empty,
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
            Keyboard = type == typeof(int) || type == typeof(long) ||
                       type == typeof(decimal) || type == typeof(double)
                ? Keyboard.Numeric
                : Keyboard.Default
        };
        // Fires on every keystroke, so each partial value is sent to the view model.
        entry.TextChanged += (_, e) => _vm.SetPropertyValue(property, e.NewTextValue ?? string.Empty);
        return entry;
    }

    /// <summary>
    /// Null shows a dash, dates use the culture's short "g" pattern and bools read Yes or No.
    /// </summary>
    private static string FormatValue(object? value) => value switch
    {
        null => "—",
        DateTime date => date.ToString("g"),
        bool flag => flag ? "Yes" : "No",
        _ => value.ToString() ?? "—"
    };

    /// <summary>
    /// Inserts a space where a lowercase letter or digit meets a capital: "DonationAmount" gives
    /// "Donation Amount" and "Line2Total" gives "Line2 Total", while a run of capitals such as
    /// "VATNumber" stays unchanged.
    /// </summary>
    private static string SplitPropertyName(string value) =>
        string.IsNullOrWhiteSpace(value) ? value : Regex.Replace(value, "([a-z0-9])([A-Z])", "$1 $2");

    /// <summary>
    /// Tab indexes: 0 overview, 1 users, 2 sync usage, 3 integrity, 4 backups, 5 tables, 6
    /// settings, 7 diagnostics; any other value hides every root.
    /// </summary>
    private void SetActiveTab(int tab)
    {
        AdminOverviewRoot.IsVisible = tab == 0;
        AdminUsersRoot.IsVisible = tab == 1;
        AdminSyncUsageRoot.IsVisible = tab == 2;
        AdminIntegrityRoot.IsVisible = tab == 3;
        AdminBackupsRoot.IsVisible = tab == 4;
        AdminTablesRoot.IsVisible = tab == 5;
        AdminSettingsRoot.IsVisible = tab == 6;
        AdminDiagnosticsRoot.IsVisible = tab == 7;

        SetTabStyle(TabOverviewBtn, tab == 0);
        SetTabStyle(TabUsersBtn, tab == 1);
        SetTabStyle(TabSyncUsageBtn, tab == 2);
        SetTabStyle(TabIntegrityBtn, tab == 3);
        SetTabStyle(TabBackupsBtn, tab == 4);
        SetTabStyle(TabTablesBtn, tab == 5);
        SetTabStyle(TabSettingsBtn, tab == 6);
        SetTabStyle(TabDiagnosticsBtn, tab == 7);
    }

    private static void SetTabStyle(Button button, bool selected)
    {
        UseColor(button, VisualElement.BackgroundColorProperty,
            selected ? "ThemeAccent" : "ThemeSurfaceSubtle");
        UseColor(button, Button.TextColorProperty,
            selected ? "ThemeAccentText" : "ThemeTextPrimary");
    }

    /// <summary>
    /// Has no flag: health loads again on any visit while the list is empty.
    /// </summary>
    private async void OnTabOverviewClicked(object? sender, EventArgs e)
    {
        SetActiveTab(0);
        if (_vm.HealthChecks.Count == 0 && _vm.LoadAdminHealthCommand.CanExecute(null))
            await _vm.LoadAdminHealthCommand.ExecuteAsync(null);
    }

    private async void OnTabUsersClicked(object? sender, EventArgs e)
    {
        SetActiveTab(1);
        if (_usersInitialized) return;
        if (_vm.LoadAdminUserDirectoryCommand.CanExecute(null))
            await _vm.LoadAdminUserDirectoryCommand.ExecuteAsync(null);
        // Set even when the command could not execute, so a skipped load is not retried on later
        // visits.
        _usersInitialized = true;
    }

    private async void OnTabIntegrityClicked(object? sender, EventArgs e)
    {
        SetActiveTab(3);
        if (_integrityInitialized) return;
        if (_vm.ScanDataIntegrityCommand.CanExecute(null))
            await _vm.ScanDataIntegrityCommand.ExecuteAsync(null);
        _integrityInitialized = true;
    }

    private async void OnTabTablesClicked(object? sender, EventArgs e)
    {
        SetActiveTab(5);
        if (_tablesInitialized) return;
        // Reload before the first build, so the grid draws current data.
        await _vm.ForceReloadAsync();
        _tablesInitialized = true;
        BuildWorkspace();
    }

    private async void OnTabBackupsClicked(object? sender, EventArgs e)
    {
        SetActiveTab(4);
        if (_backupsInitialized) return;
        if (_vm.LoadBackupCatalogCommand.CanExecute(null))
            await _vm.LoadBackupCatalogCommand.ExecuteAsync(null);
        _backupsInitialized = true;
    }

    private async void OnTabSyncUsageClicked(object? sender, EventArgs e)
    {
        SetActiveTab(2);
        if (_syncUsageInitialized) return;
        if (_vm.LoadSyncUsageCommand.CanExecute(null))
            await _vm.LoadSyncUsageCommand.ExecuteAsync(null);
        _syncUsageInitialized = true;
    }


    private void OnTabSettingsClicked(object? sender, EventArgs e) =>
        SetActiveTab(6);

    private void OnTabDiagnosticsClicked(object? sender, EventArgs e)
    {
        // Diagnostics reload on every visit, and the command is started without being awaited.
        SetActiveTab(7);
        if (_vm.LoadDiagnosticsCommand.CanExecute(null))
            _vm.LoadDiagnosticsCommand.Execute(null);
    }

    /// <summary>
    /// Operations content lives on the settings tab, index 6.
    /// </summary>
    private void OnOpenOperationsClicked(object? sender, EventArgs e) => SetActiveTab(6);
    private void OnOpenDiagnosticsClicked(object? sender, EventArgs e) =>
        OnTabDiagnosticsClicked(sender, e);

    private async void OnFindIncidentClicked(object? sender, EventArgs e)
    {
        SetActiveTab(7);
        await _vm.FindIncidentAsync(_vm.IncidentReference);
    }

    /// <summary>
    /// The "///" prefix navigates to an absolute shell route, replacing the current navigation
    /// stack.
    /// </summary>
    private async void OnOpenOrganizationAdministrationClicked(object? sender, EventArgs e) =>
        await Shell.Current.GoToAsync("///OrganizationAccessView");

    private async void OnOpenActivityRestoreClicked(object? sender, EventArgs e) =>
        await Shell.Current.GoToAsync("///ChangeHistoryView");

    private async void OnOpenIncomeClicked(object? sender, EventArgs e) =>
        await Shell.Current.GoToAsync("///IncomeView");

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // In this branch the workspace is replaced, so the rebuild handler and toolbar are removed
        // and ordinary loading is skipped.
        if (_vm.LicensedDataAdministrationUnavailable)
        {
            _vm.InvalidateFinancialRecoveryReviews();
            _vm.EditorRebuildRequested -= OnEditorRebuildRequested;
            ToolbarItems.Clear();
            // Set before loading, because LoadOrganizationAdministrationAsync returns at once
            // while this is false.
            _organizationAdministrationActive = true;
            if (_organizationAdministration is not null)
            {
                Content = _organizationAdministration;
                await LoadOrganizationAdministrationAsync();
            }
            else
            {
                Content = new Label
                {
                    Text = "Data administration is unavailable while licensed access is enabled. This workspace needs organization and module limits before it can safely display cached records. Use the authorized People, Finance and Operations pages. Saved records and recovery evidence remain on this device.",
                    Margin = new Thickness(24),
                    LineBreakMode = LineBreakMode.WordWrap,
                    AutomationId = "DataAdministration.LicensedAccessUnavailable"
                };
            }
            return;
        }

        // Recovery reviews are invalidated on every appearance, so they are rebuilt against the
        // current state.
        _vm.InvalidateFinancialRecoveryReviews();
        _vm.EditorRebuildRequested -= OnEditorRebuildRequested;
        _vm.EditorRebuildRequested += OnEditorRebuildRequested;
        // Each appearance starts with no selected record and a blank status.
        _vm.SelectedItem = null;
        _vm.StatusMessage = string.Empty;
        SetActiveTab(0);
        // The reload resolves this page's access for the selected organization, which every
        // tab's edit action checks.
        await _vm.ForceReloadAsync();
        if (_vm.LoadAdminHealthCommand.CanExecute(null))
            await _vm.LoadAdminHealthCommand.ExecuteAsync(null);
    }

    protected override void OnDisappearing()
    {
        // Cleared first so that a later organization change no longer reloads the hidden view.
        _organizationAdministrationActive = false;
        _organizationAdministration?.Deactivate();
        _vm.InvalidateFinancialRecoveryReviews();
        _vm.EditorRebuildRequested -= OnEditorRebuildRequested;
        base.OnDisappearing();
    }

    private Task LoadOrganizationAdministrationAsync()
    {
        // Returns a completed task when inactive or when no organization view was supplied, so
        // callers can always await the result.
        if (!_organizationAdministrationActive)
            return Task.CompletedTask;
        // A shell that is not AppShell or has no selection passes null id and name to LoadAsync.
        var organization = (Shell.Current as AppShell)?.SelectedOrganization;
        return _organizationAdministration?.LoadAsync(
            organization?.OrganizationId,
            organization?.DisplayName) ?? Task.CompletedTask;
    }
}
