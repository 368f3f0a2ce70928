/*
 * Models a schedulable event whose properties raise PropertyChanged through SetField, which also
 * announces NextOccurrenceUtc whenever a schedule input changes so bound views refresh the derived
 * date. NextOccurrenceUtc is recomputed on every read by ComputeNextOccurrence, which picks among
 * four sources: a yearly rule read from the free text of Name, Notes and RecurrenceSummary, a
 * fixed EventDate, a "None/Date/" pseudo-expression, or a six-field cron-style expression scanned
 * day by day. The cron path tests each day with MatchesMonth, MatchesDayOfMonth and
 * MatchesDayOfWeek, while the yearly path uses EasterSunday and ordinal-weekday arithmetic.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents the meta-time series of an event (e.g., "Annual Raffle Ticket Sales", "Mothers of the Month").
/// Tracks scheduling/recurrence schedule (e.g., Cron, monthly firsts) and maps to specific dynamic instances.
/// </summary>
public class EventDefinitionEntity : AuditableEntity, INotifyPropertyChanged
{
    private string _eventDefinitionId = UlidGenerator.NewUlid();

    /// <summary>
    /// Gets or sets the unique identifier of the event definition.
    /// </summary>
    public string EventDefinitionId
    {
        get => _eventDefinitionId;
        set => SetField(ref _eventDefinitionId, value);
    }

    private string _name = string.Empty;
    /// <summary>
    /// Gets or sets the human-readable name (e.g., "First Friday Gallery Opening").
    /// </summary>
    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    private int _defaultDurationMinutes = 60;
    /// <summary>
    /// Gets or sets the default duration of the event in minutes.
    /// </summary>
    public int DefaultDurationMinutes
    {
        get => _defaultDurationMinutes;
        set => SetField(ref _defaultDurationMinutes, value);
    }

    private string _organizationId = string.Empty;
    /// <summary>
    /// Gets or sets the organization ID that owns this recurring event.
    /// </summary>
    public string OrganizationId
    {
        get => _organizationId;
        set => SetField(ref _organizationId, value);
    }

    private string? _notes;
    /// <summary>
    /// Gets or sets additional notes about the recurring event.
    /// </summary>
    public string? Notes
    {
        get => _notes;
        set => SetField(ref _notes, value);
    }

    /// <summary>
    /// Gets or sets the date the event takes place (the Day picker selection).
    /// </summary>
    private DateTime? _eventDate;
    public DateTime? EventDate
    {
        get => _eventDate;
        set => SetField(ref _eventDate, value);
    }

    /// <summary>
    /// Gets or sets whether the recurring event runs for the entire day (All Day toggle).
    /// </summary>
    private bool _isAllDay;
    public bool IsAllDay
    {
        get => _isAllDay;
        set => SetField(ref _isAllDay, value);
    }

    /// <summary>
    /// Gets or sets the recurrence pattern typed action such as "None", "Daily", "Weekly", "Monthly", or "Yearly".
    /// </summary>
    private string? _recurrenceType;
    public string? RecurrenceType
    {
        get => _recurrenceType;
        set => SetField(ref _recurrenceType, value);
    }

    /// <summary>
    /// Gets or sets the CRON formatted expression (e.g., "0 9 * * * *" or specific dates).
    /// </summary>
    private string? _cronExpression;
    public string? CronExpression
    {
        get => _cronExpression;
        set => SetField(ref _cronExpression, value);
    }

    /// <summary>
    /// Gets or sets a plain-English representation of the recurrence (e.g., "Daily").
    /// </summary>
    private string? _recurrenceSummary;
    public string? RecurrenceSummary
    {
        get => _recurrenceSummary;
        set => SetField(ref _recurrenceSummary, value);
    }

    private DateTime? _recurrenceEndDate;
    public DateTime? RecurrenceEndDate
    {
        get => _recurrenceEndDate;
        set => SetField(ref _recurrenceEndDate, value);
    }

    private string? _recurrenceEndMode = "Never";
    public string? RecurrenceEndMode
    {
        get => _recurrenceEndMode;
        set => SetField(ref _recurrenceEndMode, value);
    }

    private int? _recurrenceOccurrenceCount;
    public int? RecurrenceOccurrenceCount
    {
        get => _recurrenceOccurrenceCount;
        set => SetField(ref _recurrenceOccurrenceCount, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the new value equals the old one under
    /// EqualityComparer&lt;T&gt;.Default, so assigning the same value again does not churn
    /// bindings. CallerMemberName supplies the calling property's name, which both events below
    /// depend on.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        // NextOccurrenceUtc has no backing field, so a view re-reads it only when told to; a
        // change to any of these seven schedule properties raises a second event for it.
        if (propertyName == nameof(EventDate) || 
            propertyName == nameof(CronExpression) || 
            propertyName == nameof(RecurrenceType) ||
            propertyName == nameof(IsAllDay) ||
            propertyName == nameof(RecurrenceEndDate) ||
            propertyName == nameof(RecurrenceEndMode) ||
            propertyName == nameof(RecurrenceOccurrenceCount))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NextOccurrenceUtc)));
        }

        return true;
    }

    /// <summary>
    /// Gets the next forward occurrence date based on the CRON expression or recurrence pattern.
    /// </summary>
    public DateTime? NextOccurrenceUtc => ComputeNextOccurrence(DateTime.Today);

    /// <summary>
    /// Tries the cases in a fixed order and returns the first that applies. checkFrom is midnight
    /// of fromDate, so a match earlier on that same day still counts as upcoming.
    /// </summary>
    private DateTime? ComputeNextOccurrence(DateTime fromDate)
    {
        var checkFrom = fromDate.Date;

        // Yearly with no cron expression: checks eleven years, checkFrom.Year through
        // checkFrom.Year + 10, and returns the first computed date on or after checkFrom, or null.
        if (string.IsNullOrWhiteSpace(CronExpression) && string.Equals(RecurrenceType, "Yearly", StringComparison.OrdinalIgnoreCase))
        {
            for (var year = checkFrom.Year; year <= checkFrom.Year + 10; year++)
            {
                var occurrence = CalculateLegacyYearlyOccurrence(this, year);
                if (occurrence >= checkFrom)
                {
                    return occurrence;
                }
            }

            return null;
        }

        // A one-off event with no cron returns its date only while it is today or later; a past
        // EventDate yields null.
        if (EventDate.HasValue && string.IsNullOrWhiteSpace(CronExpression))
        {
            return EventDate.Value.Date >= checkFrom ? EventDate.Value.Date : null;
        }

        // If no cron, return null or fallback to EventDate
        if (string.IsNullOrWhiteSpace(CronExpression))
        {
            // Reached only when EventDate is null, so this returns null.
            return EventDate?.Date;
        }

        // Handle date-only pseudo cron
        if (CronExpression.StartsWith("None/Date/", StringComparison.OrdinalIgnoreCase))
        {
            // Needs at least five '/'-separated parts. parts[2] is the date and parts[4] the
            // minutes after midnight, clamped to 0..1439 and 0 when not numeric, so a fifth part
            // of 90 gives 01:30. Because the split is on '/', the date text cannot contain
            // slashes.
            var parts = CronExpression.Split('/');
            if (parts.Length >= 5 && DateTime.TryParse(parts[2], out var dt))
            {
                int mins = int.TryParse(parts[4], out var m) ? Math.Clamp(m, 0, 1439) : 0;
                var target = dt.Date.AddMinutes(mins);
                return target >= checkFrom ? target : null;
            }
            else if (EventDate?.Date >= checkFrom)
            {
                return EventDate?.Date;
            }
            return null;
        }

        // Needs at least six space-separated fields; a shorter expression falls back to
        // EventDate's date, or null.
        var tokens = CronExpression.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 6)
        {
            return EventDate?.Date;
        }

        // Format: [sec] [min] [hour] [dom] [mon] [dow]
        var min = SafeParse(tokens[1]);
        // Field 0 (seconds) is ignored. SafeParse turns a wildcard or step such as "*" or "0/15"
        // into 0.
        var hour = SafeParse(tokens[2]);
        var dom = tokens[3];
        var mon = tokens[4];
        var dow = tokens[5];

        // When both minute and hour are 0, the match is returned as the bare date.
        bool isDateOnly = (hour == 0 && min == 0);

        // Simple forward search loop up to 5 years
        for (var d = checkFrom; d <= checkFrom.AddYears(5); d = d.AddDays(1))
        {
            // Walks one day at a time from checkFrom through the same date five years later,
            // returning the first day that passes all three tests. For example, "0 0 9 * *
            // MON-FRI" read on a Saturday gives the next Monday at 09:00.
            if (MatchesMonth(mon, d) && MatchesDayOfMonth(dom, d) && MatchesDayOfWeek(dow, d))
            {
                var combined = d.AddHours(hour).AddMinutes(min);
                return isDateOnly ? d : combined;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a yearly date from the joined text of Name, Notes and RecurrenceSummary, with nulls
    /// joining as empty. The Good Friday phrases are tested first because "Friday before Easter"
    /// itself contains "Easter".
    /// </summary>
    internal static DateTime CalculateLegacyYearlyOccurrence(EventDefinitionEntity definition, int year)
    {
        var text = $"{definition.Name} {definition.Notes} {definition.RecurrenceSummary}";

        if (text.Contains("Good Friday", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Friday before Easter", StringComparison.OrdinalIgnoreCase))
        {
            return EasterSunday(year).AddDays(-2);
        }

        if (text.Contains("Easter", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Movable feast", StringComparison.OrdinalIgnoreCase))
        {
            return EasterSunday(year);
        }

        // Matches phrases like "Second Sunday of May" in any case: group 1 is the ordinal, group 2
        // the weekday and the optional group 3 a month name.
        var dayMatch = Regex.Match(
            text,
            @"\b(First|Second|Third|Fourth|Fifth|Last)\s+(Sunday|Monday|Tuesday|Wednesday|Thursday|Friday|Saturday)(?:\s+of\s+([A-Za-z]+))?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (dayMatch.Success && Enum.TryParse<DayOfWeek>(dayMatch.Groups[2].Value, true, out var targetDay))
        {
            // The month comes from EventDate, else January. Group 3 replaces it when it parses as
            // a full invariant-culture month name.
            var month = definition.EventDate?.Month ?? 1;
            if (dayMatch.Groups[3].Success &&
                DateTime.TryParseExact(dayMatch.Groups[3].Value, "MMMM", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var monthDate))
            {
                month = monthDate.Month;
            }

            // For "Last", steps back from the month's final day to the wanted weekday, taking at
            // most six steps.
            if (dayMatch.Groups[1].Value.Equals("Last", StringComparison.OrdinalIgnoreCase))
            {
                var monthEnd = new DateTime(year, month, 1).AddMonths(1).AddDays(-1);
                while (monthEnd.DayOfWeek != targetDay)
                {
                    monthEnd = monthEnd.AddDays(-1);
                }

                return monthEnd;
            }

            var ordinal = dayMatch.Groups[1].Value.ToLowerInvariant() switch
            {
                "first" => 1,
                "second" => 2,
                "third" => 3,
                "fourth" => 4,
                "fifth" => 5,
                _ => 1
            };

            var monthStart = new DateTime(year, month, 1);
            // delta is the number of days from the 1st to the first wanted weekday, and each later
            // ordinal adds a week. If the 1st is a Wednesday, "Third Thursday" gives delta = (4 -
            // 3 + 7) % 7 = 1, so the result is the 1st plus 15 days, the 16th.
            var delta = ((int)targetDay - (int)monthStart.DayOfWeek + 7) % 7;
            return monthStart.AddDays(delta + ((ordinal - 1) * 7));
        }

        // Without a weekday phrase, EventDate's month and day are reused in the given year,
        // clamped to the month's length, so a 29th of February becomes the 28th in a non-leap
        // year. With no EventDate, the result is January 1.
        var fallback = definition.EventDate ?? new DateTime(year, 1, 1);
        var day = Math.Min(fallback.Day, DateTime.DaysInMonth(year, fallback.Month));
        return new DateTime(year, fallback.Month, day);
    }

    /// <summary>
    /// Computes Gregorian Easter Sunday with integer arithmetic only. For 2024, h = 4, l = 5 and m
    /// = 0, so the sum is 123, giving month 123 / 31 = 3 and day 123 % 31 + 1 = 31.
    /// </summary>
    private static DateTime EasterSunday(int year)
    {
        var a = year % 19;
        var b = year / 100;
        var c = year % 100;
        var d = b / 4;
        var e = b % 4;
        var f = (b + 8) / 25;
        var g = (b - f + 1) / 3;
        var h = (19 * a + b - d - g + 15) % 30;
        var i = c / 4;
        var k = c % 4;
        var l = (32 + (2 * e) + (2 * i) - h - k) % 7;
        var m = (a + (11 * h) + (22 * l)) / 451;
        var month = (h + l - (7 * m) + 114) / 31;
        var day = ((h + l - (7 * m) + 114) % 31) + 1;

        return new DateTime(year, month, day);
    }

    private static int SafeParse(string s)
    {
        return int.TryParse(s, out var val) ? val : 0;
    }

    private static bool MatchesMonth(string mon, DateTime day)
    {
        if (mon == "*") return true;
        // "start/step" selects months start, start + step and so on, so "1/3" matches months 1, 4,
        // 7 and 10. Anything else must be a single month number.
        if (mon.Contains('/'))
        {
            var parts = mon.Split('/');
            if (parts.Length == 2 && int.TryParse(parts[0], out int start) && int.TryParse(parts[1], out int step))
            {
                return (day.Month - start) % step == 0;
            }
        }
        return int.TryParse(mon, out int m) && m == day.Month;
    }

    private static bool MatchesDayOfMonth(string dom, DateTime day)
    {
        if (dom == "*" || dom == "?") return true;
        return int.TryParse(dom, out int d) && d == day.Day;
    }

    private static bool MatchesDayOfWeek(string dow, DateTime day)
    {
        if (dow == "?" || dow == "*") return true;

        // Only the exact range "MON-FRI" is recognized; any other range matches no day.
        if (dow.Equals("MON-FRI", StringComparison.OrdinalIgnoreCase))
            return day.DayOfWeek >= DayOfWeek.Monday && day.DayOfWeek <= DayOfWeek.Friday;

        // A list like "MON,WED" matches if any item names the day. Items must be plain names, not
        // "L" or "#" forms.
        if (dow.Contains(','))
        {
            var tokens = dow.Split(',');
            foreach (var t in tokens)
            {
                if (DayOfWeekNameMatch(t, day.DayOfWeek))
                    return true;
            }
            return false;
        }

        // A name followed by L, such as "FRIL", matches the last such weekday: the day qualifies
        // when the date a week later falls in another month.
        if (dow.EndsWith("L"))
        {
            if (!DayOfWeekNameMatch(dow[..^1], day.DayOfWeek)) return false;
            // Check if it's the last such day in the month
            var nextWeek = day.AddDays(7);
            return nextWeek.Month != day.Month;
        }

        if (dow.Contains('#'))
        {
            var parts = dow.Split('#');
            if (parts.Length == 2 && DayOfWeekNameMatch(parts[0], day.DayOfWeek) && int.TryParse(parts[1], out int n))
            {
                // For "MON#2", finds the month's first Monday by offsetting from the 1st, then
                // adds (n - 1) weeks. If the 1st is a Thursday, offset = (1 - 4) + 7 = 4, so the
                // first Monday is the 5th and the second is the 12th.
                var firstOfMonth = new DateTime(day.Year, day.Month, 1);
                int offset = (int)day.DayOfWeek - (int)firstOfMonth.DayOfWeek;
                if (offset < 0) offset += 7;
                var firstOfDayWeek = firstOfMonth.AddDays(offset);
                var nthDay = firstOfDayWeek.AddDays((n - 1) * 7);
                return nthDay.Date == day.Date;
            }
            return false;
        }

        return DayOfWeekNameMatch(dow, day.DayOfWeek);
    }

    private static bool DayOfWeekNameMatch(string token, DayOfWeek dow)
    {
        // Accepts only three-letter English abbreviations, in any case; numeric day tokens match
        // no day.
        token = token.ToUpperInvariant();
        return token switch
        {
            "SUN" => dow == DayOfWeek.Sunday,
            "MON" => dow == DayOfWeek.Monday,
            "TUE" => dow == DayOfWeek.Tuesday,
            "WED" => dow == DayOfWeek.Wednesday,
            "THU" => dow == DayOfWeek.Thursday,
            "FRI" => dow == DayOfWeek.Friday,
            "SAT" => dow == DayOfWeek.Saturday,
            _ => false
        };
    }
}
