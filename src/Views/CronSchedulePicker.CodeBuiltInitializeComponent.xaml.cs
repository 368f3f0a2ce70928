/*
 * Builds the recurrence picker's whole visual tree in code. A type picker sits above five mode
 * panels (single, daily, weekly, monthly, yearly), of which only the single panel starts visible,
 * followed by an end-of-recurrence panel and Cancel/OK buttons, all in a centred rounded border
 * over a half-transparent black backdrop. Small static factories create the controls and bind
 * their colours to theme keys by dynamic resource, so the colours follow theme changes at runtime.
 * The control fields start as null! and are set only in InitializeComponent, so it must run before
 * any of them is read.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views
{
    /// <summary>
    /// A modal Cron-expression recurrence picker with a friendly,
    /// non-technical interface for configuring how an event repeats.
    /// </summary>
    public partial class CronSchedulePicker : ContentPage
    {
        private TaskCompletionSource<string?>? _taskCompletionSource;

        private string _pendingCron = "";
        private string _pendingStartTimeStr = "00:00";
        private string? _pendingEndCron;

        private bool _interceptCronEvents = true;

        /// <summary>
        /// Fields from here down use PascalCase names because the registration loop at the end of
        /// InitializeComponent only picks up fields whose name starts with an uppercase letter;
        /// underscore-prefixed state fields are skipped.
        /// </summary>
        private Picker TypePicker = null!;
        private StackLayout SingleGrid = null!;
        private DatePicker SingleDatePicker = null!;
        private TimePicker SingleTimePicker = null!;
        private CheckBox SingleAllDay = null!;
        private StackLayout DailyGrid = null!;
        private RadioButton DailyEverydayRadio = null!;
        private RadioButton DailyWeekdayRadio = null!;
        private TimePicker DailyStartTime = null!;
        private CheckBox DailyAllDay = null!;
        private StackLayout WeeklyGrid = null!;
        private Entry WeeklyInterval = null!;
        private CheckBox Sun = null!;
        private CheckBox Mon = null!;
        private CheckBox Tue = null!;
        private CheckBox Wed = null!;
        private CheckBox Thu = null!;
        private CheckBox Fri = null!;
        private CheckBox Sat = null!;
        private TimePicker WeeklyStartTime = null!;
        private CheckBox WeeklyAllDay = null!;
        private StackLayout MonthlyGrid = null!;
        private RadioButton MonthlyDayRadio = null!;
        private Entry MonthlyDay = null!;
        private Entry MonthlyInterval = null!;
        private RadioButton MonthlyTheRadio = null!;
        private Picker MonthlyWeekPicker = null!;
        private Picker MonthlyWeekdayPicker = null!;
        private Entry MonthlyInterval2 = null!;
        private TimePicker MonthlyStartTime = null!;
        private CheckBox MonthlyAllDay = null!;
        private StackLayout YearlyGrid = null!;
        private Entry YearlyInterval = null!;
        private RadioButton YearlyDateRadio = null!;
        private Picker YearlyMonthPicker = null!;
        private Entry YearlyDay = null!;
        private RadioButton YearlyTheRadio = null!;
        private Picker YearlyOrdinalPicker = null!;
        private Picker YearlyWeekdayPicker = null!;
        private Picker YearlyTheMonthPicker = null!;
        private TimePicker YearlyStartTime = null!;
        private CheckBox YearlyAllDay = null!;
        private VerticalStackLayout EndDatePanel = null!;
        private Picker RecurrenceEndModePicker = null!;
        private VerticalStackLayout OccurrenceCountPanel = null!;
        private Entry RecurrenceOccurrenceCountEntry = null!;
        private VerticalStackLayout EndOnDatePanel = null!;
        private DatePicker RecurrenceEndDatePicker = null!;

        /// <summary>
        /// The pickers are created empty here, with no items. The occurrence-count panel starts
        /// hidden while the end-date panel starts visible. The final loop registers each
        /// uppercase-named field holding an Element in a fresh name scope on the page and copies
        /// the field name into StyleId.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Recurrence";
            BackgroundColor = Color.FromArgb("#80000000");

            var header = new Label { Text = "Recurrence", FontAttributes = FontAttributes.Bold, FontSize = 16 };
            header.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
            TypePicker = ThemedPicker();

            // Single occurrence
            SingleDatePicker = new DatePicker { Date = DateTime.Now };
            SingleDatePicker.SetDynamicResource(DatePicker.TextColorProperty, "ThemeTextPrimary");
            SingleTimePicker = StartTimePicker(themed: true);
            SingleAllDay = ThemedCheckBox();
            SingleGrid = new StackLayout
            {
                IsVisible = true,
                Spacing = 8,
                Children =
                {
                    Row(ThemedLabel("Date"), SingleDatePicker, ThemedLabel("at"), SingleTimePicker),
                    Row(SingleAllDay, ThemedLabel("All day"))
                }
            };

            // Daily
            DailyEverydayRadio = new RadioButton { GroupName = "DailyMode", IsChecked = true };
            DailyWeekdayRadio = new RadioButton { GroupName = "DailyMode" };
            DailyStartTime = StartTimePicker(themed: true);
            DailyAllDay = ThemedCheckBox();
            DailyGrid = new StackLayout
            {
                IsVisible = false,
                Spacing = 6,
                Children =
                {
                    new VerticalStackLayout
                    {
                        Spacing = 6,
                        Children =
                        {
                            Row(DailyEverydayRadio, ThemedLabel("Everyday")),
                            Row(DailyWeekdayRadio, ThemedLabel("Every weekday")),
                            Row(ThemedLabel("Starts at:"), DailyStartTime),
                            Row(DailyAllDay, ThemedLabel("All day"))
                        }
                    }
                }
            };

            // Weekly
            WeeklyInterval = NumericEntry("1", 80);
            Sun = ThemedCheckBox();
            Mon = ThemedCheckBox();
            Tue = ThemedCheckBox();
            Wed = ThemedCheckBox();
            Thu = ThemedCheckBox();
            Fri = ThemedCheckBox();
            Sat = ThemedCheckBox();
            var days = new Grid { ColumnSpacing = 6 };
            for (var column = 0; column < 7; column++)
            {
                days.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            }
            days.Add(DayColumn(Sun, "Sun"), 0);
            days.Add(DayColumn(Mon, "Mon"), 1);
            days.Add(DayColumn(Tue, "Tue"), 2);
            days.Add(DayColumn(Wed, "Wed"), 3);
            days.Add(DayColumn(Thu, "Thu"), 4);
            days.Add(DayColumn(Fri, "Fri"), 5);
            days.Add(DayColumn(Sat, "Sat"), 6);
            WeeklyStartTime = StartTimePicker(themed: true);
            WeeklyAllDay = ThemedCheckBox();
            WeeklyGrid = new StackLayout
            {
                IsVisible = false,
                Spacing = 8,
                Children =
                {
                    Row(ThemedLabel("Every"), WeeklyInterval, ThemedLabel("week(s)", "ThemeTextSecondary")),
                    ThemedLabel("On days:", "ThemeTextSecondary", centered: false),
                    days,
                    Row(ThemedLabel("Starts at:"), WeeklyStartTime),
                    Row(WeeklyAllDay, ThemedLabel("All day"))
                }
            };

            // Monthly
            MonthlyDayRadio = new RadioButton { GroupName = "MonthlyMode", IsChecked = true };
            MonthlyDay = NumericEntry("1", 80);
            MonthlyInterval = NumericEntry("1", 80);
            MonthlyTheRadio = new RadioButton { GroupName = "MonthlyMode" };
            MonthlyWeekPicker = ThemedPicker(120);
            MonthlyWeekdayPicker = ThemedPicker(120);
            MonthlyInterval2 = NumericEntry("1", 80);
            MonthlyStartTime = StartTimePicker(themed: true);
            MonthlyAllDay = ThemedCheckBox();
            MonthlyGrid = new StackLayout
            {
                IsVisible = false,
                Spacing = 8,
                Children =
                {
                    Row(MonthlyDayRadio, ThemedLabel("Day"), MonthlyDay, ThemedLabel("of every"), MonthlyInterval,
                        ThemedLabel("month(s)", "ThemeTextSecondary")),
                    Row(MonthlyTheRadio, ThemedLabel("The"), MonthlyWeekPicker, MonthlyWeekdayPicker, ThemedLabel("of every"),
                        MonthlyInterval2, ThemedLabel("month(s)", "ThemeTextSecondary")),
                    Row(ThemedLabel("Starts at:"), MonthlyStartTime),
                    Row(MonthlyAllDay, ThemedLabel("All day"))
                }
            };

            // Yearly
            YearlyInterval = NumericEntry("1", 80);
            YearlyDateRadio = new RadioButton { GroupName = "YearlyMode", IsChecked = true };
            YearlyMonthPicker = ThemedPicker(140);
            YearlyDay = NumericEntry("1", 60);
            YearlyTheRadio = new RadioButton { GroupName = "YearlyMode" };
            YearlyOrdinalPicker = ThemedPicker(120);
            YearlyWeekdayPicker = ThemedPicker(120);
            YearlyTheMonthPicker = ThemedPicker(120);
            YearlyStartTime = StartTimePicker(themed: false);
            YearlyAllDay = ThemedCheckBox();
            YearlyGrid = new StackLayout
            {
                IsVisible = false,
                Spacing = 8,
                Children =
                {
                    Row(ThemedLabel("Every"), YearlyInterval, ThemedLabel("year(s)", "ThemeTextSecondary")),
                    Row(YearlyDateRadio, ThemedLabel("On"), YearlyMonthPicker, YearlyDay),
                    Row(YearlyTheRadio, ThemedLabel("The"), YearlyOrdinalPicker, YearlyWeekdayPicker, ThemedLabel("of"),
                        YearlyTheMonthPicker),
                    Row(ThemedLabel("Starts at:"), YearlyStartTime),
                    Row(YearlyAllDay, ThemedLabel("All day"))
                }
            };

            // End of recurrence
            var endsLabel = new Label { Text = "Ends", FontAttributes = FontAttributes.Bold };
            endsLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
            RecurrenceEndModePicker = ThemedPicker();
            RecurrenceEndModePicker.Title = "Choose how recurrence ends";
            RecurrenceOccurrenceCountEntry = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "10" };
            RecurrenceOccurrenceCountEntry.SetDynamicResource(Entry.TextColorProperty, "ThemeTextPrimary");
            OccurrenceCountPanel = new VerticalStackLayout
            {
                IsVisible = false,
                Spacing = 4,
                Children =
                {
                    ThemedLabel("After this many occurrences", centered: false),
                    RecurrenceOccurrenceCountEntry
                }
            };
            RecurrenceEndDatePicker = new DatePicker { HorizontalOptions = LayoutOptions.Fill };
            RecurrenceEndDatePicker.SetDynamicResource(DatePicker.TextColorProperty, "ThemeTextPrimary");
            EndOnDatePanel = new VerticalStackLayout
            {
                Spacing = 4,
                Children = { ThemedLabel("End date", centered: false), RecurrenceEndDatePicker }
            };
            EndDatePanel = new VerticalStackLayout
            {
                Spacing = 4,
                Children = { endsLabel, RecurrenceEndModePicker, OccurrenceCountPanel, EndOnDatePanel }
            };

            // Buttons
            var cancelButton = new Button { Text = "Cancel", BackgroundColor = Colors.Transparent };
            cancelButton.SetDynamicResource(Button.TextColorProperty, "ThemeTextPrimary");
            cancelButton.Clicked += Cancel_Clicked;
            var okButton = new Button { Text = "OK" };
            okButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemeSurfaceBrush");
            okButton.SetDynamicResource(Button.TextColorProperty, "ThemeTextPrimary");
            // OnOk returns the schedule with the end mode, end date and occurrence count the opener reads.
            okButton.Clicked += OnOk;

            var border = new Border
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle(),
                Padding = new Thickness(12),
                WidthRequest = 620,
                Content = new VerticalStackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        header,
                        ThemedLabel("Type", centered: false),
                        TypePicker,
                        new StackLayout { Children = { SingleGrid, DailyGrid, WeeklyGrid, MonthlyGrid, YearlyGrid } },
                        EndDatePanel,
                        new HorizontalStackLayout
                        {
                            HorizontalOptions = LayoutOptions.End,
                            Spacing = 8,
                            Children = { cancelButton, okButton }
                        }
                    }
                }
            };
            border.SetDynamicResource(Border.StrokeProperty, "ThemeBorderBrush");
            border.SetDynamicResource(VisualElement.BackgroundProperty, "ThemePageBackgroundBrush");

            Content = new Grid { Children = { border } };

            // The constructor finds these controls by name, as it would those of a XAML page (x:Name).
            INameScope names = new NameScope();
            NameScope.SetNameScope(this, names);
            foreach (var field in typeof(CronSchedulePicker).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
            {
                if (char.IsUpper(field.Name[0]) && field.GetValue(this) is Element element)
                {
                    names.RegisterName(field.Name, element);
                    element.StyleId = field.Name;
                }
            }
        }

        /// <summary>
        /// The centered flag only sets vertical text alignment, so labels line up with the taller
        /// controls beside them in a Row. colorKey names a theme resource, not a literal colour.
        /// </summary>
        private static Label ThemedLabel(string text, string colorKey = "ThemeTextPrimary", bool centered = true)
        {
            var label = new Label { Text = text };
            if (centered)
            {
                label.VerticalTextAlignment = TextAlignment.Center;
            }
            label.SetDynamicResource(Label.TextColorProperty, colorKey);
            return label;
        }

        /// <summary>
        /// Adds children in argument order with 8-unit spacing. Calling it with no arguments yields
        /// an empty row.
        /// </summary>
        private static HorizontalStackLayout Row(params IView[] children)
        {
            var row = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
            foreach (var child in children)
            {
                row.Children.Add(child);
            }
            return row;
        }

        /// <summary>
        /// The text argument is the initial value, for example "1" for the interval and day fields.
        /// </summary>
        private static Entry NumericEntry(string text, double width)
        {
            var entry = new Entry { Keyboard = Keyboard.Numeric, Text = text, WidthRequest = width };
            entry.SetDynamicResource(Entry.TextColorProperty, "ThemeTextPrimary");
            return entry;
        }

        /// <summary>
        /// The default of -1 leaves WidthRequest at MAUI's unset value, so the picker sizes from
        /// its layout. Callers pass 120 or 140 for the inline pickers.
        /// </summary>
        private static Picker ThemedPicker(double width = -1)
        {
            var picker = new Picker { WidthRequest = width };
            picker.SetDynamicResource(Picker.TextColorProperty, "ThemeTextPrimary");
            return picker;
        }

        /// <summary>
        /// Every start-time picker begins at 12:00 with width 220. Passing themed false leaves the
        /// platform's default text colour.
        /// </summary>
        private static TimePicker StartTimePicker(bool themed)
        {
            var picker = new TimePicker { Time = new TimeSpan(12, 0, 0), WidthRequest = 220 };
            if (themed)
            {
                picker.SetDynamicResource(TimePicker.TextColorProperty, "ThemeTextPrimary");
            }
            return picker;
        }

        /// <summary>
        /// The box colour is bound to the primary text key so the check mark matches the
        /// surrounding text.
        /// </summary>
        private static CheckBox ThemedCheckBox()
        {
            var checkBox = new CheckBox();
            checkBox.SetDynamicResource(CheckBox.ColorProperty, "ThemeTextPrimary");
            return checkBox;
        }

        /// <summary>
        /// Mutates the passed checkbox's HorizontalOptions, then stacks it above a 12-point centred
        /// label. Each column fills one of the seven equal star columns in the weekly days grid.
        /// </summary>
        private static VerticalStackLayout DayColumn(CheckBox checkBox, string text)
        {
            checkBox.HorizontalOptions = LayoutOptions.Center;
            var label = new Label { Text = text, FontSize = 12, HorizontalTextAlignment = TextAlignment.Center };
            label.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
            return new VerticalStackLayout
            {
                Spacing = 2,
                HorizontalOptions = LayoutOptions.Center,
                Children = { checkBox, label }
            };
        }
    }
}
