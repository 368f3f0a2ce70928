/*
 * Converts a member id and a list of picker items into the matching MemberEntity, and back into an
 * id.
 */
using Microsoft.Maui.Controls;
using CharitySync.Data.Entities;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace CharitySync.Converters;

/// <summary>
/// Two-way: <c>[MemberId, ItemsSource]</c> ↔ <see cref="MemberEntity"/>.
/// Resolves the entity by value equality against the current picker items.
/// </summary>
public class MemberIdToEntityMultiConverter : IMultiValueConverter
{
    public object? Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null array or fewer than two values gives null, so the picker shows no selection.
        if (values is not { Length: >= 2 })
        {
            return null;
        }

        var id = values[0] as string;
        // Accepts a typed MemberEntity list or any object sequence, keeping only its MemberEntity
        // items.
        IEnumerable<MemberEntity>? items = values[1] as IEnumerable<MemberEntity>
            ?? (values[1] as IEnumerable<object>)?.OfType<MemberEntity>();

        if (!string.IsNullOrWhiteSpace(id) && items is not null)
        {
            // Matches by id string rather than by reference. If no item matches, the result is
            // null.
            return items.FirstOrDefault(m => m.MemberId == id);
        }

        return null;
    }

    public object?[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        if (value is MemberEntity member)
        {
            // UnsetValue leaves the items-source binding untouched; only the member id is written
            // back.
            return new object?[] { member.MemberId, BindableProperty.UnsetValue };
        }

        // A cleared selection, or anything that is not a member, writes back an empty id.
        return new object?[] { string.Empty, BindableProperty.UnsetValue };
    }
}
