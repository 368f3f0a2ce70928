/*
 * Draws a month calendar by hand into a grid on this page, from the month, year and events held by
 * an EventsCalendarViewModel. When the page appears, the view model is initialized, the month
 * picker and year entry are filled from it, and then the grid is drawn. A change to the picker or
 * the year entry writes the new values back, refreshes the view model's data and redraws. The grid
 * is also redrawn on every size allocation. Each day cell shows event times, colored category dots
 * and an event count, and tapping it passes that date to the view model's navigation command.
 */
using System;
using System.Globalization;
using System.Linq;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views
{
    public partial class EventsCalendarView : ContentPage
    {
        /// <summary>
        /// Set while OnAppearing writes to the picker and entry, so those writes do not trigger
        /// OnPickerSelectionChanged and a second refresh.
        /// </summary>
        private bool _suppressPickerEvents;

        public EventsCalendarView()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (BindingContext is not EventsCalendarViewModel viewModel)
                return;

            await viewModel.InitializeAsync();
            _suppressPickerEvents = true;
            MonthPicker.SelectedIndex = viewModel.SelectedMonth;
            YearEntry.Text = viewModel.SelectedYear.ToString(CultureInfo.InvariantCulture);
            ManageCategoriesButton.Text = AppStrings.EventsManageCategoriesButton;
            _suppressPickerEvents = false;
            // Queued on the dispatcher, so drawing runs after this callback returns, not inside
            // it.
            Dispatcher.Dispatch(() => DrawCalendar(viewModel));
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (BindingContext is EventsCalendarViewModel viewModel)
                DrawCalendar(viewModel);
        }

        /// <summary>
        /// Handles changes from both the month picker and the year entry.
        /// </summary>
        private async void OnPickerSelectionChanged(object sender, EventArgs e)
        {
            if (_suppressPickerEvents || BindingContext is not EventsCalendarViewModel viewModel) return;

            // SelectedMonth is zero-based, so it matches the picker index directly; -1 means no
            // selection and is skipped.
            if (MonthPicker.SelectedIndex >= 0)
                viewModel.SelectedMonth = MonthPicker.SelectedIndex;

            // A year that does not parse or lies outside 2000 to 2100 is ignored, and the previous
            // SelectedYear is kept.
            if (int.TryParse(YearEntry.Text, out var year) && year >= 2000 && year <= 2100)
                viewModel.SelectedYear = year;

            await viewModel.RefreshCalendarCommand.ExecuteAsync(null);
            DrawCalendar(viewModel);
        }

        private async void OnManageCategoriesClicked(object sender, EventArgs e)
        {
            if (BindingContext is EventsCalendarViewModel viewModel)
                await viewModel.ManageCategoriesCommand.ExecuteAsync(null);
        }

        /// <summary>
        /// Rebuilds the whole grid on each call, because children and row and column definitions
        /// are cleared first. Row 0 holds the day headers and rows 1 to 6 hold day cells.
        /// </summary>
        private void DrawCalendar(EventsCalendarViewModel viewModel)
        {
            CalendarGrid.Children.Clear();
            CalendarGrid.RowDefinitions.Clear();
            CalendarGrid.ColumnDefinitions.Clear();

            var columns = 7;

            for (int c = 0; c < columns; c++)
                CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            // Seven rows of fixed height: one header row plus six week rows. Forty-two cells fit
            // any month; for example, 31 days starting on Saturday end in the 37th cell.
            for (int r = 0; r < 7; r++)
                CalendarGrid.RowDefinitions.Add(new RowDefinition { Height = 120 });

            var days = viewModel.LocalizedDayLabels;
            // Labels go into columns by index, so they must be in DayOfWeek order, starting with
            // Sunday, to line up with the dates.
            for (int i = 0; i < days.Count; i++)
            {
                CalendarGrid.Add(new Label
                {
                    Text = days[i],
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(2, 5),
                    BackgroundColor = Color.FromArgb("#E0E0E0")
                }, i, 0);
            }

            int dayCounter = 1;
            int totalDays = DateTime.DaysInMonth(viewModel.SelectedYear, viewModel.SelectedMonth + 1);
            // DayOfWeek has Sunday as 0. A month starting on Wednesday gives 3, so row 1 columns 0
            // to 2 stay empty.
            int firstDayInt = (int)new DateTime(viewModel.SelectedYear, viewModel.SelectedMonth + 1, 1).DayOfWeek;

            for (int r = 1; r < 7; r++)
            {
                for (int c = 0; c < 7; c++)
                {
                    // Skips cells before the first day, and every cell once dayCounter passes the
                    // month's length.
                    if ((r == 1 && c < firstDayInt) || dayCounter > totalDays)
                        continue;

                    var currentDate = new DateTime(viewModel.SelectedYear, viewModel.SelectedMonth + 1, dayCounter);
                    // Events whose localized type label equals the office-closed label get no
                    // times, dots or count.
                    var eventsInfo = viewModel.FilteredEvents.Where(evt =>
                        evt.EventDate.Date == currentDate.Date &&
                        evt.EventType.GetLocalizedLabel() != AppStrings.EventsTypeOfficeClosedLabel).ToList();

                    bool hasMultipleEvents = eventsInfo.Count > 1;

                    var mainContainer = new VerticalStackLayout
                    {
                        Padding = 2,
                        BackgroundColor = Colors.WhiteSmoke,
                        Spacing = 3,
                        Margin = new Thickness(2)
                    };

                    mainContainer.Children.Add(new Label { Text = dayCounter.ToString(), FontAttributes = FontAttributes.Bold });

                    var periods = eventsInfo.Select(evt =>
                        $"{FormatTimeWithoutSeconds(evt.StartTime)} - {FormatTimeWithoutSeconds(evt.EndTime)}").ToList();

                    if (periods.Count > 0)
                    {
                        mainContainer.Children.Add(new Label
                        {
                            Text = string.Join(" | ", periods),
                            FontSize = 9,
                            TextColor = Colors.DarkSlateGray,
                            LineBreakMode = LineBreakMode.WordWrap
                        });
                    }

                    var dots = new HorizontalStackLayout { Spacing = 3, Margin = new Thickness(0, 2, 0, 0) };
                    // Events are grouped by type, and at most four dots are drawn. Each dot uses
                    // the first event's BackgroundColor in its group.
                    var distinctCategories = eventsInfo.GroupBy(evt => evt.EventType).ToList();

                    foreach (var group in distinctCategories.Take(4))
                    {
                        Color dotColor = Colors.Gray;
                        // If the color string cannot be parsed, the dot stays gray.
                        try { dotColor = Color.FromArgb(group.First().BackgroundColor); } catch { }

                        dots.Children.Add(new Ellipse { Fill = new SolidColorBrush(dotColor), WidthRequest = 8, HeightRequest = 8 });
                    }

                    mainContainer.Children.Add(dots);

                    // The count label appears only for two or more events.
                    if (hasMultipleEvents)
                    {
                        mainContainer.Children.Add(new Label
                        {
                            Text = $"{eventsInfo.Count} {viewModel.SelectedEventsLabel}",
                            FontSize = 10,
                            FontAttributes = FontAttributes.Italic
                        });
                    }

                    var dayCellButton = new Border
                    {
                        Content = mainContainer,
                        BackgroundColor = Colors.LightSteelBlue,
                        StrokeShape = new RoundRectangle { CornerRadius = 8 },
                        Padding = 2,
                        Stroke = Colors.Beige,
                        StrokeThickness = 1
                    };
                    // The command receives the date as a "yyyy-MM-dd" string, not a DateTime.
                    dayCellButton.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        Command = viewModel.NavigateToEventDetailsCommand,
                        CommandParameter = currentDate.ToString("yyyy-MM-dd")
                    });

                    CalendarGrid.Add(dayCellButton, c, r);
                    dayCounter++;
                }
            }
        }

        /// <summary>
        /// Adds the span to today's midnight and formats it as a 12-hour clock with the AM/PM
        /// designator, so 14:30 becomes "02:30 PM". A span past 24 hours rolls into the next day,
        /// so 26:00 shows "02:00 AM".
        /// </summary>
        private static string FormatTimeWithoutSeconds(TimeSpan time)
        {
            return DateTime.Today.Add(time).ToString("hh:mm tt");
        }
    }
}
