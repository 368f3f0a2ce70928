/*
 * A reusable search bar whose bindable properties let a page supply the query text, placeholder,
 * search and clear commands and a button colour. The search handler runs the bound search command
 * with the current query. If a page has called AttachQueryState, the handler then copies the text
 * into that view model and awaits the page's reload callback. Clearing empties the query and then
 * runs the clear command, or falls back to the search path.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views.Controls;

public partial class SearchFilterBarView : ContentView
{
    /// <summary>
    /// Two-way by default, so text typed into the bar flows back to the bound source without the
    /// page setting the mode.
    /// </summary>
    public static readonly BindableProperty QueryProperty = BindableProperty.Create(
        nameof(Query), typeof(string), typeof(SearchFilterBarView), string.Empty, BindingMode.TwoWay);
    public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(
        nameof(Placeholder), typeof(string), typeof(SearchFilterBarView), string.Empty);
    public static readonly BindableProperty SearchCommandProperty = BindableProperty.Create(
        nameof(SearchCommand), typeof(ICommand), typeof(SearchFilterBarView));
    public static readonly BindableProperty ClearCommandProperty = BindableProperty.Create(
        nameof(ClearCommand), typeof(ICommand), typeof(SearchFilterBarView));
    /// <summary>
    /// The change callback pushes each new colour straight onto SearchButton's background, and a
    /// null value resets it.
    /// </summary>
    public static readonly BindableProperty AccentColorProperty = BindableProperty.Create(
        nameof(AccentColor), typeof(Color), typeof(SearchFilterBarView), null,
        propertyChanged: (bindable, _, value) => ((SearchFilterBarView)bindable).SearchButton.BackgroundColor = (Color?)value);

    /// <summary>
    /// Stays null until AttachQueryState runs; the search handler needs both fields set before it
    /// updates the view model.
    /// </summary>
    private SearchFilterBarViewModel? _query;
    private Func<Task>? _queryChanged;

    public SearchFilterBarView()
    {
        InitializeComponent();
    }

    public string Query { get => (string)GetValue(QueryProperty); set => SetValue(QueryProperty, value); }
    public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
    public ICommand? SearchCommand { get => (ICommand?)GetValue(SearchCommandProperty); set => SetValue(SearchCommandProperty, value); }
    public ICommand? ClearCommand { get => (ICommand?)GetValue(ClearCommandProperty); set => SetValue(ClearCommandProperty, value); }
    public Color? AccentColor { get => (Color?)GetValue(AccentColorProperty); set => SetValue(AccentColorProperty, value); }

    public void AttachQueryState(
        SearchFilterBarViewModel query,
        Func<Task> queryChanged)
    {
        _query = query ?? throw new ArgumentNullException(nameof(query));
        _queryChanged = queryChanged ?? throw new ArgumentNullException(nameof(queryChanged));
    }

    /// <summary>
    /// Runs the page's search command, or, for a page that attached its query state, stores the
    /// text there and lets the page reload.
    /// </summary>
    private async void OnSearchRequested(object? sender, EventArgs e)
    {
        // Comparing with true covers both an unbound command (null) and one that refuses the
        // query.
        if (SearchCommand?.CanExecute(Query) == true)
            SearchCommand.Execute(Query);
        // This runs in addition to the command, not instead of it, so a page may use either path
        // or both.
        if (_query is not null && _queryChanged is not null)
        {
            // A null Query is stored as an empty string.
            _query.Query = Query ?? string.Empty;
            await _queryChanged();
        }
    }

    private async void OnClearRequested(object? sender, EventArgs e)
    {
        // Emptied first, so the fallback search below sees an empty query and an attached page
        // reloads without a filter.
        Query = string.Empty;
        if (ClearCommand?.CanExecute(null) == true)
            ClearCommand.Execute(null);
        else
            OnSearchRequested(sender, e);
    }
}
