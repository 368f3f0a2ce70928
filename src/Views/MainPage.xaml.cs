/*
 * Loads the main page layout; ViewModel is null unless BindingContext is a MainPageModel.
 */
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class MainPage : ContentPage
{
    private MainPageModel? ViewModel => BindingContext as MainPageModel;
    public MainPage()
    {
        InitializeComponent();
    }
}
