/*
 * Renders one treasurer report section as a bordered card with a title, an expand button, a
 * summary/detailed switch and a horizontally scrolling table. The bound TreasurerReportSection
 * drives it: clicks and toggles write back to the section, and each PropertyChanged event calls
 * Refresh, which copies the section's state into the controls and rebuilds the table. The handler
 * is attached on Loaded and on binding-context changes, and detached on Unloaded, with a flag that
 * stops it being attached twice. The grid is rebuilt only when DisplaySection returns a different
 * instance from the one last drawn.
 */
using CharitySync.ViewModels;
using CharitySync.Services;

namespace CharitySync.Views.Controls;

public sealed class TreasurerReportSectionView : ContentView
{
    readonly Label _title;
    readonly Button _expand;
    readonly Switch _details;
    readonly ScrollView _table;
    /// <summary>
    /// The bound section, or null when the binding context is something else.
    /// </summary>
    TreasurerReportSection? _section;
    /// <summary>
    /// DisplaySection instance last drawn into the table, compared by reference to skip rebuilding.
    /// </summary>
    FinancialReportExportSection? _rendered;
    /// <summary>
    /// True while OnSectionChanged is attached to _section, so Loaded and binding-context changes
    /// never attach it twice.
    /// </summary>
    bool _subscribed;

    public TreasurerReportSectionView()
    {
        _title = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        _expand = new Button { MinimumHeightRequest = 44 };
        _details = new Switch();
        _table = new ScrollView { Orientation = ScrollOrientation.Horizontal, HorizontalScrollBarVisibility = ScrollBarVisibility.Always };

        var heading = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 12 };
        heading.Add(_title, 0, 0);
        heading.Add(_expand, 1, 0);
        var switchRow = new HorizontalStackLayout { Spacing = 8, Children = { new Label { Text = "Summary", VerticalOptions = LayoutOptions.Center }, _details, new Label { Text = "Detailed", VerticalOptions = LayoutOptions.Center } } };
        var layout = new VerticalStackLayout { Spacing = 8, Children = { heading, switchRow, _table } };
        var border = new Border { Content = layout, Padding = 12, StrokeThickness = 1 };
        border.SetDynamicResource(Border.StrokeProperty, "ThemeBorderBrush");
        border.SetDynamicResource(BackgroundProperty, "ThemeSurfaceBrush");
        Content = border;
        // Both handlers do nothing until a section is bound; the controls' displayed state is set
        // only in Refresh.
        _expand.Clicked += (_, _) => _section?.ToggleExpandedCommand.Execute(null);
        _details.Toggled += (_, args) => { if (_section is not null) _section.ShowDetails = args.Value; };
        // Attachment follows the visual tree, so an unloaded view stops reacting to section
        // changes.
        Loaded += (_, _) => Subscribe();
        Unloaded += (_, _) => Unsubscribe();
    }

    protected override void OnBindingContextChanged()
    {
        // Detach before the context changes, because afterwards _section already points at the new
        // section and the old handler could no longer be removed.
        Unsubscribe();
        base.OnBindingContextChanged();
        _section = BindingContext as TreasurerReportSection;
        // Cleared so the new section's table is always built, even if it would return the same
        // DisplaySection instance.
        _rendered = null;
        Subscribe();
    }

    void Subscribe()
    {
        if (_section is not null && !_subscribed)
        {
            _section.PropertyChanged += OnSectionChanged;
            _subscribed = true;
        }

        // Refresh runs even when already subscribed, so a reload or rebind always syncs the
        // controls.
        Refresh();
    }

    void Unsubscribe()
    {
        if (_section is not null && _subscribed)
        {
            _section.PropertyChanged -= OnSectionChanged;
        }

        _subscribed = false;
    }

    void OnSectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        Refresh();
    }

    /// <summary>
    /// Copies the section's state into the heading and switch, then rebuilds the table only when
    /// expanded and showing a new DisplaySection. Setting IsToggled here may raise Toggled, which
    /// writes the same value back to ShowDetails.
    /// </summary>
    void Refresh()
    {
        if (_section is null)
        {
            // With no section, only the table is cleared; the title and button keep their last
            // text.
            _table.Content = null;
            return;
        }

        _title.Text = _section.Title;
        _expand.Text = _section.ExpandButtonText;
        _details.IsToggled = _section.ShowDetails;
        // ??= sets each AutomationId only once, so it keeps the first section's key even after a
        // rebind.
        _expand.AutomationId ??= $"FinancialReports.Treasurer.{_section.Key}.Expand";
        _details.AutomationId ??= $"FinancialReports.Treasurer.{_section.Key}.Detail";
        SemanticProperties.SetDescription(_expand, $"{_section.ExpandButtonText} {_section.Title}");
        SemanticProperties.SetDescription(_details, $"Detailed view for {_section.Title}");
        SemanticProperties.SetHint(_details, "On shows detailed rows; off shows a summary. This choice also applies to exports.");
        _table.IsVisible = _section.IsExpanded;
        // Collapsing drops the grid and forgets _rendered, so expanding again always rebuilds.
        if (!_section.IsExpanded)
        {
            _table.Content = null;
            _rendered = null;
            return;
        }

        var section = _section.DisplaySection;
        if (ReferenceEquals(_rendered, section)) return;
        _rendered = section;
        var grid = new Grid { RowSpacing = 1, ColumnSpacing = 1 };
        foreach (var column in section.Columns)
        {
            // Each column is WidthWeight × 140 units wide, never below 140: weight 1.5 gives 210,
            // weight 0.5 gives 140.
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(140, column.WidthWeight * 140))));
        }

        // Row 0 holds the bold column headers; data row i goes to grid row i + 1.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var column = 0; column < section.Columns.Count; column++)
        {
            AddCell(grid, section.Columns[column].Header, 0, column, true, section.Columns[column].Format);
        }

        for (var row = 0; row < section.Rows.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var values = section.Rows[row];
            // A row counts as a summary when its first value is a string containing TOTAL in any
            // case, such as "Grand total" or "Subtotal".
            var summary = values.FirstOrDefault() is string label && label.Contains("TOTAL", StringComparison.OrdinalIgnoreCase);
            for (var column = 0; column < section.Columns.Count; column++)
            {
                // Short rows are padded with null, shown as a dash; values beyond the last column
                // are ignored.
                var value = column < values.Count ? values[column] : null;
                // Summary rows are bold, and every data cell is bold when details are off.
                AddCell(grid, FormatValue(value, section.Columns[column].Format), row + 1, column,
                    summary || !_section.ShowDetails, section.Columns[column].Format);
            }
        }

        // With no rows, one message in grid row 1 spans all columns, or a single column when there
        // are none.
        if (section.Rows.Count == 0)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var empty = new Label { Text = "No activity for the selected period.", Padding = 8 };
            grid.Add(empty, 0, 1);
            Grid.SetColumnSpan(empty, Math.Max(1, section.Columns.Count));
        }

        _table.Content = grid;
    }

    /// <summary>
    /// Turns a cell value into current-culture text: null becomes an em dash, a decimal in a
    /// Currency column becomes two-decimal currency (1234.5 shows as $1,234.50 under en-US), any
    /// DateTime becomes a short date whatever the format, and everything else goes through
    /// Convert.ToString, so 12.50m in an Integer column stays "12.50".
    /// </summary>
    internal static string FormatValue(object? value, FinancialReportCellFormat format)
        => value switch
        {
            null => "—",
            decimal amount when format == FinancialReportCellFormat.Currency => amount.ToString("C2", System.Globalization.CultureInfo.CurrentCulture),
            DateTime date => date.ToString("d", System.Globalization.CultureInfo.CurrentCulture),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty
        };

    /// <summary>
    /// Adds a word-wrapped label at the given column and row; Currency and Integer cells are
    /// end-aligned, and header and bold cells get the subtle surface brush so they stand out from
    /// plain rows.
    /// </summary>
    static void AddCell(Grid grid, string text, int row, int column, bool bold, FinancialReportCellFormat format)
    {
        var label = new Label { Text = text, Padding = 8, FontSize = 13, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = format is FinancialReportCellFormat.Currency or FinancialReportCellFormat.Integer ? TextAlignment.End : TextAlignment.Start };
        label.SetDynamicResource(BackgroundProperty, row == 0 || bold ? "ThemeSurfaceSubtleBrush" : "ThemeSurfaceBrush");
        grid.Add(label, column, row);
    }
}
