using CommunityToolkit.Maui.Views;

namespace CharitySync.Controls;

/// <summary>
/// A date/time picker that allows for a null value.
/// </summary>
public partial class NullableDateTimePicker : ContentView
{
	/// <summary>
	/// Indicates the nullable DateTime value currently selected.
	/// </summary>
	public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(DateTime?), typeof(NullableDateTimePicker), defaultValue: null, defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnValueChanged);

	/// <summary>
	/// Instantiates a new nullable date/time picker.
	/// </summary>
	public NullableDateTimePicker()
	{
		this.InitializeComponent();
	}

	/// <summary>
	/// Gets or sets the nullable DateTime value currently selected.
	/// </summary>
	public DateTime? Value
	{
		get => (DateTime?)this.GetValue(NullableDateTimePicker.ValueProperty);
		set => this.SetValue(NullableDateTimePicker.ValueProperty, value);
	}

	/// <summary>
	/// A displayable text string describing the nullable date/time currently selected.
	/// </summary>
	public string DisplayText => this.Value?.ToString("g") ?? "__/__/__ __:__:__";

	/// <summary>
	/// Indicates if a value has been set.
	/// </summary>
	public bool HasValue => this.Value.HasValue;

	/// <summary>
	/// Processes any changes to the value.
	/// </summary>
	/// <param name="bindable">The bindable that contains the change.</param>
	/// <param name="oldValue">The previous value.</param>
	/// <param name="newValue">The current value.</param>
	private static void OnValueChanged(BindableObject bindable, object? oldValue, object? newValue)
	{
		if (bindable is NullableDateTimePicker picker)
		{
			// DisplayText and HasValue are computed from Value and have no bindable properties of
			// their own, so without these notifications the bound label would keep showing the old
			// text.
			picker.OnPropertyChanged(nameof(NullableDateTimePicker.DisplayText));
			picker.OnPropertyChanged(nameof(NullableDateTimePicker.HasValue));
		}
	}

	/// <summary>
	/// Handles process logic when the Clear button is clicked.
	/// </summary>
	/// <param name="sender">The sender of the click event.</param>
	/// <param name="e">Information related to the click event.</param>
	private async void OnClearClickedHandler(object? sender, EventArgs e)
	{
		this.Value = null;
	}

	/// <summary>
	/// Handles process logic when the displayed value is tapped.
	/// </summary>
	/// <param name="sender">The sender of the click event.</param>
	/// <param name="e">Information related to the click event.</param>
	private async void OnDisplayClickedHandler(object? sender, EventArgs e)
	{
		// The popup starts from the current value, which may be null.
		NullableDateTimePickerPopup popup = new NullableDateTimePickerPopup(this.Value);

		// With no current page the popup cannot be shown, so the tap is ignored and Value stays as
		// it was.
		if (AppPage.Current is null)
		{
			return;
		}

		// The popup returns null when dismissed without a result; that leaves Value unchanged.
		// Cleared is checked before Canceled, so a result with both set clears the value.
		if (await AppPage.Current.ShowPopupAsync(popup, CancellationToken.None) is not NullableDateTimePickerPopupResult result)
		{
			return;
		}
		else if (result.Cleared)
		{
			this.Value = null;
		}
		else if (result.Canceled)
		{
			return;
		}
		else
		{
			// Assigning Value raises OnValueChanged, which refreshes the displayed text.
			this.Value = result.Value;
		}
	}
}
