#if ANDROID
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Application = Android.App.Application;
using AndroidNotificationChannel = Android.App.NotificationChannel;
using AndroidNotificationManager = Android.App.NotificationManager;

namespace CharitySync.Services;

public partial class AndroidLocalNotificationService
{
    partial void TrySendPlatformNotification(
        string title,
        string message,
        string? actionUrl,
        DateTimeOffset? scheduledAt)
    {
        var context = Application.Context
            ?? throw new InvalidOperationException("Android application context is unavailable.");

        var requestCode = Math.Abs(
            HashCode.Combine(
                title,
                message,
                actionUrl ?? string.Empty,
                scheduledAt?.UtcTicks ?? DateTimeOffset.UtcNow.UtcTicks));

        PendingIntent? alarmIntent = null;
        if (scheduledAt is { } scheduledAtValue)
        {
            alarmIntent = CreateAlarmIntent(context, requestCode, title, message, actionUrl);
            ScheduleMemberHealthAlarm(context, alarmIntent, scheduledAtValue);
            return;
        }

        _ = ShowPlatformNotification(title, message, actionUrl);
    }

    private static PendingIntent CreateAlarmIntent(
        Context context,
        int requestCode,
        string title,
        string message,
        string? actionUrl)
    {
        var intent = new Intent(context, typeof(MemberHealthNotificationReceiver));

        if (!string.IsNullOrWhiteSpace(actionUrl) &&
            Uri.TryCreate(actionUrl, UriKind.Relative, out var deepLink))
        {
            intent.SetData(Android.Net.Uri.Parse($"charitysync://{deepLink.ToString()}"));
        }

        intent.PutExtra(MemberHealthNotificationReceiver.Extras.Title, title);
        intent.PutExtra(MemberHealthNotificationReceiver.Extras.Message, message);
        intent.PutExtra(MemberHealthNotificationReceiver.Extras.ActionUrl, actionUrl ?? string.Empty);

        var flags = Build.VERSION.SdkInt >= BuildVersionCodes.S
            ? PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable
            : PendingIntentFlags.UpdateCurrent;

        return PendingIntent.GetBroadcast(context, requestCode, intent, flags)
            ?? throw new InvalidOperationException("Android could not create a notification PendingIntent.");
    }

    private static void ScheduleMemberHealthAlarm(
        Context context,
        PendingIntent pendingIntent,
        DateTimeOffset scheduledAt)
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(31) &&
            !ScheduledNotificationPlatform.CanScheduleExactAlarms(context))
        {
            throw new PlatformNotSupportedException(
                "Exact notification scheduling is unavailable. Choose Send now, or allow CrewSync to schedule exact alarms in Android settings.");
        }

        var timeInMillis = ScheduledNotificationPlatform.ToUnixTimeMilliseconds(scheduledAt);
        switch (ScheduledNotificationPlatform.DetermineAlarmStrategy(DeviceInfo.Platform, OperatingSystem.IsAndroidVersionAtLeast(23)))
        {
            case ScheduledNotificationAlarmStrategy.ExactAllowIdle:
                AndroidAlarmManager.SetExactAndAllowWhileIdle(
                    AlarmType.RtcWakeup,
                    timeInMillis,
                    pendingIntent);
                break;

            case ScheduledNotificationAlarmStrategy.Exact:
                AndroidAlarmManager.SetExact(
                    AlarmType.RtcWakeup,
                    timeInMillis,
                    pendingIntent);
                break;

            default:
                AndroidAlarmManager.SetAndAllowWhileIdle(
                    AlarmType.RtcWakeup,
                    timeInMillis,
                    pendingIntent);
                break;
        }
    }

    private Task ShowPlatformNotification(string title, string message, string? actionUrl)
    {
        var context = Application.Context
            ?? throw new InvalidOperationException("Android application context is unavailable.");

        if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu &&
            ContextCompat.CheckSelfPermission(context, global::Android.Manifest.Permission.PostNotifications) != Permission.Granted)
        {
            throw new PlatformNotSupportedException(
                "Notifications are disabled for CrewSync. Allow notifications in Android settings, then try again.");
        }

        var manager = (AndroidNotificationManager?)context.GetSystemService(Context.NotificationService)
            ?? throw new InvalidOperationException("Android notification manager is unavailable.");

        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
            var channel = new AndroidNotificationChannel(
                MemberHealthNotificationChannelId,
                "Member health reminders",
                NotificationImportance.Default)
            {
                Description = "Reminds coordinators when selected member statuses are stale."
            };
            manager.CreateNotificationChannel(channel);
        }

        var requestCode = Math.Abs(HashCode.Combine(title, message, actionUrl ?? string.Empty, Environment.TickCount64));
        var intent = context.PackageManager?.GetLaunchIntentForPackage(context.PackageName!)
            ?? throw new InvalidOperationException("Android could not resolve the app launch activity.");

        if (!string.IsNullOrWhiteSpace(actionUrl) &&
            Uri.TryCreate(actionUrl, UriKind.Relative, out var deepLink))
        {
            intent.SetData(Android.Net.Uri.Parse($"charitysync://{deepLink.ToString()}"));
        }

        var pendingIntentFlags = Build.VERSION.SdkInt >= BuildVersionCodes.S
            ? PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable
            : PendingIntentFlags.UpdateCurrent;

        var pendingIntent = PendingIntent.GetActivity(context, requestCode, intent, pendingIntentFlags);

        var notification = new NotificationCompat.Builder(context, MemberHealthNotificationChannelId)
            .SetSmallIcon(Android.Resource.Drawable.IcDialogInfo)
            .SetContentTitle(title)
            .SetContentText(message)
            .SetStyle(new NotificationCompat.BigTextStyle().BigText(message))
            .SetPriority(NotificationCompat.PriorityDefault)
            .SetAutoCancel(true)
            .SetContentIntent(pendingIntent)
            .Build();

        NotificationManagerCompat.From(context)!.Notify(requestCode, notification!);
        return Task.CompletedTask;
    }

    [global::Android.Runtime.Preserve(AllMembers = true)]
    [global::Android.Content.BroadcastReceiver(
        Exported = false,
        Enabled = true,
        Name = "com.example.charitysync.MemberHealthNotificationReceiver")]
    [global::Android.Content.IntentFilter(new[] { "com.example.charitysync.SCHEDULED_NOTIFICATION" })]
    public sealed partial class MemberHealthNotificationReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context? context, Intent? intent)
        {
            if (context is null || intent is null)
            {
                return;
            }

            var title = intent.GetStringExtra(Extras.Title);
            var message = intent.GetStringExtra(Extras.Message);
            var actionUrl = intent.GetStringExtra(Extras.ActionUrl);

            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            new AndroidLocalNotificationService().SendNowAsync(title, message, actionUrl).GetAwaiter().GetResult();
        }
    }
}
#endif
