/*
 * Loads the view's XAML-defined layout on construction and adds no behavior of its own.
 */
namespace CharitySync.Views.Controls;

public partial class PeopleIntakeRecoveryView : ContentView
{
    public PeopleIntakeRecoveryView()
    {
        InitializeComponent();
    }
}
