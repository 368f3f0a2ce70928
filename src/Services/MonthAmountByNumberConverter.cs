using System.Globalization;
using CharitySync.Data.Entities;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

/// <summary>
/// Returns the budget amount for a specific month number (1 = Jan, 2 = Feb, ..., 12 = Dec).
/// Use the BindingContext being a BudgetItemEntity and ConverterParameter being the month number (int or string).
/// </summary>
public sealed class MonthAmountByNumberConverter : IValueConverter
{
    /// <summary>
    /// Returns a decimal for every input; a missing entity or parameter yields zero instead of an
    /// error.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Expecting the BindingContext to be a BudgetItemEntity
        if (value is not BudgetItemEntity entity)
        {
            return decimal.Zero;
        }

        // Parameter can be int or string/numeric
        if (parameter == null)
        {
            return decimal.Zero;
        }

        int month;
        if (parameter is int i)
        {
            month = i;
        }
        else if (!int.TryParse(parameter.ToString(), out month))
        {
            // An unparseable parameter falls back to January, while a parsed number outside 1-12
            // yields zero below.
            month = 1; // default to January if parse fails
        }

        // Lookup the month value dynamically
        decimal result = month switch
        {
            1 => entity.Jan,
            2 => entity.Feb,
            3 => entity.Mar,
            4 => entity.Apr,
            5 => entity.May,
            6 => entity.Jun,
            7 => entity.Jul,
            8 => entity.Aug,
            9 => entity.Sep,
            10 => entity.Oct,
            11 => entity.Nov,
            12 => entity.Dec,
            _ => decimal.Zero
        };

        // Result is always a decimal, so the bound target receives a number even when no month
        // matched.
        return result;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // One-way only; edits through this binding never write back to the entity.
        return Binding.DoNothing;
    }
}
