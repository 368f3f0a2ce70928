/*
 * Lazily caches the bulk CSV column list, keeps a nullable cancellation source for filter
 * debouncing, and builds a data template that stacks five text fields of an admin health check
 * vertically.
 */
using System.Collections.ObjectModel;
using CharitySync.Services;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    private static ReadOnlyCollection<string>? _columns;
    /// <summary>
    /// The first call stores the shared list, and later calls return the same cached reference to
    /// every instance of the view.
    /// </summary>
    private static ReadOnlyCollection<string> GetColumns() => _columns ??= BulkCsvColumns.BulkDataColumns;

    private CancellationTokenSource? _filterDebounceCts;

    /// <summary>
    /// The factory runs once per displayed item, so each item gets its own labels.
    /// </summary>
    private static DataTemplate CreateHealthCheckTemplate() => new(() =>
    {
        var title = new Label();
        // Typed static lambdas bind against the item's properties without capturing outer state.
        title.SetBinding(Label.TextProperty, static (AdminHealthCheck check) => check.Title);

        var state = new Label();
        state.SetBinding(Label.TextProperty, static (AdminHealthCheck check) => check.StateText);

        var summary = new Label();
        summary.SetBinding(Label.TextProperty, static (AdminHealthCheck check) => check.Summary);

        var detail = new Label();
        detail.SetBinding(Label.TextProperty, static (AdminHealthCheck check) => check.Detail);

        var action = new Label();
        action.SetBinding(Label.TextProperty, static (AdminHealthCheck check) => check.RecommendedAction);

        // Child order sets the top-to-bottom display order.
        return new VerticalStackLayout
        {
            Children = { title, state, summary, detail, action }
        };
    });
}
