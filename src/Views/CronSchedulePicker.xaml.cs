/*
 * Code-behind for a page where the user picks either a single date and time or a daily, weekly,
 * monthly or yearly recurrence, plus how the series ends. The constructor resolves named XAML
 * elements into nullable fields, fills the pickers with fixed lists, and wires change handlers so
 * that panels and time pickers follow the user's choices. Callers set RecurrenceStartDate and the
 * Initial* properties after constructing the page. The Appearing handler then copies those seeds
 * into the end-mode controls. Results come back through the Selected* properties and a
 * string-typed TaskCompletionSource.
 */
using CommunityToolkit.Maui.Views;

namespace CharitySync.Views;

/// <summary>How a recurring series ends; the picker's end-mode strings are these names.</summary>
public enum RecurrenceEndMode { Never, AfterOccurrences, OnDate }

public partial class CronSchedulePicker : ContentPage
{
    /// <summary>
    /// Every control field is nullable because it is looked up by name at construction; each use in
    /// this file checks for null first, so a layout lacking an element still loads.
    /// </summary>
    private Picker? _typePicker;
    private VisualElement? _singleGrid;
    private VisualElement? _dailyGrid;
    private VisualElement? _weeklyGrid;
    private VisualElement? _monthlyGrid;
    private VisualElement? _yearlyGrid;

    private Entry? _dailyInterval;
    private Entry? _weeklyInterval;
    private Entry? _monthlyInterval;
    private Entry? _monthlyDay;
    private Entry? _yearlyInterval;
    private Entry? _yearlyDay;

    private CheckBox? _sun, _mon, _tue, _wed, _thu, _fri, _sat;

    private RadioButton? _byDayRadio;
    private RadioButton? _byWeekdayRadio;
    private Picker? _monthlyWeekPicker;
    private Picker? _monthlyWeekdayPicker;

    private Picker? _yearlyMonthPicker;

    private DatePicker? _singleDatePicker;
    private TimePicker? _singleTimePicker;
    private CheckBox? _singleAllDay;

    private RadioButton? _dailyEverydayRadio;
    private RadioButton? _dailyWeekdayRadio;
    private TimePicker? _dailyStartTime;
    private CheckBox? _dailyAllDay;

    private RadioButton? _monthlyDayRadio;
    private RadioButton? _monthlyTheRadio;
    private Entry? _monthlyInterval2;
    private TimePicker? _monthlyStartTime;
    private CheckBox? _monthlyAllDay;

    private TimePicker? _weeklyStartTime;
    private CheckBox? _weeklyAllDay;

    private RadioButton? _yearlyDateRadio;
    private RadioButton? _yearlyTheRadio;
    private Picker? _yearlyOrdinalPicker;
    private Picker? _yearlyWeekdayPicker;
    private Picker? _yearlyTheMonthPicker;
    private TimePicker? _yearlyStartTime;
    private CheckBox? _yearlyAllDay;

    // Recurrence End Mode UI
    private VisualElement? _endDatePanel;
    /// <summary>
    /// Its items sit at indexes 0, 1 and 2 in the same order as RecurrenceEndMode (Never,
    /// AfterOccurrences, OnDate); both UpdateEndModeVisibility and the Appearing handler depend on
    /// that order.
    /// </summary>
    private Picker? _recurrenceEndModePicker;
    private VisualElement? _occurrenceCountPanel;
    private VisualElement? _endOnDatePanel;
    private Entry? _recurrenceOccurrenceCountEntry;
    private DatePicker? _recurrenceEndDatePicker;

    // Inbound initialization seeds
    public DateTime RecurrenceStartDate { get; set; } = DateTime.Today;
    /// <summary>
    /// Read only when the page appears, so these can be set after construction; a null
    /// InitialEndDate makes the end-date picker default to one year after RecurrenceStartDate.
    /// </summary>
    public DateTime? InitialEndDate { get; set; }
    public int? InitialOccurrenceCount { get; set; }
    /// <summary>
    /// Compared as a string: only the exact names "Never" and "AfterOccurrences" select those
    /// modes, and anything else, including a misspelling, falls through to On date.
    /// </summary>
    public string InitialEndMode { get; set; } = nameof(RecurrenceEndMode.OnDate);

    // Results (read after return)
    public DateTime? SelectedEndDate { get; private set; }
    public int? SelectedOccurrenceCount { get; private set; }
    /// <summary>
    /// The setter is private, so only the page assigns these; until it does, the mode reads OnDate
    /// and the date and count read null.
    /// </summary>
    public string SelectedEndMode { get; private set; } = nameof(RecurrenceEndMode.OnDate);

    /// <summary>
    /// A TaskCompletionSource can complete only once, so one page instance yields a single string
    /// result, which may be null.
    /// </summary>
    private readonly TaskCompletionSource<string?> _tcs = new();

    public CronSchedulePicker()
    {
        // Must run before the lookups below, because it builds the element tree that FindByName
        // searches.
        InitializeComponent();

        _typePicker = this.FindByName<Picker>("TypePicker");
        _singleGrid = this.FindByName<VisualElement>("SingleGrid");
        _dailyGrid = this.FindByName<VisualElement>("DailyGrid");
        _weeklyGrid = this.FindByName<VisualElement>("WeeklyGrid");
        _monthlyGrid = this.FindByName<VisualElement>("MonthlyGrid");
        _yearlyGrid = this.FindByName<VisualElement>("YearlyGrid");

        _singleDatePicker = this.FindByName<DatePicker>("SingleDatePicker");
        _singleTimePicker = this.FindByName<TimePicker>("SingleTimePicker");
        _singleAllDay = this.FindByName<CheckBox>("SingleAllDay");

        _dailyInterval = this.FindByName<Entry>("DailyInterval");
        _weeklyInterval = this.FindByName<Entry>("WeeklyInterval");
        _monthlyInterval = this.FindByName<Entry>("MonthlyInterval");
        _monthlyDay = this.FindByName<Entry>("MonthlyDay");
        _yearlyInterval = this.FindByName<Entry>("YearlyInterval");
        _yearlyDay = this.FindByName<Entry>("YearlyDay");

        _mon = this.FindByName<CheckBox>("Mon");
        _tue = this.FindByName<CheckBox>("Tue");
        _wed = this.FindByName<CheckBox>("Wed");
        _thu = this.FindByName<CheckBox>("Thu");
        _fri = this.FindByName<CheckBox>("Fri");
        _sat = this.FindByName<CheckBox>("Sat");
        _sun = this.FindByName<CheckBox>("Sun");

        _byDayRadio = this.FindByName<RadioButton>("ByDayRadio");
        _byWeekdayRadio = this.FindByName<RadioButton>("ByWeekdayRadio");

        _monthlyWeekPicker = this.FindByName<Picker>("MonthlyWeekPicker");
        _monthlyWeekdayPicker = this.FindByName<Picker>("MonthlyWeekdayPicker");
        _yearlyMonthPicker = this.FindByName<Picker>("YearlyMonthPicker");

        _dailyEverydayRadio = this.FindByName<RadioButton>("DailyEverydayRadio");
        _dailyWeekdayRadio = this.FindByName<RadioButton>("DailyWeekdayRadio");
        _dailyStartTime = this.FindByName<TimePicker>("DailyStartTime");
        _dailyAllDay = this.FindByName<CheckBox>("DailyAllDay");

        _monthlyDayRadio = this.FindByName<RadioButton>("MonthlyDayRadio");
        _monthlyTheRadio = this.FindByName<RadioButton>("MonthlyTheRadio");
        _monthlyInterval2 = this.FindByName<Entry>("MonthlyInterval2");
        _monthlyStartTime = this.FindByName<TimePicker>("MonthlyStartTime");
        _monthlyAllDay = this.FindByName<CheckBox>("MonthlyAllDay");

        _weeklyStartTime = this.FindByName<TimePicker>("WeeklyStartTime");
        _weeklyAllDay = this.FindByName<CheckBox>("WeeklyAllDay");

        _yearlyDateRadio = this.FindByName<RadioButton>("YearlyDateRadio");
        _yearlyTheRadio = this.FindByName<RadioButton>("YearlyTheRadio");
        _yearlyOrdinalPicker = this.FindByName<Picker>("YearlyOrdinalPicker");
        _yearlyWeekdayPicker = this.FindByName<Picker>("YearlyWeekdayPicker");
        _yearlyTheMonthPicker = this.FindByName<Picker>("YearlyTheMonthPicker");
        _yearlyStartTime = this.FindByName<TimePicker>("YearlyStartTime");
        _yearlyAllDay = this.FindByName<CheckBox>("YearlyAllDay");

        // Recurrence End Mode UI
        _endDatePanel = this.FindByName<VisualElement>("EndDatePanel");
        _recurrenceEndModePicker = this.FindByName<Picker>("RecurrenceEndModePicker");
        _occurrenceCountPanel = this.FindByName<VisualElement>("OccurrenceCountPanel");
        _endOnDatePanel = this.FindByName<VisualElement>("EndOnDatePanel");
        _recurrenceOccurrenceCountEntry = this.FindByName<Entry>("RecurrenceOccurrenceCountEntry");
        _recurrenceEndDatePicker = this.FindByName<DatePicker>("RecurrenceEndDatePicker");

        if (_recurrenceEndModePicker is not null)
        {
            _recurrenceEndModePicker.ItemsSource = new[] { "Never", "After number of occurrences", "On date" };
            // Attached before the Appearing handler assigns SelectedIndex, so that assignment
            // already refreshes the end-mode panels.
            _recurrenceEndModePicker.SelectedIndexChanged += (_, _) => UpdateEndModeVisibility();
        }

        if (_typePicker is not null)
        {
            _typePicker.ItemsSource = new[] { "None", "Daily", "Weekly", "Monthly", "Yearly" };
            // Index 0 is assigned before the handler below is attached, so no visibility update
            // fires here; the explicit UpdateVisibility call later in the constructor sets the
            // initial layout instead.
            _typePicker.SelectedIndex = 0;
            _typePicker.SelectedIndexChanged += (s, e) => UpdateVisibility();
        }

        if (_monthlyWeekPicker is not null)
        {
            // Index 4 means the last such weekday of the month, not a fifth occurrence.
            _monthlyWeekPicker.ItemsSource = new[] { "First", "Second", "Third", "Fourth", "Last" };
            _monthlyWeekPicker.SelectedIndex = 0;
        }

        if (_monthlyWeekdayPicker is not null)
        {
            // Sunday comes first, so each index equals the matching .NET DayOfWeek value, from
            // Sunday = 0 to Saturday = 6.
            _monthlyWeekdayPicker.ItemsSource = new[]
            {
                "Sunday", "Monday", "Tuesday", "Wednesday",
                "Thursday", "Friday", "Saturday"
            };
            _monthlyWeekdayPicker.SelectedIndex = 0;
        }

        if (_yearlyMonthPicker is not null)
        {
            // January is at index 0, so the month number is index + 1; for example, index 11 gives
            // 12 (December).
            _yearlyMonthPicker.ItemsSource = new[]
            {
                "January","February","March","April","May","June",
                "July","August","September","October","November","December"
            };
            _yearlyMonthPicker.SelectedIndex = 0;
        }

        if (_yearlyOrdinalPicker is not null)
        {
            // Uses the same ordinal list and order as the monthly picker, so an index means the
            // same thing in both modes.
            _yearlyOrdinalPicker.ItemsSource = new[] { "First", "Second", "Third", "Fourth", "Last" };
            _yearlyOrdinalPicker.SelectedIndex = 0;
        }

        if (_yearlyWeekdayPicker is not null)
        {
            _yearlyWeekdayPicker.ItemsSource = new[]
            {
                "Sunday", "Monday", "Tuesday", "Wednesday",
                "Thursday", "Friday", "Saturday"
            };
            _yearlyWeekdayPicker.SelectedIndex = 0;
        }

        if (_yearlyTheMonthPicker is not null)
        {
            _yearlyTheMonthPicker.ItemsSource = new[]
            {
                "January","February","March","April","May","June",
                "July","August","September","October","November","December"
            };
            _yearlyTheMonthPicker.SelectedIndex = 0;
        }

        // Handlers are wired before the initial visibility pass, so every panel and time picker
        // starts in a state consistent with its controls.
        HookAllDayHandlers();
        HookRecurrenceModeHandlers();
        UpdateVisibility();

        // Runs on every appearance, not once, so the seeds are re-applied each time the page is
        // shown; the constructor cannot apply them because callers set them only after it returns.
        this.Appearing += (s, e) => {
            TryInitializeFromTitle();

            if (_recurrenceEndDatePicker is not null)
            {
                // Keeps the user from picking an end date earlier than the series start; .Date
                // drops any time-of-day part.
                _recurrenceEndDatePicker.MinimumDate = RecurrenceStartDate.Date;
                _recurrenceEndDatePicker.Date = (InitialEndDate ?? RecurrenceStartDate.AddYears(1)).Date;
            }
            if (_recurrenceOccurrenceCountEntry is not null)
                _recurrenceOccurrenceCountEntry.Text = InitialOccurrenceCount?.ToString() ?? string.Empty;

            if (_recurrenceEndModePicker is not null)
            {
                _recurrenceEndModePicker.SelectedIndex = InitialEndMode switch
                {
                    nameof(RecurrenceEndMode.Never) => 0,
                    nameof(RecurrenceEndMode.AfterOccurrences) => 1,
                    _ => 2
                };
            }
            // Called explicitly because SelectedIndexChanged does not fire when the assigned index
            // equals the current one; for example, a default of 2 re-assigned as 2 would otherwise
            // leave the panels unset.
            UpdateEndModeVisibility();
        };
    }

    /// <summary>
    /// Shows exactly one detail panel from the picker's index: 1 shows the occurrence count, 2
    /// shows the end date, and 0 (Never) hides both.
    /// </summary>
    private void UpdateEndModeVisibility()
    {
        // A missing picker counts as On date; an unselected picker (index -1) matches neither
        // case, so both panels are hidden.
        var mode = _recurrenceEndModePicker?.SelectedIndex ?? 2;
        if (_occurrenceCountPanel is not null)
            _occurrenceCountPanel.IsVisible = mode == 1;
        if (_endOnDatePanel is not null)
            _endOnDatePanel.IsVisible = mode == 2;
    }

    /// <summary>
    /// Pairs each schedule type's all-day checkbox with its time picker so that a checked box
    /// disables the time.
    /// </summary>
    private void HookAllDayHandlers()
    {
        void Wire(CheckBox? cb, TimePicker? tp)
        {
            // The pair is skipped when either control is missing, so one absent element never
            // disables or enables the other.
            if (cb is null || tp is null) return;
            cb.CheckedChanged += (s, e) => tp.IsEnabled = !cb.IsChecked;
            // Applies the current checkbox state right away, because CheckedChanged fires only on
            // later toggles and the picker would otherwise start enabled even when the box is
            // already checked.
            tp.IsEnabled = !cb.IsChecked;
        }

        Wire(_singleAllDay, _singleTimePicker);
        Wire(_dailyAllDay, _dailyStartTime);
        Wire(_weeklyAllDay, _weeklyStartTime);
        Wire(_monthlyAllDay, _monthlyStartTime);
        Wire(_yearlyAllDay, _yearlyStartTime);
    }
}
