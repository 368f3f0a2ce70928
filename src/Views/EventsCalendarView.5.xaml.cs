using CharitySync.ViewModels;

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
        // The XAML hosts the parts the page builds in code.
        ToolbarHost.Content = DeviceInfo.Idiom == DeviceIdiom.Phone ? CreateNarrowToolbar() : CreateWideToolbar();
        StatusHost.Content = CreateStatusArea();
        EditorHost.Content = CreateEditorPanel();
        EditorActionsHost.Content = CreateEditorActions();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await ((EventsCalendarViewModel)BindingContext).LoadAsync();
    }
}
