using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.Maui.ApplicationModel; // for MainThread
using CharitySync.Messages;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels
{
    public partial class EventsCalendarViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
    {
        private readonly DatabaseContext _db;
        private readonly LatestOrganizationTaskRunner _organizationLoads;
        private string? _currentOrgId;

        [ObservableProperty]
        private string nameError = string.Empty;
        // Editor properties
        public ObservableCollection<MonthOption> Months { get; } = new();
        private readonly ObservableCollection<int> _days = new();
        public ObservableCollection<int> Days => _days;

        private DateTime _editorDate = DateTime.Today;
        public DateTime EditorDate
        {
            get => _editorDate;
            set => SetProperty(ref _editorDate, value);
        }

        private TimeSpan _editorStartTime = TimeSpan.FromHours(10);
        public TimeSpan EditorStartTime
        {
            get => _editorStartTime;
            set => SetProperty(ref _editorStartTime, value);
        }

        private TimeSpan _editorEndTime = TimeSpan.FromHours(11);
        public TimeSpan EditorEndTime
        {
            get => _editorEndTime;
            set => SetProperty(ref _editorEndTime, value);
        }

        private bool _editorAllDay;
        public bool EditorAllDay
        {
            get => _editorAllDay;
            set => SetProperty(ref _editorAllDay, value);
        }

        private string _editorRecurrenceType = "None";
        public string EditorRecurrenceType
        {
            get => _editorRecurrenceType;
            set { if (SetProperty(ref _editorRecurrenceType, value)) OnPropertyChanged(nameof(RecurrenceDisplay)); }
        }

        private int _editorRecurrenceInterval = 1;
        public int EditorRecurrenceInterval
        {
            get => _editorRecurrenceInterval;
            set => SetProperty(ref _editorRecurrenceInterval, value);
        }

        private string? _editorRecurrenceDaysOfWeek;
        public string? EditorRecurrenceDaysOfWeek
        {
            get => _editorRecurrenceDaysOfWeek;
            set
            {
                if (SetProperty(ref _editorRecurrenceDaysOfWeek, value))
                {
                    OnPropertyChanged(nameof(RecurrenceSummary));
                    OnPropertyChanged(nameof(RecurrenceDisplay));
                    OnPropertyChanged(nameof(CronDisplay));
                }
            }
        }
        // CRON display property for UI observation
        public string CronDisplay => _editorRecurrenceDaysOfWeek ?? string.Empty;

        // Human-readable recurrence summary for UI
        public string RecurrenceSummary
        {
            get
            {
                // Only use EditorRecurrenceDaysOfWeek, which is set by the editor controls
                var cron = EditorRecurrenceDaysOfWeek;
                if (string.IsNullOrWhiteSpace(cron))
                {
                    // fallback to saved summary or placeholder
                    var savedSummary = SelectedDefinition?.RecurrenceSummary;
                    return string.IsNullOrWhiteSpace(savedSummary) ? "(none)" : savedSummary;
                }

                bool isAllDay = EditorAllDay;
                // Normalize: if Kind/Cron is format CRON_TZ=EST; strip prefix
                if (cron.Contains(":"))
                {
                    var idx = cron.IndexOf(":", StringComparison.Ordinal);
                    var left = cron.Substring(0, idx);
                    if (!left.Contains(' '))
                    {
                        cron = cron.Substring(idx + 1);
                    }
                }
                // Handle special format "None/Date/YYYY-MM-DD/Start/minutes" for one-time events
                if (cron.StartsWith("None/Date/", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = cron.Split('/');
                    if (parts.Length >= 5 && DateTime.TryParse(parts[2], out var d))
                    {
                        if (!int.TryParse(parts[4], out var minutes))
                        {
                            return $"One-time (invalid format)";
                        }

                        if (minutes == 0)
                        {
                            return $"One-time on {d:MMM d, yyyy}";
                        }

                        var t = TimeSpan.FromMinutes(minutes);
                        return $"One-time on {d:MMM d, yyyy} at {t:hh\\:mm}";
                    }
                    return $"One-time (invalid format)";
                }

                // Expect at least 6 tokens for proper cron format
                var tokens = cron.Split(' ');
                if (tokens.Length < 6)
                {
                    // Invalid cron format
                    return cron;
                }

                // Parse time from cron expression (seconds minutes hours ...)
                if (!int.TryParse(tokens[1], out var minute) || !int.TryParse(tokens[2], out var hour))
                {
                    return cron; // can't parse time
                }

                var time = new TimeSpan(hour, minute, 0);

                // Check if time is midnight (00:00)
                var isMidnight = hour == 0 && minute == 0;

                // Include time in description only if not all-day and not midnight
                string timeDisplay = (!isAllDay && !isMidnight) ? $" at {time:hh\\:mm}" : string.Empty;

                var dom = tokens[3];
                var mon = tokens[4];
                var dow = tokens[5];

                // Every weekday Mon-Fri
                if (dow.Equals("MON-FRI", StringComparison.OrdinalIgnoreCase))
                {
                    return "Every weekday" + timeDisplay;
                }

                // Every day (Quartz "?" or wildcard)
                if (dom == "*" && (dow == "?" || dow == "*"))
                {
                    return "Every day" + timeDisplay;
                }

                // Weekly on a list of days (one day is a list of one: FRI)
                if (dow.Split(',').All(d => d.Length == 3))
                {
                    var dayNames = dow.Split(',').Select(d => d.ToLowerInvariant()).Select(d => d.Substring(0, 1).ToUpper() + d.Substring(1));
                    return $"Weekly on {string.Join(", ", dayNames)}" + timeDisplay;
                }

                // Monthly on the nth weekday, e.g. TUE#2 -> 2nd Tuesday
                if (dow.Contains('#') || dow.EndsWith('L'))
                {
                    string ordered;
                    if (dow.EndsWith('L'))
                    {
                        ordered = "last";
                        dow = dow.Substring(0, dow.Length - 1);
                    }
                    else
                    {
                        var parts = dow.Split('#');
                        if (parts.Length == 2)
                        {
                            ordered = parts[1] switch
                            {
                                "1" => "1st",
                                "2" => "2nd",
                                "3" => "3rd",
                                "4" => "4th",
                                _ => $"{parts[1]}th"
                            };
                        }
                        else
                        {
                            ordered = "";
                        }
                        dow = parts[0];
                    }

                    var dayName = dow.ToLowerInvariant();
                    dayName = dayName.Substring(0, 1).ToUpper() + dayName.Substring(1);
                    // Monthly on ordered weekday
                    if (int.TryParse(mon, out var monInt) && mon != "*" && mon != "?" && mon != "L" && mon != "W")
                    {
                        // Yearly: specific month and ordered weekday
                        if (monInt >= 1 && monInt <= 12)
                        {
                            var month = new DateTime(2000, monInt, 1).ToString("MMMM");
                            return $"Yearly on the {ordered} {dayName} of {month}" + timeDisplay;
                        }
                    }
                    // Monthly on ordered weekday every month
                    if (mon == "*")
                    {
                        return $"Monthly on the {ordered} {dayName}" + timeDisplay;
                    }
                }

                // Specific day of month
                if (int.TryParse(dom, out var day))
                {
                    // Month/step (monthly interval)
                    if (mon.Contains('/'))
                    {
                        var monParts = mon.Split('/');
                        if (monParts.Length == 2 && int.TryParse(monParts[1], out var step))
                        {
                            return $"Every {step} month(s) on day {day}" + timeDisplay;
                        }
                    }
                    // Yearly specific month
                    if (int.TryParse(mon, out var monNum) && monNum >= 1 && monNum <= 12)
                    {
                        return $"Yearly on {new DateTime(2000, monNum, day):MMM d}" + timeDisplay;
                    }
                    // Monthly every month on that day
                    if (mon == "*")
                    {
                        return $"Monthly on day {day}" + timeDisplay;
                    }
                }

                // Unknown - show raw editor cron. Do not append the definition's stored RecurrenceSummary
                // until the editor cron is updated; otherwise recurrence changes will not be reflected immediately.
                return cron;
            }
        }

        // Recurrence duration options (minutes)
        [ObservableProperty]
        private ObservableCollection<int> durationOptions = new();

        [ObservableProperty]
        private int editorDurationMinutes = 60;

        [ObservableProperty]
        private string editingNotes = string.Empty;

        public MonthOption? SelectedMonth
        {
            get => _selectedMonth;
            set { }
        }

        public int SelectedDay
        {
            get => _selectedDay;
            set { }
        }

        public TimeSpan SelectedDefinitionTime
        {
            get => _selectedDefinitionTime;
            set
            {
                if (SetProperty(ref _selectedDefinitionTime, value) && SelectedDefinition != null)
                {
                    // Update CRON expression with new time
                    var totalMinutes = (int)value.TotalMinutes;
                    var hour = totalMinutes / 60;
                    var minute = totalMinutes % 60;

                    if (!string.IsNullOrWhiteSpace(SelectedDefinition.CronExpression))
                    {
                        var parts = SelectedDefinition.CronExpression.Split(' ');
                        if (parts.Length >= 6)
                        {
                            // Update minutes and hours fields
                            parts[1] = minute.ToString();
                            parts[2] = hour.ToString();
                            SelectedDefinition.CronExpression = string.Join(' ', parts);
                        }
                    }
                }
            }
        }

        [ObservableProperty]
        private ObservableCollection<EventDefinitionEntity> eventDefinitions = new();

        [ObservableProperty]
        private EventDefinitionEntity? selectedDefinition;

        public bool HasSelectedEvent => !string.IsNullOrWhiteSpace(SelectedDefinition?.EventDefinitionId);

        public bool CanAddEvent => !HasSelectedEvent;

        public string SaveActionText => HasSelectedEvent ? "Update" : "Save";

        partial void OnSelectedDefinitionChanged(EventDefinitionEntity? value)
        {
            OnPropertyChanged(nameof(HasSelectedEvent));
            OnPropertyChanged(nameof(CanAddEvent));
            OnPropertyChanged(nameof(SaveActionText));
            if (value == null) return;
            EditingName = value.Name ?? string.Empty;
            EditingNotes = value.Notes ?? string.Empty;
            EditorDate = value.EventDate?.Date ?? DateTime.Today;
            EditorAllDay = value.IsAllDay;

            // Compute start and end TimeSpans from CRON expression.
            var startMinutes = 10 * 60;
            if (!string.IsNullOrWhiteSpace(value.CronExpression))
            {
                var parts = value.CronExpression.Split(' ');
                if (parts.Length >= 3)
                {
                    if (int.TryParse(parts[1], out var minute) && int.TryParse(parts[2], out var hour))
                    {
                        startMinutes = (hour * 60) + minute;
                    }
                }
            }

            var durationMinutes = Math.Max(0, value.DefaultDurationMinutes);
            var endMinutes = EditorAllDay ? startMinutes : startMinutes + durationMinutes;

            // set editor times
            EditorStartTime = TimeSpan.FromMinutes(Math.Clamp(startMinutes, 0, (23 * 60) + 59));
            EditorEndTime = TimeSpan.FromMinutes(Math.Clamp(endMinutes, 0, (23 * 60) + 59));
            EditorDurationMinutes = durationMinutes;
            EditorRecurrenceType = string.IsNullOrWhiteSpace(value.RecurrenceType) ? "None" : value.RecurrenceType;
            EditorRecurrenceEndMode = ResolveRecurrenceEndMode(value);
            EditorRecurrenceOccurrenceCount = value.RecurrenceOccurrenceCount ?? 0;
            EditorRecurrenceEndDate = value.RecurrenceEndDate?.Date ?? (value.EventDate?.Date ?? DateTime.Today).AddYears(1);
            EditorRecurrenceDaysOfWeek = value.CronExpression ?? string.Empty;

            // Update the time display to match
            _selectedDefinitionTime = EditorStartTime;
            OnPropertyChanged(nameof(SelectedDefinitionTime));

            // notify UI that inline recurrence summary should update
            OnPropertyChanged(nameof(RecurrenceSummary));
            OnPropertyChanged(nameof(RecurrenceDisplay));
        }

        [ObservableProperty]
        private ObservableCollection<EventInstanceEntity> eventInstances = new();

        [ObservableProperty]
        private DateTime displayDate;

        [ObservableProperty]
        private DateTime selectedDate;

        [ObservableProperty]
        private CalendarViewMode viewMode = CalendarViewMode.Month;

        [ObservableProperty]
        private ObservableCollection<CalendarDay> daysInView = new();

        [ObservableProperty]
        private bool leftVisible = true;

        [ObservableProperty]
        private bool rightVisible = true;

        [ObservableProperty]
        private EventsLayoutMode layoutMode;

        [ObservableProperty]
        private bool isBusy;

        [ObservableProperty]
        private string busyText = "Processing...";

        [ObservableProperty]
        private string editingName = string.Empty;

        public PageAccessState Access { get; }

        public OperationStatus OperationStatus { get; } = new();

        public EventsCalendarViewModel(DatabaseContext db, AuthService? authService = null, LatestOrganizationTaskRunner? organizationLoads = null)
        {
            _db = db;
            _organizationLoads = organizationLoads ?? new LatestOrganizationTaskRunner();
            Access = new PageAccessState(authService, "EventsCalendarView", "Events");
            DisplayDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            SelectedDate = DateTime.Today;
            LayoutMode = DeviceInfo.Idiom == DeviceIdiom.Phone ? EventsLayoutMode.EventsOnly : EventsLayoutMode.Split;

            // populate months and days
            for (int m = 1; m <= 12; m++)
            {
                Months.Add(new MonthOption { Number = m, Name = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(m) });
            }
            BuildDaysForMonth(DisplayDate.Year, DisplayDate.Month);
            _selectedMonth = Months.FirstOrDefault(m => m.Number == DisplayDate.Month);
            _selectedDay = SelectedDate.Day;

            // populate recurrence duration options (15 minute increments up to 12 hours)
            for (int m = 15; m <= 12 * 60; m += 15)
            {
                DurationOptions.Add(m);
            }
            EditorDurationMinutes = 60;

            // Pick up the currently selected organization
            try
            {
                if (AppPage.Current is AppShell appShell)
                {
                    if (appShell.SelectedOrganization != null)
                    {
                        _currentOrgId = appShell.SelectedOrganization.OrganizationId;
                    }
                }
            }
            catch (Exception ex)
            {
                _organizationLoads.ReportFailure(ex, null, "detecting the selected organization for events", "The selected organization could not be detected.");
            }

            // Subscribe selection changes
            WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this);
        }

        // Header text for the main page
        public string DisplayHeader
        {
            get
            {
                return ViewMode switch
                {
                    CalendarViewMode.Month => DisplayDate.ToString("MMMM yyyy"),
                    CalendarViewMode.Week => $"{StartOfWeek(SelectedDate):MMM d} - {StartOfWeek(SelectedDate).AddDays(6):MMM d, yyyy}",
                    _ => SelectedDate.ToString("D")
                };
            }
        }

        public IRelayCommand CycleLayoutCommand => new RelayCommand(() =>
        {
            if (DeviceInfo.Idiom == DeviceIdiom.Phone)
            {
                LayoutMode = LayoutMode switch
                {
                    EventsLayoutMode.EventsOnly => EventsLayoutMode.CalendarOnly,
                    EventsLayoutMode.CalendarOnly => EventsLayoutMode.EventsOnly,
                    _ => EventsLayoutMode.CalendarOnly
                };
            }
            else
            {
                LayoutMode = LayoutMode switch
                {
                    EventsLayoutMode.Split => EventsLayoutMode.CalendarOnly,
                    EventsLayoutMode.CalendarOnly => EventsLayoutMode.EventsOnly,
                    _ => EventsLayoutMode.Split
                };
            }
        });

        partial void OnLayoutModeChanged(EventsLayoutMode value)
        {
            if (DeviceInfo.Idiom == DeviceIdiom.Phone)
            {
                // Phones have no room for the split layout
                if (value == EventsLayoutMode.Split)
                {
                    value = EventsLayoutMode.CalendarOnly;
                    LayoutMode = value;
                }
                LeftVisible = value != EventsLayoutMode.CalendarOnly;
                RightVisible = value != EventsLayoutMode.EventsOnly;
                return;
            }
            LeftVisible = value != EventsLayoutMode.CalendarOnly;
            RightVisible = value != EventsLayoutMode.EventsOnly;
        }

        [RelayCommand]
        private void ShowEvents() => LayoutMode = EventsLayoutMode.EventsOnly;

        [RelayCommand]
        private void ShowCalendar() => LayoutMode = EventsLayoutMode.CalendarOnly;

        [RelayCommand]
        private void ShowSplit() => LayoutMode = EventsLayoutMode.Split;

        [RelayCommand]
        private async Task GoToTodayAsync()
        {
            // Override: always go to current date and time
            SelectedDate = DateTime.Today;
            DisplayDate = new DateTime(SelectedDate.Year, SelectedDate.Month, 1);
            OnPropertyChanged(nameof(DisplayHeader));
            await LoadAsync();
        }

        // Recurrence end options
        [ObservableProperty]
        private DateTime editorRecurrenceEndDate = DateTime.Today.AddYears(1);

        [ObservableProperty]
        private string editorRecurrenceEndMode = "OnDate"; // "Never", "OnDate", "AfterOccurrences"

        [ObservableProperty]
        private int editorRecurrenceOccurrenceCount = 0;

        [ObservableProperty]
        private string recurrenceEndError = string.Empty;

        public string RecurrenceDisplay
        {
            get
            {
                var baseSummary = RecurrenceSummary;
                if (string.Equals(EditorRecurrenceType, "None", StringComparison.OrdinalIgnoreCase) ||
                    baseSummary.StartsWith("One-time", StringComparison.OrdinalIgnoreCase) ||
                    baseSummary.Contains(" through ", StringComparison.OrdinalIgnoreCase))
                {
                    return baseSummary;
                }

                return EditorRecurrenceEndMode switch
                {
                    "Never" => $"{baseSummary}; continues until stopped",
                    "AfterOccurrences" => $"{baseSummary}; {Math.Max(1, EditorRecurrenceOccurrenceCount)} occurrence(s)",
                    _ => $"{baseSummary} through {EditorRecurrenceEndDate:MMM d, yyyy}"
                };
            }
        }

        partial void OnEditorRecurrenceEndDateChanged(DateTime value)
        {
            OnPropertyChanged(nameof(RecurrenceDisplay));
        }

        partial void OnEditorRecurrenceEndModeChanged(string value)
        {
            OnPropertyChanged(nameof(RecurrenceDisplay));
        }

        partial void OnEditorRecurrenceOccurrenceCountChanged(int value)
        {
            OnPropertyChanged(nameof(RecurrenceDisplay));
        }

        // Selected time for the time picker (kept in sync with CRON expression)
        private TimeSpan _selectedDefinitionTime = new TimeSpan(10, 0, 0);

        private MonthOption? _selectedMonth;
        private int _selectedDay;

        [RelayCommand]
        private void NewEvent()
        {
            ClearEntry();
            EditorDate = SelectedDate.Date;
            LayoutMode = EventsLayoutMode.EventsOnly;
        }

        [RelayCommand]
        private void SelectEvent(EventDefinitionEntity? definition)
        {
            if (definition != null)
            {
                SelectedDefinition = definition;
            }
        }

        [RelayCommand]
        public void ClearEntry()
        {
            SelectedDefinition = null;
            EditingName = string.Empty;
            EditingNotes = string.Empty;
            EditorDate = DateTime.Today;
            EditorStartTime = TimeSpan.FromHours(10);
            EditorEndTime = TimeSpan.FromHours(11);
            EditorAllDay = false;
            EditorDurationMinutes = 0;
            EditorRecurrenceType = "None";
            EditorRecurrenceEndMode = "OnDate";
            EditorRecurrenceOccurrenceCount = 0;
            EditorRecurrenceEndDate = DateTime.Today.AddYears(1);
            EditorRecurrenceInterval = 1;
            EditorRecurrenceDaysOfWeek = null;
            NameError = string.Empty;
            RecurrenceEndError = string.Empty;
            OperationStatus.Clear();
            OnPropertyChanged(nameof(SelectedDefinition));
        }

        [RelayCommand]
        public async Task SaveDefinitionAsync()
        {
            if (!Access.RequireEdit(OperationStatus, "save an event"))
                return;

            var def = SelectedDefinition ?? new EventDefinitionEntity();
            var trimmedName = (EditingName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmedName))
            {
                NameError = "Event name is required.";
                OperationStatus.ShowWarning("Correct the highlighted event field before saving.");
                return;
            }
            if (string.IsNullOrWhiteSpace(_currentOrgId))
            {
                OperationStatus.ShowWarning("Select an organization before saving this event.");
                return;
            }
            NameError = string.Empty;

            // Validate end-date recurrence state whenever recurrence is enabled.
            var recurrenceEnabled = !string.Equals(EditorRecurrenceType, "None", StringComparison.OrdinalIgnoreCase);
            if (recurrenceEnabled && EditorRecurrenceEndMode == "OnDate")
            {
                if (EditorRecurrenceEndDate.Date < EditorDate.Date)
                {
                    RecurrenceEndError = "End date must be on or after the event date.";
                    OperationStatus.ShowWarning("Choose a recurrence end date on or after the event date.");
                    return;
                }

            }
            if (recurrenceEnabled && EditorRecurrenceEndMode == "AfterOccurrences" && EditorRecurrenceOccurrenceCount < 1)
            {
                RecurrenceEndError = "Occurrence count must be at least 1.";
                OperationStatus.ShowWarning("Enter how many times this event should occur.");
                return;
            }

            RecurrenceEndError = string.Empty;
            OperationStatus.Begin(string.IsNullOrWhiteSpace(def.EventDefinitionId) ? "Adding event…" : "Saving event changes…");

            using var mutation = Access.BeginMutation();
            try
            {

                def.Name = trimmedName;
                def.EventDate = EditorDate.Date;
                def.IsAllDay = EditorAllDay;
                def.DefaultDurationMinutes = Math.Max(0, EditorDurationMinutes);
                def.Notes = string.IsNullOrWhiteSpace(EditingNotes) ? null : EditingNotes.Trim();
                def.RecurrenceType = EditorRecurrenceType;
                def.RecurrenceEndMode = recurrenceEnabled ? EditorRecurrenceEndMode : null;
                def.RecurrenceEndDate = recurrenceEnabled && EditorRecurrenceEndMode == "OnDate"
                    ? EditorRecurrenceEndDate.Date
                    : null;
                def.RecurrenceOccurrenceCount = recurrenceEnabled && EditorRecurrenceEndMode == "AfterOccurrences"
                    ? EditorRecurrenceOccurrenceCount
                    : null;

                // Build CRON from editor start time or legacy cron input once times are finalized.
                var startMins = (int)EditorStartTime.TotalMinutes;
                var hour = startMins / 60;
                var minute = startMins % 60;

                if (!string.IsNullOrWhiteSpace(EditorRecurrenceDaysOfWeek) &&
                    EditorRecurrenceDaysOfWeek.StartsWith("None/Date/", StringComparison.OrdinalIgnoreCase))
                {
                    def.CronExpression = EditorRecurrenceDaysOfWeek;
                }
                else if (!string.IsNullOrWhiteSpace(EditorRecurrenceDaysOfWeek) &&
                    EditorRecurrenceDaysOfWeek.Contains(' '))
                {
                    // The editor exposes the full Quartz expression, including legacy
                    // day-of-week or day-of-month/month expressions. Preserve it as entered.
                    def.CronExpression = EditorRecurrenceDaysOfWeek;
                }
                else if (SelectedDefinition != null &&
                         !string.Equals(EditorRecurrenceType, "None", StringComparison.OrdinalIgnoreCase))
                {
                    // Without an editor CRON, let the recurrence type drive occurrence generation.
                    def.CronExpression = null;
                }
                else if (string.Equals(EditorRecurrenceType, "None", StringComparison.OrdinalIgnoreCase))
                {
                    var dateKey = EditorDate.ToString("yyyy-MM-dd");
                    def.CronExpression = $"None/Date/{dateKey}/Start/{startMins}";
                }
                else
                {
                    def.CronExpression = EditorRecurrenceType.ToUpperInvariant() switch
                    {
                        "WEEKLY" => $"0 {minute} {hour} ? * {EditorDate.DayOfWeek.ToString()[..3].ToUpperInvariant()} *",
                        "MONTHLY" => $"0 {minute} {hour} {EditorDate.Day} * ? *",
                        "YEARLY" => $"0 {minute} {hour} {EditorDate.Day} {EditorDate.Month} ? *",
                        _ => $"0 {minute} {hour} * * ? *"
                    };
                }

                def.RecurrenceSummary = RecurrenceDisplay;

                if (!string.IsNullOrWhiteSpace(_currentOrgId))
                {
                    def.OrganizationId = _currentOrgId;
                }

                var isUpdate = !string.IsNullOrWhiteSpace(def.EventDefinitionId);
                await _db.AddOrUpdateEventDefinitionAsync(def);

                if (isUpdate)
                {
                    // Remove generated occurrences so they are rebuilt from the saved definition.
                    await _db.DeleteEventInstancesForDefinitionAsync(def.EventDefinitionId);
                }

                // Generate instances including the day selected in the editor
                await GenerateFutureInstancesAsync(def, new[] { EditorDate.Year, EditorDate.Year + 1 });

                // Keep the saved event selected so repeated saves work in the editor
                SelectedDefinition = def;

                // Reload calendar and list
                await LoadAsync();

                OperationStatus.Complete("Event saved on this device. Synchronization is queued.");
            }
            catch (DbUpdateConcurrencyException ex)
            {
                _organizationLoads.ReportFailure(ex, OperationStatus, "saving an event", "This event changed since it was opened. Select Sync now, review the event, and save it again. Your entry remains on screen.");
                return;
            }
            catch (DbUpdateException ex)
            {
                _organizationLoads.ReportFailure(ex, OperationStatus, "saving an event", "The event could not be saved to the selected organization. Confirm its date, duration, and recurrence, then try again. Your entry remains on screen.");
                return;
            }
            catch (Exception ex)
            {
                _organizationLoads.ReportFailure(ex, OperationStatus, "saving an event", "The event could not be saved. Your entry remains on screen; try again or share the reference with support.");
                return;
            }
        }

        private Task GenerateFutureInstancesAsync(EventDefinitionEntity def, IEnumerable<int> years)
        {
            return GenerateFutureInstancesAsync(new[] { def }, years);
        }

        private async Task GenerateFutureInstancesAsync(IEnumerable<EventDefinitionEntity> definitions, IEnumerable<int> years)
        {
            var definitionList = definitions.Where(definition => definition != null).ToArray();
            if (definitionList.Length == 0)
                return;

            foreach (var year in years.Distinct().OrderBy(value => value))
            {
                // Consider ALL instances (any day/month) for existing keys so
                // filtered calendar ranges cannot cause duplicate generation.
                var existingInstances = await _db.GetEventInstancesForYearAsync(year).ConfigureAwait(false);

                // Filter by organization if set
                if (!string.IsNullOrWhiteSpace(_currentOrgId))
                {
                    existingInstances = existingInstances.Where(i => i.OrganizationId == _currentOrgId).ToList();
                }

                var existingKeys = new HashSet<(string Definition, DateTime Start)>(
                    existingInstances.Select(e => (e.EventDefinitionId, e.Start)));

                foreach (var def in definitionList)
                {
                    var recurrenceEndMode = ResolveRecurrenceEndMode(def);

                    // Validate/resolve end date based on the selected mode.
                    var recurrenceEndsOn = recurrenceEndMode switch
                    {
                        "OnDate" => def.RecurrenceEndDate?.Date ?? def.EventDate?.Date.AddYears(1),
                        _ => null
                    };

                    {

                        var duration = def.IsAllDay
                            ? TimeSpan.FromHours(24)
                            : TimeSpan.FromMinutes(Math.Max(0, def.DefaultDurationMinutes));

                        // Generate candidates from the cron expression rather than all days
                        var generatedStarts = new HashSet<DateTime>();
                        IEnumerable<DateTime> candidates = GenerateCronOccurrences(def, year, duration);

                        if (recurrenceEndMode == "AfterOccurrences")
                        {
                            // Follow the series backward from its first occurrence so earlier years
                            // cannot create a second batch of the same repeat.
                            var remainingOccurrences = Math.Max(1, def.RecurrenceOccurrenceCount ?? 1);
                            var firstYear = def.EventDate?.Year ?? year;
                            candidates = Enumerable.Range(firstYear, Math.Max(0, year - firstYear + 1))
                                .SelectMany(candidateYear => GenerateCronOccurrences(def, candidateYear, duration))
                                .Where(occurrence => def.EventDate is not { } eventDate || occurrence.Date >= eventDate.Date)
                                .Distinct()
                                .OrderBy(occurrence => occurrence)
                                .Take(remainingOccurrences)
                                .Where(occurrence => occurrence.Year == year);
                        }

                        foreach (var start in candidates)
                        {
                            // Skip if before event start date
                            if (def.EventDate is { } d && start.Date < d.Date)
                                continue;

                            // Skip if beyond recurrence end date (or default horizon)
                            if (recurrenceEndsOn is { } lastDate && start.Date > lastDate)
                                continue;

                            var key = (def.EventDefinitionId, start);
                            if (existingKeys.Contains(key) || !generatedStarts.Add(start))
                                continue;

                            var end = def.IsAllDay ? start.Date.AddDays(1) : start.Add(duration);
                            var inst = new EventInstanceEntity
                            {
                                EventDefinitionId = def.EventDefinitionId,
                                Year = year,
                                Start = start,
                                End = end,
                                IsAllDay = def.IsAllDay,
                                Notes = def.Notes,
                                OrganizationId = def.OrganizationId
                            };
                            await _db.AddOrUpdateEventInstanceAsync(inst).ConfigureAwait(false);
                            existingKeys.Add(key);
                        }
                    }
                }
            }
        }

        internal static string ResolveRecurrenceEndMode(EventDefinitionEntity definition)
            => string.Equals(definition.RecurrenceType, "None", StringComparison.OrdinalIgnoreCase)
                ? "Never"
                : definition.RecurrenceEndMode is "Never" or "AfterOccurrences" or "OnDate"
                    ? definition.RecurrenceEndMode!
                    // Backward compatibility for existing records that predate the
                    // mode column but already stored an explicit end date.
                    : "OnDate";

        internal static IReadOnlyList<int> YearsCoveredBy(DateTime start, DateTime end)
        {
            if (end < start)
            {
                // Defend against inverted ranges from platform-specific calendar math.
                (start, end) = (end, start);
            }
            return Enumerable.Range(start.Year, end.Year - start.Year + 1).ToArray();
        }

        // Helper: Generate occurrences for a cron expression in a given year
        private IEnumerable<DateTime> GenerateCronOccurrences(EventDefinitionEntity def, int year, TimeSpan duration)
        {
            if (string.IsNullOrWhiteSpace(def.CronExpression))
            {
                // Fallback to naive repeat by EventDate.
                if (string.Equals(def.RecurrenceType, "Yearly", StringComparison.OrdinalIgnoreCase))
                {
                    yield return EventDefinitionEntity.CalculateLegacyYearlyOccurrence(def, year);
                    yield break;
                }

                var fallback = (def.EventDate ?? new DateTime(year, 1, 1)).Date;
                if (fallback.Year == year)
                    yield return fallback;
                yield break;
            }

            // Support one-time events with the custom cron format: None/Date/YYYY-MM-DD/Start/minutes
            if (def.CronExpression.StartsWith("None/Date/", StringComparison.OrdinalIgnoreCase))
            {
                var parts = def.CronExpression.Split('/');
                DateTime d = (def.EventDate ?? new DateTime(year, 1, 1)).Date;
                if (parts.Length >= 5 && DateTime.TryParse(parts[2], out var cronDate))
                    d = cronDate.Date;

                int startMinutes = parts.Length >= 5 && int.TryParse(parts[4], out var m) ? Math.Clamp(m, 0, (23 * 60) + 59) : 0;

                if (d.Year == year)
                    yield return d.AddMinutes(startMinutes);
                yield break;
            }

            var tokens = def.CronExpression.Split(' ');
            if (tokens.Length < 6) yield break; // invalid cron format

            int minute = SafeParse(tokens[1]);
            int hour = SafeParse(tokens[2]);
            string dom = tokens[3];
            string mon = tokens[4];
            string dow = tokens[5];

            var start = new DateTime(year, 1, 1);
            var end = new DateTime(year, 12, 31);

            for (var day = start; day <= end; day = day.AddDays(1))
            {
                if (!MatchesMonth(mon, day)) continue;
                if (!MatchesDayOfMonth(dom, day)) continue;
                if (!MatchesDayOfWeek(dow, day)) continue;

                var candidate = day.Date.AddHours(hour).AddMinutes(minute);
                yield return candidate;
            }
        }

        private static int SafeParse(string s) => int.TryParse(s, out var v) ? v : 0;

        private static bool MatchesMonth(string mon, DateTime day)
        {
            if (mon == "*") return true;
            // Quartz step syntax such as 1/2.
            if (mon.Contains('/'))
            {
                var monParts = mon.Split('/');
                if (monParts.Length == 2
                    && int.TryParse(monParts[0], out var start)
                    && int.TryParse(monParts[1], out var step))
                {
                    return day.Month >= start && (day.Month - start) % step == 0;
                }
            }
            return int.TryParse(mon, out var m) && m == day.Month;
        }

        private static bool MatchesDayOfMonth(string dom, DateTime day)
        {
            if (dom == "*" || dom == "?") return true;
            return int.TryParse(dom, out var d) && d == day.Day;
        }

        private static bool MatchesDayOfWeek(string dow, DateTime day)
        {
            // Quartz wildcard/unspecified token is accepted by most CRON emitters
            if (dow == "?" || dow == "*") return true;

            if (dow.Equals("MON-FRI", StringComparison.OrdinalIgnoreCase))
                return day.DayOfWeek >= DayOfWeek.Monday && day.DayOfWeek <= DayOfWeek.Friday;

            // Support lists: MON,WED,FRI
            if (dow.Contains(','))
            {
                foreach (var t in dow.Split(','))
                {
                    if (DayOfWeekMatch(t, day)) return true;
                }
                return false;
            }

            // Support ordinal weekday forms from the editor: TUE#2 and last SATL.
            if (dow.EndsWith("L"))
            {
                var root = dow[..^1];
                return DayOfWeekNameMatch(root, day.DayOfWeek)
                    && day.AddDays(7).Month != day.Month;
            }

            if (dow.Contains('#'))
            {
                var parts = dow.Split('#');
                if (parts.Length == 2 && DayOfWeekNameMatch(parts[0], day.DayOfWeek) && int.TryParse(parts[1], out var ordinal))
                {
                    var first = new DateTime(day.Year, day.Month, 1);
                    var shift = ((int)day.DayOfWeek - (int)first.DayOfWeek + 7) % 7;
                    var target = first.AddDays(shift);
                    return target.AddDays((ordinal - 1) * 7).Date == day.Date;
                }
                return false;
            }

            return DayOfWeekMatch(dow, day);
        }

        private static bool DayOfWeekMatch(string token, DateTime day)
        {
            return DayOfWeekNameMatch(token, day.DayOfWeek);
        }

        private static bool DayOfWeekNameMatch(string token, DayOfWeek dow)
        {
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

        private static DateTime StartOfWeek(DateTime date)
        {
            int diff = (7 + ((int)date.DayOfWeek - (int)DayOfWeek.Sunday)) % 7;
            return date.Date.AddDays(-1 * diff);
        }

        private (DateTime Start, DateTime End) GetRangeForCurrentView()
        {
            switch (ViewMode)
            {
                case CalendarViewMode.Month:
                    {
                        var first = new DateTime(DisplayDate.Year, DisplayDate.Month, 1);
                        var last = first.AddMonths(1).AddTicks(-1);
                        return (first.Date, last.Date.AddDays(1).AddTicks(-1));
                    }
                case CalendarViewMode.Week:
                    {
                        var start = StartOfWeek(SelectedDate);
                        var end = start.AddDays(7).AddTicks(-1);
                        return (start, end);
                    }
                case CalendarViewMode.Day:
                default:
                    {
                        var d = SelectedDate.Date;
                        return (d, d.AddDays(1).AddTicks(-1));
                    }
            }
        }

        private List<CalendarDay> BuildDaysCollection(IEnumerable<EventInstanceEntity> instances, IEnumerable<EventDefinitionEntity> defs)
        {
            var defsById = defs.ToDictionary(d => d.EventDefinitionId);
            var result = new List<CalendarDay>();

            if (ViewMode == CalendarViewMode.Month)
            {
                var first = new DateTime(DisplayDate.Year, DisplayDate.Month, 1);
                var last = first.AddMonths(1).AddDays(-1);

                // number of leading placeholders
                int leading = (int)first.DayOfWeek; // Sunday = 0

                int daysInMonth = (last - first).Days + 1;

                // add leading placeholders
                for (int i = 0; i < leading; i++)
                    result.Add(new CalendarDay { Date = DateTime.MinValue, IsCurrentMonth = false, IsPlaceholder = true });

                // add actual days
                for (var d = first; d <= last; d = d.AddDays(1))
                    result.Add(new CalendarDay { Date = d, IsCurrentMonth = true, IsPlaceholder = false });

                // trailing placeholders to complete last week row
                int used = leading + daysInMonth;
                int trailing = (7 - (used % 7)) % 7;
                for (int i = 0; i < trailing; i++)
                    result.Add(new CalendarDay { Date = DateTime.MinValue, IsCurrentMonth = false, IsPlaceholder = true });
            }
            else if (ViewMode == CalendarViewMode.Week)
            {
                var start = StartOfWeek(SelectedDate);
                for (int i = 0; i < 7; i++)
                {
                    var d = start.AddDays(i);
                    result.Add(new CalendarDay { Date = d, IsCurrentMonth = (d.Month == DisplayDate.Month) });
                }
            }
            else
            {
                var d = SelectedDate.Date;
                result.Add(new CalendarDay { Date = d, IsCurrentMonth = true });
            }

            var dayByDate = result
                .Where(d => d.Date != DateTime.MinValue)
                .ToDictionary(d => d.Date.Date);

            foreach (var inst in instances)
            {
                var startDate = inst.Start.Date;
                if (dayByDate.TryGetValue(startDate, out var day))
                {
                    if (!defsById.TryGetValue(inst.EventDefinitionId, out var def))
                        def = new EventDefinitionEntity { Name = string.Empty };
                    day.Events.Add(new CalendarEventItem { Instance = inst, Definition = def });
                }
            }

            // ensure events sorted per day
            foreach (var day in result)
            {
                day.Events.Sort((a, b) => DateTime.Compare(a.Instance.Start, b.Instance.Start));
            }

            return result;
        }

        partial void OnViewModeChanged(CalendarViewMode value)
        {
            // realign displayed date with selected date when switching modes
            switch (value)
            {
                case CalendarViewMode.Month:
                    DisplayDate = new DateTime(SelectedDate.Year, SelectedDate.Month, 1);
                    break;
                case CalendarViewMode.Week:
                    DisplayDate = new DateTime(SelectedDate.Year, SelectedDate.Month, 1);
                    break;
                case CalendarViewMode.Day:
                    // Day view opens on today
                    if (SelectedDate.Date != DateTime.Today)
                    {
                        SelectedDate = DateTime.Today;
                        DisplayDate = new DateTime(SelectedDate.Year, SelectedDate.Month, 1);
                    }
                    break;
            }
            OnPropertyChanged(nameof(DisplayHeader));
            _ = LoadAsync();
        }

        public bool IsDebug { get =>
#if DEBUG
            true;
#else
            false;
#endif
        }

        [RelayCommand]
        public async Task Prev()
        {
            ShiftView(-1);
            await LoadAsync();
        }

        [RelayCommand]
        public async Task Next()
        {
            ShiftView(1);
            await LoadAsync();
        }

        private void ShiftView(int delta)
        {
            switch (ViewMode)
            {
                case CalendarViewMode.Month:
                    DisplayDate = DisplayDate.AddMonths(delta);
                    SelectedDate = new DateTime(DisplayDate.Year, DisplayDate.Month,
                        Math.Min(SelectedDate.Day, DateTime.DaysInMonth(DisplayDate.Year, DisplayDate.Month)));
                    BuildDaysForMonth(DisplayDate.Year, DisplayDate.Month);
                    break;
                case CalendarViewMode.Week:
                    SelectedDate = SelectedDate.AddDays(7 * delta);
                    DisplayDate = new DateTime(SelectedDate.Year, SelectedDate.Month, 1);
                    break;
                case CalendarViewMode.Day:
                    SelectedDate = SelectedDate.AddDays(delta);
                    DisplayDate = new DateTime(SelectedDate.Year, SelectedDate.Month, 1);
                    break;
            }
            OnPropertyChanged(nameof(DisplayHeader));
        }

        [RelayCommand]
        public async Task DeleteDefinitionAsync()
        {
            if (!Access.RequireEdit(OperationStatus, "delete an event"))
                return;

            if (SelectedDefinition == null)
                return;

            var id = SelectedDefinition.EventDefinitionId;
            using var mutation = Access.BeginMutation();
            try
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    await _db.DeleteEventInstancesForDefinitionAsync(id);
                    await _db.DeleteEventDefinitionAsync(id);
                }

                // Remove the deleted definition from the loaded list.
                if (EventDefinitions != null && SelectedDefinition != null && EventDefinitions.Contains(SelectedDefinition))
                {
                    EventDefinitions.Remove(SelectedDefinition);
                }

                // Clear selection and refresh loaded occurrences
                SelectedDefinition = null;

                await LoadAsync();
            }
            catch (Exception ex)
            {
                _organizationLoads.ReportFailure(ex, OperationStatus, "deleting an event", "The event was not deleted. Try again.");
                return;
            }
        }

        private EventDefinitionEntity CreateBlankDefinition()
        {
            return new EventDefinitionEntity
            {
                Name = string.Empty,
                EventDate = SelectedDate.Date,
                IsAllDay = false,
                DefaultDurationMinutes = 60,
                RecurrenceType = "None",
                CronExpression = null,
                RecurrenceSummary = null
            };
        }

        public void Receive(SelectedOrganizationChangedMessage message)
        {
            _organizationLoads.Run(
                message.OrganizationId,
                async (organizationId, _) =>
                {
                    _currentOrgId = organizationId;
                    await LoadAsync();
                },
                OperationStatus,
                "loading events after an organization change",
                "Events could not be loaded for the selected organization.");
        }

        [RelayCommand]
        public async Task LoadAsync()
        {
            await Access.RefreshAsync(_currentOrgId);
            IsBusy = true;
            BusyText = "Loading calendar...";
            try
            {
                var selectedId = SelectedDefinition?.EventDefinitionId;

                // load definitions
                var defs = await _db.GetEventDefinitionsAsync().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(_currentOrgId))
                {
                    defs = defs.Where(d => d.OrganizationId == _currentOrgId).ToList();
                }
                var orderedDefs = defs
                    .OrderBy(d => d.NextOccurrenceUtc == null)
                    .ThenBy(d => d.NextOccurrenceUtc)
                    .ToList();

                var (rangeStart, rangeEnd) = GetRangeForCurrentView();

                // Events can be added year by year. Generate occurrences for
                // every year touched by the requested range, not merely its
                // current calendar year, so following years appear immediately.
                var yearsToEnsure = YearsCoveredBy(rangeStart, rangeEnd);

                await GenerateFutureInstancesAsync(orderedDefs, yearsToEnsure).ConfigureAwait(false);

                // load instances for range
                var instances = await _db.GetEventInstancesInRangeAsync(rangeStart, rangeEnd).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(_currentOrgId))
                {
                    instances = instances.Where(i => i.OrganizationId == _currentOrgId).ToList();
                }
                var newInstances = new ObservableCollection<EventInstanceEntity>(instances);
                var newDays = BuildDaysCollection(instances, orderedDefs);

                // Ensure the event list and month tiles are replaced on the UI thread after
                // background processing, otherwise collection change notifications from a
                // ConfigureAwait(false) thread can leave the calendar showing stale rows.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    EventDefinitions = new ObservableCollection<EventDefinitionEntity>(orderedDefs);
                    EventInstances = newInstances;
                    DaysInView = new ObservableCollection<CalendarDay>(newDays);

                    // Restore selection if present (SelectedDefinition will reuse stored EventDefinitionId)
                    if (!string.IsNullOrWhiteSpace(selectedId))
                    {
                        SelectedDefinition = EventDefinitions.FirstOrDefault(e => e.EventDefinitionId == selectedId);
                        if (SelectedDefinition != null)
                        {
                            // Re-apply cached fields
                            OnSelectedDefinitionChanged(SelectedDefinition);
                        }
                    }
                });
            }
            finally
            {
                IsBusy = false;
                BusyText = "Processing...";
            }
        }

        private void BuildDaysForMonth(int year, int month)
        {
            var days = DateTime.DaysInMonth(year, month);
            _days.Clear();
            for (int d = 1; d <= days; d++) _days.Add(d);
            OnPropertyChanged(nameof(Days));
        }

        public IRelayCommand DayTappedCommand => new RelayCommand<DateTime?>(async date =>
        {
            if (date is null) return;

            SelectedDate = date.Value.Date;
            await LoadAsync();
        });
    }
}
