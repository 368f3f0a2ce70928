/*
 * Part of a modal page that edits a schedule stored as a type token ("None", "Daily", "Weekly",
 * "Monthly" or "Yearly"), a colon, then either a single-date stub or a Quartz-style field list.
 * TryInitializeFromTitle reads the page's Title back into the pickers, radios and check boxes, and
 * UpdateVisibility shows only the grid for the chosen type. Ok_Clicked reads those same controls
 * to build the expression. Ok_Clicked and Cancel_Clicked each complete the shared _tcs, which
 * GetResultAsync exposes, and then pop the modal. Time fields are written seconds first: "0 minute
 * hour".
 */
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace CharitySync.Views;

public partial class CronSchedulePicker : ContentPage
{
    /// <summary>
    /// Each radio pair is routed to one handler per recurrence type, so checking either radio of a
    /// pair runs the same handler. A radio that is still null gets no handler. Both handlers are
    /// then called once so the page matches the initial radio states before any change event fires.
    /// </summary>
    private void HookRecurrenceModeHandlers()
    {
        if (_monthlyDayRadio != null)
            _monthlyDayRadio.CheckedChanged += (_, _) =>
                OnMonthlyModeChanged();

        if (_monthlyTheRadio != null)
            _monthlyTheRadio.CheckedChanged += (_, _) =>
                OnMonthlyModeChanged();

        if (_yearlyDateRadio != null)
            _yearlyDateRadio.CheckedChanged += (_, _) =>
                OnYearlyModeChanged();

        if (_yearlyTheRadio != null)
            _yearlyTheRadio.CheckedChanged += (_, _) =>
                OnYearlyModeChanged();

        // Initialize correctly
        OnMonthlyModeChanged();
        OnYearlyModeChanged();
    }

    private void UpdateVisibility()
    {
        // With no type picker or no selection this falls back to "None", which shows the
        // single-date grid and hides the end-date panel.
        string selected = _typePicker?.SelectedItem as string ?? "None";

        if (_singleGrid != null)
            _singleGrid.IsVisible = selected == "None";

        if (_dailyGrid != null)
            _dailyGrid.IsVisible = selected == "Daily";

        if (_weeklyGrid != null)
            _weeklyGrid.IsVisible = selected == "Weekly";

        if (_monthlyGrid != null)
            _monthlyGrid.IsVisible = selected == "Monthly";

        if (_yearlyGrid != null)
            _yearlyGrid.IsVisible = selected == "Yearly";

        // The end-date panel is shown for every recurring type and hidden only for a single
        // occurrence.
        if (_endDatePanel != null)
            _endDatePanel.IsVisible = selected != "None";
    }

    /// <summary>
    /// Title is read as a saved expression, for example "Monthly:0 30 9 15 1/2 ?", which gives type
    /// "Monthly" and cronPart "0 30 9 15 1/2 ?". Only the first colon splits, so cronPart may
    /// contain more colons. Input that is blank, has no known type, or does not match a branch
    /// below returns early and leaves the controls as they were.
    /// </summary>
    private void TryInitializeFromTitle()
    {
        string? cron = Title;
        if (string.IsNullOrWhiteSpace(cron) || _typePicker == null)
            return;

        // Split the leading token ("Monthly", "Yearly", …) from the
        // rest of the expression.
        int colon = cron.IndexOf(':');
        // A colon at index 0 means an empty type token, so it is treated the same as a missing
        // colon.
        if (colon <= 0)
            return;

        string type = cron.Substring(0, colon);
        string cronPart = cron.Substring(colon + 1);

        string[] validTypes = { "None", "Daily", "Weekly", "Monthly", "Yearly" };
        // The position in this array becomes the type picker's SelectedIndex, so its order must
        // match the picker's items. The match ignores case, for example "weekly" gives index 2.
        int typeIndex = Array.FindIndex(validTypes, s =>
            s.Equals(type, StringComparison.OrdinalIgnoreCase));
        if (typeIndex < 0)
            return;

        // The type is selected before the rest is parsed, so it stays selected even if the fields
        // after it fail to parse.
        _typePicker.SelectedIndex = typeIndex;

        // Single-occurrence stubs: None:None/Date/<date>/None/<minute-of-day>
        if (type.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            if (cronPart.StartsWith("None/Date/", StringComparison.OrdinalIgnoreCase))
            {
                string[] stub = cronPart.Split('/');
                // Splitting on '/' gives [0]="None", [1]="Date", [2]=the date and [3]="None", with
                // [4] as minutes after midnight. Ok_Clicked writes the date as yyyy-MM-dd, so the
                // date holds no '/' that would shift these indexes.
                if (stub.Length >= 5 && DateTime.TryParse(stub[2], out DateTime d)
                    && int.TryParse(stub[4], out int m))
                {
                    _singleDatePicker.Date = d;
                    // A minute value of 0 is read as all-day, so 570 gives a timed 09:30 while 0
                    // gives all-day at midnight.
                    _singleAllDay.IsChecked = m == 0;
                    _singleTimePicker.Time = TimeSpan.FromMinutes(m);
                }
            }
            // A single-occurrence title never goes on to the cron parsing, whether or not the stub
            // parsed.
            return;
        }

        // Split cron fields by space; cronPart now has no leading token.
        string[] f = cronPart.Split(' ');

        // ---- Quartz-native yearly recurrence ----
        if (type == "Yearly" && f.Length < 6)
        {
            // This short yearly form packs day and month into the digits of the first field, with
            // the last two digits as the month. For example "1503" gives day 15 and month 3, and
            // "0103" gives day 1 and month 3. Fewer than four digits skips this form.
            string digits = new string(f[0].Where(char.IsDigit).ToArray());
            if (digits.Length >= 4)
            {
                string month = digits.Substring(digits.Length - 2);
                int day = 0, m2 = 0;
                if (int.TryParse(digits.Substring(0, digits.Length - 2), out day)
                    && int.TryParse(month, out m2)
                    && day  >= 1 && day  <= 31
                    && m2   >= 1 && m2   <= 12)
                {
                    _yearlyDateRadio.IsChecked = true;
                    _yearlyTheRadio.IsChecked = false;
                    _yearlyDay.Text = day.ToString();
                    _yearlyMonthPicker.SelectedIndex = m2 - 1;
                    // The short forms carry no time, so they always load as all-day at midnight.
                    _yearlyAllDay.IsChecked = true;
                    _yearlyStartTime.Time = TimeSpan.Zero;
                    return;
                }
            }

            // The ordinal short form expects a month after a leading "?" in the second field and a
            // weekday token in the third. For example ["x", "?6", "MON#2", "y"] gives June, Monday
            // and ordinal index 1 (second).
            if (f.Length >= 4 && f[1].StartsWith("?"))
            {
                if (f[2].Contains('#') || f[2].EndsWith('L'))
                {
                    if (int.TryParse(f[1].Substring(1), out int monthNumber) && monthNumber >= 1 && monthNumber <= 12)
                    {
                        string weekdayToken = f[2];
                        int pos = 0;
                        bool hasL = false;
                        string dow;
                        // A trailing 'L' means the last such weekday, for example "FRIL" gives
                        // "FRI". For a "#n" token, n from 1 to 4 becomes a zero-based ordinal. Any
                        // other n leaves the ordinal at 0 (first).
                        if (weekdayToken.EndsWith('L')) { dow = weekdayToken[..^1]; hasL = true; }
                        else if (weekdayToken.Contains('#'))
                        {
                            string[] parts = weekdayToken.Split('#');
                            dow = parts[0];
                            if (parts.Length == 2 && int.TryParse(parts[1], out int p) && p >= 1 && p <= 4)
                                pos = p - 1;
                        }
                        else dow = weekdayToken;

                        int dowIdx = Array.IndexOf(
                            new[] { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" },
                            dow.ToUpperInvariant());
                        if (dowIdx >= 0)
                        {
                            _yearlyDateRadio.IsChecked = false;
                            _yearlyTheRadio.IsChecked = true;
                            _yearlyTheMonthPicker.SelectedIndex = monthNumber - 1;
                            _yearlyWeekdayPicker.SelectedIndex = dowIdx;
                            // Ordinal picker index 4 stands for "last". Indexes 0 to 3 are first
                            // to fourth.
                            _yearlyOrdinalPicker.SelectedIndex = hasL ? 4 : pos;
                            _yearlyAllDay.IsChecked = true;
                            _yearlyStartTime.Time = TimeSpan.Zero;
                            return;
                        }
                    }
                }
            }
        }

        // The short monthly date form needs at least two digits in the first field, forming a day
        // from 1 to 31. For example "15" loads day 15, while a single digit such as "5" falls
        // through to the ordinal check below.
        if (type == "Monthly" && f.Length < 6)
        {
            string digits = new string(f[0].Where(char.IsDigit).ToArray());
            bool initialized = false;
            if (digits.Length >= 2 && int.TryParse(digits, out int dayOfMonth) && dayOfMonth >= 1 && dayOfMonth <= 31)
            {
                // The interval comes from the first later field that holds a '/', for example
                // "1/3" gives 3. With no such field, "1/1" gives 1.
                string rep = f.Skip(1).FirstOrDefault(t => t.Contains('/')) ?? "1/1";
                string[] rp = rep.Split('/');
                int step = rp.Length == 2 && int.TryParse(rp[1], out int s) ? s : 1;

                _monthlyAllDay.IsChecked = true;
                _monthlyStartTime.Time = TimeSpan.Zero;

                _monthlyDayRadio.IsChecked = true;
                _monthlyTheRadio.IsChecked = false;
                _monthlyDay.Text = dayOfMonth.ToString();
                _monthlyInterval.Text = step.ToString();
                initialized = true;
            }
            else if (f.Length >= 4 && f[1].StartsWith("?"))
            {
                bool ordinal = f[2].Contains('#') || f[2].EndsWith('L') ||
                               f[3].Contains('#') || f[3].EndsWith('L');
                if (ordinal)
                {
                    // If the third field holds a '/' it is the month step and the weekday is in
                    // the fourth field. For example ["x", "?", "1/2", "MON#3"] gives step 2,
                    // Monday and the third week.
                    string dowTok = f[2].Contains('/') && f.Length > 3 ? f[3] : f[2];

                    int ordinalStep = 1;
                    if (f[2].Contains('/'))
                    {
                        string[] ep = f[2].Split('/');
                        if (ep.Length == 2 && int.TryParse(ep[1], out int s)) ordinalStep = s;
                    }

                    bool hasL = dowTok.EndsWith('L');
                    string dow = hasL ? dowTok[..^1] : dowTok.Contains('#') ? dowTok.Split('#')[0] : dowTok;

                    int pos = 0;
                    if (!hasL && dowTok.Contains('#'))
                    {
                        string[] parts = dowTok.Split('#');
                        if (parts.Length == 2 && int.TryParse(parts[1], out int p) && p >= 1 && p <= 4)
                            pos = p;
                    }

                    int dowIdx = Array.IndexOf(
                        new[] { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" },
                        dow.ToUpperInvariant());
                    if (dowIdx >= 0)
                    {
                        _monthlyAllDay.IsChecked = true;
                        _monthlyStartTime.Time = TimeSpan.Zero;

                        _monthlyDayRadio.IsChecked = false;
                        _monthlyTheRadio.IsChecked = true;
                        _monthlyWeekdayPicker.SelectedIndex = dowIdx;
                        // Here pos stays one-based, so it is lowered by one and clamped to 0 to 3.
                        // A token without a valid "#n" (pos 0) therefore loads as the first week.
                        _monthlyWeekPicker.SelectedIndex = hasL ? 4 : Math.Clamp(pos - 1, 0, 3);
                        _monthlyInterval2.Text = ordinalStep.ToString();
                        initialized = true;
                    }
                }
            }
            // If neither monthly short form matched, control falls through. Because f has fewer
            // than six fields, it then reaches the length check below and returns.
            if (initialized)
                return;
        }

        // The weekday list is the first field after the first that holds a '-', a ',' or a weekday
        // abbreviation. With none found it is "?". The short form has no time, so all-day at
        // midnight is set.
        if (type == "Weekly" && f.Length < 6)
        {
            var map = new[] { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
            string weekdayList = f.Skip(1).FirstOrDefault(t =>
                t.Contains('-') || t.Contains(',') ||
                map.Any(d => t.Contains(d))) ?? "?";

            _weeklyAllDay.IsChecked = true;
            _weeklyStartTime.Time = TimeSpan.Zero;

            if (weekdayList.Equals("MON-FRI", StringComparison.OrdinalIgnoreCase))
            {
                _sun.IsChecked = false;
                _mon.IsChecked = true;
                _tue.IsChecked = true;
                _wed.IsChecked = true;
                _thu.IsChecked = true;
                _fri.IsChecked = true;
                _sat.IsChecked = false;
            }
            else if (weekdayList != "?" && weekdayList != "*")
            {
                // Only exact comma-separated abbreviations check a box, for example "MON,THU".
                // Boxes are only checked here, never cleared, and any range other than MON-FRI
                // matches no box.
                foreach (string dd in weekdayList.Split(','))
                {
                    string d = dd.ToUpperInvariant();
                    if (d == "SUN") _sun.IsChecked = true;
                    if (d == "MON") _mon.IsChecked = true;
                    if (d == "TUE") _tue.IsChecked = true;
                    if (d == "WED") _wed.IsChecked = true;
                    if (d == "THU") _thu.IsChecked = true;
                    if (d == "FRI") _fri.IsChecked = true;
                    if (d == "SAT") _sat.IsChecked = true;
                }
            }
            return;
        }

        // Minimum valid cron tokens: 0  min  hour  dom  mon  dow
        if (f.Length < 6)
            return;

        // The full form is: seconds (ignored), minute, hour, day-of-month, month, day-of-week. A
        // field that fails to parse leaves 0, so a bad time loads as midnight.
        int minute = 0;
        int hour = 0;
        int.TryParse(f[1], out minute);
        int.TryParse(f[2], out hour);

        TimeSpan time = new TimeSpan(hour, minute, 0);

        switch (type)
        {
            case "Daily":
                // All-day is inferred from a midnight time, so a timed schedule saved at 00:00
                // loads back as all-day. The same rule applies to the other types below.
                _dailyAllDay.IsChecked = minute == 0 && hour == 0;
                _dailyStartTime.Time = time;
                // The weekday-only radio is checked only when the day-of-week field is exactly
                // MON-FRI, ignoring case. Ok_Clicked's other daily output, "*", leaves it
                // unchecked.
                _dailyWeekdayRadio.IsChecked = String.Equals(f[5], "MON-FRI", StringComparison.OrdinalIgnoreCase);
                break;

            case "Weekly":
                _weeklyAllDay.IsChecked = minute == 0 && hour == 0;
                _weeklyStartTime.Time = time;

                string dow = f[5];
                if (!string.IsNullOrWhiteSpace(dow) && dow != "?")
                {
                    // Each box is set by a substring test, so the comma lists written by
                    // Ok_Clicked, such as "MON,WED", check Monday and Wednesday and clear the
                    // rest.
                    _sun.IsChecked = dow.Contains("SUN");
                    _mon.IsChecked = dow.Contains("MON");
                    _tue.IsChecked = dow.Contains("TUE");
                    _wed.IsChecked = dow.Contains("WED");
                    _thu.IsChecked = dow.Contains("THU");
                    _fri.IsChecked = dow.Contains("FRI");
                    _sat.IsChecked = dow.Contains("SAT");
                }
                break;

            case "Monthly":
                _monthlyAllDay.IsChecked = minute == 0 && hour == 0;
                _monthlyStartTime.Time = time;

                string dom = f[3];
                string mon = f[4];
                string weekdayToken = f[5];

                // Detect plain DATE mode first:
                // "5" → radio should be DATE
                // "?" → radio should be DAYS-OF-WEEK
                if (dom != "?" && int.TryParse(dom, out int dayNum))
                {
                    // Plain date mode
                    _monthlyDayRadio.IsChecked = true;
                    _monthlyTheRadio.IsChecked = false;

                    // In date mode the month field gives the interval, for example "1/2" gives
                    // "2". A month field without '/' gives "1".
                    _monthlyDay.Text = dayNum.ToString();
                    _monthlyInterval.Text = mon.Contains('/')
                        ? mon.Split('/')[1]
                        : "1";
                    break;
                }

                // Otherwise we are in dow mode
                _monthlyDayRadio.IsChecked = false;
                _monthlyTheRadio.IsChecked = true;

                // fill ordinal selection
                if (weekdayToken.EndsWith('L'))
                {
                    // Day-of-week "MONL" selects Monday with week index 4 (last). "MON#3" selects
                    // Monday with week index 2 (third). A "#n" outside 1 to 4 leaves the week
                    // picker unchanged.
                    SetMonthlyWeekday(weekdayToken[..^1]);
                    _monthlyWeekPicker.SelectedIndex = 4;
                }
                else if (weekdayToken.Contains('#'))
                {
                    string[] parts = weekdayToken.Split('#');
                    SetMonthlyWeekday(parts[0]);

                    if (int.TryParse(parts[1], out int ordinal) && ordinal >= 1 && ordinal <= 4)
                        _monthlyWeekPicker.SelectedIndex = ordinal - 1;
                }

                _monthlyInterval2.Text = mon.Contains('/')
                    ? mon.Split('/')[1]
                    : "1";
                break;

            case "Yearly":
                _yearlyAllDay.IsChecked = minute == 0 && hour == 0;
                _yearlyStartTime.Time = time;

                string dayToken = f[3];
                string yearMonths = f[4];
                string dayOfWeekToken = f[5];

                // Detect date-based: numeric day and numeric month
                if (dayToken != "?" && int.TryParse(dayToken, out int y_dayOfMonth)
                    && int.TryParse(yearMonths, out int y_month))
                {
                    // Date mode needs a numeric day and a numeric month. The month picker index is
                    // clamped to 0 to 11, so month 14 loads as December.
                    _yearlyDateRadio.IsChecked = true;
                    _yearlyTheRadio.IsChecked = false;
                    _yearlyDay.Text = y_dayOfMonth.ToString();
                    _yearlyMonthPicker.SelectedIndex = Math.Clamp(y_month - 1, 0, 11);
                    break;
                }

                // Detect "the" mode: ? Month dow
                _yearlyDateRadio.IsChecked = false;
                _yearlyTheRadio.IsChecked = true;

                // ---- month on "the" side ----
                if (int.TryParse(yearMonths, out int y_month2))
                {
                    // The month is set only when it parses, and the weekday tokens are then read
                    // the same way as in the monthly branch.
                    _yearlyTheMonthPicker.SelectedIndex =
                        Math.Clamp(y_month2 - 1, 0, 11);
                }

                // ---- day-of-week ----
                if (dayOfWeekToken.EndsWith('L'))
                {
                    SetYearlyWeekday(dayOfWeekToken[..^1]);
                    _yearlyOrdinalPicker.SelectedIndex = 4;   // Last
                }
                else if (dayOfWeekToken.Contains('#'))
                {
                    string[] parts = dayOfWeekToken.Split('#');
                    SetYearlyWeekday(parts[0]);

                    if (int.TryParse(parts[1], out int ordinal) && ordinal >= 1 && ordinal <= 4)
                        _yearlyOrdinalPicker.SelectedIndex = ordinal - 1;
                }
                break;
        }
    }


    /// <summary>
    /// Maps a day abbreviation, ignoring case, to picker index 0 (Sunday) to 6 (Saturday). An
    /// unknown name leaves the picker unchanged.
    /// </summary>
    private void SetMonthlyWeekday(string quartzDow)
    {
        string[] dows = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };

        int idx = Array.IndexOf(dows, quartzDow.ToUpperInvariant());
        if (idx >= 0)
            _monthlyWeekdayPicker.SelectedIndex = idx;
    }

    /// <summary>
    /// Same mapping as SetMonthlyWeekday, applied to the yearly weekday picker.
    /// </summary>
    private void SetYearlyWeekday(string quartzDow)
    {
        int idx = Array.IndexOf(new[] { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" }, quartzDow.ToUpperInvariant());
        if (idx >= 0)
            _yearlyWeekdayPicker.SelectedIndex = idx;
    }

    /// <summary>
    /// The task completes when Ok_Clicked or Cancel_Clicked sets the result. Because both use
    /// TrySetResult, only the first result set is kept.
    /// </summary>
    public Task<string?> GetResultAsync() => _tcs.Task;

    private void Cancel_Clicked(object? sender, EventArgs e)
    {
        // The null result is set before the page is popped, so an awaiting caller sees a cancel
        // rather than waiting forever.
        _tcs.TrySetResult(null);
        Navigation.PopModalAsync(animated: false);
    }

    /// <summary>
    /// Only the Hours and Minutes components are used, and seconds are always written as 0. For
    /// example 09:30 gives "0 30 9".
    /// </summary>
    private static string ToCronTimeParts(TimeSpan time)
    {
        int min = time.Minutes;
        int hour = time.Hours;
        return $"0 {min} {hour}";
    }

    /// <summary>
    /// Index 0 is Sunday, which matches the weekday pickers. Any index outside 0 to 6, such as -1
    /// for no selection, gives "?".
    /// </summary>
    private static string DayOfWeekName(int index)
    {
        return index switch
        {
            0 => "SUN",
            1 => "MON",
            2 => "TUE",
            3 => "WED",
            4 => "THU",
            5 => "FRI",
            6 => "SAT",
            _ => "?",
        };
    }

    /// <summary>
    /// Trims the text and accepts only positive integers. For example " 3 " gives 3, while "0",
    /// "-2", blank or non-numeric text give defaultValue.
    /// </summary>
    private static int SafeInt(string? text, int defaultValue = 1)
    {
        if (int.TryParse(text?.Trim(), out int val) && val > 0)
            return val;
        return defaultValue;
    }

    /// <summary>
    /// Builds the expression for the selected type and returns it through _tcs. The only early exit
    /// is a missing single date, which keeps the page open and leaves _tcs unset.
    /// </summary>
    private async void Ok_Clicked(object? sender, EventArgs e)
    {
        string type = _typePicker.SelectedItem as string ?? "None";
        string? expr = null;

        //
        // ---------------- Monthly branch ----------------
        //
        if (type == "Monthly")
        {
            bool allDay = _monthlyAllDay.IsChecked;
            TimeSpan startTime;
            if (allDay)
                startTime = TimeSpan.Zero;
            else
            {
                startTime = _monthlyStartTime.Time ?? TimeSpan.Zero;
            }
            // All-day, or a time picker without a value, writes midnight as "0 0 0".
            string cronTime = ToCronTimeParts(startTime);

            string dom = "?";       // day-of-month, normally "?"
            string dow = "?";       // day-of-week, normally "?"

            // ---- interval field ----
            int interval = 1;

            if (_monthlyDayRadio.IsChecked)
            {
                // plain day-of-month mode: "1/M" where M is the step-count
                interval = SafeInt(_monthlyInterval.Text, 1);
                dom = SafeInt(_monthlyDay.Text, 1).ToString();
                // In date mode, day 15 every 2 months at 09:30 gives "Monthly:0 30 9 15 1/2 ?".
                // The "1/interval" month field is the same one TryInitializeFromTitle reads back.
                string expression = $"{cronTime} {dom} 1/{interval} {dow}";

                expr = $"Monthly:{expression}";
            }
            else
            {
                // ordinal-weekday mode: every M months, on the Nth [weekday] (or last weekday)
                interval = SafeInt(_monthlyInterval2.Text, 1);
                dom = "?";
                dow = DayOfWeekName(_monthlyWeekdayPicker.SelectedIndex);

                // Week picker index 4 adds the 'L' (last) suffix. Indexes 0 to 3 become "#1" to
                // "#4". For example the third Monday every 3 months gives "Monthly:0 30 9 ? 1/3
                // MON#3".
                if (_monthlyWeekPicker.SelectedIndex == 4)
                    dow = $"{dow}L";
                else
                    dow = $"{dow}#{_monthlyWeekPicker.SelectedIndex + 1}";

                string expression = $"{cronTime} {dom} 1/{interval} {dow}";

                expr = $"Monthly:{expression}";
            }
        }
        else if (type == "Yearly")
        {
            bool allDay = _yearlyAllDay.IsChecked;
            TimeSpan startTime;
            if (allDay)
                startTime = TimeSpan.Zero;
            else
            {
                startTime = _yearlyStartTime.Time ?? TimeSpan.Zero;
            }
            string cronTime = ToCronTimeParts(startTime);

            string dayStr;
            string monthStr;
            string dowStr;

            if (_yearlyDateRadio.IsChecked)
            {
                int day = SafeInt(_yearlyDay.Text, 1);
                if (day < 1 || day > 31) day = 1;
                // A month picker without a selection (-1) clamps to January. Day 4 in July at
                // midnight gives "Yearly:0 0 0 4 7 ?".
                int monthIndex = Math.Clamp(_yearlyMonthPicker.SelectedIndex + 1, 1, 12);

                dayStr = day.ToString();
                monthStr = monthIndex.ToString();
                dowStr = "?";
            }
            else
            {
                int monthIndex = Math.Clamp(_yearlyTheMonthPicker.SelectedIndex + 1, 1, 12);
                dayStr = "?";
                monthStr = monthIndex.ToString();

                // The ordinal is encoded as in the monthly branch. For example the last Friday of
                // March gives "FRIL" with month "3" and day "?".
                if (_yearlyOrdinalPicker.SelectedIndex == 4)
                {
                    string dow2 = DayOfWeekName(_yearlyWeekdayPicker.SelectedIndex);
                    dowStr = $"{dow2}L";
                }
                else
                {
                    string dow2 = DayOfWeekName(_yearlyWeekdayPicker.SelectedIndex);
                    dowStr = $"{dow2}#{_yearlyOrdinalPicker.SelectedIndex + 1}";
                }
            }

            expr = $"Yearly:{cronTime} {dayStr} {monthStr} {dowStr}";
        }
        else if (type == "Weekly")
        {
            bool allDay = _weeklyAllDay.IsChecked;
            TimeSpan startTime;
            if (allDay)
                startTime = TimeSpan.Zero;
            else
            {
                startTime = _weeklyStartTime.Time ?? TimeSpan.Zero;
            }
            string cronTime = ToCronTimeParts(startTime);

            string dayToken;
            string[] dayNames = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
            bool[] checkedDays =
            {
                _sun.IsChecked, _mon.IsChecked, _tue.IsChecked, _wed.IsChecked,
                _thu.IsChecked, _fri.IsChecked, _sat.IsChecked
            };
            var selected = new System.Collections.Generic.List<string>(7);
            for (int i = 0; i < 7; i++)
                if (checkedDays[i]) selected.Add(dayNames[i]);
            // Checked days are joined in Sunday-first order, for example Monday and Thursday give
            // "Weekly:0 0 0 ? * MON,THU". With no day checked the day-of-week is "?".
            dayToken = selected.Count == 0
                ? "?"
                : string.Join(",", selected);

            expr = $"Weekly:{cronTime} ? * {dayToken}";   // ? * = every week
        }
        else if (type == "Daily")
        {
            bool allDay = _dailyAllDay.IsChecked;
            TimeSpan startTime;
            if (allDay)
                startTime = TimeSpan.Zero;
            else
            {
                startTime = _dailyStartTime.Time ?? TimeSpan.Zero;
            }
            string cronTime = ToCronTimeParts(startTime);

            // The weekday-only radio writes the MON-FRI range, and any other state writes "*" for
            // every day.
            if (_dailyWeekdayRadio.IsChecked)      // weekday-only
                expr = $"Daily:{cronTime} ? * MON-FRI";
            else
                expr = $"Daily:{cronTime} ? * *";
        }
        else      // "None"
        {
            // Without a date the user is alerted and the page stays open, so _tcs is not
            // completed.
            if (_singleDatePicker.Date is null)
            {
                await DisplayAlertAsync("Invalid", "Pick a date first.", "OK");
                return;
            }
            // The last stub field is minutes after midnight, for example 14:05 gives 845. All-day
            // or an empty time writes 0, which TryInitializeFromTitle reads back as all-day.
            expr = $"None:None/Date/{_singleDatePicker.Date:yyyy-MM-dd}/None/{(_singleAllDay.IsChecked ? 0 : (_singleTimePicker.Time?.Hours * 60 + _singleTimePicker.Time?.Minutes) ?? 0)}";
        }

        // The result is set before the page is popped, so the awaiting task receives the
        // expression even while the pop is still running.
        _tcs.TrySetResult(expr);
        await Navigation.PopModalAsync(animated: false);
    }
}
