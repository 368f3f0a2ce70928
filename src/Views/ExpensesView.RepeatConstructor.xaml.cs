using CharitySync.ViewModels;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views;

/// <summary>
/// Expenses list with <see cref="Controls.SearchFilterBarView"/>.
/// </summary>
public partial class ExpensesView : ContentPage
{
	/// <summary>
	/// Bindings and the search bar are defined in the paired XAML.
	/// </summary>
	public ExpensesView()
	{
		// Must run first so named XAML elements exist before use.
		InitializeComponent();
	}
}
