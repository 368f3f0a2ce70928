/*
 * Content page code-behind; the constructor only builds its XAML-declared layout.
 */
using CharitySync.ViewModels;
using CharitySync.Services;
using CharitySync.Data.Entities;

namespace CharitySync.Views;

public partial class MemberView : ContentPage
{
    public MemberView()
    {
        // Creates the XAML-defined elements.
        InitializeComponent();
    }
}
