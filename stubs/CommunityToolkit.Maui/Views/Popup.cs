// Stand-in for CommunityToolkit.Maui, which is not served here: with no screen, a shown popup is only
// awaited; Close(result) ends the wait with its result.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Views;

public class Popup : ContentView
{
    readonly TaskCompletionSource<object?> result = new();

    public Size Size { get; set; }

    public Task<object?> Result => result.Task;

    public void Close(object? result = null) => this.result.TrySetResult(result);
}

public static class PopupExtensions
{
    public static async Task<object?> ShowPopupAsync(this Page page, Popup popup, CancellationToken token = default)
    {
        popup.Parent = page;
        try { return await popup.Result.WaitAsync(token); }
        finally { popup.Parent = null; }
    }
}
