/*
 * Builds in code the card shown for one expense: a themed rounded border around a one-column grid
 * of seven auto-sized rows, each a horizontal stack of bold captions and bound value labels.
 * Colors come from dynamic resources, so they follow later changes to those resource keys. The
 * clear button reaches past the item's own binding context to the enclosing ExpensesViewModel for
 * its command and enabled state. Data triggers hide some empty values and relabel the button for
 * cleared items.
 */
using CharitySync.ViewModels;
using Microsoft.Maui.Controls.Shapes;

namespace CharitySync.Views;

public partial class ExpensesView : ContentPage
{
	public ExpensesView()
	{
		InitializeComponent();
	}

	private sealed class ExpenseItemTemplate
	{
		internal object LoadDataTemplate()
		{
			var border = new Border
			{
				StrokeThickness = 1,
				Padding = new Thickness(12),
				StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) }
			};
			border.SetDynamicResource(Border.StrokeProperty, "ThemeBorderBrush");
			border.SetDynamicResource(VisualElement.BackgroundProperty, "ThemeSurfaceBrush");

			var grid = new Grid { RowSpacing = 6 };
			grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
			// Seven rows match the indices 0 to 6 passed to CreateRow below, so adding a row means
			// raising this count.
			for (int row = 0; row < 7; row++)
				grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

			var amountRow = CreateRow(grid, 0);
			// The category name is the only value drawn in the primary text color; the others use
			// CreateValue's secondary default.
			amountRow.Children.Add(CreateValue(new Binding("CategoryName"), "ThemeTextPrimary"));
			amountRow.Children.Add(CreateCaption("~ Amount:"));
			// The C format writes the amount as currency in the current culture, for example 12.5
			// becomes $12.50 under en-US.
			amountRow.Children.Add(CreateValue(new Binding("Amount", stringFormat: "{0:C}")));
			amountRow.Children.Add(CreateCaption("Fund:"));
			amountRow.Children.Add(CreateValue(new Binding("FundName")));

			var vendorRow = CreateRow(grid, 1);
			vendorRow.Children.Add(CreateCaption("Vendor:"));
			vendorRow.Children.Add(CreateValue(new Binding("Vendor")));

			var descriptionRow = CreateRow(grid, 2);
			descriptionRow.Children.Add(CreateCaption("Description:"));
			var descriptionLabel = CreateValue(new Binding("Description"));
			HideWhenEmpty(descriptionLabel, "Description");
			descriptionRow.Children.Add(descriptionLabel);

			var bankAccountRow = CreateRow(grid, 3);
			bankAccountRow.Children.Add(CreateCaption("Bank Account:"));
			var bankAccountLabel = CreateValue(new Binding("BankAccountName"));
			HideWhenEmpty(bankAccountLabel, "BankAccountName");
			bankAccountRow.Children.Add(bankAccountLabel);

			var memoRow = CreateRow(grid, 4);
			memoRow.Children.Add(CreateCaption("Memo:"));
			var memoLabel = CreateValue(new Binding("Memo"));
			HideWhenEmpty(memoLabel, "Memo");
			memoRow.Children.Add(memoLabel);

			var dateRow = CreateRow(grid, 5);
			dateRow.Children.Add(CreateCaption("Date:"));
			// The d format gives the current culture's short date pattern.
			dateRow.Children.Add(CreateValue(new Binding("DateOccurred", stringFormat: "{0:d}")));

			var clearedRow = CreateRow(grid, 6);
			clearedRow.Children.Add(CreateCaption("Cleared:"));

			var clearButton = new Button { Text = "Clear" };
			// FindAncestorBindingContext walks up the visual tree to the first ancestor whose
			// BindingContext is an ExpensesViewModel, because this card's own context is the
			// expense item.
			clearButton.SetBinding(Button.CommandProperty, new Binding("ToggleExpenseClearedCommand",
				source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ExpensesViewModel))));
			// The "." path passes the whole expense item to the command.
			clearButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
			// The style is applied only when the application resource exists; otherwise the button
			// keeps its default look.
			if (Application.Current?.Resources.TryGetValue("AppSecondaryButtonStyle", out var style) == true)
				clearButton.Style = (Style)style;
			clearButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("Access.CanEdit",
				source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ExpensesViewModel))));

			var clearedTrigger = new DataTrigger(typeof(Button)) { Binding = new Binding("Cleared"), Value = "True" };
			clearedTrigger.Setters.Add(new Setter { Property = Button.TextProperty, Value = "Unclear" });
			clearButton.Triggers.Add(clearedTrigger);
			clearedRow.Children.Add(clearButton);

			border.Content = grid;
			return border;
		}

		/// <summary>
		/// Sets the row attached property and adds the stack to the grid, so callers only fill the
		/// returned stack.
		/// </summary>
		private static HorizontalStackLayout CreateRow(Grid grid, int row)
		{
			var stack = new HorizontalStackLayout { Spacing = 6 };
			Grid.SetRow(stack, row);
			grid.Children.Add(stack);
			return stack;
		}

		private static Label CreateCaption(string text)
		{
			var label = new Label { Text = text, FontSize = 15, FontAttributes = FontAttributes.Bold };
			label.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
			return label;
		}

		private static Label CreateValue(BindingBase binding, string colorKey = "ThemeTextSecondary")
		{
			var label = new Label { FontSize = 15 };
			label.SetBinding(Label.TextProperty, binding);
			label.SetDynamicResource(Label.TextColorProperty, colorKey);
			return label;
		}

		private static void HideWhenEmpty(Label label, string path)
		{
			// Only the value label is hidden, so the caption before it stays visible when the
			// bound text equals the empty string.
			var trigger = new DataTrigger(typeof(Label)) { Binding = new Binding(path), Value = "" };
			trigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
			label.Triggers.Add(trigger);
		}
	}
}
