using CommunityToolkit.Maui.Views;

namespace CharitySync.Views;

public partial class EventsCalendarView : ContentPage
{
    /// <summary>
    /// View model comes in through the constructor, so the page needs it supplied on creation.
    /// </summary>
    public EventsCalendarView(EventsCalendarViewModel viewModel)
    {
        InitializeComponent();
        // Bindings in the XAML resolve against this view model.
        BindingContext = viewModel;
    }
}
