/*
 * Constructs the onboarding page, loading its XAML-defined layout through InitializeComponent.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Maui.Storage;

namespace CharitySync.Views;

public partial class AccountOnboardingView : ContentPage
{
    public AccountOnboardingView()
    {
        InitializeComponent();
    }
}
