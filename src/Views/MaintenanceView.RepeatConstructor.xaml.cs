/*
 * Builds the maintenance page and sets its binding context to a MaintenanceViewModel taken from a
 * service provider.
 */
namespace CharitySync.Views;

using Microsoft.Maui.Controls;
using CharitySync.ViewModels;

public partial class MaintenanceView : ContentPage
{
	public MaintenanceView()
	{
		InitializeComponent();
		// GetRequiredService throws if MaintenanceViewModel is not registered, so the page cannot
		// be constructed.
		BindingContext = MauiProgram.CreateScope().ServiceProvider.GetRequiredService<MaintenanceViewModel>();
	}
}
