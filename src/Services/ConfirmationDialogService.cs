/*
 * Shows prompts on the main thread against the page in AppPage.Current and throws
 * InvalidOperationException when no page is active, so callers must handle that failure as well as
 * the user's answer.
 */
namespace CharitySync.Services;

/// <summary>Shows confirmation and choice prompts on the active MAUI page.</summary>
public sealed class ConfirmationDialogService : IConfirmationDialogService
{
    public Task<bool> ConfirmAsync(string title, string message, string confirmText = "Continue", string cancelText = "Cancel")
        => MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = AppPage.Current ?? throw new InvalidOperationException("No active page is available.");
            return await page.DisplayAlertAsync(title, message, confirmText, cancelText);
        });

    public Task<string?> ChooseAsync(string title, string? message, string cancelText, params string[] choices)
        => MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = AppPage.Current ?? throw new InvalidOperationException("No active page is available.");
            // An empty or whitespace message leaves only the title as the prompt; otherwise a
            // blank line separates title and message.
            var prompt = string.IsNullOrWhiteSpace(message) ? title : $"{title}\n\n{message}";
            var selected = await page.DisplayActionSheetAsync(prompt, cancelText, null, choices);
            // Picking the cancel button maps to null, so a choice whose text exactly equals
            // cancelText is also reported as cancelled.
            return string.Equals(selected, cancelText, StringComparison.Ordinal) ? null : selected;
        });
}
