/*
 * Page code-behind whose constructor only loads its markup-defined layout.
 */
namespace CharitySync.Views;

public partial class GroupDetailsView : ContentPage
{
	public GroupDetailsView()
	{
		InitializeComponent();
	}
}
