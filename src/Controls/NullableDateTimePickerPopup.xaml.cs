/*
 * Shows a popup for picking a date and time, or clearing or cancelling, and closes with a
 * NullableDateTimePickerPopupResult describing the outcome. The constructor seeds the state from
 * the initial value and wires the controls. PopulateDays rebuilds a 6×7 month grid of day buttons
 * whenever the shown month or the selected day changes. OK combines the selected day with the time
 * picker's value.
 */
using CommunityToolkit.Maui.Views;
using System;

namespace CharitySync.Controls;

/// <summary>
/// Each button sets only one of these, so Value is null when Cleared or Canceled is true.
/// </summary>
public class NullableDateTimePickerPopupResult
{
    public DateTime? Value { get; set; }
    public bool Cleared { get; set; }
    public bool Canceled { get; set; }
}

public partial class NullableDateTimePickerPopup : Popup
{
    /// <summary>
    /// Only the year and month of _anchor pick the grid shown; _selectedDate is separate, so
    /// changing months keeps the selection.
    /// </summary>
    private DateTime _anchor;
    private DateTime _selectedDate;
    private TimeSpan _selectedTime;

    public NullableDateTimePickerPopup(DateTime? initial)
    {
        InitializeComponent();

        // A null initial value starts the picker at the current date and time.
        _anchor = initial ?? DateTime.Now;
        _selectedDate = _anchor.Date;
        _selectedTime = _anchor.TimeOfDay;

        PopulateDays(_anchor);
        MonthLabel.Text = _anchor.ToString("MMMM yyyy");

        TimePickerControl.Time = _selectedTime;
        TimePickerControl.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(TimePicker.Time))
                _selectedTime = TimePickerControl.Time ?? _selectedTime;
        };

        PrevBtn.Clicked += (s, e) =>
        {
            _anchor = _anchor.AddMonths(-1);
            MonthLabel.Text = _anchor.ToString("MMMM yyyy");
            PopulateDays(_anchor);
        };
        NextBtn.Clicked += (s, e) =>
        {
            _anchor = _anchor.AddMonths(1);
            MonthLabel.Text = _anchor.ToString("MMMM yyyy");
            PopulateDays(_anchor);
        };

        ClearBtn.Clicked += (s, e) => Close(new NullableDateTimePickerPopupResult { Cleared = true });
        CancelBtn.Clicked += (s, e) => Close(new NullableDateTimePickerPopupResult { Canceled = true });
        // If no day was clicked, OK returns the initial date with the chosen time.
        OkBtn.Clicked += (s, e) => Close(new NullableDateTimePickerPopupResult { Value = (_selectedDate + _selectedTime) });
    }

    private void PopulateDays(DateTime anchor)
    {
        DaysGrid.Children.Clear();
        DaysGrid.ColumnDefinitions.Clear();
        DaysGrid.RowDefinitions.Clear();

        for (int c = 0; c < 7; c++) DaysGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        for (int r = 0; r < 6; r++) DaysGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        DaysGrid.ColumnSpacing = 4;
        DaysGrid.RowSpacing = 4;

        var first = new DateTime(anchor.Year, anchor.Month, 1);
        // Example: a month starting on Wednesday gives offset 3, so cell 3 shows day 1 and cells
        // 0–2 are blank.
        int startOffset = (int)first.DayOfWeek; // 0=Sun .. 6=Sat
        int daysInMonth = DateTime.DaysInMonth(anchor.Year, anchor.Month);

        // 42 cells are enough for any month: 31 days starting Saturday (offset 6) end at cell 36.
        for (int i = 0; i < 42; i++)
        {
            int dayNumber = i - startOffset + 1;
            int row = i / 7;
            int col = i % 7;

            var btn = new Button
            {
                CornerRadius = 18,
                WidthRequest = 36,
                HeightRequest = 36,
                BackgroundColor = Colors.Transparent,
                TextColor = Colors.Black,
                FontSize = 14,
                Padding = 0,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            if (dayNumber >= 1 && dayNumber <= daysInMonth)
            {
                btn.Text = dayNumber.ToString();
                var thisDate = new DateTime(anchor.Year, anchor.Month, dayNumber);
                
                // The highlight appears only when the selected date falls in the month shown.
                if (thisDate == _selectedDate)
                {
                    btn.BackgroundColor = Colors.Purple;
                    btn.TextColor = Colors.White;
                }
                
                btn.Clicked += (s, e) =>
                {
                    _selectedDate = thisDate;
                    // The grid is rebuilt so the highlight moves to the clicked day.
                    PopulateDays(anchor);
                };
            }
            else
            {
                btn.IsEnabled = false;
                btn.Text = string.Empty;
            }

            DaysGrid.Add(btn, col, row);
        }
    }
}
