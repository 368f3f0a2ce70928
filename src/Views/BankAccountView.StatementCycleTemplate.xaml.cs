/*
 * Builds the per-item layout for statement cycles: a one-row grid whose label, two editable amount
 * fields and status text bind to the item in each row's binding context. A tap anywhere on the row
 * sends that item to a command on the enclosing view model.
 */
using System.Runtime.CompilerServices;
using CharitySync.ViewModels;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using System.Windows.Input;

namespace CharitySync.Views
{
	public partial class BankAccountView : ContentPage
	{
		// Item layout for one statement cycle; selecting it runs the page view model's command.
		private static DataTemplate CreateStatementCycleTemplate()
		{
			// The factory runs once per realized item, so each row gets its own grid and controls.
			return new DataTemplate(() =>
			{
				// Column 0 is star-sized and takes the width left after the two 110-wide entries
				// and the auto-sized status column.
				var grid = new Grid
				{
					Padding = new Thickness(8),
					ColumnSpacing = 8,
					ColumnDefinitions =
					{
						new ColumnDefinition { Width = GridLength.Star },
						new ColumnDefinition { Width = GridLength.Auto },
						new ColumnDefinition { Width = GridLength.Auto },
						new ColumnDefinition { Width = GridLength.Auto }
					}
				};

				var selectionLabel = new Label
				{
					FontAttributes = FontAttributes.Bold,
					VerticalOptions = LayoutOptions.Center
				};
				selectionLabel.SetBinding(Label.TextProperty,
					new Binding(nameof(BankAccountViewModel.BankStatementCycle.SelectionLabel)));
				grid.Add(selectionLabel, 0, 0);

				var openingBalanceEntry = new Entry
				{
					Keyboard = Keyboard.Numeric,
					WidthRequest = 110,
					VerticalOptions = LayoutOptions.Center
				};
				// TwoWay writes typed text back to OpeningBalance on the row's cycle; the next
				// entry does the same for StatementTotal.
				openingBalanceEntry.SetBinding(Entry.TextProperty,
					new Binding(nameof(BankAccountViewModel.BankStatementCycle.OpeningBalance), BindingMode.TwoWay));
				grid.Add(openingBalanceEntry, 1, 0);

				var statementTotalEntry = new Entry
				{
					Keyboard = Keyboard.Numeric,
					WidthRequest = 110,
					VerticalOptions = LayoutOptions.Center
				};
				statementTotalEntry.SetBinding(Entry.TextProperty,
					new Binding(nameof(BankAccountViewModel.BankStatementCycle.StatementTotal), BindingMode.TwoWay));
				grid.Add(statementTotalEntry, 2, 0);

				var statusLabel = new Label
				{
					VerticalOptions = LayoutOptions.Center
				};
				statusLabel.SetBinding(Label.TextProperty,
					new Binding(nameof(BankAccountViewModel.BankStatementCycle.ReconciliationStatus)));
				grid.Add(statusLabel, 3, 0);

				var selectTap = new TapGestureRecognizer();
				// The row's context is the cycle, which has no such command, so the source walks
				// up to the nearest ancestor whose binding context is a BankAccountViewModel.
				selectTap.SetBinding(TapGestureRecognizer.CommandProperty,
					new Binding(nameof(BankAccountViewModel.SelectStatementCommand),
						source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(BankAccountViewModel))));
				// "." binds the parameter to the whole cycle object, so the command receives the
				// tapped item.
				selectTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
				grid.GestureRecognizers.Add(selectTap);

				return grid;
			});
		}
	}
}
