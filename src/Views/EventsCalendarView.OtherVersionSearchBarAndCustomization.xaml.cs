/*
 * Adds a search and filter bar to the calendar page, answers double taps on day markers, builds
 * the calendar customization popup in code, and handles the edit-event dialog's buttons.
 * SetupSearchBar creates the bar, binds its category and status lists, subscribes to its search
 * and clear requests, and adds it to the page's root grid. TeardownSearchBar removes those
 * subscriptions, so it must run after SetupSearchBar. Search, clear, filter toggles, the date
 * picker and the day-count buttons all forward to commands or properties on the page's view model,
 * which holds the shared state.
 */
using System.ComponentModel;
using CharitySync.ViewModels;
using DataServices.Services;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Storage;

namespace CharitySync.Views;

public partial class EventsCalendarView : ContentPage
{
    /// <summary>
    /// Builds the search bar, binds its filter lists and subscribes to its requests before adding
    /// it to the page, so it must run before TeardownSearchBar.
    /// </summary>
    partial void SetupSearchBar()
    {
        _searchFilterBar = new SearchFilterBarView
        {
            Placeholder = "Search events by title, description or location..."
        };

        // Each bindable layout generates one child per item in the view model's category and
        // status collections.
        BindableLayout.SetItemsSource(_searchFilterBar.CategoryFilters, _searchFilterBar.ViewModel.EventCategories);
        BindableLayout.SetItemsSource(_searchFilterBar.StatusFilters, _searchFilterBar.ViewModel.EventStatuses);

        // The bar's view model raises these events, and the page turns them into calls to its own
        // view model's commands.
        _searchFilterBar.ViewModel.SearchRequested += OnSearchRequestedAsync;
        _searchFilterBar.ViewModel.ClearRequested += OnClearRequestedAsync;

        // Insert search bar at top
        _searchFilterBar.Margin = new Thickness(0, 0, 0, 8);
        ((Grid)Content).Children.Add(_searchFilterBar);
        // Content is cast to Grid, so the page's root content must be a Grid or this throws. The
        // bar goes in row 0 next to anything else already there, and because it is added last it
        // draws above earlier children in that row.
        Grid.SetRow(_searchFilterBar, 0);
    } // end SetupSearchBar

    partial void TeardownSearchBar()
    {
        // Unsubscribing needs the same method groups that SetupSearchBar attached. The method
        // reads _searchFilterBar, so SetupSearchBar must already have run.
        _searchFilterBar.ViewModel.SearchRequested -= OnSearchRequestedAsync;
        _searchFilterBar.ViewModel.ClearRequested -= OnClearRequestedAsync;
    } // end TeardownSearchBar

    partial void OnHasActiveFilterChanged()
    {
        // The colour change is marshalled to the UI thread, whatever thread raised the filter
        // change.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The toolbar button turns orange while any filter is active and becomes transparent
            // when none is.
            CustomizationToolbarButton.BackgroundColor = _viewModel.HasActiveFilter ? Colors.Orange : Colors.Transparent;
        });
    } // end OnHasActiveFilterChanged

    private async Task OnSearchRequestedAsync()
    {
        // Returning the command's task lets whoever raised the event await the whole search.
        await _viewModel.SearchCommand.ExecuteAsync(null);
    } // end OnSearchRequestedAsync

    private async Task OnClearRequestedAsync()
    {
        await _viewModel.ClearFilterCommand.ExecuteAsync(null);
    } // end OnClearRequestedAsync

    /// <summary>
    /// Routes a double-tapped marker by the keys in its extension properties. A CalendarEventItem
    /// under "Event" comes before "Type", and a marker with no properties does nothing. For
    /// example, Type "Birthday" with a Guid under "UserId" opens that profile, while Type
    /// "Conference" shows the toast "Conference day.".
    /// </summary>
    private void DayView_IndicatorDayDoubleTapped(object? sender, IndicatorDay e)
    {
        if (e.ExtensionProperties != null && e.ExtensionProperties.TryGetValue("Event", out object? value) && value is CalendarEventItem ev)
        {
            // The async lambda runs as a fire-and-forget action, so the handler returns before the
            // details command finishes.
            MainThread.BeginInvokeOnMainThread(async () => 
            {
                await _viewModel.OpenEventDetailsCommand.ExecuteAsync(ev);
            });
        }
        else if (e.ExtensionProperties != null && e.ExtensionProperties.TryGetValue("Type", out object? typeVal) && typeVal is string type)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // A birthday opens a profile only when "UserId" holds a Guid. Otherwise it falls
                // through to the toast and shows "Birthday day.".
                if (type == "Birthday" && e.ExtensionProperties.TryGetValue("UserId", out object? userVal) && userVal is Guid uid)
                {
                    await _viewModel.OpenUserProfileCommand.ExecuteAsync(uid);
                }
                else
                {
                    // Known types get fixed text, and any other type name is echoed back with "
                    // day." added.
                    string message = type switch
                    {
                        "Shift" => "This is a staff shift.",
                        "Holiday" => "Institutional Holiday.",
                        _ => $"{type} day."
                    };
                    await Toast.Make(message, ToastDuration.Short).Show();
                }
            });
        }
    } // end DayView_IndicatorDayDoubleTapped

    #region Define and Implement Calendar Customization Popup View
    /// <summary>
    /// Popup content built entirely in its constructor. It reads and writes the
    /// EventsCalendarViewModel it is given, through commands, bindings and checkbox handlers.
    /// </summary>
    public class CalendarCustomizationView : ContentView
    {
        public CalendarCustomizationView(EventsCalendarViewModel vm)
        {
            // Set first so the path bindings made later in Event(), on SelectedDate and
            // VisibleDaysText, resolve against this view model through inherited BindingContext.
            BindingContext = vm;

            // Row 0 sizes to the header and row 1 takes the rest for the options.
            var rootGrid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                }
            };

            #region Header Bar
            // The empty star column 0 takes the spare width, which pushes the three buttons in
            // columns 1 to 3 to the right edge.
            var header = new Grid
            {
                Padding = new Thickness(16, 16),
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };

            // Apply and Close send EventCalendarFilter.None to the same command, so the view model
            // sees the same parameter for each; Clear runs the clear command.
            var clearButton = new Button
            {
                Text = "Clear",
                CommandParameter = EventCalendarFilter.None,
                Command = vm.ClearFilterCommand
            };
            var applyButton = new Button
            {
                Text = "Apply",
                CommandParameter = EventCalendarFilter.None,
                Command = vm.ApplyFilterCommand
            };
            // Its text is a glyph from the "MaterialR" icon font. The left margin separates it
            // from Apply.
            var closeButton = new Button
            {
                Margin = new Thickness(16, 0, 0, 0),
                Text = Core.Constants.Symbols.CANCEL,
                FontFamily = "MaterialR",
                Padding = new Thickness(12, 4),
                FontSize = 18,
                CommandParameter = EventCalendarFilter.None,
                Command = vm.ApplyFilterCommand
            };

            // Add(view, column) leaves each button in row 0 of the header.
            header.Add(clearButton, 1);
            header.Add(applyButton, 2);
            header.Add(closeButton, 3);
            #endregion

            #region Create and organize customization view layout
            // Stacks the filter block, a divider and the date block with 9 units between them.
            var rootView = new VerticalStackLayout
            {
                Padding = new Thickness(16, 0, 16, 16),
                Margin = new Thickness(0, 0, 0, 90),
                Spacing = 9
            };

            // filterLayout takes the "Filter by" heading and the checkbox grid; dateLayout takes
            // the group heading and the anchor and duration block.
            Grid filterLayout = new() { RowDefinitions = { new RowDefinition(), new RowDefinition(), new RowDefinition(), new RowDefinition() } };
            Grid dateLayout = new() { RowDefinitions = { new RowDefinition(), new RowDefinition() } };

            // Each local function returns a new Grid whose heading label sits in row 0.
            Grid Filter()
            {
                Grid block = new Grid { RowDefinitions = { new RowDefinition(), new RowDefinition() } };
                block.Children.Add(new Label { Text = "Filter by", FontAttributes = FontAttributes.Bold });
                // Children[0] is the label just added, so the row is set by child index, which
                // depends on the order children were added.
                Grid.SetRow(block.Children[0], 0);
                return block;
            } // end Filter

            Grid BoundToGroup()
            {
                Grid block = new Grid { RowDefinitions = { new RowDefinition(), new RowDefinition() } };
                block.Children.Add(new Label { Text = "Bound To Group", FontAttributes = FontAttributes.Bold });
                Grid.SetRow(block.Children[0], 0);
                return block;
            } // end BoundToGroup

            Grid Event()
            {
                Grid block = new Grid { RowDefinitions = { new RowDefinition(), new RowDefinition(), new RowDefinition(), new RowDefinition() } };

                var anchorText = new Label
                {
                    Text = "Anchor Date",
                    FontAttributes = FontAttributes.Bold,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                var anchorDatePicker = new DatePicker()
                {
                    HorizontalOptions = LayoutOptions.Start
                };
                // DatePicker.Date binds two-way by default, so picking a date writes back to
                // SelectedDate.
                anchorDatePicker.SetBinding(DatePicker.DateProperty, nameof(EventsCalendarViewModel.SelectedDate));
                var anchorLayout = new VerticalStackLayout
                {
                    Spacing = 2,
                    Margin = new Thickness(0, 0, 0, 16),
                    Children = { anchorText, anchorDatePicker }
                };

                var durationText = new Label
                {
                    Text = "Days to display",
                    FontAttributes = FontAttributes.Bold,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                // Star, auto and star columns push the minus and plus buttons to the outer edges
                // and keep the count label centred between them.
                var durationSwitch = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() } };
                var fewerButton = new Button
                {
                    Text = "-",
                    Command = vm.DecreaseGridVisibleDaysCommand,
                    HorizontalOptions = LayoutOptions.Start,
                    WidthRequest = 48
                };
                // The literal text holds only until the binding below supplies VisibleDaysText
                // from the view model.
                var controlText = new Label
                {
                    Text = "365",
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                controlText.SetBinding(Label.TextProperty, nameof(EventsCalendarViewModel.VisibleDaysText));
                var moreButton = new Button
                {
                    Text = "+",
                    Command = vm.IncreaseGridVisibleDaysCommand,
                    HorizontalOptions = LayoutOptions.End,
                    WidthRequest = 48
                };
                durationSwitch.Add(fewerButton, 0);
                durationSwitch.Add(controlText, 1);
                durationSwitch.Add(moreButton, 2);

                // Each SetRow uses the child index, so the three Add calls must stay in this order
                // or the rows go to the wrong children.
                block.Children.Add(anchorLayout);
                Grid.SetRow(block.Children[0], 0);
                block.Children.Add(durationText);
                Grid.SetRow(block.Children[1], 1);
                block.Children.Add(durationSwitch);
                Grid.SetRow(block.Children[2], 2);

                return block;
            } // end Event

            #region Filter Block
            // Each box starts from the view model's value at construction, and after that state
            // flows from box to view model through the handlers below.
            var showCompleted = new CheckBox { IsChecked = vm.ShowCompleted };
            var showUpcoming = new CheckBox { IsChecked = vm.ShowUpcoming };
            var showAttendance = new CheckBox { IsChecked = vm.ShowAttendance };
            var showBirthdays = new CheckBox { IsChecked = vm.ShowBirthdays };
            var showShifts = new CheckBox { IsChecked = vm.ShowShifts };
            var showHolidays = new CheckBox { IsChecked = vm.ShowHolidays };
            var showAssignments = new CheckBox { IsChecked = vm.ShowAssignments };
            // e.Value is the box's new checked state.
            showCompleted.CheckedChanged += (s, e) => vm.ShowCompleted = e.Value;
            showUpcoming.CheckedChanged += (s, e) => vm.ShowUpcoming = e.Value;
            showAttendance.CheckedChanged += (s, e) => vm.ShowAttendance = e.Value;
            showBirthdays.CheckedChanged += (s, e) => vm.ShowBirthdays = e.Value;
            showShifts.CheckedChanged += (s, e) => vm.ShowShifts = e.Value;
            showHolidays.CheckedChanged += (s, e) => vm.ShowHolidays = e.Value;
            showAssignments.CheckedChanged += (s, e) => vm.ShowAssignments = e.Value;

            // Three stacks spread the toggles over three columns, and each entry pairs a checkbox
            // with its label in a small grid.
            var column1 = new VerticalStackLayout
            {
                Children =
                {
                    new Grid { ColumnDefinitions = { new ColumnDefinition { Width = 36 }, new ColumnDefinition() },
                    Children =
                    {
                        showCompleted, new Label { Text = "Show Completed", VerticalTextAlignment = TextAlignment.Center },
                    } },
                    new Grid { ColumnDefinitions = { new ColumnDefinition { Width = 36 }, new ColumnDefinition() },
                    Children =
                    {
                        showUpcoming, new Label { Text = "Show Upcoming", VerticalTextAlignment = TextAlignment.Center },
                    } },
                    new Grid { ColumnDefinitions = { new ColumnDefinition { Width = 36 }, new ColumnDefinition() },
                    Children =
                    {
                        showHolidays, new Label { Text = "Show Holidays", VerticalTextAlignment = TextAlignment.Center },
                    } }
                }
            };
            var column2 = new VerticalStackLayout
            {
                Children =
                {
                    new Grid { ColumnDefinitions = { new ColumnDefinition { Width = 36 }, new ColumnDefinition() },
                    Children =
                    {
                        showAssignments, new Label { Text = "Show Assignments", VerticalTextAlignment = TextAlignment.Center },
                    } },
                    new Grid { ColumnDefinitions = { new ColumnDefinition { Width = 36 }, new ColumnDefinition() },
                    Children =
                    {
                        showAttendance, new Label { Text = "Show Attendance", VerticalTextAlignment = TextAlignment.Center },
                    } },
                    new Grid { ColumnDefinitions = { new ColumnDefinition { Width = 36 }, new ColumnDefinition() },
                    Children =
                    {
                        showShifts, new Label { Text = "Show Shifts", VerticalTextAlignment = TextAlignment.Center },
                    } }
                }
            };
            var column3 = new VerticalStackLayout
            {
                Children =
                {
                    new Grid { ColumnDefinitions = { new ColumnDefinition { Width = 36 }, new ColumnDefinition() },
                    Children =
                    {
                        showBirthdays, new Label { Text = "Show Birthdays", VerticalTextAlignment = TextAlignment.Center },
                    } },
                    new Grid { ColumnDefinitions = { new ColumnDefinition { Width = 36 }, new ColumnDefinition() },
                    Children =
                    {

                    } },
                    new Grid { ColumnDefinitions = { new ColumnDefinition { Width = 36 }, new ColumnDefinition() },
                    Children =
                    {

                    } }
                }
            };
            // Three equal star columns split the width evenly, one per stack.
            var optionsGrid = new Grid();
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            optionsGrid.Add(column1, 0);
            optionsGrid.Add(column2, 1);
            optionsGrid.Add(column3, 2);

            // Heading in row 0 and checkbox grid in row 1, set by child index as in the helpers.
            filterLayout.Children.Add(Filter());
            Grid.SetRow(filterLayout.Children[0], 0);
            filterLayout.Children.Add(optionsGrid);
            Grid.SetRow(filterLayout.Children[1], 1);
            #endregion

            #region Bound To Group Block
            dateLayout.Children.Add(BoundToGroup());
            Grid.SetRow(dateLayout.Children[0], 0);
            #endregion

            #region Event Block
            // The anchor date and day-count block goes in row 1, under the group heading.
            dateLayout.Children.Add(Event());
            Grid.SetRow(dateLayout.Children[1], 1);
            #endregion

            // Filters come first, then a one-unit gray divider with 16 units above it, then the
            // date controls.
            rootView.Add(filterLayout);
            rootView.Add(new BoxView { Color = Colors.Gray, HeightRequest = 1, Margin = new Thickness(0, 16, 0, 0) });
            rootView.Add(dateLayout);

            // The header goes in row 0 and the stacked options in the star row 1.
            rootGrid.Add(header, 0);
            rootGrid.Add(rootView, 1);
            #endregion

            Content = rootGrid;
        } // end Constructor
    } // end CalendarCustomizationView
    #endregion

    #region Edit Event Dialog
    // Edit Dialog event handlers
    private async void EditDialog_SaveClicked(object? sender, EventArgs e)
    {
        // Clicks from any other sender are ignored.
        if (sender is CalendarEventDialogView dialog)
        {
            // Sends every edited field to the view model, which reports whether the save worked.
            bool success = await _viewModel.SaveEditedEventAsync(
                dialog.EventId, 
                dialog.Title, 
                dialog.Description, 
                dialog.Location, 
                dialog.StartTime, 
                dialog.EndTime,
                dialog.IsCompleted,
                dialog.IsPublic,
                dialog.IsAllDay,
                dialog.SelectedEventGroupType,
                dialog.SelectedGroupId
            );

            // The dialog stays open when the save fails, so the entered values remain for another
            // attempt.
            if (success)
            {
                dialog.IsVisible = false;
            }
        }
    } // end EditDialog_SaveClicked

    private void EditDialog_CancelClicked(object? sender, EventArgs e)
    {
        // Cancel only hides the dialog and sends nothing to the view model, so unsaved edits stay
        // in its fields.
        if (sender is CalendarEventDialogView dialog)
        {
            dialog.IsVisible = false;
        }
    } // end EditDialog_CancelClicked
    #endregion
} // end EventsCalendarView
