using System.Globalization;
using System.Linq;
using Microsoft.Maui.Controls;
using CharitySync.Data.Entities;

namespace CharitySync.Converters;

/// <summary>
/// Resolves a stored member id to the <see cref="MemberEntity"/> in the picker ItemsSource by value equality.
/// (<see cref="Picker.SelectedItem"/> uses reference equality; after partial loads the bound entity is not the same instance
/// as rows in <c>OrgMembers</c>, so a reference-only match returns no item.)
/// </summary>
public class MemberIdToEntityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string memberId && !string.IsNullOrWhiteSpace(memberId))
        {
            IEnumerable<MemberEntity>? members = null;
            // Sources are tried in order: a typed member list, then any object list filtered to
            // members, then an OrgMembers property on a page's BindingContext.
            if (parameter is IEnumerable<MemberEntity> list)
            {
                members = list;
            }
            else if (parameter is IEnumerable<object> objectList)
            {
                members = objectList.OfType<MemberEntity>();
            }
            else if (parameter is Page page && page.BindingContext is { } bc)
            {
                // Found by name through reflection; if the property is missing or is not a member
                // sequence, members stays null and the result is null.
                var prop = bc.GetType().GetProperty("OrgMembers");
                if (prop?.GetValue(bc) is IEnumerable<MemberEntity> orgMembers)
                {
                    members = orgMembers;
                }
            }

            if (members is not null)
            {
                // Matches by id value. With duplicates the first wins, and with no match the
                // result is null.
                return members.FirstOrDefault(m => m.MemberId == memberId);
            }
        }

        return null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is MemberEntity member)
        {
            return member.MemberId;
        }
        // A null or non-member selection returns an empty id, which clears the stored member.
        return string.Empty;
    }
}
