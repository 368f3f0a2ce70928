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

    // Set while the recurrence picker is open: closing it shows this page again, and the reload
    // would then put the selected event's saved recurrence back over the one just chosen.
    private bool _choosingRecurrence;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_choosingRecurrence)
        {
            _choosingRecurrence = false;
            return;
        }
        await ((EventsCalendarViewModel)BindingContext).LoadAsync();
    }

    /// <summary>
    /// Opens the recurrence picker on the editor's schedule and end, and sets both from what it returns.
    /// </summary>
    private async void OnChooseRecurrenceClicked(object? sender, EventArgs e)
    {
        var viewModel = (EventsCalendarViewModel)BindingContext;
        var picker = new CronSchedulePicker
        {
            RecurrenceStartDate = viewModel.EditorDate,
            InitialEndMode = viewModel.EditorRecurrenceEndMode,
            InitialEndDate = viewModel.EditorRecurrenceEndDate,
            InitialOccurrenceCount = viewModel.EditorRecurrenceOccurrenceCount
        };
        // The picker reads the schedule it starts from out of its title ("Weekly:0 0 10 ? * FRI *").
        if (!string.IsNullOrWhiteSpace(viewModel.EditorRecurrenceDaysOfWeek))
            picker.Title = viewModel.EditorRecurrenceDaysOfWeek;
        _choosingRecurrence = true;
        await Navigation.PushModalAsync(picker, false);
        if (await picker.GetResultAsync() is not { } schedule)
            return;
        // A one-time schedule ("None/Date/...") has no type before a colon.
        viewModel.EditorRecurrenceType = schedule.Contains(':') ? schedule[..schedule.IndexOf(':')] : "None";
        viewModel.EditorRecurrenceDaysOfWeek = schedule;
        viewModel.EditorRecurrenceEndMode = picker.SelectedEndMode;
        viewModel.EditorRecurrenceEndDate = picker.SelectedEndDate ?? viewModel.EditorRecurrenceEndDate;
        viewModel.EditorRecurrenceOccurrenceCount = picker.SelectedOccurrenceCount ?? 0;
    }
}
