/*
 * A .NET MAUI content page whose constructor only builds the layout declared in its paired XAML.
 */
namespace CharitySync.Views;

public partial class CreateGroupView : ContentPage
{
	public CreateGroupView()
	{
		InitializeComponent();
	}
}
