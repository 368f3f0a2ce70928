/*
 * Static selectors over a member entity: one returns its full name with a flag saying whether a
 * member was given, the other returns the member as a plain object.
 */
using CommunityToolkit.Maui.Views;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.Views.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WinRT;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    private sealed partial class MemberSelectors
    {
        private static (string, bool) SelectFullName(MemberEntity member)
        {
            if (member != null)
            {
                return (member.FullName, true);
            }

            // A null member yields (null, false), so a false flag marks a missing member rather
            // than an empty name.
            return default;
        }

        private static object AsObject(MemberEntity member)
        {
            return member;
        }
    }
}
