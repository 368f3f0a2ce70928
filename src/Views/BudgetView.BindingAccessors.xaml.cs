/*
 * Supplies static accessor methods for binding paths that start at a BudgetViewModel. Most bound
 * paths get three parts: a getter that returns the value paired with a flag saying whether a value
 * was read, a setter when the path can be written back, and one or more handlers that return the
 * object on which the path starts or continues, so changes can be tracked there. Paths that pass
 * through an intermediate object (Access, MonthLabels, MonthOrder) get two handlers: a root
 * handler returning the view model and a second handler returning that intermediate object. Paths
 * repeated at several places, such as IsExpanded or UseOverrides, get separate numbered copies
 * that behave the same. None of the methods hold state; they read or write the passed view model
 * directly.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class BudgetView : ContentPage
{
    /// <summary>
    /// Writes the collection to the view model. With a null source the call does nothing, so a
    /// write that comes before a source exists is dropped instead of throwing.
    /// </summary>
    private static void SetFilteredItems(BudgetViewModel src, ObservableCollection<BudgetItemEntity> value)
    {
        if (src is not null)
        {
            src.FilteredItems = value;
        }
    }

    /// <summary>
    /// Returns the view model itself, because it owns FilteredItems and a change to that property
    /// can be tracked on it. Every single-level handler below returns the view model for the same
    /// reason.
    /// </summary>
    private static object? FilteredItemsHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// On a null source this returns default, which is (null, false). IsAssigned false tells the
    /// caller no value was read, which differs from a SelectedItem that really is null; that case
    /// comes back as (null, true).
    /// </summary>
    private static (BudgetItemEntity Value, bool IsAssigned) GetSelectedItem(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.SelectedItem, true);
        }

        return default;
    }

    /// <summary>
    /// A selection written through this path lands directly in SelectedItem. A null source turns
    /// the write into a no-op.
    /// </summary>
    private static void SetSelectedItem(BudgetViewModel src, BudgetItemEntity value)
    {
        if (src is not null)
        {
            src.SelectedItem = value;
        }
    }

    private static object? SelectedItemHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// For bool paths the default tuple is (false, false), so a missing source and a collapsed
    /// state share Value false and differ only in IsAssigned. For example, a null view model gives
    /// (false, false), while a view model with IsExpanded false gives (false, true).
    /// </summary>
    private static (bool Value, bool IsAssigned) GetIsExpanded(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.IsExpanded, true);
        }

        return default;
    }

    private static void SetIsExpanded(BudgetViewModel src, bool value)
    {
        if (src is not null)
        {
            src.IsExpanded = value;
        }
    }

    private static object? IsExpandedHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// Reads the same IsExpanded property as GetIsExpanded. SetIsExpanded2 and IsExpandedHandler2
    /// mirror their unnumbered counterparts, and keeping the copies in step keeps every path on
    /// IsExpanded behaving alike.
    /// </summary>
    private static (bool Value, bool IsAssigned) GetIsExpanded2(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.IsExpanded, true);
        }

        return default;
    }

    private static void SetIsExpanded2(BudgetViewModel src, bool value)
    {
        if (src is not null)
        {
            src.IsExpanded = value;
        }
    }

    private static object? IsExpandedHandler2(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// Hands out the command object itself. There is no matching setter, so this path can only be
    /// read, and a null source yields (null, false).
    /// </summary>
    private static (IRelayCommand Value, bool IsAssigned) GetToggleVisibilityCommand(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.ToggleVisibilityCommand, true);
        }

        return default;
    }

    private static object? ToggleVisibilityCommandHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// ButtonImage has both a getter and a setter, so a write through this path replaces the string
    /// held on the view model.
    /// </summary>
    private static (string Value, bool IsAssigned) GetButtonImage(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.ButtonImage, true);
        }

        return default;
    }

    private static void SetButtonImage(BudgetViewModel src, string value)
    {
        if (src is not null)
        {
            src.ButtonImage = value;
        }
    }

    private static object? ButtonImageHandler(BudgetViewModel src)
    {
        return src;
    }

    private static (IRelayCommand Value, bool IsAssigned) GetToggleVisibilityCommand2(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.ToggleVisibilityCommand, true);
        }

        return default;
    }

    private static object? ToggleVisibilityCommandHandler2(BudgetViewModel src)
    {
        return src;
    }

    private static (bool Value, bool IsAssigned) GetIsExpanded3(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.IsExpanded, true);
        }

        return default;
    }

    private static void SetIsExpanded3(BudgetViewModel src, bool value)
    {
        if (src is not null)
        {
            src.IsExpanded = value;
        }
    }

    private static object? IsExpandedHandler3(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// OperationStatus is read-only through these accessors: there is a getter and a handler but no
    /// setter. For a null source the tuple carries the default OperationStatus value with
    /// IsAssigned false.
    /// </summary>
    private static (OperationStatus Value, bool IsAssigned) GetOperationStatus(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.OperationStatus, true);
        }

        return default;
    }

    private static object? OperationStatusHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// Walks the two-step path Access.IsReadOnly. A null view model or a null Access both end in
    /// (false, false), so IsAssigned is true only once both links exist.
    /// </summary>
    private static (bool Value, bool IsAssigned) GetIsReadOnly(BudgetViewModel src)
    {
        if (src is not null)
        {
            var s = src.Access;
            if (s is not null)
            {
                return (s.IsReadOnly, true);
            }
        }

        return default;
    }

    /// <summary>
    /// First handler for the Access.IsReadOnly path. It returns the view model so that replacing
    /// the Access object itself can be noticed.
    /// </summary>
    private static object? IsReadOnlyRootHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// Second handler for the same path. It returns the current Access object so changes to
    /// IsReadOnly on it can be tracked. Unlike the getter, it reads src.Access without checking
    /// src, so it expects a non-null source.
    /// </summary>
    private static object? IsReadOnlyAccessHandler(BudgetViewModel src)
    {
        return src.Access;
    }

    private static (string Value, bool IsAssigned) GetReadOnlyMessage(BudgetViewModel src)
    {
        if (src is not null)
        {
            var s = src.Access;
            if (s is not null)
            {
                return (s.ReadOnlyMessage, true);
            }
        }

        return default;
    }

    private static object? ReadOnlyMessageRootHandler(BudgetViewModel src)
    {
        return src;
    }

    private static object? ReadOnlyMessageAccessHandler(BudgetViewModel src)
    {
        return src.Access;
    }

    /// <summary>
    /// Does the same two-level walk as GetIsReadOnly, but for CanEdit. CanEditRootHandler and
    /// CanEditAccessHandler follow the same split between the root and Access.
    /// </summary>
    private static (bool Value, bool IsAssigned) GetCanEdit(BudgetViewModel src)
    {
        if (src is not null)
        {
            var s = src.Access;
            if (s is not null)
            {
                return (s.CanEdit, true);
            }
        }

        return default;
    }

    private static object? CanEditRootHandler(BudgetViewModel src)
    {
        return src;
    }

    private static object? CanEditAccessHandler(BudgetViewModel src)
    {
        return src.Access;
    }

    /// <summary>
    /// EditingCategory is two-way: this getter and SetEditingCategory read and write the same
    /// string. On a null source the read gives (null, false) and the write is skipped.
    /// </summary>
    private static (string Value, bool IsAssigned) GetEditingCategory(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.EditingCategory, true);
        }

        return default;
    }

    private static void SetEditingCategory(BudgetViewModel src, string value)
    {
        if (src is not null)
        {
            src.EditingCategory = value;
        }
    }

    private static object? EditingCategoryHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// CategoryError also has a setter, so a write through this path replaces the error text held
    /// on the view model.
    /// </summary>
    private static (string Value, bool IsAssigned) GetCategoryError(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.CategoryError, true);
        }

        return default;
    }

    private static void SetCategoryError(BudgetViewModel src, string value)
    {
        if (src is not null)
        {
            src.CategoryError = value;
        }
    }

    private static object? CategoryErrorHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// Returns the option list exactly as the view model holds it. Only a getter and a handler
    /// exist, so the list reference is never replaced through this path.
    /// </summary>
    private static (IReadOnlyList<string> Value, bool IsAssigned) GetFrequencyOptions(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.FrequencyOptions, true);
        }

        return default;
    }

    private static object? FrequencyOptionsHandler(BudgetViewModel src)
    {
        return src;
    }

    private static (string Value, bool IsAssigned) GetSelectedFrequency(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.SelectedFrequency, true);
        }

        return default;
    }

    private static void SetSelectedFrequency(BudgetViewModel src, string value)
    {
        if (src is not null)
        {
            src.SelectedFrequency = value;
        }
    }

    private static object? SelectedFrequencyHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// ShowStartMonth has no setter here, so only the view model decides its value.
    /// </summary>
    private static (bool Value, bool IsAssigned) GetShowStartMonth(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.ShowStartMonth, true);
        }

        return default;
    }

    private static object? ShowStartMonthHandler(BudgetViewModel src)
    {
        return src;
    }

    private static (IReadOnlyList<int> Value, bool IsAssigned) GetStartMonthOptions(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.StartMonthOptions, true);
        }

        return default;
    }

    private static object? StartMonthOptionsHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// SelectedStartMonth is an int, so a null source gives (0, false) while a stored 0 gives (0,
    /// true). Only IsAssigned tells the two apart.
    /// </summary>
    private static (int Value, bool IsAssigned) GetSelectedStartMonth(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.SelectedStartMonth, true);
        }

        return default;
    }

    private static void SetSelectedStartMonth(BudgetViewModel src, int value)
    {
        if (src is not null)
        {
            src.SelectedStartMonth = value;
        }
    }

    private static object? SelectedStartMonthHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// Takes the int itself as the source and returns it unchanged with IsAssigned true, so it
    /// needs no null branch and has no handler. For example, an input of 3 yields (3, true).
    /// </summary>
    private static (int Value, bool IsAssigned) GetMonthNumber(int src)
    {
        return (src, true);
    }

    /// <summary>
    /// UseOverrides has this accessor set plus an A and a B set in each month block below. All of
    /// them read and write the same property, so a write through any one changes what every other
    /// reports.
    /// </summary>
    private static (bool Value, bool IsAssigned) GetUseOverrides(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.UseOverrides, true);
        }

        return default;
    }

    private static void SetUseOverrides(BudgetViewModel src, bool value)
    {
        if (src is not null)
        {
            src.UseOverrides = value;
        }
    }

    private static object? UseOverridesHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// Reads the first entry of MonthLabels. Only the view model and the list are checked for null,
    /// and index 0 is used as is, so the list must hold at least one entry for the read to succeed.
    /// For example, labels ["A", "B"] give ("A", true).
    /// </summary>
    private static (string Value, bool IsAssigned) GetMonthLabel0(BudgetViewModel src)
    {
        if (src is not null)
        {
            var labels = src.MonthLabels;
            if (labels is not null)
            {
                return (labels[0], true);
            }
        }

        return default;
    }

    private static object? MonthLabel0RootHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// List-level handler: returns the MonthLabels list so changes to its contents can be tracked.
    /// MonthLabel0RootHandler covers replacement of the whole list. Like the Access handlers, it
    /// reads from src without a null check.
    /// </summary>
    private static object? MonthLabel0ListHandler(BudgetViewModel src)
    {
        return src.MonthLabels;
    }

    /// <summary>
    /// Month 0's A and B accessors both target UseOverrides rather than a per-month value, so every
    /// month block reads and edits the same flag.
    /// </summary>
    private static (bool Value, bool IsAssigned) GetUseOverridesMonth0A(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.UseOverrides, true);
        }

        return default;
    }

    private static void SetUseOverridesMonth0A(BudgetViewModel src, bool value)
    {
        if (src is not null)
        {
            src.UseOverrides = value;
        }
    }

    private static object? UseOverridesMonth0AHandler(BudgetViewModel src)
    {
        return src;
    }

    private static (bool Value, bool IsAssigned) GetUseOverridesMonth0B(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.UseOverrides, true);
        }

        return default;
    }

    private static void SetUseOverridesMonth0B(BudgetViewModel src, bool value)
    {
        if (src is not null)
        {
            src.UseOverrides = value;
        }
    }

    private static object? UseOverridesMonth0BHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// The per-month SelectedItem accessors read and write the view model's one SelectedItem; there
    /// is no separate selection per month.
    /// </summary>
    private static (BudgetItemEntity Value, bool IsAssigned) GetSelectedItemMonth0(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.SelectedItem, true);
        }

        return default;
    }

    private static void SetSelectedItemMonth0(BudgetViewModel src, BudgetItemEntity value)
    {
        if (src is not null)
        {
            src.SelectedItem = value;
        }
    }

    private static object? SelectedItemMonth0Handler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// Reads MonthOrder at position 0 with the same null checks as the label getters. The index is
    /// not range-checked, so MonthOrder needs at least one element. Because the result is an int, a
    /// null source or list gives (0, false).
    /// </summary>
    private static (int Value, bool IsAssigned) GetMonthOrder0(BudgetViewModel src)
    {
        if (src is not null)
        {
            var order = src.MonthOrder;
            if (order is not null)
            {
                return (order[0], true);
            }
        }

        return default;
    }

    private static object? MonthOrder0RootHandler(BudgetViewModel src)
    {
        return src;
    }

    /// <summary>
    /// Returns the MonthOrder list so changes inside it can be tracked for the index-0 path.
    /// </summary>
    private static object? MonthOrder0ListHandler(BudgetViewModel src)
    {
        return src.MonthOrder;
    }

    /// <summary>
    /// Month block 1 repeats block 0 with index 1, in the same order: label, UseOverrides A and B,
    /// SelectedItem, and MonthOrder accessors. For example, labels ["A", "B"] give ("B", true),
    /// while a one-element list has no index 1.
    /// </summary>
    private static (string Value, bool IsAssigned) GetMonthLabel1(BudgetViewModel src)
    {
        if (src is not null)
        {
            var labels = src.MonthLabels;
            if (labels is not null)
            {
                return (labels[1], true);
            }
        }

        return default;
    }

    private static object? MonthLabel1RootHandler(BudgetViewModel src)
    {
        return src;
    }

    private static object? MonthLabel1ListHandler(BudgetViewModel src)
    {
        return src.MonthLabels;
    }

    private static (bool Value, bool IsAssigned) GetUseOverridesMonth1A(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.UseOverrides, true);
        }

        return default;
    }

    private static void SetUseOverridesMonth1A(BudgetViewModel src, bool value)
    {
        if (src is not null)
        {
            src.UseOverrides = value;
        }
    }

    private static object? UseOverridesMonth1AHandler(BudgetViewModel src)
    {
        return src;
    }

    private static (bool Value, bool IsAssigned) GetUseOverridesMonth1B(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.UseOverrides, true);
        }

        return default;
    }

    private static void SetUseOverridesMonth1B(BudgetViewModel src, bool value)
    {
        if (src is not null)
        {
            src.UseOverrides = value;
        }
    }

    private static object? UseOverridesMonth1BHandler(BudgetViewModel src)
    {
        return src;
    }

    private static (BudgetItemEntity Value, bool IsAssigned) GetSelectedItemMonth1(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.SelectedItem, true);
        }

        return default;
    }

    private static void SetSelectedItemMonth1(BudgetViewModel src, BudgetItemEntity value)
    {
        if (src is not null)
        {
            src.SelectedItem = value;
        }
    }

    private static object? SelectedItemMonth1Handler(BudgetViewModel src)
    {
        return src;
    }

    private static (int Value, bool IsAssigned) GetMonthOrder1(BudgetViewModel src)
    {
        if (src is not null)
        {
            var order = src.MonthOrder;
            if (order is not null)
            {
                return (order[1], true);
            }
        }

        return default;
    }

    private static object? MonthOrder1RootHandler(BudgetViewModel src)
    {
        return src;
    }

    private static object? MonthOrder1ListHandler(BudgetViewModel src)
    {
        return src.MonthOrder;
    }

    /// <summary>
    /// Block 2 uses index 2, so MonthLabels and MonthOrder need at least three entries for these
    /// getters to return values.
    /// </summary>
    private static (string Value, bool IsAssigned) GetMonthLabel2(BudgetViewModel src)
    {
        if (src is not null)
        {
            var labels = src.MonthLabels;
            if (labels is not null)
            {
                return (labels[2], true);
            }
        }

        return default;
    }

    private static object? MonthLabel2RootHandler(BudgetViewModel src)
    {
        return src;
    }

    private static object? MonthLabel2ListHandler(BudgetViewModel src)
    {
        return src.MonthLabels;
    }

    private static (bool Value, bool IsAssigned) GetUseOverridesMonth2A(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.UseOverrides, true);
        }

        return default;
    }

    private static void SetUseOverridesMonth2A(BudgetViewModel src, bool value)
    {
        if (src is not null)
        {
            src.UseOverrides = value;
        }
    }

    private static object? UseOverridesMonth2AHandler(BudgetViewModel src)
    {
        return src;
    }

    private static (bool Value, bool IsAssigned) GetUseOverridesMonth2B(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.UseOverrides, true);
        }

        return default;
    }

    private static void SetUseOverridesMonth2B(BudgetViewModel src, bool value)
    {
        if (src is not null)
        {
            src.UseOverrides = value;
        }
    }

    private static object? UseOverridesMonth2BHandler(BudgetViewModel src)
    {
        return src;
    }

    private static (BudgetItemEntity Value, bool IsAssigned) GetSelectedItemMonth2(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.SelectedItem, true);
        }

        return default;
    }

    private static void SetSelectedItemMonth2(BudgetViewModel src, BudgetItemEntity value)
    {
        if (src is not null)
        {
            src.SelectedItem = value;
        }
    }

    private static object? SelectedItemMonth2Handler(BudgetViewModel src)
    {
        return src;
    }

    private static (int Value, bool IsAssigned) GetMonthOrder2(BudgetViewModel src)
    {
        if (src is not null)
        {
            var order = src.MonthOrder;
            if (order is not null)
            {
                return (order[2], true);
            }
        }

        return default;
    }

    private static object? MonthOrder2RootHandler(BudgetViewModel src)
    {
        return src;
    }

    private static object? MonthOrder2ListHandler(BudgetViewModel src)
    {
        return src.MonthOrder;
    }

    /// <summary>
    /// Block 3 uses index 3, so MonthLabels needs at least four entries for this read to succeed.
    /// </summary>
    private static (string Value, bool IsAssigned) GetMonthLabel3(BudgetViewModel src)
    {
        if (src is not null)
        {
            var labels = src.MonthLabels;
            if (labels is not null)
            {
                return (labels[3], true);
            }
        }

        return default;
    }

    private static object? MonthLabel3RootHandler(BudgetViewModel src)
    {
        return src;
    }

    private static object? MonthLabel3ListHandler(BudgetViewModel src)
    {
        return src.MonthLabels;
    }

    /// <summary>
    /// Like the earlier A and B copies, this pair reads and writes the shared UseOverrides
    /// property, not a value for month 3 alone.
    /// </summary>
    private static (bool Value, bool IsAssigned) GetUseOverridesMonth3A(BudgetViewModel src)
    {
        if (src is not null)
        {
            return (src.UseOverrides, true);
        }

        return default;
    }

    private static void SetUseOverridesMonth3A(BudgetViewModel src, bool value)
    {
        if (src is not null)
        {
            src.UseOverrides = value;
        }
    }

    /// <summary>
    /// Returns the view model, since UseOverrides lives directly on it.
    /// </summary>
    private static object? UseOverridesMonth3AHandler(BudgetViewModel src)
    {
        return src;
    }
}
