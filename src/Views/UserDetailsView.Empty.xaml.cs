namespace CharitySync.Views;
public partial class UserDetailsView : ContentPage
{
}
