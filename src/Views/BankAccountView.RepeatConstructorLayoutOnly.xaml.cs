/*
 * Builds the page only by loading the layout from its paired XAML markup.
 */
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
	public BankAccountView()
	{
		InitializeComponent();
	}
}
