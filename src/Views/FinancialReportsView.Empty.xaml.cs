using CharitySync.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
}
