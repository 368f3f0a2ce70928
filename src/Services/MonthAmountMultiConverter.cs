using System;
using System.Globalization;
using CharitySync.Data.Entities;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

/// <summary>
/// A single readable multi-binding converter that extracts the amount for a month from a BudgetItemEntity.
/// Values[0] should bind to Source (the BudgetItemEntity). Values[1] should bind to the month number (int or string).
/// This is more readable than 12 single-value converters bound to different indices.
/// </summary>
public sealed class MonthAmountMultiConverter : IMultiValueConverter
{
    /// <summary>
    /// Fewer than two values or a non-entity first value yields zero, which covers bindings that
    /// have not resolved yet.
    /// </summary>
    public object Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values is null || values.Length < 2)
        {
            return decimal.Zero;
        }

        // Anything other than a BudgetItemEntity yields zero
        if (values[0] is not BudgetItemEntity entity)
        {
            return decimal.Zero;
        }

        // parse month number from values[1]
        int month = 1;
        // Values that are neither int nor IConvertible, such as null, keep the January default.
        var monthObj = values[1];
        if (monthObj is int iVal)
        {
            month = iVal;
        }
        else if (monthObj is IConvertible conv)
        {
            // Conversion uses the binding culture; text like "abc" falls back to January, while
            // "13" parses and maps to zero below.
            try { month = System.Convert.ToInt32(conv, culture); } catch { month = 1; }
        }

        // Map month to property readable form
        return month switch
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
    }

    /// <summary>
    /// Returning an empty array means edits are never pushed back through this converter.
    /// </summary>
    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        return Array.Empty<object?>();
    }
}
