/*
 * Walks a page's visual tree depth-first and fills in missing accessibility metadata on each
 * VisualElement: an automation id, a semantic description and, for input controls, a semantic
 * hint. Values that are already set are kept. Automation ids are numbered per type in visit order,
 * so they stay stable only while the tree's shape and order stay the same.
 */
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

public sealed class UiAccessibilityService : IUiAccessibilityService
{
    public void Apply(Page page)
    {
        if (page is null)
        {
            return;
        }

        var pageName = page.GetType().Name;
        // Counts run per type name across the whole page, not per parent: the third Entry met
        // anywhere gets 3. The count rises even for elements that already have an id.
        var wellKnownOccurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var element in Enumerate(page))
        {
            var typeName = element.GetType().Name;
            wellKnownOccurrences[typeName] =
                wellKnownOccurrences.GetValueOrDefault(typeName) + 1;

            if (string.IsNullOrWhiteSpace(element.AutomationId))
            {
                element.AutomationId =
                    BuildAutomationId(pageName, typeName, wellKnownOccurrences[typeName]);
            }

            var description = SemanticProperties.GetDescription(element);
            // InferDescription can return empty, for unlisted types or a Label with null text, and
            // then no description is set.
            if (string.IsNullOrWhiteSpace(description))
            {
                description = InferDescription(element);
                if (!string.IsNullOrWhiteSpace(description))
                {
                    SemanticProperties.SetDescription(element, description);
                }
            }

            if (IsKeyboardTarget(element)
                && string.IsNullOrWhiteSpace(SemanticProperties.GetHint(element)))
            {
                // The fallback hint "Enter a value" covers Entry, Editor and SearchBar.
                SemanticProperties.SetHint(element, InferHint(element));
            }
        }
    }

    /// <summary>
    /// For example, page LoginPage, type Entry and occurrence 2 give LoginPage.Entry.2; Sanitize
    /// also strips characters such as the backtick in generic type names.
    /// </summary>
    internal static string BuildAutomationId(string pageName, string typeName, int occurrence)
        => $"{Sanitize(pageName)}.{Sanitize(typeName)}.{occurrence}";

    /// <summary>
    /// Pre-order traversal that yields the root, then each child's subtree in order. Children that
    /// are not VisualElement are skipped together with everything beneath them.
    /// </summary>
    private static IEnumerable<VisualElement> Enumerate(VisualElement root)
    {
        yield return root;
        foreach (var child in ((Microsoft.Maui.IVisualTreeElement)root).GetVisualChildren().OfType<VisualElement>())
        {
            foreach (var descendant in Enumerate(child))
            {
                yield return descendant;
            }
        }
    }

    private static bool IsKeyboardTarget(VisualElement element)
        => element is Button or ImageButton or Entry or Editor or Picker or Switch
            or CheckBox or DatePicker or TimePicker or SearchBar;

    private static string InferDescription(VisualElement element) => element switch
    {
        Button button => button.Text ?? "Action",
        ImageButton => "Image action",
        Entry entry => entry.Placeholder ?? "Text field",
        Editor editor => editor.Placeholder ?? "Multi-line text field",
        Picker picker => picker.Title ?? "Selection field",
        SearchBar searchBar => searchBar.Placeholder ?? "Search",
        Label label => label.Text ?? string.Empty,
        Switch => "Toggle setting",
        CheckBox => "Selection checkbox",
        DatePicker => "Date selection",
        TimePicker => "Time selection",
        _ => string.Empty
    };

    private static string InferHint(VisualElement element) => element switch
    {
        Button or ImageButton => "Activate to perform this action",
        Picker or DatePicker or TimePicker => "Activate to choose a value",
        Switch or CheckBox => "Activate to change this setting",
        _ => "Enter a value"
    };

    private static string Sanitize(string value)
        => new(value.Where(character => char.IsLetterOrDigit(character) || character == '_')
            .ToArray());
}
