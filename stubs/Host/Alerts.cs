// Alerts, action sheets and prompts as text (part of stubs/Host, not CharitySync code): printed,
// with the answer taken at the prompt.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace CharitySync.Host;

internal static class Alerts
{
    public static async Task<bool> AlertAsync(Page page, AlertArguments alert)
    {
        HostConsole.Report("Alert", $"{alert.Title}: {alert.Message}");
        // Without an accept button, this stub returns false at once, whereas MAUI waits until the
        // alert is dismissed.
        if (alert.Accept is null)
        {
            HostConsole.Report("Alert", $"({alert.Cancel}) closed");
            return false;
        }

        var answer = await HostConsole.AskAsync($"1 = {alert.Accept}, 2 = {alert.Cancel}");
        return answer?.Trim() == "1" || string.Equals(answer?.Trim(), alert.Accept, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<string?> ActionSheetAsync(Page page, ActionSheetArguments sheet)
    {
        var choices = new List<string>();
        if (sheet.Destruction is not null) choices.Add(sheet.Destruction);
        choices.AddRange(sheet.Buttons ?? []);
        HostConsole.Report("Choose", sheet.Title ?? string.Empty);
        for (var index = 0; index < choices.Count; index++)
            HostConsole.Report("Choose", $"{index + 1} = {choices[index]}");
        var answer = (await HostConsole.AskAsync($"number or text of a choice; nothing = {sheet.Cancel ?? "cancel"}"))?.Trim();
        if (int.TryParse(answer, out var number) && number >= 1 && number <= choices.Count)
            return choices[number - 1];
        return choices.FirstOrDefault(choice => string.Equals(choice, answer, StringComparison.OrdinalIgnoreCase)) ?? sheet.Cancel;
    }

    public static async Task<string?> PromptAsync(Page page, PromptArguments prompt)
    {
        HostConsole.Report("Prompt", $"{prompt.Title}: {prompt.Message}");
        // MaxLength is ignored, so a longer answer is kept whole, unlike MAUI's prompt entry,
        // which stops at that length.
        var answer = await HostConsole.AskAsync($"type the text ({prompt.Accept}); a line with only ! = {prompt.Cancel}"
            + (string.IsNullOrEmpty(prompt.InitialValue) ? string.Empty : $"; current: {prompt.InitialValue}"));
        return answer is null || answer == "!" ? null : answer;
    }
}
