/*
 * A page that sends the shell to the member view when it is constructed.
 */
namespace CharitySync;

public partial class MainPage : ContentPage
{
	public MainPage()
	{
		InitializeComponent();

        Shell.Current.GoToAsync("///MemberView");
    }
}
