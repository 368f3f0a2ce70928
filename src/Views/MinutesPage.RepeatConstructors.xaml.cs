/*
 * Builds the minutes page with a supplied view model, or one resolved from services, as its
 * binding context.
 */
using Microsoft.Maui.Storage;
using CharitySync.ViewModels;
using CharitySync.Services;

namespace CharitySync.Views;

public partial class MinutesPage : ContentPage
{
    public MinutesPage()
        : this(ServiceHelper.GetRequiredService<MinutesViewModel>())
    {
    }

    public MinutesPage(MinutesViewModel viewModel)
    {
        InitializeComponent();

        // Set after InitializeComponent, so the elements built from XAML inherit this binding
        // context.
        BindingContext = viewModel;
    }
}
