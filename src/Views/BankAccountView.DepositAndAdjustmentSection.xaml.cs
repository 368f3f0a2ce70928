/*
 * Builds the bank account page's deposit-batch list and financial adjustment forms in code,
 * binding each control by property path to the page's binding context. The section method
 * assembles a batch list, workspace controls, a busy indicator and two adjustment forms, and the
 * static factory methods create and bind the individual inputs. Because the full and compact forms
 * bind the same adjustment properties, a value entered in one appears in the other.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
	private View BuildDepositAndAdjustmentSection()
	{
		var depositBatches = new CollectionView { SelectionMode = SelectionMode.Single };
		depositBatches.SetBinding(ItemsView.ItemsSourceProperty, nameof(BankAccountViewModel.VisibleDepositBatches));
		// Two-way, so selecting a row sets SelectedDepositBatch, and a change to that property
		// from the other side moves the highlighted row.
		depositBatches.SetBinding(SelectableItemsView.SelectedItemProperty, nameof(BankAccountViewModel.SelectedDepositBatch), BindingMode.TwoWay);

		var depositWorkspaceButton = new Button();
		depositWorkspaceButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.ShowDepositWorkspaceCommand));
		// The button shows only while IsHistoryWorkspace is true.
		depositWorkspaceButton.SetBinding(VisualElement.IsVisibleProperty, nameof(BankAccountViewModel.IsHistoryWorkspace));

		var advancedToolsButton = new Button();
		advancedToolsButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.ShowAdvancedToolsCommand));

		var advancedActionsSwitch = new Switch();
		advancedActionsSwitch.SetBinding(Switch.IsToggledProperty, nameof(BankAccountViewModel.ShowAdvancedActions), BindingMode.TwoWay);
		// The dotted path reads CanEdit on the object held in Access, so the switch is disabled
		// whenever that value is false.
		advancedActionsSwitch.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

		var busyIndicator = new ActivityIndicator();
		busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(BankAccountViewModel.IsBusy), BindingMode.TwoWay);

		var adjustmentForm = new VerticalStackLayout
		{
			Children =
			{
				CreateAdjustmentTypePicker(false),
				CreateAdjustmentDatePicker(false),
				CreateAdjustmentAmountEntry(false),
				CreateAccountPicker(nameof(BankAccountViewModel.FinancialAdjustmentSourceAccount)),
				CreateAccountPicker(nameof(BankAccountViewModel.FinancialAdjustmentDestinationAccount)),
				CreateSourceRecordPicker(),
				CreateTextEntry(nameof(BankAccountViewModel.FinancialAdjustmentDescription)),
				CreateTextEntry(nameof(BankAccountViewModel.FinancialAdjustmentReason))
			}
		};

		// This form holds only the first four fields and passes true, so its type, date and amount
		// inputs follow Access.CanEdit while its account picker stays enabled.
		var compactAdjustmentForm = new VerticalStackLayout
		{
			Children =
			{
				CreateAdjustmentTypePicker(true),
				CreateAdjustmentDatePicker(true),
				CreateAdjustmentAmountEntry(true),
				CreateAccountPicker(nameof(BankAccountViewModel.FinancialAdjustmentSourceAccount))
			}
		};

		return new VerticalStackLayout
		{
			Children =
			{
				depositBatches,
				depositWorkspaceButton,
				advancedToolsButton,
				advancedActionsSwitch,
				busyIndicator,
				adjustmentForm,
				compactAdjustmentForm
			}
		};
	}

	/// <summary>
	/// When bindCanEdit is false, no IsEnabled binding is added, so the picker stays enabled
	/// whatever Access.CanEdit holds.
	/// </summary>
	private static Picker CreateAdjustmentTypePicker(bool bindCanEdit)
	{
		var picker = new Picker();
		picker.SetBinding(Picker.ItemsSourceProperty, nameof(BankAccountViewModel.FinancialAdjustmentTypes));
		picker.SetBinding(Picker.SelectedItemProperty, nameof(BankAccountViewModel.SelectedFinancialAdjustmentType), BindingMode.TwoWay);
		if (bindCanEdit)
		{
			picker.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");
		}
		return picker;
	}

	private static DatePicker CreateAdjustmentDatePicker(bool bindCanEdit)
	{
		var datePicker = new DatePicker();
		datePicker.SetBinding(DatePicker.DateProperty, nameof(BankAccountViewModel.FinancialAdjustmentDate), BindingMode.TwoWay);
		if (bindCanEdit)
		{
			datePicker.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");
		}
		return datePicker;
	}

	private static Entry CreateAdjustmentAmountEntry(bool bindCanEdit)
	{
		var entry = new Entry { Keyboard = Keyboard.Numeric };
		entry.SetBinding(Entry.TextProperty, nameof(BankAccountViewModel.FinancialAdjustmentAmount), BindingMode.TwoWay);
		// While IsFullPaymentVoid is true, the amount can't be typed over, though the entry stays
		// enabled.
		entry.SetBinding(InputView.IsReadOnlyProperty, nameof(BankAccountViewModel.IsFullPaymentVoid));
		if (bindCanEdit)
		{
			entry.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");
		}
		return entry;
	}

	private static Picker CreateAccountPicker(string selectedAccountPath)
	{
		// nameof keeps only the last member name, so each account item is shown through its
		// DisplayName property.
		var picker = new Picker { ItemDisplayBinding = new Binding(nameof(BankAccountViewModel.BankAccount.DisplayName)) };
		picker.SetBinding(Picker.ItemsSourceProperty, nameof(BankAccountViewModel.Accounts));
		// The caller supplies the selection path, so one factory serves both the source and the
		// destination pickers, for example FinancialAdjustmentSourceAccount.
		picker.SetBinding(Picker.SelectedItemProperty, selectedAccountPath, BindingMode.TwoWay);
		return picker;
	}

	private static Picker CreateSourceRecordPicker()
	{
		// As with accounts, nameof yields just Display, which is read from each row of
		// FinancialSourceRecords.
		var picker = new Picker { ItemDisplayBinding = new Binding(nameof(BankAccountViewModel.FinancialSourceRecordRow.Display)) };
		picker.SetBinding(Picker.ItemsSourceProperty, nameof(BankAccountViewModel.FinancialSourceRecords));
		picker.SetBinding(Picker.SelectedItemProperty, nameof(BankAccountViewModel.SelectedFinancialSourceRecord), BindingMode.TwoWay);
		return picker;
	}

	private static Entry CreateTextEntry(string textPath)
	{
		var entry = new Entry();
		// Two-way, so typed text is written back to the property named by textPath.
		entry.SetBinding(Entry.TextProperty, textPath, BindingMode.TwoWay);
		return entry;
	}
}
