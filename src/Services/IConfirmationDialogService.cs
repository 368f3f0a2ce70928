/*
 * Modal prompts: a confirmation that returns a bool, and a choice among given strings that returns
 * a string.
 */
namespace CharitySync.Services;

public interface IConfirmationDialogService
{
    Task<bool> ConfirmAsync(string title, string message, string confirmText = "Continue", string cancelText = "Cancel");
    Task<string> ChooseAsync(string title, string message, string cancelText, params string[] choices);
}
