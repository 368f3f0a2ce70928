/*
 * Drives the confirm step of a schedule picker page. The two mode handlers switch which monthly or
 * yearly inputs are editable based on the checked radio. OnOk first validates the recurrence end
 * settings, then builds a schedule string: a type prefix, followed by cron-like fields or, for
 * "None", a single date and start minute. The string completes _tcs before the modal page is
 * popped. A validation failure shows an alert and returns without completing _tcs, so the page
 * stays open.
 */
using CharitySync.Views.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Layouts;
namespace CharitySync.Views;

public partial class CronSchedulePicker : ContentPage
{
	/// <summary>
	/// Day-of-month inputs are enabled only while their radio is checked, and the week/weekday
	/// inputs only while it is not; null controls are skipped.
	/// </summary>
	void OnMonthlyModeChanged()
	{
		bool useDayOfMonth=_monthlyDayRadio?.IsChecked==true;
		if(_monthlyDay!=null) _monthlyDay.IsEnabled=useDayOfMonth;
		if(_monthlyInterval!=null) _monthlyInterval.IsEnabled=useDayOfMonth;
		if(_monthlyWeekPicker!=null) _monthlyWeekPicker.IsEnabled=!useDayOfMonth;
		if(_monthlyWeekdayPicker!=null) _monthlyWeekdayPicker.IsEnabled=!useDayOfMonth;
		if(_monthlyInterval2!=null) _monthlyInterval2.IsEnabled=!useDayOfMonth;
	}

	/// <summary>
	/// Same toggle as the monthly handler: fixed date versus ordinal weekday of a month.
	/// </summary>
	void OnYearlyModeChanged()
	{
		bool useDate=_yearlyDateRadio?.IsChecked==true;
		if(_yearlyMonthPicker!=null) _yearlyMonthPicker.IsEnabled=useDate;
		if(_yearlyDay!=null) _yearlyDay.IsEnabled=useDate;
		if(_yearlyOrdinalPicker!=null) _yearlyOrdinalPicker.IsEnabled=!useDate;
		if(_yearlyWeekdayPicker!=null) _yearlyWeekdayPicker.IsEnabled=!useDate;
		if(_yearlyTheMonthPicker!=null) _yearlyTheMonthPicker.IsEnabled=!useDate;
	}

	async void OnOk(object? sender, EventArgs e)
	{
		// With no type selected, "None" is used, which skips end validation and forces end mode
		// Never.
		var type=_typePicker?.SelectedItem as string??"None";
		if(!string.Equals(type,"None",StringComparison.OrdinalIgnoreCase))
		{
			// Indexes 0 and 1 map to Never and AfterOccurrences; every other index, including -1
			// for no selection or 2 for a null picker, means OnDate.
			SelectedEndMode=(_recurrenceEndModePicker?.SelectedIndex??2) switch
			{
				0 => "Never",
				1 => "AfterOccurrences",
				_ => "OnDate"
			};

			if(SelectedEndMode=="AfterOccurrences")
			{
				// Text that isn't a number, or a count below 1, returns before _tcs is set.
				if(!int.TryParse(_recurrenceOccurrenceCountEntry?.Text,out var count)||count<1)
				{
					await DisplayAlertAsync("Occurrence count required","Enter how many occurrences should be created.","OK");
					return;
				}

				SelectedOccurrenceCount=count;
				SelectedEndDate=null;
			}
			else if(SelectedEndMode=="OnDate")
			{
				var endDate=_recurrenceEndDatePicker?.Date?.Date;
				// Only the date parts are compared, so an end date equal to the start date is
				// accepted.
				if(endDate==null||endDate.Value<RecurrenceStartDate.Date)
				{
					await DisplayAlertAsync("End date required","Choose an end date on or after the event date.","OK");
					return;
				}

				SelectedEndDate=endDate.Value;
				SelectedOccurrenceCount=null;
			}
			else
			{
				SelectedEndDate=null;
				SelectedOccurrenceCount=null;
			}
		}
		else
		{
			SelectedEndMode="Never";
			SelectedEndDate=null;
			SelectedOccurrenceCount=null;
		}
		string cron;
		// Any exception while building the string leaves it empty, which later becomes "None".
		try
		{
			switch(type)
			{
				case "None":
				{
					var date=_singleDatePicker?.Date??DateTime.Today;
					var all=_singleAllDay?.IsChecked==true;
					var startTime=all?TimeSpan.Zero:(_singleTimePicker?.Time??TimeSpan.Zero);
					// The start time is written as whole minutes; for example, 9:30 gives
					// "Start/570".
					cron=$"None/Date/{date:yyyy-MM-dd}/Start/{(int)startTime.TotalMinutes}";
					break;
				}
				case "Daily":
				{
					var all=_dailyAllDay?.IsChecked==true;
					var st=all?TimeSpan.Zero:(_dailyStartTime?.Time??TimeSpan.Zero);
					// Only one day field is set: weekdays use "?" for day-of-month with MON-FRI,
					// and every day uses "*" with "?" for day-of-week.
					if(_dailyWeekdayRadio?.IsChecked==true)
						cron=$"Daily:{ToCronTimeParts(st)} ? * MON-FRI *";
					else
						cron=$"Daily:{ToCronTimeParts(st)} * * ? *";
					break;
				}
				case "Weekly":
				{
					var all=_weeklyAllDay?.IsChecked==true;
					var st=all?TimeSpan.Zero:(_weeklyStartTime?.Time??TimeSpan.Zero);
					var days=new System.Collections.Generic.List<string>();
					if(_sun?.IsChecked==true) days.Add(DayOfWeekName(0));
					if(_mon?.IsChecked==true) days.Add(DayOfWeekName(1));
					if(_tue?.IsChecked==true) days.Add(DayOfWeekName(2));
					if(_wed?.IsChecked==true) days.Add(DayOfWeekName(3));
					if(_thu?.IsChecked==true) days.Add(DayOfWeekName(4));
					if(_fri?.IsChecked==true) days.Add(DayOfWeekName(5));
					if(_sat?.IsChecked==true) days.Add(DayOfWeekName(6));
					// If no day is checked, the day-of-week field becomes "?".
					var daysPart=days.Count>0?string.Join(',',days):"?";
					cron=$"Weekly:{ToCronTimeParts(st)} ? * {daysPart} *";
					break;
				}
				case "Monthly":
				{
					var all=_monthlyAllDay?.IsChecked==true;
					var st=all?TimeSpan.Zero:(_monthlyStartTime?.Time??TimeSpan.Zero);
					if(_monthlyDayRadio?.IsChecked==true)
					{
						var day=SafeInt(_monthlyDay?.Text,1);
						var interval=SafeInt(_monthlyInterval?.Text,1);
						// An interval of 3 gives "1/3", meaning every third month starting from
						// month 1; an interval of 1 or less gives "*".
						var monthPart=interval>1?$"1/{interval}":"*";
						cron=$"Monthly:{ToCronTimeParts(st)} {day} {monthPart} ? *";
					}
					else
					{
						var week=_monthlyWeekPicker?.SelectedIndex??0;
						var weekday=_monthlyWeekdayPicker?.SelectedIndex??0;
						// The day-mode interval text is used only when the second interval
						// control, or its text, is null.
						var interval=SafeInt((_monthlyInterval2?.Text??_monthlyInterval?.Text),1);
						var monthPart=interval>1?$"1/{interval}":"*";
						var weekdayPart=DayOfWeekName(weekday);
						// Ordinal index 4 adds the "L" (last) suffix; indexes 0 to 3 become "#1"
						// to "#4".
						var orderPart=week==4?$"{weekdayPart}L":$"{weekdayPart}#{week+1}";
						cron=$"Monthly:{ToCronTimeParts(st)} ? {monthPart} {orderPart} *";
					}
					break;
				}
				case "Yearly":
				{
					var all=_yearlyAllDay?.IsChecked==true;
					var st=all?TimeSpan.Zero:(_yearlyStartTime?.Time??TimeSpan.Zero);
					if(_yearlyDateRadio?.IsChecked==true)
					{
						// Picker indexes start at zero, so adding 1 gives month numbers 1 to 12.
						var month=(_yearlyMonthPicker?.SelectedIndex??0)+1;
						var day=SafeInt(_yearlyDay?.Text,1);
						cron=$"Yearly:{ToCronTimeParts(st)} {day} {month} ? *";
					}
					else
					{
						var week=_yearlyOrdinalPicker?.SelectedIndex??0;
						var weekday=_yearlyWeekdayPicker?.SelectedIndex??0;
						var month=(_yearlyTheMonthPicker?.SelectedIndex??0)+1;
						var weekdayPart=DayOfWeekName(weekday);
						var orderPart=week==4?$"{weekdayPart}L":$"{weekdayPart}#{week+1}";
						cron=$"Yearly:{ToCronTimeParts(st)} ? {month} {orderPart} *";
					}
					break;
				}
				default:
					cron=string.Empty;
					break;
			}
		}
		catch
		{
			cron=string.Empty;
		}

		// An unknown type, or a failed build, leaves an empty string, which is reported as "None".
		if(string.IsNullOrWhiteSpace(cron))
			cron="None";

		// TrySetResult does not throw if _tcs is already completed, for example after a repeated
		// tap.
		_tcs.TrySetResult(cron);
		await Navigation.PopModalAsync(false);
	}
}
