using CharitySync.Data.Models;
using CharitySync.Helpers;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Maui;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
	/// <summary>
	/// Stellt die FinancialReportsView Instanz dar.
	/// </summary>
	public FinancialReportsView()
	{
		// Statische Strings für AOT setzen
		MoneyEntryConverter.StaticStrings = new AppStringResources();
		
		// Runs after the converter's strings are set, so the converter already has its texts when
		// the layout loads.
		InitializeComponent();
	}
}
