/*
 * Places a list pane, a splitter and an editor pane in a Grid using one of two layouts, and sets
 * the list width when the splitter is dragged. Apply clears and rebuilds the rows and columns on
 * every call. The modern layout puts the three panes side by side in row 1, with any other child
 * as a header across row 0. The other layout stacks the list above the editor in one column and
 * hides the splitter. Resize reads columns 0 to 2, so it expects the three-column modern layout to
 * be in place already.
 */
using System.Linq;

namespace CharitySync.Views.Controls;

internal static class AdaptiveRecordLayout
{
    public static void Apply(
        Grid root,
        View listPane,
        View splitter,
        View editorPane,
        bool modern,
        View? modernOnlyHeader = null,
        bool editorOpen = true)
    {
        modernOnlyHeader?.SetValue(View.IsVisibleProperty, modern);
        // Setting -1 removes any fixed width that Resize left behind, so the column definitions
        // size the panes again.
        listPane.WidthRequest = -1;
        editorPane.WidthRequest = -1;
        root.ColumnDefinitions.Clear();
        root.RowDefinitions.Clear();

        if (modern)
        {
            splitter.WidthRequest = -1;
            splitter.HeightRequest = -1;
            splitter.Opacity = 1;
            splitter.InputTransparent = false;
            root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // With the editor closed, the splitter and editor columns get zero width and the list
            // fills the row.
            root.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(editorOpen ? 20 : 0)));
            root.ColumnDefinitions.Add(new ColumnDefinition(editorOpen
                ? new GridLength(3, GridUnitType.Star)
                : new GridLength(0)));
            if (editorOpen)
            {
                // An open editor gives a 2:3 star split, so with 1020 units of width the list gets
                // 400 and the editor 600, after the 20-unit splitter.
                root.ColumnDefinitions[0].Width = new GridLength(2, GridUnitType.Star);
            }
            Grid.SetRow(listPane, 1); Grid.SetColumn(listPane, 0);
            Grid.SetRow(splitter, 1); Grid.SetColumn(splitter, 1);
            Grid.SetRow(editorPane, 1); Grid.SetColumn(editorPane, 2);
            // Every other child is treated as header content and placed in row 0 across all three
            // columns.
            foreach (var child in root.Children.OfType<View>().Where(child => child != listPane && child != splitter && child != editorPane))
            {
                Grid.SetRow(child, 0);
                Grid.SetColumn(child, 0);
                Grid.SetColumnSpan(child, 3);
            }
            return;
        }

        // The splitter stays in the Grid but has zero size, is invisible and lets input pass
        // through.
        splitter.WidthRequest = 0;
        splitter.HeightRequest = 0;
        splitter.Opacity = 0;
        splitter.InputTransparent = true;
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Grid.SetRow(listPane, 1); Grid.SetColumn(listPane, 0);
        Grid.SetRow(splitter, 1); Grid.SetColumn(splitter, 0);
        Grid.SetRow(editorPane, 2); Grid.SetColumn(editorPane, 0);
        // Spans are set back to 1 because this layout has only one column.
        Grid.SetColumnSpan(listPane, 1);
        Grid.SetColumnSpan(splitter, 1);
        Grid.SetColumnSpan(editorPane, 1);
        foreach (var child in root.Children.OfType<View>().Where(child => child != listPane && child != splitter && child != editorPane))
        {
            Grid.SetRow(child, 0);
            Grid.SetColumn(child, 0);
            Grid.SetColumnSpan(child, 1);
        }
    }

    public static void Resize(Grid root, View listPane, View editorPane, double requestedListWidth)
    {
        // The splitter's 20 units are taken away first, and the method returns early while the
        // Grid has no positive width yet.
        var available = Math.Max(0, root.Width - 20);
        if (available <= 0) { return; }
        // If available is 1000, minList is 280, minEditor is 360 and maxList is 640. If available
        // is 500, all three limits are 250, so the width is fixed at 250.
        var minList = Math.Min(280, available * .5);
        var minEditor = Math.Min(360, Math.Max(0, available - minList));
        var maxList = Math.Max(minList, available - minEditor);
        var width = Math.Clamp(requestedListWidth, minList, maxList);
        // The list column becomes Auto and follows listPane.WidthRequest, while the star editor
        // column takes the rest.
        root.ColumnDefinitions[0].Width = GridLength.Auto;
        root.ColumnDefinitions[1].Width = new GridLength(20);
        root.ColumnDefinitions[2].Width = GridLength.Star;
        listPane.WidthRequest = width;
        editorPane.WidthRequest = -1;
    }
}
