/*
 * Adds a bindable IsVisible flag to a toolbar item by adding it to, or removing it from, its
 * parent page's ToolbarItems collection. A change to the flag or to the parent calls
 * ApplyVisibilityAsync. That method records the page, then queues ApplyCore on the page's
 * dispatcher, or on the main thread if the page has none. ApplyCore compares the flag with the
 * item's current membership in the collection, so repeating a call changes nothing.
 */
using Microsoft.Maui.Controls;
using System.Threading.Tasks;

namespace CharitySync.Controls;

public class BindableToolbarItem : ToolbarItem
{
    public static readonly BindableProperty IsVisibleProperty =
        BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(BindableToolbarItem), true,
            BindingMode.OneWay, propertyChanged: OnIsVisibleChanged);

    public bool IsVisible
    {
        get => (bool)GetValue(IsVisibleProperty);
        set => SetValue(IsVisibleProperty, value);
    }

    private Page? _parentPage;
    private bool _applying;

    protected override void OnParentSet()
    {
        base.OnParentSet();

        if (Parent is Page page)
        {
            // A repeat notification for the page already held returns here, so it queues no second
            // update.
            if (ReferenceEquals(_parentPage, page))
                return;

            _parentPage = page;
            _ = ApplyVisibilityAsync();
        }
        else if (_parentPage is not null)
        {
            _parentPage = null;
            _ = ApplyVisibilityAsync();
        }
    }

    private static void OnIsVisibleChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (Equals(oldValue, newValue))
            return;

        if (bindable is BindableToolbarItem item)
            _ = item.ApplyVisibilityAsync();
    }

    private async Task ApplyVisibilityAsync()
    {
        // While the flag is set, further calls return at once instead of queuing another
        // ApplyCore.
        if (_applying)
            return;

        _parentPage ??= Parent as Page;
        var page = _parentPage;
        if (page is null)
            return;

        _applying = true;
        try
        {
            var dispatcher = page.Dispatcher;
            if (dispatcher is not null)
            {
                dispatcher.Dispatch(() => ApplyCore(page));
            }
            else
            {
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => ApplyCore(page));
            }

            // Yielding keeps the guard set until the continuation resumes, after the dispatch has
            // been queued.
            await Task.Yield();
        }
        finally
        {
            _applying = false;
        }
    }

    private void ApplyCore(Page page)
    {
        // Add and Remove run only when membership differs from IsVisible, so the item is never
        // added twice.
        var inToolbar = page.ToolbarItems.Contains(this);

        if (IsVisible)
        {
            if (!inToolbar)
                page.ToolbarItems.Add(this);
        }
        else if (inToolbar)
        {
            page.ToolbarItems.Remove(this);
        }
    }
}
