// Stand-in for CommunityToolkit.Maui, which is not served here: a header that shows or hides its content.
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Views;

/// <summary>
/// Unlike the toolkit's Expander, this stub has no ExpandedChanged event, Command or Direction, and
/// toggling only rebuilds the stacked header and content.
/// </summary>
public class Expander : ContentView
{
    public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(
        nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay,
        propertyChanged: (bindable, _, _) => ((Expander)bindable).ShowParts());

    readonly VerticalStackLayout body = [];
    View? header, content;

    public Expander() => base.Content = body;

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    // A tap on the header toggles IsExpanded.
    public View? Header
    {
        get => header;
        set
        {
            header = value;
            value?.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => IsExpanded = !IsExpanded) });
            ShowParts();
        }
    }

    public new View? Content
    {
        get => content;
        set { content = value; ShowParts(); }
    }

    void ShowParts()
    {
        body.Clear();
        if (header is not null) body.Add(header);
        if (content is not null && IsExpanded) body.Add(content);
    }
}
