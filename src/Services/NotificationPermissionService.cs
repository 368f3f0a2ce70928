using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.ApplicationModel;

#if ANDROID
using Android;
using Android.Content.PM;
#endif

namespace CharitySync.Services;

public static class NotificationPermissionService
{
#pragma warning disable CS0414
    private static bool _hasPromptedFallback;
#pragma warning restore CS0414

    public static void PromptIfNeeded()
    {
#if ANDROID
        if (!OperatingSystem.IsAndroidVersionAtLeast(33))
        {
            return;
        }

        var context = Android.App.Application.Context;
        if (context.CheckSelfPermission(Manifest.Permission.PostNotifications) == Permission.Granted)
        {
            return;
        }

        if (_hasPromptedFallback)
        {
            return;
        }

        _hasPromptedFallback = true;
#pragma warning disable CA1416
        var activity = Platform.CurrentActivity;
#pragma warning restore CA1416
        if (activity is not null)
        {
            activity.RequestPermissions(new[] { Manifest.Permission.PostNotifications }, 0);
        }

        _ = Toast.Make(
            "CrewSync needs notification permission for scheduled reminders.",
            ToastDuration.Short,
            14).Show();
#endif
    }
}
