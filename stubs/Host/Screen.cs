// The screen as text and the typed commands (part of stubs/Host, not CharitySync code): `show`
// prints what the visible page holds; the other commands act on its controls as a user would.
using System.Collections;
using System.Reflection;
using System.Globalization;
using System.Text;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace CharitySync.Host;

public sealed partial class Screen(Window window)
{
    public Page? Page => HostPlatform.VisiblePage(window);

    private Shell? Shell => window.Page as Shell;

    /// <summary>The visible page as text: title, then each visible control with its name.</summary>
    public string Show()
    {
        var text = new StringBuilder();
        var page = Page;
        text.AppendLine($"== {page?.Title} ({page?.GetType().Name}) {Shell?.CurrentState?.Location} ==");
        if (Shell is { } shell)
        {
            if (Shell.GetTitleView(shell) is View titleView)
                Write(text, titleView, 1, "title bar");
            foreach (var item in shell.ToolbarItems.Concat(page?.ToolbarItems ?? []))
                text.AppendLine($"  toolbar {Describe(item)}");
            foreach (var item in MenuItems(shell))
                text.AppendLine($"  menu \"{item.Text}\"{Tag(item)}{(item.IsEnabled ? string.Empty : " (disabled)")}");
            if (shell.FlyoutBehavior == FlyoutBehavior.Flyout && shell.FlyoutHeader is View header)
                Write(text, header, 1, "flyout");
        }
        else
        {
            foreach (var item in page?.ToolbarItems ?? [])
                text.AppendLine($"  toolbar {Describe(item)}");
        }

        if (page is not null)
            Write(text, page, 1, null);
        return text.ToString();
    }

    private void Write(StringBuilder text, Element element, int depth, string? area)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        var line = Line(element);
        if (line is not null)
            text.AppendLine(new string(' ', depth * 2) + (area is null ? string.Empty : area + ": ") + line);
        foreach (var child in Children(element))
            Write(text, child, depth + (line is null ? 0 : 1), area);
    }

    // AutomationId (MAUI gives it the x:Name) or StyleId; the ids MAUI makes up ("Page.Label.3") are no names.
    private static string Name(Element element) =>
        new[] { element.AutomationId, element.StyleId }.FirstOrDefault(id => !string.IsNullOrEmpty(id) && !MadeUpId().IsMatch(id)) ?? string.Empty;

    [System.Text.RegularExpressions.GeneratedRegex(@"^\w+\.\w+\.\d+$")]
    private static partial System.Text.RegularExpressions.Regex MadeUpId();

    private static string Tag(Element element) => Name(element) is { Length: > 0 } name ? $" [{name}]" : string.Empty;

    private static string Describe(ToolbarItem item) => $"\"{item.Text}\"{Tag(item)}{(item.IsEnabled ? string.Empty : " (disabled)")}";

    private static string? Line(Element element) => element switch
    {
        Label label => string.IsNullOrEmpty(label.Text) && label.FormattedText is null ? null
            : $"label{Tag(label)}: {label.Text ?? label.FormattedText?.ToString()}",
        Entry entry => $"entry{Tag(entry)}: \"{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}\" ({entry.Placeholder}){Disabled(entry)}",
        Editor editor => $"editor{Tag(editor)}: \"{editor.Text}\" ({editor.Placeholder}){Disabled(editor)}",
        SearchBar search => $"search{Tag(search)}: \"{search.Text}\" ({search.Placeholder})",
        Picker picker => $"picker{Tag(picker)} {picker.Title}: {(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "-")} of [{string.Join(" | ", picker.Items)}]{Disabled(picker)}",
        DatePicker date => $"date{Tag(date)}: {date.Date:yyyy-MM-dd}",
        TimePicker time => $"time{Tag(time)}: {time.Time}",
        Switch toggle => $"switch{Tag(toggle)}: {(toggle.IsToggled ? "on" : "off")}",
        Slider slider => $"slider{Tag(slider)}: {slider.Value:0.##} ({slider.Minimum:0.##}-{slider.Maximum:0.##}){Disabled(slider)}",
        CheckBox check => $"checkbox{Tag(check)}: {(check.IsChecked ? "[x]" : "[ ]")}",
        RadioButton radio => $"radio{Tag(radio)}: {(radio.IsChecked ? "(o)" : "( )")} {radio.Content}",
        Button button => $"button{Tag(button)}: \"{button.Text}\"{Disabled(button)}",
        ImageButton image => $"button{Tag(image)}: <{SemanticProperties.GetDescription(image) ?? image.Source?.ToString()}>{Disabled(image)}",
        ItemsView => $"list{Tag(element)}: {Items(element).Count} rows",
        WebView web => $"webview{Tag(web)}: {(web.Handler as HostWebViewHandler)?.Text}",
        DrawingView pad => $"drawing{Tag(pad)}: {pad.Lines.Count} lines{Disabled(pad)}",
        _ => null,
    };

    /// <summary>The shell's flyout menu items (MenuItems placed among the shell items).</summary>
    private static IEnumerable<MenuItem> MenuItems(Shell shell) =>
        shell.Items
            .Select(item => item.GetType().GetProperty("MenuItem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(item))
            .OfType<MenuItem>();

    private static string Disabled(VisualElement element) => element.IsEnabled ? string.Empty : " (disabled)";

    private static IEnumerable<Element> Children(Element element)
    {
        if (element is ItemsView)
        {
            var rows = Items(element);
            for (var index = 0; index < rows.Count; index++)
                if (Row(element, rows[index]) is { } row)
                    yield return row;
            yield break;
        }

        if (element is Picker or SearchBar)
            yield break;
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            yield return child;
    }

    private static List<object> Items(Element list) =>
        (list as ItemsView)?.ItemsSource?.Cast<object>().ToList() ?? [];

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Element> Rows = new();

    /// <summary>A list row: the item template filled with the item, parented to the list so its bindings resolve.</summary>
    private static Element? Row(Element list, object item)
    {
        if (Rows.TryGetValue(item, out var existing) && existing.Parent == list)
            return existing;
        var template = (list as ItemsView)?.ItemTemplate;
        if (template is DataTemplateSelector selector)
            template = selector.SelectTemplate(item, list);
        var content = template?.CreateContent();
        var row = content as Element ?? new Label { Text = item.ToString() };
        row.BindingContext = item;
        row.Parent = list;
        Rows.AddOrUpdate(item, row);
        return row;
    }

    private IEnumerable<Element> All()
    {
        var roots = new List<Element>();
        if (Page is { } page) roots.Add(page);
        if (Shell is { } shell)
        {
            if (Shell.GetTitleView(shell) is View title) roots.Add(title);
            if (shell.FlyoutHeader is View header) roots.Add(header);
        }

        foreach (var root in roots)
            foreach (var element in Walk(root))
                yield return element;
    }

    private static IEnumerable<Element> Walk(Element element)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        yield return element;
        foreach (var child in Children(element))
            foreach (var inner in Walk(child))
                yield return inner;
    }

    /// <summary>Finds a control by its name, automation id, text, placeholder or title.</summary>
    private T? Find<T>(string key, Func<T, bool>? accept = null) where T : class
    {
        accept ??= _ => true;
        foreach (var scope in new Element?[] { Page, Shell })
            if (scope?.FindByName(key) is T named && accept(named))
                return named;
        var candidates = All().OfType<T>().Where(accept).ToList();
        return candidates.FirstOrDefault(element => element is Element e && string.Equals(Name(e), key, StringComparison.OrdinalIgnoreCase))
            ?? candidates.FirstOrDefault(element => string.Equals(Text(element), key, StringComparison.OrdinalIgnoreCase))
            ?? candidates.FirstOrDefault(element => Text(element)?.Contains(key, StringComparison.OrdinalIgnoreCase) == true);
    }

    private static string? Text(object element) => element switch
    {
        Button button => button.Text,
        ImageButton image => SemanticProperties.GetDescription(image),
        Label label => label.Text,
        Entry entry => entry.Placeholder,
        Editor editor => editor.Placeholder,
        SearchBar search => search.Placeholder,
        Picker picker => picker.Title,
        RadioButton radio => radio.Content?.ToString(),
        BindableObject described => SemanticProperties.GetDescription(described),
        _ => null,
    };

    /// <summary>Runs one typed command; returns a line to print (or null).</summary>
    public string? Run(string command)
    {
        var parts = command.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return null;
        var rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        switch (parts[0].ToLowerInvariant())
        {
            case "show":
                return Show();
            case "type":
            {
                var (name, text) = Split(rest);
                var input = Find<InputView>(name) ?? (InputView?)Find<SearchBar>(name);
                if (input is null && Find<WebView>(name)?.Handler is HostWebViewHandler web)
                {
                    web.Type(text);
                    return null;
                }
                if (input is null) return $"no text field '{name}'";
                // The whole text is set in one assignment, so TextChanged fires once with the
                // final value. On a device, typing changes Text with each key.
                input.Text = text;
                return null;
            }
            case "enter":
                if (Find<Entry>(rest) is not Entry entry) return $"no entry '{rest}'";
                ((IEntry)entry).Completed();
                return null;
            case "click":
                return Click(rest);
            case "pick":
            {
                var (name, choice) = Split(rest);
                return Pick(name, choice);
            }
            case "select":
            {
                var (name, row) = Split(rest);
                return Select(name, row);
            }
            case "toggle":
                switch (Find<VisualElement>(rest) ?? RowControls(rest, out _)?.FirstOrDefault(element => element is Switch or CheckBox))
                {
                    case Switch toggle: toggle.IsToggled = !toggle.IsToggled; return null;
                    case CheckBox check: check.IsChecked = !check.IsChecked; return null;
                    case RadioButton radio: radio.IsChecked = true; return null;
                    // A list row's check box is named by the label beside it.
                    case Label { Parent: Layout row } when row.Children.OfType<CheckBox>().FirstOrDefault() is { } check: check.IsChecked = !check.IsChecked; return null;
                    default: return $"no switch '{rest}'";
                }
            case "draw":
            {
                // A stroke through the given points (x,y x,y ...), as a finger or pen draws it.
                var (name, points) = Split(rest);
                if (Find<DrawingView>(name) is not DrawingView pad) return $"no drawing pad '{name}'";
                var line = new DrawingLine();
                foreach (var point in points.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(point => point.Split(',')))
                    line.Points.Add(new Microsoft.Maui.Graphics.PointF(float.Parse(point[0], CultureInfo.InvariantCulture), float.Parse(point[1], CultureInfo.InvariantCulture)));
                if (line.Points.Count == 0) return "draw NAME X,Y X,Y...";
                // The platform has laid the pad out on screen; here it covers at least the strokes drawn on it.
                ((IView)pad).Arrange(new Microsoft.Maui.Graphics.Rect(0, 0, Math.Max(pad.Width, line.Points.Max(p => p.X) + pad.LineWidth), Math.Max(pad.Height, line.Points.Max(p => p.Y) + pad.LineWidth)));
                pad.OnDrawingLineCompleted(line);
                return null;
            }
            case "link":
                // The operating system hands the app a link of its URI scheme (a scanned QR code, an NFC tag).
                Application.Current!.SendOnAppLinkRequestReceived(new Uri(rest));
                return null;
            case "go":
                _ = Navigate(() => Shell!.GoToAsync(rest));
                return null;
            case "back":
                // On the root page, SendBackButtonPressed's result is dropped here, so nothing
                // more happens. On Android, a back press the page does not handle leaves the app.
                _ = Navigate(async () =>
                {
                    if (Page?.Navigation.ModalStack.Count > 0 || window.Page?.Navigation.ModalStack.Count > 0)
                        await window.Page!.Navigation.PopModalAsync();
                    else if (Shell?.CurrentItem?.CurrentItem?.Stack.Count > 1)
                        await Shell.GoToAsync("..");
                    else
                        Page?.SendBackButtonPressed();
                });
                return null;
            default:
                return "commands: show, type NAME TEXT, enter NAME, click NAME|TEXT|LIST ROW TEXT, pick NAME ITEM|NUMBER, select LIST ROW, toggle NAME|LIST ROW, draw NAME X,Y X,Y..., link URI, go ROUTE, back, quit";
        }
    }

    private static async Task Navigate(Func<Task> navigation)
    {
        try { await navigation(); }
        catch (Exception error) { HostConsole.Report("Navigation", error.Message); }
    }

    private static (string Name, string Value) Split(string text)
    {
        if (text.StartsWith('"'))
        {
            var end = text.IndexOf('"', 1);
            if (end > 0)
                return (text[1..end], text[(end + 1)..].Trim());
        }

        var parts = text.Split(' ', 2);
        return (parts[0], parts.Length > 1 ? parts[1] : string.Empty);
    }

    private string? Click(string key)
    {
        foreach (var scope in new Element?[] { Page, Shell })
            if (scope is Page owner)
                foreach (var item in owner.ToolbarItems.Cast<MenuItem>().Concat(owner is Shell shell ? MenuItems(shell) : []))
                    if (string.Equals(item.Text, key, StringComparison.OrdinalIgnoreCase) || string.Equals(Name(item), key, StringComparison.OrdinalIgnoreCase)
                        || ReferenceEquals(owner.FindByName(key), item))
                    {
                        if (!item.IsEnabled) return $"'{key}' is disabled";
                        ((IMenuItemController)item).Activate();
                        return null;
                    }

        var row = RowControls(key, out var text);
        var target = row is null ? Find<VisualElement>(key, element => Tappable(element) is not null)
            : row.FirstOrDefault(element => Tappable(element) is not null && string.Equals(Text(element) ?? Name(element), text, StringComparison.OrdinalIgnoreCase));
        switch (Tappable(target))
        {
            case null:
                return $"nothing to click named '{key}'";
            case { IsEnabled: false }:
                return $"'{key}' is disabled";
            case IButton button:
                button.Pressed();
                button.Released();
                button.Clicked();
                return null;
            case CheckBox check:
                check.IsChecked = !check.IsChecked;
                return null;
            case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap:
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(tap, [view, null]);
                return null;
            default:
                return $"'{key}' cannot be clicked";
        }
    }

    /// <summary>"LIST ROW [TEXT]": the controls in that row of the list (else null), and the TEXT.</summary>
    private IEnumerable<VisualElement>? RowControls(string key, out string text)
    {
        var parts = key.Split(' ', 3);
        text = parts.Length == 3 ? parts[2] : string.Empty;
        return parts.Length >= 2 && int.TryParse(parts[1], out var number) && Find<ItemsView>(parts[0]) is { } list && number >= 1 && number <= Items(list).Count
            ? Walk(Row(list, Items(list)[number - 1])!).OfType<VisualElement>() : null;
    }

    /// <summary>The control a click on this element reaches: itself, or the tappable card or button around it.</summary>
    private static VisualElement? Tappable(VisualElement? element)
    {
        for (var container = element; container is not null; container = container.Parent as VisualElement)
            if (container is IButton or CheckBox || container is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                return container;
        return null;
    }

    private string? Pick(string name, string choice)
    {
        switch (Find<View>(name))
        {
            case Picker picker:
            {
                var index = int.TryParse(choice, out var number) && number >= 1 && number <= picker.Items.Count
                    ? number - 1
                    : picker.Items.IndexOf(picker.Items.FirstOrDefault(item => string.Equals(item, choice, StringComparison.OrdinalIgnoreCase)) ?? "\0");
                if (index < 0) return $"'{choice}' is not in {name}";
                picker.SelectedIndex = index;
                return null;
            }
            case DatePicker date when DateTime.TryParse(choice, out var day):
                date.Date = day;
                return null;
            case TimePicker time when TimeSpan.TryParse(choice, out var clock):
                time.Time = clock;
                return null;
            case Slider slider when double.TryParse(choice, System.Globalization.CultureInfo.InvariantCulture, out var value):
                slider.Value = value;
                return null;
            default:
                return $"no picker '{name}' for '{choice}'";
        }
    }

    private string? Select(string name, string row)
    {
        var list = Find<View>(name) as Element;
        if (list is not ItemsView)
            list = All().FirstOrDefault(element => element is ItemsView && string.Equals(Name(element), name, StringComparison.OrdinalIgnoreCase));
        if (list is null) return $"no list '{name}'";
        var items = Items(list);
        var item = int.TryParse(row, out var number) && number >= 1 && number <= items.Count
            ? items[number - 1]
            : items.FirstOrDefault(candidate => Walk(Row(list, candidate)!).Any(element => Line(element)?.Contains(row, StringComparison.OrdinalIgnoreCase) == true));
        if (item is null) return $"no row '{row}' in {name}";
        switch (list)
        {
            case SelectableItemsView selectable when selectable.SelectionMode == SelectionMode.Multiple:
                // The selection becomes only this row. On a device, a tap on a list in Multiple
                // mode adds that row to the rows already selected, or removes it from them.
                selectable.SelectedItems = [item];
                break;
            case SelectableItemsView selectable:
                selectable.SelectedItem = item;
                break;
            default:
                return $"{name} does not select rows";
        }

        return null;
    }
}
