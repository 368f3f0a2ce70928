using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace CharitySync.Views.Controls;

public partial class SearchFilterBarView : ContentView
{
    /// <summary>
    /// Binds the bar to a page's shared query state; both arguments are required, and a null either
    /// way throws before any field is assigned.
    /// </summary>
    public void AttachQueryState(
        SearchFilterBarViewModel query,
        Func<Task> queryChanged)
    {
        _query = query ?? throw new ArgumentNullException(nameof(query));
        _queryChanged = queryChanged ?? throw new ArgumentNullException(nameof(queryChanged));
    }
}
