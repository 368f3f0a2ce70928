/*
 * A section with a title and a button that shows or hides its body. Content placed in the markup
 * goes to SectionContent, and that view is put into an inner ContentView under the header. Changes
 * to Title, SectionKey and IsExpanded all call RefreshHeader, which updates the label, the button
 * text, the accessibility text and the body's visibility. IsExpanded is two-way, so a click on the
 * button also updates the bound source.
 */
namespace CharitySync.Views.Controls;

[ContentProperty(nameof(SectionContent))]
public sealed class CollapsibleSectionView : ContentView
{
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(
        nameof(Title), typeof(string), typeof(CollapsibleSectionView), string.Empty,
        propertyChanged: (bindable, _, _) => ((CollapsibleSectionView)bindable).RefreshHeader());
    public static readonly BindableProperty SectionKeyProperty = BindableProperty.Create(
        nameof(SectionKey), typeof(string), typeof(CollapsibleSectionView), string.Empty,
        propertyChanged: (bindable, _, _) => ((CollapsibleSectionView)bindable).RefreshHeader());
    public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(
        nameof(IsExpanded), typeof(bool), typeof(CollapsibleSectionView), true,
        BindingMode.TwoWay, propertyChanged: (bindable, _, _) => ((CollapsibleSectionView)bindable).RefreshHeader());
    /// <summary>
    /// The assigned view is placed in _body, so the section's own Content always stays the header
    /// and body stack.
    /// </summary>
    public static readonly BindableProperty SectionContentProperty = BindableProperty.Create(
        nameof(SectionContent), typeof(View), typeof(CollapsibleSectionView),
        propertyChanged: (bindable, _, value) => ((CollapsibleSectionView)bindable)._body.Content = (View?)value);
    private readonly Label _title;
    private readonly Button _toggle;
    private readonly ContentView _body;
    public CollapsibleSectionView()
    {
        _title = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        _toggle = new Button { MinimumHeightRequest = 44 };
        _body = new ContentView();
        _title.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
        SemanticProperties.SetHeadingLevel(_title, SemanticHeadingLevel.Level2);
        _toggle.SetDynamicResource(VisualElement.StyleProperty, "AppSecondaryButtonStyle");
        _toggle.BackgroundColor = Colors.Transparent;
        _toggle.BorderWidth = 0;
        _toggle.CornerRadius = 10;
        _toggle.FontSize = 13;
        _toggle.Padding = new Thickness(12, 6);
        // The click goes through the bindable property, so its changed callback runs RefreshHeader
        // and any two-way binding gets the new value.
        _toggle.Clicked += (_, _) => IsExpanded = !IsExpanded;
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.Add(_title, 0, 0);
        header.Add(_toggle, 1, 0);
        Content = new VerticalStackLayout { Spacing = 12, Children = { header, _body } };
        // RefreshHeader is called here because default values do not fire the property-changed
        // callbacks.
        RefreshHeader();
    }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string SectionKey { get => (string)GetValue(SectionKeyProperty); set => SetValue(SectionKeyProperty, value); }
    public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }
    public View? SectionContent { get => (View?)GetValue(SectionContentProperty); set => SetValue(SectionContentProperty, value); }
    private void RefreshHeader()
    {
        _title.Text = Title;
        _toggle.Text = IsExpanded ? "Collapse" : "Expand";
        // ??= sets the id only once it has a non-null value. A blank key leaves it null, so a key
        // set later still applies. For example, the key Contact gives
        // AccountInformation.Contact.Toggle.
        _toggle.AutomationId ??= string.IsNullOrWhiteSpace(SectionKey) ? null : $"AccountInformation.{SectionKey}.Toggle";
        // The screen-reader text joins the button verb and the title, for example "Expand
        // Donations".
        SemanticProperties.SetDescription(_toggle, $"{_toggle.Text} {Title}");
        SemanticProperties.SetHint(_toggle, IsExpanded ? "Hide this section. Unsaved entries are preserved." : "Show this section.");
        // Collapsing only hides the body, so its views stay in the tree and keep what was typed
        // into them.
        _body.IsVisible = IsExpanded;
    }
}
