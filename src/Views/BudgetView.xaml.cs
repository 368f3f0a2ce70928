/*
 * Code-behind for a budget editing page. It binds toolbar items to view-model commands and keeps
 * their visibility and enabled state in step with the selection, the edit permission and the
 * carry-forward flag. It also copies the selected budget item's annual and monthly amounts into
 * currency-formatted entries. View-model PropertyChanged events, and those of the selected item,
 * reach handlers that queue UI updates on the page dispatcher. The page holds one subscription at
 * a time to the selected item, and Delete and Carry Forward are added to or removed from
 * ToolbarItems rather than disabled.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using CharitySync.Services;
using CharitySync.ViewModels;
using CharitySync.Data.Entities;
using CharitySync.Views.Controls;
using Microsoft.Extensions.Logging;
using System.ComponentModel;

namespace CharitySync.Views;

public partial class BudgetView : ContentPage
{
    /// <summary>
    /// Replaced in OnBindingContextChanged, which also moves the PropertyChanged subscriptions from
    /// the old view model to the new one.
    /// </summary>
    private BudgetViewModel _viewModel;
    /// <summary>
    /// Each toolbar field is created once by EnsureToolbarItems and kept even while detached from
    /// ToolbarItems, so it can be re-added without being rebuilt.
    /// </summary>
    private ToolbarItem? _deleteToolbarItem;
    private ToolbarItem? _saveToolbarItem;
    private ToolbarItem? _addToolbarItem;
    private ToolbarItem? _carryForwardToolbarItem;
    // per-item subscription to selected budget item's property changes
    private INotifyPropertyChanged? _selectedItemNotifier;
    /// <summary>
    /// Read for the page layout preference in ApplyPageLayout and OnAppearing.
    /// </summary>
    private readonly IAppearanceService _appearance;
    /// <summary>
    /// ListPane width captured when a splitter drag starts; every delta resizes relative to this
    /// fixed start.
    /// </summary>
    private double _splitterStartWidth;
    /// <summary>
    /// Running horizontal change since drag start, e.g. start 300 with deltas +20 then -5 gives 15,
    /// so the pane is resized to 315.
    /// </summary>
    private double _splitterDragTotal;

    // The ViewModel and appearance service are injected via DI
    public BudgetView(BudgetViewModel viewModel, IAppearanceService appearance)
    {
        InitializeComponent();
        // Assigning BindingContext runs OnBindingContextChanged, which sees a null _viewModel,
        // adopts this view model and creates the toolbar items, so the EnsureToolbarItems call
        // below finds them already present.
        BindingContext = viewModel;
        _viewModel = viewModel;
        _appearance = appearance;
        // Needs _appearance, _viewModel and the XAML-named elements, so it must stay after
        // InitializeComponent and the field assignments.
        ApplyPageLayout();

        // Subscribe to appearing event to refresh layout and entry formatting when the page is shown
        this.Appearing += OnBudgetViewAppearing;

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.Access.PropertyChanged += OnAccessPropertyChanged;

        // Must run before the Update calls below, which skip or null-check toolbar items that do
        // not exist yet.
        EnsureToolbarItems();

        // Subscribe to selected item property changes to reformat amount when needed
        TrySubscribeSelectedItem(_viewModel.SelectedItem);

        // Ensure Save toolbar text reflects selection state
        UpdateSaveToolbarText();
        // Ensure Delete button visibility reflects current selection
        UpdateDeleteToolbarVisibility();
        // Ensure Clear button visibility
        UpdateClearToolbarVisibility();
        // Carry Forward is attached only when ShowCarryForward and CanEdit are both true.
        UpdateCarryForwardVisibility();
    }

    /// <summary>
    /// Idempotent: each item is built only while its field is null. Add and Save are attached at
    /// once, while Delete and Carry Forward stay detached until a visibility update adds them.
    /// </summary>
    private void EnsureToolbarItems()
    {
        if (_addToolbarItem == null)
        {
            _addToolbarItem = new ToolbarItem
            {
                Text = "Add",
                Order = ToolbarItemOrder.Secondary,
                Priority = 0,
                Command = _viewModel.ClearForNewCommand
            };
            ToolbarItems.Add(_addToolbarItem);
        }

        if (_saveToolbarItem == null)
        {
            _saveToolbarItem = new ToolbarItem
            {
                Text = "Save",
                Order = ToolbarItemOrder.Secondary,
                Priority = 1,
                Command = _viewModel.SaveCommand
            };
            ToolbarItems.Add(_saveToolbarItem);
        }

        if (_deleteToolbarItem == null)
        {
            _deleteToolbarItem = new ToolbarItem
            {
                Text = "Delete",
                Order = ToolbarItemOrder.Secondary,
                Priority = 2,
                Command = _viewModel.DeleteCommand
            };
            // do NOT add to ToolbarItems (hidden initially)
        }

        if (_carryForwardToolbarItem == null)
        {
            // Shares Priority 0 with Add; Order Secondary places it in the overflow menu with the
            // others.
            _carryForwardToolbarItem = new ToolbarItem
            {
                Text = "Carry Forward",
                Order = ToolbarItemOrder.Secondary,
                Priority = 0,
                Command = _viewModel.CarryForwardCommand
            };
            // do NOT add to ToolbarItems (hidden initially)
        }
    }

    // Keep handling if BindingContext set via XAML or runtime
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // Only a different BudgetViewModel instance triggers rewiring; the same instance or
        // another type is ignored, so handlers are not attached twice by this path.
        if (BindingContext is BudgetViewModel vm && vm != _viewModel)
        {
            if (_viewModel != null)
            {
                // Detaching from the old view model stops its events from driving this page after
                // the switch.
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.Access.PropertyChanged -= OnAccessPropertyChanged;
            }
            _viewModel = vm;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.Access.PropertyChanged += OnAccessPropertyChanged;

            EnsureToolbarItems();
            // The items were created with the previous view model's commands, so each command is
            // re-pointed here.
            _saveToolbarItem!.Command = _viewModel.SaveCommand;
            _addToolbarItem!.Command = _viewModel.ClearForNewCommand;
            _deleteToolbarItem!.Command = _viewModel.DeleteCommand;
            _carryForwardToolbarItem!.Command = _viewModel.CarryForwardCommand;

            UpdateSaveToolbarText();
            UpdateDeleteToolbarVisibility();
            UpdateClearToolbarVisibility();
            UpdateCarryForwardVisibility();
            // UpdateAccessState runs last because it sets enabled flags and then repeats the
            // visibility updates using the new CanEdit.
            UpdateAccessState();
        }
    }

    private void ApplyPageLayout()
    {
        // Tablet layout requires both the Modern preference and a non-phone idiom, e.g. Classic on
        // a tablet gives tablet = false.
        var modern = _appearance.Settings.PageLayout == AppPageLayoutPreference.Modern;
        var tablet = modern && DeviceInfo.Idiom != DeviceIdiom.Phone;

        ModernEditorHeader.IsVisible = modern;
        ClassicEditorToggle.IsVisible = !modern;
        // IsExpanded is passed through, which is why an IsExpanded change calls this method again.
        AdaptiveRecordLayout.Apply(PageLayoutGrid, ListPane, PageSplitter, EditorScroll, tablet, null, _viewModel.IsExpanded);
    }

    private void OnPageSplitterDragStarted(object? sender, EventArgs e)
    {
        _splitterStartWidth = ListPane.Width;
        // Resetting the total makes each drag independent of earlier ones.
        _splitterDragTotal = 0;
    }

    private void OnPageSplitterDragDelta(object? sender, PeopleSplitterDragDeltaEventArgs e)
    {
        _splitterDragTotal += e.HorizontalChange;
        // Width is start width plus accumulated change, not the latest delta alone.
        AdaptiveRecordLayout.Resize(PageLayoutGrid, ListPane, EditorScroll, _splitterStartWidth + _splitterDragTotal);
    }

    private void OnAccessPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only CanEdit changes affect the toolbar; other access properties are ignored.
        if (e.PropertyName != nameof(PageAccessState.CanEdit))
            return;

        // Queued on the page dispatcher so toolbar changes run on the UI thread, whatever thread
        // raised the event.
        Dispatcher.Dispatch(UpdateAccessState);
    }

    private void UpdateAccessState()
    {
        var canEdit = _viewModel.Access.CanEdit;
        if (_saveToolbarItem is not null) _saveToolbarItem.IsEnabled = canEdit;
        // Add is enabled only when editing is allowed and the selection has no BudgetItemId, i.e.
        // nothing is selected or the selected item has a null or blank id.
        if (_addToolbarItem is not null) _addToolbarItem.IsEnabled = canEdit && string.IsNullOrWhiteSpace(_viewModel.SelectedItem?.BudgetItemId);
        if (_deleteToolbarItem is not null) _deleteToolbarItem.IsEnabled = canEdit;
        if (_carryForwardToolbarItem is not null) _carryForwardToolbarItem.IsEnabled = canEdit;
        // Visibility is recomputed after the enabled flags so the attached set matches the new
        // CanEdit.
        UpdateDeleteToolbarVisibility();
        UpdateClearToolbarVisibility();
        UpdateCarryForwardVisibility();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BudgetViewModel.SelectedItem))
        {
            // The subscription moves first so later property changes on the new item reach
            // OnSelectedItemPropertyChanged.
            TrySubscribeSelectedItem(_viewModel.SelectedItem);
            UpdateSaveToolbarText();
            UpdateDeleteToolbarVisibility();
            UpdateClearToolbarVisibility();
        }
        else if (e.PropertyName == nameof(BudgetViewModel.ShowCarryForward))
        {
            UpdateCarryForwardVisibility();
        }
        else if (e.PropertyName == nameof(BudgetViewModel.IsExpanded))
        {
            // Layout depends on IsExpanded, and the toolbar state is refreshed alongside it.
            ApplyPageLayout();
            UpdateSaveToolbarText();
            UpdateDeleteToolbarVisibility();
            UpdateClearToolbarVisibility();
        }

        // When the SelectedItem actually changes, update Entry texts so they show current budget values
        if (e.PropertyName == nameof(BudgetViewModel.SelectedItem))
        {
            // Entry texts are written on the dispatcher after the synchronous toolbar updates
            // above have run.
            Dispatcher.Dispatch(() =>
            {
                // Update annual quick entry and month entries to reflect selected item
                if (_viewModel.SelectedItem != null)
                {
                    // With UseOverrides the view model's AnnualAmount is shown instead of the
                    // item's own BudgetAnnualAmount.
                    var annualToShow = _viewModel.UseOverrides ? _viewModel.AnnualAmount : _viewModel.SelectedItem.BudgetAnnualAmount;
                    // Zero shows as an empty entry; otherwise current-culture currency, e.g. 1200
                    // becomes "$1,200.00" under en-US.
                    AnnualAmountEntry.Text = annualToShow != 0m ? annualToShow.ToString("C", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;

                    var values = new[] { _viewModel.SelectedItem.Jan, _viewModel.SelectedItem.Feb, _viewModel.SelectedItem.Mar, _viewModel.SelectedItem.Apr,
                                         _viewModel.SelectedItem.May, _viewModel.SelectedItem.Jun, _viewModel.SelectedItem.Jul, _viewModel.SelectedItem.Aug,
                                         _viewModel.SelectedItem.Sep, _viewModel.SelectedItem.Oct, _viewModel.SelectedItem.Nov, _viewModel.SelectedItem.Dec };

                    // Both arrays hold twelve values in Jan..Dec order, so index i fills M{i}Entry
                    // with the matching month.
                    for (int i = 0; i < MonthEntries.Length && i < values.Length; i++)
                    {
                        var val = values[i];
                        MonthEntries[i].Text = val != 0m ? val.ToString("C", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
                    }
                }
                else
                {
                    // Only the annual entry is cleared here; month entries keep their previous
                    // text.
                    AnnualAmountEntry.Text = string.Empty;
                }
            });
        }
    }

    private void UpdateCarryForwardVisibility()
    {
        // Null-safe: a missing view model yields false, hiding the item.
        var shouldBeVisible = (_viewModel?.ShowCarryForward ?? false) && (_viewModel?.Access.CanEdit ?? false);
        if (_carryForwardToolbarItem is null)
            return;

        if (shouldBeVisible)
        {
            // The Contains checks keep the item from being added twice or removed when absent.
            if (!ToolbarItems.Contains(_carryForwardToolbarItem))
                ToolbarItems.Add(_carryForwardToolbarItem);
        }
        else
        {
            if (ToolbarItems.Contains(_carryForwardToolbarItem))
                ToolbarItems.Remove(_carryForwardToolbarItem);
        }
    }

    // Move the property-change subscription to the newly selected item
    private void TrySubscribeSelectedItem(object? item)
    {
        // Detaching before attaching keeps at most one item handler active; null or a
        // non-notifying item leaves no subscription.
        if (_selectedItemNotifier != null)
        {
            _selectedItemNotifier.PropertyChanged -= OnSelectedItemPropertyChanged;
            _selectedItemNotifier = null;
        }

        if (item is INotifyPropertyChanged notifier)
        {
            _selectedItemNotifier = notifier;
            _selectedItemNotifier.PropertyChanged += OnSelectedItemPropertyChanged;
        }
    }

    // Keep the amount entries in sync when the selected item's values change
    private void OnSelectedItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Names match the BudgetItemEntity month properties, and each name's position equals its
        // MonthEntries index.
        var months = new[] { "Jan","Feb","Mar","Apr","May","Jun","Jul","Aug","Sep","Oct","Nov","Dec" };
        try
        {
            // The try wraps only the Dispatch call; the queued lambda runs later outside it.
            Dispatcher.Dispatch(() =>
            {
                // Selection may be cleared by the time the lambda runs, so every entry is emptied
                // then.
                if (_viewModel.SelectedItem == null)
                {
                    AnnualAmountEntry.Text = string.Empty;
                    foreach (var me in MonthEntries)
                        me.Text = string.Empty;
                    return;
                }

                // Budget annual total changed
                if (e.PropertyName == nameof(BudgetItemEntity.BudgetAnnualAmount))
                {
                    // All twelve month entries are redisplayed from the item after an annual
                    // change.
                    for (int i = 0; i < MonthEntries.Length; i++)
                    {
                        decimal val = i switch
                        {
                            0 => _viewModel.SelectedItem.Jan,
                            1 => _viewModel.SelectedItem.Feb,
                            2 => _viewModel.SelectedItem.Mar,
                            3 => _viewModel.SelectedItem.Apr,
                            4 => _viewModel.SelectedItem.May,
                            5 => _viewModel.SelectedItem.Jun,
                            6 => _viewModel.SelectedItem.Jul,
                            7 => _viewModel.SelectedItem.Aug,
                            8 => _viewModel.SelectedItem.Sep,
                            9 => _viewModel.SelectedItem.Oct,
                            10 => _viewModel.SelectedItem.Nov,
                            11 => _viewModel.SelectedItem.Dec,
                            _ => 0m
                        };
                        MonthEntries[i].Text = val != 0m ? val.ToString("C", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
                    }

                    // Under UseOverrides the annual entry is left untouched; otherwise it shows
                    // the item's total, empty for zero.
                    if (!_viewModel.UseOverrides)
                    {
                        var annual = _viewModel.SelectedItem.BudgetAnnualAmount;
                        AnnualAmountEntry.Text = annual != 0m ? annual.ToString("C", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
                    }

                    return;
                }

                // Single month changed?
                if (months.Contains(e.PropertyName))
                {
                    var idx = Array.IndexOf(months, e.PropertyName);
                    if (idx >= 0 && idx < MonthEntries.Length)
                    {
                        decimal val = e.PropertyName switch
                        {
                            var s when s == nameof(BudgetItemEntity.Jan) => _viewModel.SelectedItem.Jan,
                            var s when s == nameof(BudgetItemEntity.Feb) => _viewModel.SelectedItem.Feb,
                            var s when s == nameof(BudgetItemEntity.Mar) => _viewModel.SelectedItem.Mar,
                            var s when s == nameof(BudgetItemEntity.Apr) => _viewModel.SelectedItem.Apr,
                            var s when s == nameof(BudgetItemEntity.May) => _viewModel.SelectedItem.May,
                            var s when s == nameof(BudgetItemEntity.Jun) => _viewModel.SelectedItem.Jun,
                            var s when s == nameof(BudgetItemEntity.Jul) => _viewModel.SelectedItem.Jul,
                            var s when s == nameof(BudgetItemEntity.Aug) => _viewModel.SelectedItem.Aug,
                            var s when s == nameof(BudgetItemEntity.Sep) => _viewModel.SelectedItem.Sep,
                            var s when s == nameof(BudgetItemEntity.Oct) => _viewModel.SelectedItem.Oct,
                            var s when s == nameof(BudgetItemEntity.Nov) => _viewModel.SelectedItem.Nov,
                            var s when s == nameof(BudgetItemEntity.Dec) => _viewModel.SelectedItem.Dec,
                            _ => 0m
                        };

                        MonthEntries[idx].Text = val != 0m ? val.ToString("C", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
                    }
                    return;
                }

                // Frequency paid changed - refresh all month entries
                if (e.PropertyName == nameof(BudgetItemEntity.FrequencyPaid))
                {
                    // A FrequencyPaid change redisplays every month and, without overrides, the
                    // annual total, the same way as an annual change.
                    for (int i = 0; i < MonthEntries.Length; i++)
                    {
                        decimal val = i switch
                        {
                            0 => _viewModel.SelectedItem.Jan,
                            1 => _viewModel.SelectedItem.Feb,
                            2 => _viewModel.SelectedItem.Mar,
                            3 => _viewModel.SelectedItem.Apr,
                            4 => _viewModel.SelectedItem.May,
                            5 => _viewModel.SelectedItem.Jun,
                            6 => _viewModel.SelectedItem.Jul,
                            7 => _viewModel.SelectedItem.Aug,
                            8 => _viewModel.SelectedItem.Sep,
                            9 => _viewModel.SelectedItem.Oct,
                            10 => _viewModel.SelectedItem.Nov,
                            11 => _viewModel.SelectedItem.Dec,
                            _ => 0m
                        };
                        MonthEntries[i].Text = val != 0m ? val.ToString("C", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
                    }

                    if (!_viewModel.UseOverrides)
                    {
                        var annual = _viewModel.SelectedItem.BudgetAnnualAmount;
                        AnnualAmountEntry.Text = annual != 0m ? annual.ToString("C", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
                    }

                    return;
                }
            });
        }
        catch { }
    }

    // Array of month entries in display order (Jan..Dec)
    private Entry[] MonthEntries => new[] { M0Entry, M1Entry, M2Entry, M3Entry, M4Entry, M5Entry, M6Entry, M7Entry, M8Entry, M9Entry, M10Entry, M11Entry };

    /// <summary>
    /// Runs from the Appearing event, alongside the OnAppearing override below.
    /// </summary>
    private void OnBudgetViewAppearing(object? sender, EventArgs e)
    {
        // Re-format any populated entries when page appears
        ApplyPageLayout();

        Dispatcher.Dispatch(() =>
        {
            // Annual formatting is queued on the dispatcher while month entries are formatted
            // immediately; blank entries are skipped either way.
            if (!string.IsNullOrWhiteSpace(AnnualAmountEntry.Text)) FormatEntryAsCurrency(AnnualAmountEntry);
        });
        foreach (var me in MonthEntries)
            FormatEntryAsCurrency(me);

        // Ensure we're subscribed to the currently selected item (if any)
        TrySubscribeSelectedItem(_viewModel.SelectedItem);
    }

    /// <summary>
    /// async void: exceptions must not escape, so the body is wrapped in a catch.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            var isPhone = DeviceInfo.Idiom == DeviceIdiom.Phone;
            // FindByName tolerates either list container being absent; phones show the stack,
            // other idioms the bordered list.
            if (this.FindByName("PhoneListStack") is View phoneStack) phoneStack.IsVisible = isPhone;
            if (this.FindByName("TabletListBorder") is View tabletBorder) tabletBorder.IsVisible = !isPhone;

            // Ensure the view model uses the current organization scope from the shell
            try
            {
                if (AppPage.Current is AppShell appShell && appShell.SelectedOrganization is not null)
                {
                    // Organization scope is set before LoadAsync so the load uses the shell's
                    // current organization.
                    _viewModel.SetCurrentOrganization(appShell.SelectedOrganization.OrganizationId);
                }
            }
            catch { }

            await _viewModel.LoadAsync();

            if (_appearance.Settings.PageLayout == AppPageLayoutPreference.Modern)
            {
                // The Modern layout starts with the editor collapsed after each load.
                _viewModel.IsExpanded = false;
                _viewModel.ButtonImage = "chevron_up.png";
            }

            // Re-evaluated after loading, once ShowCarryForward reflects the loaded data.
            UpdateCarryForwardVisibility();
        }
        catch
        {
            // Swallow errors to avoid crashing UI
        }
    }

    // Select the whole amount text on focus; format the amount when focus leaves or entry completes
    private void OnAmountFocused(object? sender, FocusEventArgs e)
    {
        // Non-Entry senders are ignored; selection is set through the dispatcher after the focus
        // event returns, and only for non-empty text.
        if (sender is not Entry entry) return;
        Dispatcher.Dispatch(() =>
        {
            if (!string.IsNullOrEmpty(entry.Text))
            {
                entry.CursorPosition = 0;
                entry.SelectionLength = entry.Text.Length;
            }
        });
    }

    private void OnAmountUnfocused(object? sender, FocusEventArgs e)
    {
        // Leaving the entry and pressing completion both go through FormatAmount.
        if (sender is Entry entry)
            FormatAmount(entry);
    }

    private void OnAmountCompleted(object? sender, EventArgs e)
    {
        if (sender is Entry entry)
            FormatAmount(entry);
    }

    private void OnSearchBarTextChanged(object? sender, TextChangedEventArgs e)
    {
        try
        {
            if (_viewModel == null) return;
            // A null NewTextValue becomes an empty query.
            _viewModel.SearchQuery = e.NewTextValue ?? string.Empty;
        }
        catch { }
    }

    private void OnItemTapped(object? sender, EventArgs e)
    {
        try
        {
            if (sender is Border border && border.BindingContext is BudgetItemEntity item)
            {
                // If we have a phone CollectionView present, select the item there so it provides consistent visual selection on phones.
                try
                {
                    // On phones the selection is set on the named CollectionView so it highlights
                    // the item, and the view model is then notified.
                    var phoneCollection = this.FindByName("PhoneCollection") as CollectionView;
                    if (phoneCollection != null)
                    {
                        phoneCollection.SelectedItem = item;
                        // selection changed handler will sync _viewModel
                        _viewModel.NotifySelectedItemChanged();
                        return;
                    }
                }
                catch { }

                // default: set on view model directly
                _viewModel.SelectedItem = item;
                // Without the phone collection, the view model's selection is set directly before
                // notifying.
                _viewModel.NotifySelectedItemChanged();
            }
        }
        catch { }
    }

    private void OnCollectionSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Only the first selected element is used; an empty selection or a
            // non-BudgetItemEntity leaves the view model's selection unchanged.
            if (e.CurrentSelection != null && e.CurrentSelection.Count > 0)
            {
                if (e.CurrentSelection[0] is BudgetItemEntity item)
                {
                    _viewModel.SelectedItem = item;
                    _viewModel.NotifySelectedItemChanged();
                }
            }
        }
        catch { }
    }

    private static void FormatEntryAsCurrency(Entry entry)
    {
        if (entry == null) return;
        var text = entry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Parses with currency styles in the current culture, so under en-US "$1,200" or "1200.5"
        // become "$1,200.00" and "$1,200.50"; unparseable text is left as typed.
        if (decimal.TryParse(text, System.Globalization.NumberStyles.Currency, culture, out var v))
        {
            entry.Text = v.ToString("C", culture);
        }
    }

    private static void SetMonthAmount(BudgetItemEntity item, int month, decimal amount)
    {
        // Months are 1-based (1 = Jan); values outside 1..12 change nothing.
        switch (month)
        {
            case 1: item.Jan = amount; break;
            case 2: item.Feb = amount; break;
            case 3: item.Mar = amount; break;
            case 4: item.Apr = amount; break;
            case 5: item.May = amount; break;
            case 6: item.Jun = amount; break;
            case 7: item.Jul = amount; break;
            case 8: item.Aug = amount; break;
            case 9: item.Sep = amount; break;
            case 10: item.Oct = amount; break;
            case 11: item.Nov = amount; break;
            case 12: item.Dec = amount; break;
        }
    }

    /// <summary>
    /// Sums the twelve monthly amounts in declaration order, Jan through Dec.
    /// </summary>
    private static decimal SumMonths(BudgetItemEntity item)
        => item.Jan + item.Feb + item.Mar + item.Apr + item.May + item.Jun + item.Jul + item.Aug + item.Sep + item.Oct + item.Nov + item.Dec;
}
