/*
 * Static helpers read and write values on a BudgetViewModel along short property paths, some
 * ending in a list element or a property of the selected item. Each getter returns the value
 * paired with a flag that is true only when every object on the path was non-null, so a real
 * default value can be told apart from an unreachable one. Each setter walks the same path and
 * does nothing when any link is null. The Source, List and Item helpers return the objects along
 * each path: the view model itself, or the list or item reached through it.
 */
using System.Collections.Generic;
using CharitySync.Data.Entities;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BudgetView : ContentPage
{
    /// <summary>
    /// Returns (UseOverrides, true) when a view model is given; the flag marks that the path was
    /// resolved.
    /// </summary>
    private static System.ValueTuple<bool, bool> GetUseOverrides(CharitySync.ViewModels.BudgetViewModel a)
    {
        BudgetViewModel c = a;
        // Casting to object makes this a plain reference comparison, so no overloaded equality
        // operator on the view model type can affect the null test.
        if ((object)a != null)
        {
            return (((BudgetViewModel)c).UseOverrides, true);
        }
        // With a null view model this yields (false, false), which callers can tell apart from a
        // real (false, true).
        return default;
    }

    /// <summary>
    /// A null view model makes this a silent no-op rather than an exception.
    /// </summary>
    private static void SetUseOverrides(CharitySync.ViewModels.BudgetViewModel a, bool b)
    {
        BudgetViewModel c = a;
        if ((object)a != null)
        {
            ((BudgetViewModel)c).UseOverrides = b;
            return;
        }
    }

    /// <summary>
    /// Hands back the root object of the path unchanged; a null argument comes back as null.
    /// </summary>
    private static object GetUseOverridesSource(CharitySync.ViewModels.BudgetViewModel a)
    {
        return a;
    }

    /// <summary>
    /// A view model with nothing selected gives (null, true), while a null view model gives (null,
    /// false).
    /// </summary>
    private static System.ValueTuple<BudgetItemEntity, bool> GetSelectedItem(CharitySync.ViewModels.BudgetViewModel a)
    {
        BudgetViewModel c = a;
        if ((object)a != null)
        {
            return (((BudgetViewModel)c).SelectedItem, true);
        }
        return default;
    }

    private static void SetSelectedItem(CharitySync.ViewModels.BudgetViewModel a, CharitySync.Data.Entities.BudgetItemEntity b)
    {
        BudgetViewModel c = a;
        if ((object)a != null)
        {
            ((BudgetViewModel)c).SelectedItem = b;
            return;
        }
    }

    private static object GetSelectedItemSource(CharitySync.ViewModels.BudgetViewModel a)
    {
        return a;
    }

    /// <summary>
    /// The local c is reused to step along the path, first holding the view model and then the
    /// MonthOrder list, with a null check at each step.
    /// </summary>
    private static System.ValueTuple<int, bool> GetMonthOrderEleventh(CharitySync.ViewModels.BudgetViewModel a)
    {
        object c = a;
        if ((object)a != null)
        {
            c = ((BudgetViewModel)c).MonthOrder;
            if (c != null)
            {
                // Index 10 is the eleventh entry, so the list must hold at least 11 values; with
                // 12 month entries this reads the second-to-last one.
                return (((IReadOnlyList<int>)c)[10], true);
            }
        }
        return default;
    }

    private static object GetMonthOrderEleventhSource(CharitySync.ViewModels.BudgetViewModel a)
    {
        return a;
    }

    /// <summary>
    /// Unlike the getter, this dereferences a directly and so needs a non-null view model.
    /// </summary>
    private static object GetMonthOrderEleventhList(CharitySync.ViewModels.BudgetViewModel a)
    {
        return (a.MonthOrder);
    }

    /// <summary>
    /// Follows the same two-step pattern as the MonthOrder getter, but over MonthLabels.
    /// </summary>
    private static System.ValueTuple<string, bool> GetMonthLabelTwelfth(CharitySync.ViewModels.BudgetViewModel a)
    {
        object c = a;
        if ((object)a != null)
        {
            c = ((BudgetViewModel)c).MonthLabels;
            if (c != null)
            {
                // Index 11 is the twelfth label, so MonthLabels needs at least 12 entries.
                return (((IReadOnlyList<string>)c)[11], true);
            }
        }
        return default;
    }

    private static object GetMonthLabelTwelfthSource(CharitySync.ViewModels.BudgetViewModel a)
    {
        return a;
    }

    /// <summary>
    /// Returns the MonthLabels list itself, which may be null; a must be non-null.
    /// </summary>
    private static object GetMonthLabelTwelfthList(CharitySync.ViewModels.BudgetViewModel a)
    {
        return (a.MonthLabels);
    }

    /// <summary>
    /// Behaves exactly like GetUseOverrides; the Third and Fourth variants below are the same
    /// again.
    /// </summary>
    private static System.ValueTuple<bool, bool> GetUseOverridesSecond(CharitySync.ViewModels.BudgetViewModel a)
    {
        BudgetViewModel c = a;
        if ((object)a != null)
        {
            return (((BudgetViewModel)c).UseOverrides, true);
        }
        return default;
    }

    private static void SetUseOverridesSecond(CharitySync.ViewModels.BudgetViewModel a, bool b)
    {
        BudgetViewModel c = a;
        if ((object)a != null)
        {
            ((BudgetViewModel)c).UseOverrides = b;
            return;
        }
    }

    private static object GetUseOverridesSecondSource(CharitySync.ViewModels.BudgetViewModel a)
    {
        return a;
    }

    private static System.ValueTuple<bool, bool> GetUseOverridesThird(CharitySync.ViewModels.BudgetViewModel a)
    {
        BudgetViewModel c = a;
        if ((object)a != null)
        {
            return (((BudgetViewModel)c).UseOverrides, true);
        }
        return default;
    }

    private static void SetUseOverridesThird(CharitySync.ViewModels.BudgetViewModel a, bool b)
    {
        BudgetViewModel c = a;
        if ((object)a != null)
        {
            ((BudgetViewModel)c).UseOverrides = b;
            return;
        }
    }

    private static object GetUseOverridesThirdSource(CharitySync.ViewModels.BudgetViewModel a)
    {
        return a;
    }

    /// <summary>
    /// Same read as GetSelectedItem, including (null, true) when the view model has no selection.
    /// </summary>
    private static System.ValueTuple<BudgetItemEntity, bool> GetSelectedItemSecond(CharitySync.ViewModels.BudgetViewModel a)
    {
        BudgetViewModel c = a;
        if ((object)a != null)
        {
            return (((BudgetViewModel)c).SelectedItem, true);
        }
        return default;
    }

    private static void SetSelectedItemSecond(CharitySync.ViewModels.BudgetViewModel a, CharitySync.Data.Entities.BudgetItemEntity b)
    {
        BudgetViewModel c = a;
        if ((object)a != null)
        {
            ((BudgetViewModel)c).SelectedItem = b;
            return;
        }
    }

    private static object GetSelectedItemSecondSource(CharitySync.ViewModels.BudgetViewModel a)
    {
        return a;
    }

    private static System.ValueTuple<int, bool> GetMonthOrderTwelfth(CharitySync.ViewModels.BudgetViewModel a)
    {
        object c = a;
        if ((object)a != null)
        {
            c = ((BudgetViewModel)c).MonthOrder;
            if (c != null)
            {
                // Index 11 reads the twelfth month value, so MonthOrder needs at least 12 entries.
                return (((IReadOnlyList<int>)c)[11], true);
            }
        }
        return default;
    }

    private static object GetMonthOrderTwelfthSource(CharitySync.ViewModels.BudgetViewModel a)
    {
        return a;
    }

    private static object GetMonthOrderTwelfthList(CharitySync.ViewModels.BudgetViewModel a)
    {
        return (a.MonthOrder);
    }

    private static System.ValueTuple<bool, bool> GetUseOverridesFourth(CharitySync.ViewModels.BudgetViewModel a)
    {
        BudgetViewModel c = a;
        if ((object)a != null)
        {
            return (((BudgetViewModel)c).UseOverrides, true);
        }
        return default;
    }

    private static void SetUseOverridesFourth(CharitySync.ViewModels.BudgetViewModel a, bool b)
    {
        BudgetViewModel c = a;
        if ((object)a != null)
        {
            ((BudgetViewModel)c).UseOverrides = b;
            return;
        }
    }

    private static object GetUseOverridesFourthSource(CharitySync.ViewModels.BudgetViewModel a)
    {
        return a;
    }

    /// <summary>
    /// Reaches through SelectedItem, so an item whose amount is zero gives (0, true), while a
    /// missing selection gives (0, false).
    /// </summary>
    private static System.ValueTuple<decimal, bool> GetBudgetAnnualAmount(CharitySync.ViewModels.BudgetViewModel a)
    {
        object c = a;
        if ((object)a != null)
        {
            c = ((BudgetViewModel)c).SelectedItem;
            if (c != null)
            {
                return (((BudgetItemEntity)c).BudgetAnnualAmount, true);
            }
        }
        return default;
    }

    /// <summary>
    /// The amount is written onto the selected entity, not the view model; with no selection the
    /// value is dropped.
    /// </summary>
    private static void SetBudgetAnnualAmount(CharitySync.ViewModels.BudgetViewModel a, decimal b)
    {
        object c = a;
        if ((object)a != null)
        {
            c = ((BudgetViewModel)c).SelectedItem;
            if (c != null)
            {
                ((BudgetItemEntity)c).BudgetAnnualAmount = b;
                return;
            }
        }
    }

    private static object GetBudgetAnnualAmountSource(CharitySync.ViewModels.BudgetViewModel a)
    {
        return a;
    }

    /// <summary>
    /// Returns the intermediate item of the path, null when nothing is selected; a itself must be
    /// non-null.
    /// </summary>
    private static object GetBudgetAnnualAmountItem(CharitySync.ViewModels.BudgetViewModel a)
    {
        return (a.SelectedItem);
    }
}
