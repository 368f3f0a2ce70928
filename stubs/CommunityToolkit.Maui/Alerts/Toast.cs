// Stand-in for CommunityToolkit.Maui, which is not served here: a toast prints its text to the console.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Alerts;

public class Toast : IToast
{
    public string Text { get; private init; } = string.Empty;

    public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) =>
        new Toast { Text = message };

    public Task Show(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        Console.WriteLine($"Toast: {Text}");
        return Task.CompletedTask;
    }
}
